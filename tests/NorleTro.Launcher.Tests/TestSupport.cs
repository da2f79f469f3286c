using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleTro.Launcher.Tests;

internal static class TestSupport
{
    public static readonly string GameStandIn = Path.Combine(AppContext.BaseDirectory, "NorleTro.exe");
    private static readonly BlockingCollection<(Action Work, TaskCompletionSource<bool> Done)> UiWork = new();

    static TestSupport()
    {
        var uiThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var (work, done) in UiWork.GetConsumingEnumerable())
            {
                try
                {
                    work();
                    done.SetResult(true);
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
            }
        }) { IsBackground = true };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
    }

    /// <summary>Mono posts every WinForms continuation to the first thread that used WinForms, so all windows live on one thread.</summary>
    public static void OnUiThread(Action work)
    {
        var done = new TaskCompletionSource<bool>();
        UiWork.Add((work, done));
        done.Task.GetAwaiter().GetResult();
    }

    [ModuleInitializer]
    internal static void RedirectUserData()
    {
        string home = Path.Combine(Path.GetTempPath(), "norletro-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
    }

    public static InstallLayout ResetDefaultInstall()
    {
        if (Directory.Exists(InstallLayout.Default.RootDirectory))
        {
            Directory.Delete(InstallLayout.Default.RootDirectory, recursive: true);
        }

        return InstallLayout.Default;
    }

    public static InstallLayout NewLayout() =>
        new(Path.Combine(Path.GetTempPath(), "norletro-layout-" + Guid.NewGuid().ToString("N"), "NorleTro"));

    public static void PumpUntil(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static string WaitForLaunchArguments(string recordFile)
    {
        PumpUntil(() => File.Exists(recordFile) && File.ReadAllText(recordFile).EndsWith(Environment.NewLine));
        return File.ReadAllText(recordFile).Trim();
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}

/// <summary>Publishes a release built from in-memory game files and serves the launcher's requests on loopback.</summary>
internal sealed class ReleaseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _downloads = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _contents = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _requests = new();
    private byte[] _channel = [];

    public ReleaseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ApiBase = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string ApiBase { get; }

    public int FailWithStatus { get; set; }

    public string[] Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    public ReleaseArtifact Publish(string version, IReadOnlyDictionary<string, byte[]> files, ReleaseArtifact? launcherSetup = null)
    {
        var manifest = new BuildManifest
        {
            ProductName = "NorleTro",
            Version = version,
            Platform = "Win64",
            Configuration = "Shipping",
            ServerAuthority = true,
            RuntimeFiles = files.Select(file => new RuntimeFileManifestEntry
            {
                Path = file.Key,
                Sha256 = TestSupport.Sha256(file.Value),
                SizeBytes = file.Value.Length
            }).ToList()
        };
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        foreach (var file in files)
        {
            _contents[TestSupport.Sha256(file.Value)] = file.Value;
        }

        using var archiveStream = new MemoryStream();
        using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files.Append(new("manifest/norletro-build-manifest.json", manifestBytes)))
            {
                using Stream entry = archive.CreateEntry(file.Key).Open();
                entry.Write(file.Value, 0, file.Value.Length);
            }
        }

        var artifact = new ReleaseArtifact
        {
            ProductId = ReleaseChannelClient.ShippingProductId,
            Version = version,
            FileName = $"norletro-{version}.zip",
            SizeBytes = archiveStream.Length,
            Sha256 = TestSupport.Sha256(archiveStream.ToArray()),
            Required = true,
            Platform = "Win64",
            Configuration = "Shipping",
            BuildManifestFileName = $"norletro-{version}-manifest.json",
            BuildManifestSizeBytes = manifestBytes.Length,
            BuildManifestSha256 = TestSupport.Sha256(manifestBytes)
        };
        _downloads[artifact.FileName] = archiveStream.ToArray();
        _downloads[artifact.BuildManifestFileName] = manifestBytes;
        var channel = new ReleaseChannelManifest { Channel = "production", LatestVersion = version, ServerAuthority = true };
        channel.Artifacts.Add(artifact);
        if (launcherSetup is not null)
        {
            channel.Artifacts.Add(launcherSetup);
        }

        _channel = JsonSerializer.SerializeToUtf8Bytes(new { ok = true, data = channel });
        return artifact;
    }

    public void AddDownload(string fileName, byte[] bytes) => _downloads[fileName] = bytes;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            string path = context.Request.Url!.AbsolutePath.Replace("/api/native/releases/", "");
            string? range = context.Request.Headers["Range"];
            lock (_requests) _requests.Add(path + (range is null ? "" : " " + range));
            byte[]? body = path == "channel" ? _channel
                : path.StartsWith("download/") ? _downloads.GetValueOrDefault(Uri.UnescapeDataString(path.Substring(9)))
                : path.StartsWith("file/") ? _contents.GetValueOrDefault(path.Substring(5))
                : null;
            if (FailWithStatus != 0 || body is null)
            {
                response.StatusCode = FailWithStatus != 0 ? FailWithStatus : 404;
                continue;
            }

            int start = range is null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range is not null)
            {
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
            }

            response.ContentLength64 = body.Length - start;
            try
            {
                response.OutputStream.Write(body, start, body.Length - start);
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose() => _listener.Close();
}
