/*
 * Checks, downloads and starts a newer launcher setup. NeedsUpdate rejects artifacts that are not
 * the launcher product or that lack a size or a 64-character hex SHA-256, then compares versions.
 * DownloadVerifiedSetupAsync repeats that check and downloads into the layout's temp folder. If
 * the file's length or hash disagrees with the artifact, it deletes the file and throws.
 * StartSetupAndExitLauncher then starts the verified file, and CleanupDownloadedSetupAsync removes
 * it later, retrying on errors.
 */
using System.Diagnostics;
using System.Reflection;

namespace NorleTro.Launcher.Services;

/// <summary>Downloads and launches the current-user setup replacement for a self-update.</summary>
public sealed class LauncherUpdateService(ReleaseChannelClient client, InstallLayout? layout = null, string? currentVersion = null)
{
    private readonly InstallLayout _layout = layout ?? InstallLayout.Default;
    /// <summary>
    /// Without an explicit version, the entry assembly's version is used, or 0.0.0 when none is
    /// available.
    /// </summary>
    private readonly Version _currentVersion = ParseVersion(currentVersion ?? GetExecutingVersion());

    public bool NeedsUpdate(ReleaseArtifact artifact)
    {
        if (artifact.ProductId != ReleaseChannelClient.LauncherProductId)
        {
            throw new InvalidOperationException("The selected artifact is not the NorleTro launcher setup.");
        }

        // Missing or malformed metadata throws rather than returning false, and an artifact not
        // marked Required is rejected the same way.
        if (!artifact.Required
            || artifact.SizeBytes <= 0
            || artifact.Sha256.Length != 64
            || artifact.Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("Launcher update metadata is incomplete.");
        }

        // Only the numeric part is compared, so 1.4.0-beta counts as 1.4.0.
        return ParseVersion(artifact.Version) > _currentVersion;
    }

    public async Task<string> DownloadVerifiedSetupAsync(
        ReleaseArtifact artifact,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellationToken)
    {
        if (!NeedsUpdate(artifact))
        {
            throw new InvalidOperationException("The selected launcher setup is not newer than the installed launcher.");
        }

        Directory.CreateDirectory(_layout.TempDirectory);
        // Progress from the client may lack a total; the artifact's declared size is reported in
        // its place.
        await client.DownloadFileAsync(
            artifact.FileName,
            _layout.LauncherUpdateSetupFile,
            progress is null ? null : new Progress<(long Received, long? Total)>(value =>
                progress.Report((value.Received, value.Total ?? artifact.SizeBytes))),
            cancellationToken);

        var file = new FileInfo(_layout.LauncherUpdateSetupFile);
        // Size is checked before hashing, so a short or oversized file fails without being read in
        // full.
        if (!file.Exists || file.Length != artifact.SizeBytes)
        {
            TryDelete(_layout.LauncherUpdateSetupFile);
            throw new InvalidOperationException("Launcher setup download size does not match the release channel.");
        }

        var actualHash = await IntegrityService.ComputeSha256HexAsync(
            _layout.LauncherUpdateSetupFile,
            cancellationToken);
        // Hex case is ignored, so upper- and lower-case manifest hashes both match.
        if (!actualHash.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(_layout.LauncherUpdateSetupFile);
            throw new InvalidOperationException("Launcher setup failed its SHA-256 integrity check.");
        }

        return _layout.LauncherUpdateSetupFile;
    }

    /// <summary>
    /// Passes --update and this process's id, plus --launch-repair when requested; throws if the
    /// shell returns no process.
    /// </summary>
    public static void StartSetupAndExitLauncher(string setupPath, bool launchRepairAfterUpdate = false)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = setupPath,
            WorkingDirectory = Path.GetDirectoryName(setupPath)!,
            UseShellExecute = true
        };
        startInfo.ArgumentList.Add("--update");
        startInfo.ArgumentList.Add("--source-process-id");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        if (launchRepairAfterUpdate)
        {
            startInfo.ArgumentList.Add("--launch-repair");
        }

        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Launcher setup did not start.");
        }
    }

    public static async Task CleanupDownloadedSetupAsync(
        InstallLayout? layout = null,
        int attempts = 20,
        TimeSpan? retryDelay = null)
    {
        var setupPath = (layout ?? InstallLayout.Default).LauncherUpdateSetupFile;
        var delay = retryDelay ?? TimeSpan.FromMilliseconds(250);
        // At least one attempt runs even when attempts is zero or negative. With the defaults, up
        // to 20 tries run 250 ms apart, about 4.75 seconds in all.
        for (var attempt = 0; attempt < Math.Max(1, attempts); attempt += 1)
        {
            try
            {
                File.Delete(setupPath);
                break;
            }
            catch (IOException) when (attempt + 1 < Math.Max(1, attempts))
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (attempt + 1 < Math.Max(1, attempts))
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // On the last attempt, errors are swallowed and the file is left behind rather
                // than failing the caller.
                break;
            }
            catch (UnauthorizedAccessException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Drops any pre-release or build suffix after - or +, so 2.1.0-rc.1+abc parses as 2.1.0.
    /// Throws when the rest is not a dotted version.
    /// </summary>
    public static Version ParseVersion(string value)
    {
        if (!Version.TryParse(value.Trim().Split('-', '+')[0], out var version))
        {
            throw new InvalidOperationException("Invalid launcher version: " + value);
        }

        return version;
    }

    private static string GetExecutingVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Ignores all errors, so the verification exception thrown afterwards is the one the caller
    /// sees.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
