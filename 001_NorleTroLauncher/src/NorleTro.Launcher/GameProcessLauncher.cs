using System.Diagnostics;
using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

internal static class GameProcessLauncher
{
    public static void Launch(IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = InstallPaths.ResolveGameExecutable(),
            WorkingDirectory = InstallPaths.GameDirectory,
            UseShellExecute = false
        };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process? process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("NorleTro did not start.");
        }
    }
}
