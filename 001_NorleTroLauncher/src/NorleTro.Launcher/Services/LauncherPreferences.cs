/*
 * Holds two launcher preferences, both true by default, saved as indented JSON in the state
 * directory.
 */
using System.Text.Json;

namespace NorleTro.Launcher.Services;

public sealed class LauncherPreferences
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public bool LaunchAutomaticallyWhenReady { get; set; } = true;
    public bool CloseLauncherAfterGameStarts { get; set; } = true;

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, yields defaults instead
    /// of an error.
    /// </summary>
    public static LauncherPreferences Load()
    {
        try
        {
            if (!File.Exists(InstallPaths.LauncherPreferencesFile))
            {
                return new LauncherPreferences();
            }

            return JsonSerializer.Deserialize<LauncherPreferences>(
                File.ReadAllText(InstallPaths.LauncherPreferencesFile),
                JsonOptions) ?? new LauncherPreferences();
        }
        catch
        {
            return new LauncherPreferences();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(InstallPaths.StateDirectory);
        // The JSON is written to a side file and then moved over the real one, so an interrupted
        // write does not leave a truncated preferences file.
        var tempPath = InstallPaths.LauncherPreferencesFile + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tempPath, InstallPaths.LauncherPreferencesFile, overwrite: true);
    }
}
