/*
 * Keeps a local game install in step with a release channel: it checks the installed build against
 * the channel, then replaces it either from a full archive or by reusing unchanged files and
 * downloading only the changed ones. Both update paths follow the same order. They validate
 * release identity, build a complete tree in the staging directory, verify every staged file
 * against the build manifest, copy player runtime data in, swap staging into place while the old
 * tree moves to the rollback directory, and record the verified install. A failure after the swap
 * has begun moves the rollback tree back. IntegrityService supplies manifest validation, path
 * resolution, hashing and the record of the last verified install.
 */
using System.IO.Compression;
using System.Text.Json;

namespace NorleTro.Launcher.Services;

/// <summary>
/// Result of CheckInstallationAsync. BuildManifest is always the remote manifest fetched for the
/// artifact, so a caller can pass it straight to one of the update methods.
/// </summary>
public sealed record InstallationCheck(
    bool NeedsRepair,
    bool FullVerificationPerformed,
    int QuarantinedFileCount,
    string Detail,
    BuildManifest BuildManifest);

public sealed class UpdateService
{
    /// <summary>
    /// Relative path of the build manifest carried inside a release archive. Extraction exempts it
    /// from the per-file manifest listing, and verification hashes it against the channel's
    /// expected manifest hash.
    /// </summary>
    private const string EmbeddedManifestPath = "manifest/norletro-build-manifest.json";
    /// <summary>
    /// 512 MiB of headroom, added to every free-space requirement on top of the archive and
    /// unpacked runtime sizes.
    /// </summary>
    private const long MinimumFreeSpaceReserveBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Incremental updates are only worthwhile while the changed payload is a
    /// small majority of the new release. Above that threshold the single
    /// sequential archive download moves less data than many small per-file
    /// requests, so the archive path is used instead.
    /// </summary>
    private const double IncrementalDownloadShareLimit = 0.6;

    /// <summary>
    /// Source of build manifests, archives and per-file content downloads.
    /// </summary>
    private readonly ReleaseChannelClient _client;
    /// <summary>
    /// Supplies every directory the update moves between: temp, state, staging, rollback and the
    /// live game directory.
    /// </summary>
    private readonly InstallLayout _layout;
    /// <summary>
    /// Built over the same layout, so its verification and install records see the same directories
    /// as the update steps.
    /// </summary>
    private readonly IntegrityService _integrity;

    public UpdateService(
        ReleaseChannelClient client,
        InstallLayout? layout = null,
        TimeProvider? timeProvider = null)
    {
        _client = client;
        _layout = layout ?? InstallLayout.Default;
        _integrity = new IntegrityService(_layout, timeProvider);
    }

    /// <summary>
    /// Reads the installed version from the current version file, falling back
    /// to the legacy version file when the current one is absent.
    /// </summary>
    public string ReadLocalVersion()
    {
        // The current file is tried first. The legacy file is read only when the current one does
        // not exist. An empty string means neither exists, and callers treat that as a version
        // mismatch.
        foreach (string versionFile in new[] { _layout.CurrentVersionFile, _layout.LegacyCurrentVersionFile })
        {
            try
            {
                if (File.Exists(versionFile))
                    return File.ReadAllText(versionFile).Trim();
            }
            catch
            {
                // A transient read failure must not masquerade as a missing
                // install, which would trigger a needless full repair.
                throw;
            }
        }

        return "";
    }

