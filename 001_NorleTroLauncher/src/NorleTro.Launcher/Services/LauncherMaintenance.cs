/*
 * Uninstalls the per-user launcher using two processes. ConfirmAndStartUninstall runs in the
 * installed launcher. After a Yes answer, it copies its own executable into a new temp folder and
 * starts that copy with --uninstall-helper and its own process id. The copy runs
 * RunUninstallHelper, which waits for the original process to end and checks the install root
 * against LocalAppData\Programs\NorleTro. It then removes the shortcuts and the uninstall registry
 * key, and deletes the install tree through SafeDeleteInstallTree. The helper and the tree
 * deletion each check the root on their own, so either check alone refuses a different location.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace NorleTro.Launcher.Services;

public static class LauncherMaintenance
{
    /// <summary>
    /// Per-user uninstall entry under HKEY_CURRENT_USER; RunUninstallHelper removes this whole
    /// subtree and ignores it if it is absent.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorleTroLauncher";

    /// <summary>
    /// Returns false when the user declines and true once the helper process has started; throws
    /// when not run from the installed launcher path or when the helper fails to start.
    /// </summary>
    public static bool ConfirmAndStartUninstall()
    {
        // No is the default button, so pressing Enter cancels.
        var confirm = MessageBox.Show(
            "Remove NorleTro and its local game files from this PC?\n\nYour characters and account are stored on the server and are not deleted.",
            "Uninstall NorleTro",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return false;
        }

        var currentPath = Path.GetFullPath(Application.ExecutablePath);
        var installedPath = Path.GetFullPath(Path.Combine(
            InstallPaths.LauncherDirectory,
            "NorleTro.Launcher.exe"));
        // Comparison ignores case because Windows paths do; running from any other copy stops here
        // before anything is copied or started.
        if (!string.Equals(currentPath, installedPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Uninstall must be started from the installed NorleTro launcher.");
        }

        // A new GUID folder per run means an older helper copy left in temp never collides with
        // this one.
        var helperDirectory = Path.Combine(
            Path.GetTempPath(),
            "NorleTro",
            $"uninstall-{Guid.NewGuid():N}");
        Directory.CreateDirectory(helperDirectory);
        var helperPath = Path.Combine(helperDirectory, "NorleTro.Launcher.Uninstall.exe");
        // The helper runs from this copy outside the install tree, so the launcher executable
        // inside the tree is not held open while the tree is deleted.
        File.Copy(currentPath, helperPath, overwrite: true);

        var startInfo = new ProcessStartInfo
        {
            FileName = helperPath,
            WorkingDirectory = helperDirectory,
            UseShellExecute = true
        };
        startInfo.ArgumentList.Add("--uninstall-helper");
        startInfo.ArgumentList.Add("--source-process-id");
        // The helper waits on this id before deleting anything, which gives this process time to
        // exit.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("The NorleTro uninstaller did not start.");
        }

        return true;
    }

    /// <summary>
    /// Every failure, including a timeout waiting for the launcher or a root mismatch, ends in an
    /// error message box rather than an exception to the caller.
    /// </summary>
    public static void RunUninstallHelper(int? sourceProcessId)
    {
        try
        {
            WaitForSourceProcess(sourceProcessId);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var expectedRoot = Path.GetFullPath(Path.Combine(localAppData, "Programs", "NorleTro"));
            if (!string.Equals(
                expectedRoot,
                Path.GetFullPath(InstallPaths.RootDirectory),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The NorleTro install location could not be validated.");
            }

            // Shortcuts and the registry key are removed before the tree, so a failure while
            // deleting the tree leaves them already gone.
            DeleteFileIfPresent(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "NorleTro.lnk"));
            DeleteFileIfPresent(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                "NorleTro.lnk"));
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            SafeDeleteInstallTree(expectedRoot);

            MessageBox.Show(
                "NorleTro was removed from this PC. Your server-side characters and account were not deleted.",
                "NorleTro Uninstall",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "NorleTro could not be fully removed.\n\n" + ex.Message,
                "Uninstall Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Deletes only when root resolves to exactly LocalAppData\Programs\NorleTro. Trailing
    /// separators are trimmed on both sides, so a path given as ...\NorleTro\ still matches. A
    /// missing directory returns without error.
    /// </summary>
    internal static void SafeDeleteInstallTree(string root)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var allowedRoot = Path.GetFullPath(Path.Combine(localAppData, "Programs", "NorleTro"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!string.Equals(candidate, allowedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Refusing to delete an unexpected install directory.");
        }

        if (!Directory.Exists(candidate))
        {
            return;
        }

        // The separator suffix stops a sibling such as ...\NorleTroOld from passing the prefix
        // test in the recursive walk.
        var allowedPrefix = candidate + Path.DirectorySeparatorChar;
        DeleteDirectoryWithoutFollowingLinks(candidate, allowedPrefix);
    }

    /// <summary>
    /// Walks depth first, emptying each directory before deleting it non-recursively. It throws at
    /// the first entry whose full path does not start with allowedRoot.
    /// </summary>
    private static void DeleteDirectoryWithoutFollowingLinks(string directory, string allowedRoot)
    {
        foreach (var item in Directory.EnumerateFileSystemEntries(directory))
        {
            var fullPath = Path.GetFullPath(item);
            if (!fullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Refusing to delete a path outside the install directory.");
            }

            var attributes = File.GetAttributes(fullPath);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                // A junction or directory symlink is removed as a link; deleting it
                // non-recursively leaves the target's contents untouched.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(fullPath, recursive: false);
                }
                else
                {
                    DeleteDirectoryWithoutFollowingLinks(fullPath, allowedRoot);
                }
            }
            else
            {
                // Read-only is cleared first because File.Delete refuses read-only files.
                File.SetAttributes(fullPath, attributes & ~FileAttributes.ReadOnly);
                File.Delete(fullPath);
            }
        }

        // Runs after all children are gone; on the outermost call this removes the install root
        // itself.
        Directory.Delete(directory, recursive: false);
    }

    /// <summary>
    /// Returns at once when there is no id or when the id is this process's own.
    /// Process.GetProcessById throws ArgumentException when no such process is running, and that
    /// case is treated as already exited.
    /// </summary>
    private static void WaitForSourceProcess(int? processId)
    {
        if (processId is null || processId == Environment.ProcessId)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(processId.Value);
            // SpinUntil polls HasExited for up to 30,000 ms.
            if (!SpinWait.SpinUntil(() => process.HasExited, 30_000))
            {
                throw new TimeoutException("The launcher did not close within 30 seconds.");
            }
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Best effort: any error, such as a locked shortcut, is ignored.
    /// </summary>
    private static void DeleteFileIfPresent(string path)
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
