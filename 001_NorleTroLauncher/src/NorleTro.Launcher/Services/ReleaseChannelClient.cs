/*
 * Talks to a release service under one API base and turns its answers into verified local data.
 * The channel manifest comes first, and its artifact list feeds the selectors that pick a game or
 * launcher artifact by product id. The build manifest is read fully into memory and checked
 * against the channel's declared size and SHA-256 before it is parsed. File downloads stream to
 * disk by file name or by content hash, and they resume a partial file through an HTTP Range
 * request. Every body read shares one per-read inactivity timeout, and progress reports are
 * throttled.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorleTro.Launcher.Services;

public sealed class ReleaseChannelClient
{
    /// <summary>
    /// Progress is reported once 32 MiB (33,554,432 bytes) have arrived since the last report,
    /// unless the time interval triggers a report first.
    /// </summary>
    private const long DownloadProgressByteInterval = 32L * 1024L * 1024L;
    public const string ShippingProductId = "norletro-win64-installed-shipping";
    public const string DevelopmentProductId = "norletro-win64-installed-development";
    public const string LauncherProductId = "norletro-win64-launcher-setup";
    /// <summary>
    /// This timeout applies only to the HttpClient created in the constructor; a supplied client
    /// keeps its own timeout.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DefaultDownloadInactivityTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DownloadProgressTimeInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Property matching ignores case, so the JSON field casing does not have to match the C#
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly TimeSpan _downloadInactivityTimeout;

    /// <summary>
    /// Trailing slashes are trimmed so that each appended path joins with exactly one slash. A zero
    /// or negative inactivity timeout is rejected, whether it was passed in or not.
    /// </summary>
    public ReleaseChannelClient(string apiBase, HttpClient? httpClient = null, TimeSpan? downloadInactivityTimeout = null)
    {
        _apiBase = apiBase.TrimEnd('/');
        _http = httpClient ?? new HttpClient { Timeout = ResponseTimeout };
        _downloadInactivityTimeout = downloadInactivityTimeout ?? DefaultDownloadInactivityTimeout;
        if (_downloadInactivityTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(downloadInactivityTimeout), "Download inactivity timeout must be positive.");
        }
    }

    /// <summary>
    /// A null body throws, and so does an envelope whose Ok is false or whose Data is null, so
    /// callers only ever receive a populated manifest.
    /// </summary>
    public async Task<ReleaseChannelManifest> FetchChannelAsync(CancellationToken cancellationToken)
    {
        var url = _apiBase + "/native/releases/channel";
        var envelope = await _http.GetFromJsonAsync<ApiEnvelope<ReleaseChannelManifest>>(url, JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Release channel response was empty.");
        if (!envelope.Ok || envelope.Data == null)
        {
            throw new InvalidOperationException("Release channel response was not ok.");
        }
        return envelope.Data;
    }

    /// <summary>
    /// A shipping artifact always wins. A development artifact is returned only when the flag is
    /// set and no shipping artifact exists; otherwise the result is null. If several artifacts
    /// share a product id, the first one is used.
    /// </summary>
    public static ReleaseArtifact? SelectGameArtifact(ReleaseChannelManifest channel, bool allowDevelopmentBuilds = false)
    {
        var shipping = channel.Artifacts.FirstOrDefault(a => a.ProductId == ShippingProductId);
        if (shipping != null)
        {
            return shipping;
        }
        if (!allowDevelopmentBuilds)
        {
            return null;
        }
        return channel.Artifacts.FirstOrDefault(a => a.ProductId == DevelopmentProductId);
    }

    public static ReleaseArtifact? SelectLauncherArtifact(ReleaseChannelManifest channel)
    {
        return channel.Artifacts.FirstOrDefault(a => a.ProductId == LauncherProductId);
    }

    /// <summary>
    /// Path.GetFileName keeps only the last path segment, and that segment is then escaped. For
    /// example, "sub/a b.zip" becomes "a%20b.zip", so a name cannot reach other server paths.
    /// </summary>
    public string BuildDownloadUrl(string fileName)
    {
        return _apiBase + "/native/releases/download/" + Uri.EscapeDataString(Path.GetFileName(fileName));
    }

    /// <summary>
    /// The hash is lowercased, so an upper-case and a lower-case spelling of the same hash produce
    /// the same URL.
    /// </summary>
    public string BuildContentUrl(string sha256)
    {
        if (!IsContentHash(sha256))
        {
            throw new ArgumentException("A release content hash must be 64 hex characters.", nameof(sha256));
        }
        return _apiBase + "/native/releases/file/" + sha256.ToLowerInvariant();
    }

    /// <summary>
    /// The value must be exactly 64 characters, each in 0-9, A-F or a-f; null fails the check.
    /// </summary>
    public static bool IsContentHash(string? value)
    {
        if (value == null || value.Length != 64)
        {
            return false;
        }
        foreach (var ch in value)
        {
            var hex = (ch >= '0' && ch <= '9')
                || (ch >= 'A' && ch <= 'F')
                || (ch >= 'a' && ch <= 'f');
            if (!hex)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps an exception to a user-facing message. An HttpRequestException with a status reports
    /// that code, and one without a status is treated as a connectivity problem. A JsonException
    /// reports an invalid response, and any other exception passes its own message through.
    /// </summary>
    public static string DescribeConnectionFailure(Exception error)
    {
        if (error is HttpRequestException http)
        {
            if (http.StatusCode is { } status)
            {
                return $"The NorleTro update service is temporarily unavailable (HTTP {(int)status}). Please try again shortly.";
            }
            return "The NorleTro update service could not be reached. Check your internet connection and try again.";
        }
        if (error is JsonException)
        {
            return "The NorleTro update service returned an invalid response. Please try again later.";
        }
        return error.Message;
    }

    /// <summary>
    /// Every artifact field is validated before any request is sent. The size cap is 64 MiB
    /// (67,108,864 bytes), which also keeps the int cast in ReadContentBytesAsync in range.
    /// </summary>
    public async Task<BuildManifest> FetchBuildManifestAsync(
        ReleaseArtifact artifact,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artifact.BuildManifestFileName)
            || artifact.BuildManifestSizeBytes <= 0
            || !IsSha256(artifact.BuildManifestSha256))
        {
            throw new InvalidOperationException("The selected game release does not include a trusted runtime file manifest.");
        }
        if (artifact.BuildManifestSizeBytes > 64L * 1024L * 1024L)
        {
            throw new InvalidOperationException("The runtime file manifest is larger than the launcher safety limit.");
        }
        // ResponseHeadersRead leaves the body unbuffered, so its size is enforced by the bounded
        // read below rather than by HttpClient.
        using var response = await _http.GetAsync(
            BuildDownloadUrl(artifact.BuildManifestFileName),
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // This check runs only when the server declares a Content-Length, and it rejects a
        // mismatch before any body is read.
        if (response.Content.Headers.ContentLength is { } contentLength
            && contentLength != artifact.BuildManifestSizeBytes)
        {
            throw new InvalidOperationException("The runtime file manifest size does not match the release channel.");
        }
        var bytes = await ReadContentBytesAsync(
            response.Content,
            artifact.BuildManifestSizeBytes,
            cancellationToken);
        // ReadContentBytesAsync accepts a body shorter than the maximum, so the exact length is
        // checked again here.
        if (bytes.Length != artifact.BuildManifestSizeBytes)
        {
            throw new InvalidOperationException("The runtime file manifest size does not match the release channel.");
        }
        // The hash is checked before deserializing, so JSON is parsed only from bytes that match
        // the channel's SHA-256.
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!actualHash.Equals(artifact.BuildManifestSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The runtime file manifest failed its SHA-256 integrity check.");
        }
        var manifest = JsonSerializer.Deserialize<BuildManifest>(bytes, JsonOptions);
        return manifest ?? throw new InvalidOperationException("The runtime file manifest was empty.");
    }

    public Task DownloadFileAsync(
        string fileName,
        string destinationPath,
        IProgress<(long bytesDone, long? bytesTotal)>? progress,
        CancellationToken cancellationToken)
    {
        return DownloadUrlAsync(BuildDownloadUrl(fileName), destinationPath, progress, cancellationToken);
    }

    /// <summary>
    /// BuildContentUrl throws an ArgumentException for a malformed hash before any request is made.
    /// </summary>
    public Task DownloadContentAsync(
        string sha256,
        string destinationPath,
        IProgress<(long bytesDone, long? bytesTotal)>? progress,
        CancellationToken cancellationToken)
    {
        return DownloadUrlAsync(BuildContentUrl(sha256), destinationPath, progress, cancellationToken);
    }

    /// <summary>
    /// Makes at most two attempts. When a partial file already exists, the request asks for only
    /// the missing bytes. On the first attempt, a 416 or an inconsistent 206 deletes the partial
    /// file and retries from byte zero; on the second attempt these cases throw.
    /// </summary>
    private async Task DownloadUrlAsync(
        string url,
        string destinationPath,
        IProgress<(long bytesDone, long? bytesTotal)>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The length of the partial file is the resume offset. For example, 1,000 bytes on
            // disk send "Range: bytes=1000-".
            var existingBytes = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (existingBytes > 0)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
            }
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // A 416 means the server rejects the offset, for example when the partial file is
            // already as long as the resource.
            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
                && existingBytes > 0
                && attempt == 0)
            {
                // Discard only the rejected partial content, then retry once from the start.
                File.Delete(destinationPath);
                continue;
            }
            // Any other error status throws here, on either attempt.
            response.EnsureSuccessStatusCode();
            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent
                && !IsValidResumeResponse(response, existingBytes))
            {
                // Without a partial file no Range was sent, so an unrequested 206 fails
                // IsValidResumeResponse and ends up throwing.
                if (existingBytes > 0 && attempt == 0)
                {
                    File.Delete(destinationPath);
                    continue;
                }
                throw new InvalidOperationException("The update service returned an inconsistent partial download response.");
            }

            // A 200 reply to a Range request carries the whole file, so resumed stays false and
            // FileMode.Create truncates the partial file.
            var resumed = existingBytes > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            var baseOffset = resumed ? existingBytes : 0L;
            var contentLength = response.Content.Headers.ContentLength;
            var contentRangeLength = response.Content.Headers.ContentRange?.Length;
            // The total comes from the Content-Range length, or else from the offset plus
            // Content-Length, or else stays null (unknown). For example, 1,000 existing bytes plus
            // a Content-Length of 9,000 gives 10,000.
            var bytesTotal = contentRangeLength ?? (contentLength.HasValue
                ? baseOffset + contentLength.Value
                : null);
            var bytesDone = baseOffset;
            var lastReportedBytes = bytesDone;
            var lastReportTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Reporting right away shows the resumed offset before the first new byte arrives.
            progress?.Report((bytesDone, bytesTotal));
            using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var local = new FileStream(
                destinationPath,
                resumed ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 128,
                useAsync: true);
            var buffer = new byte[1024 * 128];
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            while (true)
            {
                // The timer is armed before each read and disarmed after it, so the timeout bounds
                // one stalled read rather than the whole download. When it fires, the read throws
                // an OperationCanceledException.
                readCancellation.CancelAfter(_downloadInactivityTimeout);
                var read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), readCancellation.Token);
                readCancellation.CancelAfter(Timeout.InfiniteTimeSpan);
                if (read == 0)
                {
                    break;
                }
                // Writes use only the caller's token, so the inactivity timer cannot cancel a disk
                // write.
                await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                bytesDone += read;
                if (bytesDone - lastReportedBytes >= DownloadProgressByteInterval
                    || System.Diagnostics.Stopwatch.GetElapsedTime(lastReportTimestamp) >= DownloadProgressTimeInterval)
                {
                    progress?.Report((bytesDone, bytesTotal));
                    lastReportedBytes = bytesDone;
                    lastReportTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            // This sends the final byte count when the last chunks fell inside the throttle
            // window.
            if (lastReportedBytes != bytesDone)
            {
                progress?.Report((bytesDone, bytesTotal));
            }
            return;
        }
        throw new InvalidOperationException("The update download could not restart after an invalid partial file.");
    }

    /// <summary>
    /// The MemoryStream is presized to the maximum, and the checked cast throws above int.MaxValue.
    /// A chunk that would push the total past the maximum throws before it is written, while a
    /// shorter body is returned as it is.
    /// </summary>
    private async Task<byte[]> ReadContentBytesAsync(
        HttpContent content,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        using var remote = await content.ReadAsStreamAsync(cancellationToken);
        using var destination = new MemoryStream(checked((int)maximumBytes));
        var buffer = new byte[64 * 1024];
        using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        while (true)
        {
            readCancellation.CancelAfter(_downloadInactivityTimeout);
            var read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), readCancellation.Token);
            readCancellation.CancelAfter(Timeout.InfiniteTimeSpan);
            if (read == 0)
            {
                break;
            }
            if (destination.Length + read > maximumBytes)
            {
                throw new InvalidOperationException("The runtime file manifest exceeds its release-channel size.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        return destination.ToArray();
    }

    /// <summary>
    /// Accepts a 206 only when its byte range starts exactly at the existing length and runs to the
    /// last byte of a known total. For example, 1,000 existing bytes need "bytes 1000-9999/10000"
    /// with a Content-Length of 9,000 or none.
    /// </summary>
    private static bool IsValidResumeResponse(HttpResponseMessage response, long existingBytes)
    {
        if (existingBytes <= 0)
        {
            return false;
        }
        var range = response.Content.Headers.ContentRange;
        if (range is null
            || !range.Unit.Equals("bytes", StringComparison.OrdinalIgnoreCase)
            || range.From != existingBytes
            || range.To is not { } to
            || range.Length is not { } total
            || total <= existingBytes
            || to != total - 1)
        {
            return false;
        }
        return response.Content.Headers.ContentLength is not { } contentLength
            || contentLength == to - existingBytes + 1;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);
}
