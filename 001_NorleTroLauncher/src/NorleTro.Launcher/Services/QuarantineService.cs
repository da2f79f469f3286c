/*
 * Summarises, opens and empties the quarantine folder of an install layout. The constructor fixes
 * two bounds, the install root with a trailing separator and the quarantine folder, and throws at
 * once if the quarantine is not inside the root. Every entry visited by the scan and delete walks
 * passes EnsureAllowed first. Reparse-point directories are neither counted nor descended into.
 */
using System.Diagnostics;

namespace NorleTro.Launcher.Services;

/// <summary>
/// Owns all quarantine filesystem access. Paths are constrained to the installed NorleTro
/// tree and reparse points are opened/deleted as links without following their targets.
/// </summary>
public sealed class QuarantineService
{
    private readonly string _quarantineDirectory;
    private readonly string _allowedRoot;

    public QuarantineService(InstallLayout? layout = null)
    {
        var resolved = layout ?? InstallLayout.Default;
        // Ending the root with a separator makes the prefix test reject siblings such as
        // NorleTroBackup.
        _allowedRoot = Path.GetFullPath(resolved.RootDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        _quarantineDirectory = Path.GetFullPath(resolved.QuarantineDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        EnsureAllowed(_quarantineDirectory);
    }

    public QuarantineSummary GetSummary()
    {
        // A missing quarantine reports zero files and zero bytes.
        if (!Directory.Exists(_quarantineDirectory))
        {
            return new QuarantineSummary(0, 0, _quarantineDirectory);
        }

        var files = 0;
        long bytes = 0;
        ScanDirectory(_quarantineDirectory, ref files, ref bytes);
        return new QuarantineSummary(files, bytes, _quarantineDirectory);
    }

    public void OpenDirectory()
    {
        Directory.CreateDirectory(_quarantineDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            ArgumentList = { _quarantineDirectory },
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Removes everything inside the quarantine but keeps the quarantine folder itself.
    /// </summary>
    public void DeleteAll()
    {
        if (!Directory.Exists(_quarantineDirectory))
        {
            return;
        }

        foreach (var item in Directory.EnumerateFileSystemEntries(_quarantineDirectory))
        {
            DeleteEntry(item);
        }
    }

    /// <summary>
    /// Counts files and adds their lengths through the ref totals. Directory links are skipped
    /// entirely, and a file whose length cannot be read is still counted but adds no bytes.
    /// </summary>
    private void ScanDirectory(string directory, ref int files, ref long bytes)
    {
        foreach (var item in Directory.EnumerateFileSystemEntries(directory))
        {
            EnsureAllowed(item);
            var info = new FileInfo(item);
            var attributes = info.Attributes;
            if ((attributes & FileAttributes.Directory) != 0)
            {
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                {
                    ScanDirectory(item, ref files, ref bytes);
                }
            }
            else
            {
                files += 1;
                try { bytes += info.Length; }
                catch { }
            }
        }
    }

    private void DeleteEntry(string path)
    {
        EnsureAllowed(path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0)
        {
            // Only real directories are emptied first; a link directory is deleted as the link
            // itself.
            if ((attributes & FileAttributes.ReparsePoint) == 0)
            {
                foreach (var item in Directory.EnumerateFileSystemEntries(path))
                {
                    DeleteEntry(item);
                }
            }

            Directory.Delete(path, recursive: false);
        }
        else
        {
            // Read-only is cleared so that File.Delete does not fail on it.
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
    }

    private void EnsureAllowed(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // A path passes only if it is under the install root and is either the quarantine folder
        // or beneath it; the separator suffix keeps a sibling such as Quarantine2 out.
        if (!fullPath.StartsWith(_allowedRoot, StringComparison.OrdinalIgnoreCase) ||
            (!fullPath.Equals(_quarantineDirectory, StringComparison.OrdinalIgnoreCase) &&
            !fullPath.StartsWith(_quarantineDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Refusing to access a path outside the NorleTro quarantine.");
        }
    }
}
