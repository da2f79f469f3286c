namespace NorleTro.Launcher.Services;

public sealed class InstallLayout(string rootDirectory)
{
    public static InstallLayout Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "NorleTro"));

    public string RootDirectory { get; } = rootDirectory;
    public string GameDirectory => Path.Combine(RootDirectory, "Game");
    public string StateDirectory => Path.Combine(RootDirectory, "State");
    public string TempDirectory => Path.Combine(RootDirectory, "Temp");
    public string StagingDirectory => Path.Combine(RootDirectory, "Game.staging");
    public string RollbackDirectory => Path.Combine(RootDirectory, "Game.rollback");
    public string QuarantineDirectory => Path.Combine(RootDirectory, "Quarantine");
    public string CurrentVersionFile => Path.Combine(StateDirectory, "current-version.txt");
    public string LegacyCurrentVersionFile => Path.Combine(GameDirectory, "version.txt");
    public string CachedBuildManifestFile => Path.Combine(StateDirectory, "build-manifest.json");
    public string InstalledStateFile => Path.Combine(StateDirectory, "installed-state.json");
    public string LauncherUpdateSetupFile => Path.Combine(TempDirectory, "NorleTro.Launcher.Setup.exe");

    public string ResolveGameExecutable() => Path.Combine(GameDirectory, "NorleTro.exe");
}
