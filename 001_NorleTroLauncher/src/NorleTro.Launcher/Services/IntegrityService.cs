using System.Security.Cryptography;
using System.Text.Json;

namespace NorleTro.Launcher.Services;

public sealed record IntegrityResult(
    bool IsHealthy,
    bool FullVerificationPerformed,
    int QuarantinedFileCount,
    string Detail);

public sealed class IntegrityService
{
    private const string EmbeddedManifestPath = "manifest/norletro-build-manifest.json";
    private static readonly TimeSpan FullVerificationInterval = TimeSpan.FromDays(7);
    private static readonly string[] RuntimeDataPaths = { "Saved", "NorleTro/Saved", "Engine/Saved" };

    private readonly InstallLayout _layout;
    private readonly TimeProvider _timeProvider;

    public IntegrityService(InstallLayout layout, TimeProvider? timeProvider)
    {
        _layout = layout;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Checks every managed file against the build manifest. A full pass hashes
    /// every file; a quick pass trusts files whose size and last write time still
    /// match what the last verification recorded. Files the manifest does not
    /// list are moved into quarantine, except the player's runtime data.
    /// </summary>
    public async Task<IntegrityResult> VerifyAndReconcileAsync(
        BuildManifest manifest,
        string buildManifestSha256,
        bool forceFullVerification,
        bool quarantineUnmanagedFiles,
        CancellationToken cancellationToken)
    {
        var expectedFiles = ValidateManifest(manifest);
        InstalledState? state = ReadInstalledState();
        bool fullVerification = forceFullVerification
            || state is null
            || !state.BuildManifestSha256.Equals(buildManifestSha256, StringComparison.OrdinalIgnoreCase)
            || _timeProvider.GetUtcNow() - state.LastFullVerificationUtc > FullVerificationInterval;

        int damagedFiles = 0;
        foreach (var pair in expectedFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(ResolveManagedPath(_layout.GameDirectory, pair.Key));
            if (!info.Exists || info.Length != pair.Value.SizeBytes)
            {
                damagedFiles++;
                continue;
            }

            if (!fullVerification
                && state!.Files.TryGetValue(pair.Key, out var verified)
                && verified.SizeBytes == info.Length
                && verified.LastWriteTimeUtc == info.LastWriteTimeUtc)
            {
                continue;
            }

            string sha = await ComputeSha256HexAsync(info.FullName, cancellationToken).ConfigureAwait(false);
            if (!sha.Equals(pair.Value.Sha256, StringComparison.OrdinalIgnoreCase))
                damagedFiles++;
        }

        int quarantined = quarantineUnmanagedFiles ? QuarantineUnmanagedFiles(expectedFiles, cancellationToken) : 0;
        if (damagedFiles > 0)
        {
            return new IntegrityResult(
                false,
                fullVerification,
                quarantined,
                $"{damagedFiles} managed file(s) are missing or damaged and need repair.");
        }

        if (fullVerification)
            await RecordVerifiedInstallAsync(manifest, buildManifestSha256, cancellationToken).ConfigureAwait(false);

        return new IntegrityResult(
            true,
            fullVerification,
            quarantined,
            $"All {expectedFiles.Count} managed files were verified.");
    }

    public bool HasRecordedInstallation()
    {
        return ReadInstalledState() is { Version.Length: > 0 } && File.Exists(_layout.ResolveGameExecutable());
    }

    public async Task RecordVerifiedInstallAsync(
        BuildManifest manifest,
        string buildManifestSha256,
        CancellationToken cancellationToken)
    {
        var state = new InstalledState
        {
            Version = manifest.Version,
            BuildManifestSha256 = buildManifestSha256,
            LastFullVerificationUtc = _timeProvider.GetUtcNow()
        };
        foreach (var pair in ValidateManifest(manifest))
        {
            var info = new FileInfo(ResolveManagedPath(_layout.GameDirectory, pair.Key));
            state.Files[pair.Key] = new VerifiedFileState
            {
                SizeBytes = info.Length,
                Sha256 = pair.Value.Sha256,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            };
        }

        Directory.CreateDirectory(_layout.StateDirectory);
        await WriteFileAsync(_layout.InstalledStateFile, JsonSerializer.Serialize(state), cancellationToken).ConfigureAwait(false);
        await WriteFileAsync(_layout.CachedBuildManifestFile, JsonSerializer.Serialize(manifest), cancellationToken).ConfigureAwait(false);
        await WriteFileAsync(_layout.CurrentVersionFile, manifest.Version, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<string> ComputeSha256HexAsync(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 128, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Indexes a build manifest by normalized relative path, refusing anything
    /// that could not be installed safely and verified.
    /// </summary>
    public static Dictionary<string, RuntimeFileManifestEntry> ValidateManifest(BuildManifest manifest)
    {
        if (manifest.RuntimeFiles is not { Count: > 0 })
            throw new InvalidOperationException("The build manifest does not list any runtime files.");

        var files = new Dictionary<string, RuntimeFileManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.RuntimeFiles)
        {
            string path = NormalizeRelativePath(entry.Path);
            if (path.Equals(EmbeddedManifestPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The build manifest lists a runtime file at its own path: " + path);
            if (entry.SizeBytes < 0)
                throw new InvalidOperationException("The build manifest lists a negative file size: " + path);
            if (!ReleaseChannelClient.IsContentHash(entry.Sha256))
                throw new InvalidOperationException("The build manifest lists an invalid SHA-256 hash: " + path);
            if (!files.TryAdd(path, entry))
                throw new InvalidOperationException("The build manifest lists a duplicate path: " + path);
        }

        return files;
    }

    public static string ResolveManagedPath(string root, string relativePath)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(rootFull, NormalizeRelativePath(relativePath)));
        if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing a path outside the managed directory: " + relativePath);
        return fullPath;
    }

    public static string NormalizeRelativePath(string path)
    {
        string normalized = (path ?? "").Replace('\\', '/');
        string[] segments = normalized.Split('/');
        if (normalized.Length == 0
            || normalized.StartsWith("/", StringComparison.Ordinal)
            || normalized.Contains(':')
            || segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".."))
        {
            throw new InvalidOperationException("Refusing an unsafe relative path: " + path);
        }

        return normalized;
    }

    private int QuarantineUnmanagedFiles(
        Dictionary<string, RuntimeFileManifestEntry> expectedFiles,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_layout.GameDirectory))
            return 0;

        string gameRoot = Path.GetFullPath(_layout.GameDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int quarantined = 0;
        foreach (string file in Directory.EnumerateFiles(gameRoot, "*", SearchOption.AllDirectories).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = file.Substring(gameRoot.Length).Replace('\\', '/');
            if (expectedFiles.ContainsKey(relativePath)
                || relativePath.Equals(EmbeddedManifestPath, StringComparison.OrdinalIgnoreCase)
                || RuntimeDataPaths.Any(data => relativePath.StartsWith(data + "/", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            string destination = ResolveManagedPath(_layout.QuarantineDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(file, destination, overwrite: true);
            quarantined++;
        }

        return quarantined;
    }

    private InstalledState? ReadInstalledState()
    {
        try
        {
            return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(_layout.InstalledStateFile));
        }
        catch
        {
            return null;
        }
    }

    private static async Task WriteFileAsync(string path, string contents, CancellationToken cancellationToken)
    {
        string tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, contents, cancellationToken).ConfigureAwait(false);
        File.Move(tempPath, path, overwrite: true);
    }
}
