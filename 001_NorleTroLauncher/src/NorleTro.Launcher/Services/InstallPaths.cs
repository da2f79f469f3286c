namespace NorleTro.Launcher.Services;

public static class InstallPaths
{
    public static string RootDirectory => InstallLayout.Default.RootDirectory;
    public static string LauncherDirectory => Path.Combine(RootDirectory, "Launcher");
    public static string GameDirectory => InstallLayout.Default.GameDirectory;
    public static string StateDirectory => InstallLayout.Default.StateDirectory;
    public static string LauncherPreferencesFile => Path.Combine(StateDirectory, "launcher-preferences.json");

    public static string ResolveGameExecutable() => InstallLayout.Default.ResolveGameExecutable();
}