    /// <summary>
    /// Decides whether a repair or update is needed. Cheap checks come first: a missing executable,
    /// or a version that differs from the channel's latest, returns NeedsRepair without touching
    /// the payload. Only a matching version pays for the hash-based verification in
    /// IntegrityService.
    /// </summary>
    public async Task<InstallationCheck> CheckInstallationAsync(
        ReleaseChannelManifest channel,
        ReleaseArtifact artifact,
        bool forceFullVerification,
        CancellationToken cancellationToken)
    {
        // The remote manifest is fetched and identity-checked before any local inspection. A
        // mismatched channel, artifact and manifest therefore fails even for an install that would
        // otherwise be reported healthy.
        var remote = await _client.FetchBuildManifestAsync(artifact, cancellationToken).ConfigureAwait(false);
        ValidateReleaseIdentity(channel, artifact, remote);

        string localVersion = ReadLocalVersion();
        string executable = _layout.ResolveGameExecutable();
        if (!File.Exists(executable))
        {
            return new InstallationCheck(
                NeedsRepair: true,
                FullVerificationPerformed: false,
                QuarantinedFileCount: 0,
                "A new or repaired game payload is required.",
                remote);
        }

        // An empty local version also lands here. IsChannelRollback returns false for it, so a
        // missing version file leads to a repair rather than a refusal.
        if (!localVersion.Equals(channel.LatestVersion, StringComparison.OrdinalIgnoreCase))
        {
            if (IsChannelRollback(localVersion, channel.LatestVersion))
            {
                throw new InvalidOperationException(
                    $"Release channel rollback refused: installed {localVersion} is newer than production release {channel.LatestVersion}. " +
                    "The verified installed client remains available for offline play while the release channel is repaired.");
            }

            return new InstallationCheck(
                NeedsRepair: true,
                FullVerificationPerformed: false,
                QuarantinedFileCount: 0,
                "A new or repaired game payload is required.",
                remote);
        }

        // The versions match, so only file contents can be wrong. The verification result decides
        // NeedsRepair, and its detail and quarantine count are passed through unchanged.
        var full = await _integrity.VerifyAndReconcileAsync(
            remote,
            artifact.BuildManifestSha256,
            forceFullVerification,
            true,
            cancellationToken).ConfigureAwait(false);

        return new InstallationCheck(
            !full.IsHealthy,
            full.FullVerificationPerformed,
            full.QuarantinedFileCount,
            full.Detail,
            remote);
    }

