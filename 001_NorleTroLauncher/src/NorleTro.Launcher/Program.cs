/*
 * Routes the launch by its arguments. The uninstall helper and uninstall requests run and exit;
 * otherwise a single-instance guard admits one launcher, which runs the main form with the parsed
 * game arguments and the repair and return flags.
 */
using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        LauncherOptions options = LauncherOptions.Parse(args);
        if (options.UninstallHelper)
        {
            LauncherMaintenance.RunUninstallHelper(options.SourceProcessId);
            return;
        }

        if (options.Uninstall)
        {
            try
            {
                LauncherMaintenance.ConfirmAndStartUninstall();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Uninstall Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        using LauncherInstanceGuard? instanceGuard = LauncherInstanceGuard.TryAcquire();
        // Another launcher holds the guard, so this process brings that window forward and exits.
        if (instanceGuard is null)
        {
            LauncherInstanceGuard.ActivateExistingWindow();
            return;
        }

        LauncherUpdateService.CleanupDownloadedSetupAsync();
        Application.Run(new MainForm(options.GameArguments, options.ForceRepair, options.ReturnFromGame));
    }
}