    /// <summary>
    /// A legitimate release always moves the channel forward, so an installed
    /// version that is newer than the advertised production release means the
    /// channel document was rolled back, replaced, or corrupted. Updating would
    /// replace a verified build with an older one, so the caller must refuse to
    /// touch the install. Versions that cannot be compared are never treated as
    /// rollbacks; the tampered-install path still handles those.
    /// </summary>
    public static bool IsChannelRollback(string installedVersion, string channelVersion)
    {
        // Blank or equal strings are not rollbacks. Equality is case-insensitive here, so
        // "1.0.0-RC" and "1.0.0-rc" return false before any parsing.
        if (string.IsNullOrWhiteSpace(installedVersion) || string.IsNullOrWhiteSpace(channelVersion) ||
            installedVersion.Equals(channelVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryParseReleaseCore(installedVersion, out int[] installed) ||
            !TryParseReleaseCore(channelVersion, out int[] channel))
        {
            return false;
        }

        // Both arrays have four slots, with missing components left at zero, so "1.2" compares as
        // 1.2.0.0. Example: installed "1.3.0-beta" against channel "1.2.9" parses to [1,3,0,0] and
        // [1,2,9,0]; index 1 differs and 3 > 2, so it is a rollback. "1.2" against "1.10" gives 2
        // < 10, so it is not.
        for (int index = 0; index < installed.Length; index++)
        {
            if (installed[index] != channel[index])
                return installed[index] > channel[index];
        }

        // All four components are equal, as with "1.2" against "1.2.0", so this is not a rollback.
        return false;
    }

    /// <summary>
    /// Parses the dotted numeric core of a release version, ignoring any
    /// pre-release or build metadata suffix.
    /// </summary>
    private static bool TryParseReleaseCore(string value, out int[] components)
    {
        // Always four slots, so callers can compare the arrays index by index however many parts
        // the string had.
        components = new int[4];
        string core = value.Trim();
        // Everything from the first '-' or '+' is dropped, so "2.1.0-rc.1" and "2.1.0+abc" both
        // parse as 2.1.0.
        int suffix = core.IndexOfAny(new[] { '-', '+' });
        if (suffix >= 0)
            core = core[..suffix];

        string[] parts = core.Split('.');
        // One to four dotted parts are accepted, so "1.2.3.4.5" fails. An empty string splits into
        // one empty part, which the loop rejects.
        if (parts.Length is < 1 or > 4)
            return false;

        for (int index = 0; index < parts.Length; index++)
        {
            // The ASCII-digit check rejects signs, spaces and non-ASCII digits that int.TryParse
            // would accept. TryParse still fails on values above int.MaxValue, so an oversized
            // part makes the whole version uncomparable.
            if (parts[index].Length == 0 || !parts[index].All(char.IsAsciiDigit) ||
                !int.TryParse(parts[index], out components[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reports whether this install has a fully verified payload to return to.
    /// A download, extraction, or activation failure can leave the NorleTro
    /// directory absent or partially written, so failure recovery must be able
    /// to distinguish "recover the previous client" from "there is nothing to
    /// play yet" before it tries to launch.
    /// </summary>
    public bool HasRecordedInstallation() => _integrity.HasRecordedInstallation();

    /// <summary>
    /// Full-archive update. The archive is downloaded to a .partial file in the temp directory and
    /// checked for exact size and SHA-256 before anything is extracted. The live game directory is
    /// untouched until ActivateStagedPayload runs. After success, the previous tree stays in the
    /// rollback directory until the next update clears it.
    /// </summary>
    public async Task ApplyUpdateAsync(
        ReleaseChannelManifest channel,
        ReleaseArtifact artifact,
        BuildManifest buildManifest,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The identity check runs with the manifest actually being installed, so one that
        // disagrees with the channel or artifact fails before any download.
        ValidateReleaseIdentity(channel, artifact, buildManifest);
        Directory.CreateDirectory(_layout.TempDirectory);
        Directory.CreateDirectory(_layout.StateDirectory);

        string partialPath = Path.Combine(_layout.TempDirectory, artifact.FileName + ".partial");
        // Leftover staging and rollback trees from an interrupted attempt are cleared first, so
        // they cannot mix with this update.
        TryDeleteDirectory(_layout.StagingDirectory);
        TryDeleteDirectory(_layout.RollbackDirectory);
        // Runs before the download and counts the bytes of any existing partial file, so a
        // shortfall is reported without transferring anything.
        EnsureAvailableDiskSpace(artifact, buildManifest, partialPath);

        progress?.Report(new UpdateProgress("Downloading update...", 0, artifact.SizeBytes));
        // Maps the client's raw byte counts onto UpdateProgress, using the artifact size when the
        // download reports no total.
        var downloadProgress = new Progress<(long Received, long? Total)>(report =>
            progress?.Report(new UpdateProgress(
                "Downloading update...",
                report.Received,
                report.Total ?? artifact.SizeBytes)));

        await _client.DownloadFileAsync(artifact.FileName, partialPath, downloadProgress, cancellationToken).ConfigureAwait(false);

        var downloadedSize = new FileInfo(partialPath).Length;
        // The size comparison is cheap and catches a truncated or oversized download before the
        // file is hashed.
        if (downloadedSize != artifact.SizeBytes)
        {
            throw new InvalidOperationException($"Download size mismatch. Expected {artifact.SizeBytes}, got {downloadedSize}.");
        }

        progress?.Report(new UpdateProgress("Verifying download...", artifact.SizeBytes, artifact.SizeBytes));
        var archiveSha = await IntegrityService.ComputeSha256HexAsync(partialPath, cancellationToken).ConfigureAwait(false);
        // A hash mismatch deletes the partial file, so the next attempt does not start from
        // corrupt bytes.
        if (!archiveSha.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(partialPath);
            throw new InvalidOperationException("The downloaded game archive failed its SHA-256 integrity check.");
        }

        RecreateDirectory(_layout.StagingDirectory);
        // Set only after ActivateStagedPayload returns. Failures before that point leave the live
        // game directory in place, and ActivateStagedPayload undoes a failure inside itself.
        bool activationStarted = false;
        try
        {
            progress?.Report(new UpdateProgress("Staging update...", artifact.SizeBytes, artifact.SizeBytes));
            // Extraction checks every entry against the manifest's file list and sizes, and then
            // the staged tree is hashed file by file. Data preservation and activation happen only
            // after both pass.
            ExtractZipSafely(partialPath, _layout.StagingDirectory, buildManifest);
            await VerifyStagedPayloadAsync(_layout.StagingDirectory, buildManifest, artifact.BuildManifestSha256, cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new UpdateProgress("Preserving local settings...", artifact.SizeBytes, artifact.SizeBytes));
            // Runs after verification, so the copied save and settings files are not part of the
            // hash check.
            PreserveRuntimeData(_layout.GameDirectory, _layout.StagingDirectory, cancellationToken);

            progress?.Report(new UpdateProgress("Activating update...", artifact.SizeBytes, artifact.SizeBytes));
            ActivateStagedPayload();
            activationStarted = true;

            // If recording the verified install fails, the catch below still moves the old tree
            // back, because activationStarted is already true.
            await _integrity.RecordVerifiedInstallAsync(buildManifest, artifact.BuildManifestSha256, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            if (activationStarted)
                RestoreRollbackIfRequired();
            throw;
        }
        finally
        {
            // After a successful activation the staging directory has already been moved away, so
            // this removes only a failed or unused staging tree. The partial archive is removed in
            // every outcome.
            TryDeleteDirectory(_layout.StagingDirectory);
            TryDeleteFile(partialPath);
        }

        progress?.Report(new UpdateProgress("Update complete.", artifact.SizeBytes, artifact.SizeBytes));
    }

    /// <summary>
    /// Computes the smallest download that brings an existing install up to a
    /// new build manifest, or <c>null</c> when incremental repair cannot apply.
    /// A file is reusable only when its old and new hashes match AND its local
    /// copy still has the manifest size, because the version marker is a weak
    /// signal and size is the cheap first filter for tampering.
    /// </summary>
    public IncrementalUpdatePlan? TryPlanIncrementalUpdate(ReleaseArtifact artifact, BuildManifest buildManifest)
    {
        // Incremental planning needs the previously recorded install and its cached build
        // manifest. Without either, null sends the caller to the full archive.
        if (!HasRecordedInstallation())
            return null;

        BuildManifest? recorded;
        try
        {
            recorded = JsonSerializer.Deserialize<BuildManifest>(File.ReadAllText(_layout.CachedBuildManifestFile));
        }
        catch
        {
            // An unreadable or malformed cached manifest is treated as no basis for reuse rather
            // than as an error.
            return null;
        }

        if (recorded is null)
            return null;

        Dictionary<string, RuntimeFileManifestEntry> current;
        Dictionary<string, RuntimeFileManifestEntry> previous;
        try
        {
            // Both manifests must pass validation; if either throws, incremental repair is
            // abandoned.
            current = IntegrityService.ValidateManifest(buildManifest);
            previous = IntegrityService.ValidateManifest(recorded);
        }
        catch
        {
            return null;
        }

        var required = new List<RuntimeFileManifestEntry>();
        var reusable = new List<RuntimeFileManifestEntry>();
        foreach (var pair in current)
        {
            var entry = pair.Value;
            // A file is a reuse candidate only when both manifests hold the same key with the same
            // hash, compared case-insensitively.
            bool reusableFile = previous.TryGetValue(pair.Key, out var old) &&
                                old.Sha256.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);

            if (reusableFile)
            {
                string localPath = IntegrityService.ResolveManagedPath(_layout.GameDirectory, pair.Key);
                var info = new FileInfo(localPath);
                // The on-disk copy must still exist at the expected size. A candidate that fails
                // this falls through and is downloaded, and reused contents are hashed later by
                // VerifyStagedPayloadAsync.
                if (info.Exists && info.Length == entry.SizeBytes)
                {
                    reusable.Add(entry);
                    continue;
                }
            }

            required.Add(entry);
        }

        // Both lists are empty only when the new manifest lists no files.
        if (required.Count == 0 && reusable.Count == 0)
            return null;

        long downloadBytes = required.Sum(entry => entry.SizeBytes);
        // Example: a 1,000 MB archive allows up to 600 MB of required files, so 700 MB of changed
        // files returns null and the full archive is used. A non-positive artifact size skips this
        // limit.
        if (artifact.SizeBytes > 0 && downloadBytes > artifact.SizeBytes * IncrementalDownloadShareLimit)
            return null;

        return new IncrementalUpdatePlan(reusable, required, downloadBytes);
    }

    /// <summary>
    /// Repairs a verified install by reusing every byte the new build shares
    /// with the old one and downloading only what changed, while still staging
    /// and fully verifying the complete runtime tree before the atomic swap.
    /// </summary>
    public async Task ApplyIncrementalUpdateAsync(
        ReleaseChannelManifest channel,
        ReleaseArtifact artifact,
        BuildManifest buildManifest,
        IncrementalUpdatePlan plan,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateReleaseIdentity(channel, artifact, buildManifest);
        Directory.CreateDirectory(_layout.TempDirectory);
        Directory.CreateDirectory(_layout.StateDirectory);
        TryDeleteDirectory(_layout.StagingDirectory);
        TryDeleteDirectory(_layout.RollbackDirectory);
        // Staging starts empty and is filled from two sources: copies of reusable installed files
        // and freshly downloaded changed files.
        RecreateDirectory(_layout.StagingDirectory);
        // One scratch file is reused for every download. It is cleared before each file and
        // removed in the finally block.
        string scratchPath = Path.Combine(_layout.TempDirectory, "incremental.part");
        bool activationStarted = false;

        try
        {
            progress?.Report(new UpdateProgress("Reusing installed files...", 0, plan.DownloadBytes));
            // Files are copied, not moved, so the live install stays complete and playable until
            // activation.
            foreach (var entry in plan.ReusableFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string source = IntegrityService.ResolveManagedPath(_layout.GameDirectory, entry.Path);
                string destination = IntegrityService.ResolveManagedPath(_layout.StagingDirectory, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, overwrite: true);
            }

            long received = 0;
            foreach (var entry in plan.RequiredFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string fileName = Path.GetFileName(entry.Path);
                progress?.Report(new UpdateProgress("Downloading " + fileName + "...", received, plan.DownloadBytes));

                TryDeleteFile(scratchPath);
                // The byte count before this file is captured on each iteration, and the callback
                // adds the file's own progress to it. Example: with 300 bytes planned and 100
                // already done, a report of 50 shows 150. Math.Min keeps the value from passing
                // the total.
                long completedBytes = received;
                var fileProgress = new Progress<(long BytesReceived, long? TotalBytes)>(report => progress?.Report(
                    new UpdateProgress(
                        "Downloading " + fileName + "...",
                        Math.Min(plan.DownloadBytes, completedBytes + report.BytesReceived),
                        plan.DownloadBytes)));

                // Content is requested by its SHA-256, and size and hash are then checked locally
                // before the file is accepted into staging.
                await _client.DownloadContentAsync(entry.Sha256, scratchPath, fileProgress, cancellationToken)
                    .ConfigureAwait(false);

                var downloaded = new FileInfo(scratchPath);
                if (!downloaded.Exists || downloaded.Length != entry.SizeBytes)
                {
                    throw new InvalidOperationException(
                        $"Update file {entry.Path} was {(downloaded.Exists ? downloaded.Length : 0)} bytes, expected {entry.SizeBytes}.");
                }

                string downloadedSha = await IntegrityService.ComputeSha256HexAsync(scratchPath, cancellationToken)
                    .ConfigureAwait(false);
                if (!downloadedSha.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Update file " + entry.Path + " failed its SHA-256 integrity check.");
                }

                string destination = IntegrityService.ResolveManagedPath(_layout.StagingDirectory, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // A downloaded file is moved to its final staged name only after both checks pass.
                File.Move(scratchPath, destination, overwrite: true);
                received += entry.SizeBytes;
            }

            progress?.Report(new UpdateProgress("Verifying update...", plan.DownloadBytes, plan.DownloadBytes));
            // The incremental path has no archive to carry the embedded manifest, so the manifest
            // file is downloaded into the same staged location. VerifyStagedPayloadAsync then
            // checks its hash against the channel value and re-hashes every reused copy that
            // planning only size-checked.
            await _client.DownloadFileAsync(artifact.BuildManifestFileName,
                IntegrityService.ResolveManagedPath(_layout.StagingDirectory, EmbeddedManifestPath), null, cancellationToken).ConfigureAwait(false);
            await VerifyStagedPayloadAsync(_layout.StagingDirectory, buildManifest, artifact.BuildManifestSha256, cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new UpdateProgress("Preserving local settings...", plan.DownloadBytes, plan.DownloadBytes));
            PreserveRuntimeData(_layout.GameDirectory, _layout.StagingDirectory, cancellationToken);

            progress?.Report(new UpdateProgress("Activating update...", plan.DownloadBytes, plan.DownloadBytes));
            ActivateStagedPayload();
            activationStarted = true;

            await _integrity.RecordVerifiedInstallAsync(buildManifest, artifact.BuildManifestSha256, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Same recovery rule as the full update: only a swap that has completed is undone
            // here.
            if (activationStarted)
                RestoreRollbackIfRequired();
            throw;
        }
        finally
        {
            TryDeleteDirectory(_layout.StagingDirectory);
            TryDeleteFile(scratchPath);
        }

        progress?.Report(new UpdateProgress("Update complete.", plan.DownloadBytes, plan.DownloadBytes));
    }

    /// <summary>
    /// Without a manifest, entries are still checked for path traversal and duplicates. Any file
    /// list and any sizes are accepted, and no embedded manifest is required.
    /// </summary>
    public static void ExtractZipSafely(string zipPath, string destinationDirectory)
    {
        ExtractZipSafely(zipPath, destinationDirectory, manifest: null);
    }

    /// <summary>
    /// The space needed is the archive bytes still to arrive, plus the sum of the manifest's
    /// runtime file sizes, plus the reserve, all in checked arithmetic.
    /// </summary>
    public static long CalculateRequiredFreeSpaceBytes(
        ReleaseArtifact artifact,
        BuildManifest buildManifest,
        long existingPartialBytes)
    {
        try
        {
            long runtimeBytes = IntegrityService.ValidateManifest(buildManifest).Values
                .Aggregate(0L, (total, entry) => checked(total + entry.SizeBytes));

            // An existing partial file is subtracted only when it is non-empty and smaller than
            // the archive. Example: a 2 GiB archive, 1 GiB partial and 5 GiB runtime give 2 − 1 +
            // 5 + 0.5 = 6.5 GiB. A partial of 2 GiB or more counts as 0, giving 7.5 GiB.
            long remainingArchiveBytes = existingPartialBytes > 0 && existingPartialBytes < artifact.SizeBytes
                ? existingPartialBytes
                : 0;
            return checked(artifact.SizeBytes - remainingArchiveBytes + runtimeBytes + MinimumFreeSpaceReserveBytes);
        }
        catch (OverflowException)
        {
            // Overflow from absurd size metadata becomes an InvalidOperationException, like the
            // other update failures.
            throw new InvalidOperationException("Release size metadata exceeds the launcher safety limit.");
        }
    }

    /// <summary>
    /// With a manifest, the archive must hold exactly the listed files at their listed sizes plus
    /// the embedded manifest. Extraction is one pass and stops at the first bad entry, leaving
    /// partial output for the caller to discard.
    /// </summary>
    public static void ExtractZipSafely(string zipPath, string destinationDirectory, BuildManifest? manifest)
    {
        Directory.CreateDirectory(destinationDirectory);
        // The full path gets exactly one trailing separator, so the prefix check cannot accept a
        // sibling such as "Staging2" for "Staging".
        string destinationFull = Path.GetFullPath(destinationDirectory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var expectedFiles = manifest is null
            ? null
            : IntegrityService.ValidateManifest(manifest);
        // Case-insensitive, so "Bin/A.dll" and "bin/a.dll" count as the same path.
        var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Backslashes become forward slashes and a trailing slash is dropped before
            // normalizing.
            string entryPath = entry.FullName.Replace('\\', '/').TrimEnd('/');
            // An empty Name marks a directory entry. It is created after the same traversal check
            // but does not count as an extracted file.
            if (string.IsNullOrEmpty(entry.Name))
            {
                if (string.IsNullOrEmpty(entryPath))
                    continue;

                string normalizedDirectory = IntegrityService.NormalizeRelativePath(entryPath);
                string directoryPath = Path.GetFullPath(Path.Combine(destinationDirectory, normalizedDirectory));
                EnsureUnderDestination(directoryPath, destinationFull);
                Directory.CreateDirectory(directoryPath);
                continue;
            }

            string relativePath = IntegrityService.NormalizeRelativePath(entryPath);
            // A duplicate is rejected rather than letting a later entry shadow an earlier one.
            if (!extracted.Add(relativePath))
                throw new InvalidOperationException("Archive contains a duplicate path: " + relativePath);

            // Every file except the embedded manifest must be listed, and its uncompressed length
            // must match the listed size.
            if (expectedFiles is not null && !relativePath.Equals(
                    EmbeddedManifestPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                if (!expectedFiles.TryGetValue(relativePath, out var expected) || expected.SizeBytes != entry.Length)
                    throw new InvalidOperationException("Archive contains an unlisted or wrong-sized file: " + relativePath);
            }
            else if (expectedFiles is not null && entry.Length > 64L * 1024L * 1024L)
            {
                // Reached only for the embedded manifest, which has no manifest entry of its own.
                // A 64 MiB cap bounds it before it is read.
                throw new InvalidOperationException("The embedded build manifest exceeds the launcher safety limit.");
            }

            string destinationPath = Path.GetFullPath(Path.Combine(destinationDirectory, relativePath));
            EnsureUnderDestination(destinationPath, destinationFull);

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            // overwrite: false is a second guard against writing the same path twice.
            entry.ExtractToFile(destinationPath, overwrite: false);
        }

        if (expectedFiles is not null)
        {
            // After the pass, a listed file that never appeared or a missing embedded manifest
            // fails extraction, so a short archive cannot pass as complete.
            string? missing = expectedFiles.Keys.FirstOrDefault(path => !extracted.Contains(path));
            if (missing is not null)
                throw new InvalidOperationException("Archive is missing a manifest file: " + missing);
            if (!extracted.Contains(EmbeddedManifestPath))
                throw new InvalidOperationException("Archive is missing its embedded build manifest.");
        }
    }

    /// <summary>
    /// Checks run outward from the channel's hash. The embedded manifest must hash to the expected
    /// value, and its version and file count must agree with the external manifest. Then every
    /// expected file is checked for size and SHA-256.
    /// </summary>
    private static async Task VerifyStagedPayloadAsync(
        string stagedDirectory,
        BuildManifest externalManifest,
        string expectedManifestSha256,
        CancellationToken cancellationToken)
    {
        string embeddedPath = IntegrityService.ResolveManagedPath(stagedDirectory, EmbeddedManifestPath);
        string embeddedSha = await IntegrityService.ComputeSha256HexAsync(embeddedPath, cancellationToken).ConfigureAwait(false);
        if (!embeddedSha.Equals(expectedManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The embedded build manifest does not match the release channel.");

        string embeddedJson = await File.ReadAllTextAsync(embeddedPath, cancellationToken).ConfigureAwait(false);
        BuildManifest embedded = JsonSerializer.Deserialize<BuildManifest>(embeddedJson)
            ?? throw new InvalidOperationException("The embedded build manifest is invalid.");
        // Only version and file count are compared here; the per-file checks use the external
        // manifest's entries.
        if (!embedded.Version.Equals(externalManifest.Version, StringComparison.OrdinalIgnoreCase) ||
            embedded.RuntimeFiles.Count != externalManifest.RuntimeFiles.Count)
        {
            throw new InvalidOperationException("The embedded and external build manifests disagree.");
        }

        var expectedFiles = IntegrityService.ValidateManifest(externalManifest);
        foreach (var pair in expectedFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = IntegrityService.ResolveManagedPath(stagedDirectory, pair.Key);
            var info = new FileInfo(path);
            // Size is checked before hashing, so a wrong-sized file fails without being read in
            // full.
            if (!info.Exists || info.Length != pair.Value.SizeBytes)
                throw new InvalidOperationException("Staged file is missing or wrong-sized: " + pair.Key);
            string sha = await IntegrityService.ComputeSha256HexAsync(path, cancellationToken).ConfigureAwait(false);
            if (!sha.Equals(pair.Value.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Staged file failed SHA-256 verification: " + pair.Key);
        }
    }

    private static void ValidateReleaseIdentity(
        ReleaseChannelManifest channel,
        ReleaseArtifact artifact,
        BuildManifest manifest)
    {
        // Both the channel and the manifest must set ServerAuthority.
        if (!channel.ServerAuthority || !manifest.ServerAuthority)
            throw new InvalidOperationException("Release server authority is invalid.");
        // The product name must match exactly, case included. Version, platform and configuration
        // match case-insensitively against the channel and artifact.
        if (!manifest.ProductName.Equals("NorleTro", StringComparison.Ordinal) ||
            !manifest.Version.Equals(channel.LatestVersion, StringComparison.OrdinalIgnoreCase) ||
            !manifest.Platform.Equals(artifact.Platform, StringComparison.OrdinalIgnoreCase) ||
            !manifest.Configuration.Equals(artifact.Configuration, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Release channel, artifact, and build manifest identities do not match.");
        }
    }

    private void EnsureAvailableDiskSpace(ReleaseArtifact artifact, BuildManifest buildManifest, string partialPath)
    {
        // Bytes already in the partial file reduce the requirement, and space is measured on the
        // drive that holds the install root.
        long existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        long required = CalculateRequiredFreeSpaceBytes(artifact, buildManifest, existing);
        var root = Path.GetPathRoot(_layout.RootDirectory)
            ?? throw new InvalidOperationException("The game install drive could not be resolved.");
        long available = new DriveInfo(root).AvailableFreeSpace;
        if (available < required)
        {
            throw new InvalidOperationException(
                $"Not enough free disk space for this update. Free {FormatGigabytes(required)} GB; " +
                $"{FormatGigabytes(available)} GB is available.");
        }
    }

    /// <summary>
    /// Divides by 2^30, so 1,610,612,736 bytes formats as "1.5".
    /// </summary>
    private static string FormatGigabytes(long bytes) => (bytes / 1_073_741_824.0).ToString("0.0");

    private static void PreserveRuntimeData(string currentGameDirectory, string stagedGameDirectory, CancellationToken cancellationToken)
    {
        // Runtime data lives under these fixed relative paths and is carried from the live tree
        // into staging; a path absent from the live tree is skipped.
        string[] runtimeDataPaths =
        {
            "Saved",
            "NorleTro/Saved",
            "Engine/Saved"
        };

        // Paths are the launcher's own runtime constants, never derived from a
        // manifest, so they cannot escape the install root despite not being an
        // enumerated manifest entry.
        foreach (string relativePath in runtimeDataPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string oldPath = IntegrityService.ResolveManagedPath(currentGameDirectory, relativePath);
            if (!Directory.Exists(oldPath))
                continue;

            string stagedPath = IntegrityService.ResolveManagedPath(stagedGameDirectory, relativePath);

            // A new release may ship runtime-data placeholders; the player's saved
            // settings and save data are newer than those, so they win.
            CopyDirectoryWithoutReparsePoints(oldPath, stagedPath, cancellationToken);
        }
    }

    /// <summary>
    /// Recursive copy that skips any reparse point, file or directory, so symbolic links and
    /// junctions are neither followed nor recreated. Regular files overwrite their staged copies.
    /// </summary>
    private static void CopyDirectoryWithoutReparsePoints(string source, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        foreach (string entry in Directory.EnumerateFileSystemEntries(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileAttributes attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;

            string destinationEntry = Path.Combine(destination, Path.GetFileName(entry));
            if (attributes.HasFlag(FileAttributes.Directory))
                CopyDirectoryWithoutReparsePoints(entry, destinationEntry, cancellationToken);
            else
                File.Copy(entry, destinationEntry, overwrite: true);
        }
    }

    /// <summary>
    /// The swap is two renames: live tree to rollback, then staging to live. If the second rename
    /// fails and the live path is still empty, the old tree is renamed back and the error is
    /// rethrown.
    /// </summary>
    private void ActivateStagedPayload()
    {
        // A leftover rollback directory would block the first rename, so it is cleared first.
        TryDeleteDirectory(_layout.RollbackDirectory);
        // No existing game directory means a first install, so nothing is moved aside and there is
        // nothing to restore.
        bool hadExistingGame = Directory.Exists(_layout.GameDirectory);
        if (hadExistingGame)
            Directory.Move(_layout.GameDirectory, _layout.RollbackDirectory);

        try
        {
            Directory.Move(_layout.StagingDirectory, _layout.GameDirectory);
        }
        catch
        {
            if (hadExistingGame && !Directory.Exists(_layout.GameDirectory) && Directory.Exists(_layout.RollbackDirectory))
                Directory.Move(_layout.RollbackDirectory, _layout.GameDirectory);
            throw;
        }
    }

    /// <summary>
    /// Puts the last activated payload back in place after a failed activation,
    /// so a botched update never strands the player without a working client.
    /// </summary>
    private void RestoreRollbackIfRequired()
    {
        // With no rollback directory, as after a first install, there is nothing to restore, and
        // the caller's exception still propagates.
        if (!Directory.Exists(_layout.RollbackDirectory))
            return;

        // The newly activated tree is removed so the rollback can be renamed into its place.
        if (Directory.Exists(_layout.GameDirectory))
            TryDeleteDirectory(_layout.GameDirectory);

        Directory.Move(_layout.RollbackDirectory, _layout.GameDirectory);
    }

    private static void EnsureUnderDestination(string candidatePath, string destinationFull)
    {
        // Example: with destination C:\Game\Staging\, an entry resolving to C:\Game\other.dll
        // lacks the prefix and throws. The comparison is case-insensitive.
        string candidateFull = Path.GetFullPath(candidatePath);
        if (!candidateFull.StartsWith(destinationFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing path traversal entry: " + candidatePath);
    }

    private static void RecreateDirectory(string path)
    {
        // Clears and then creates, so callers get a staging directory without earlier contents
        // whenever the delete succeeds.
        TryDeleteDirectory(path);
        Directory.CreateDirectory(path);
    }

    private static void TryDeleteFile(string path)
    {
        // Swallows every exception, so cleanup here cannot replace an error that is already
        // propagating from a finally block.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best-effort cleanup
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Swallows every exception for the same reason, so a locked or partly deleted tree never
        // hides the original failure.
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
