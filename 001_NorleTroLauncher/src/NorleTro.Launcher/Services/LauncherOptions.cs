/*
 * Turns command-line arguments into launcher mode flags, an optional positive source process id,
 * and the remaining arguments, kept in order for the game. Flag names match without regard to
 * case, and anything unrecognised is passed through.
 */
namespace NorleTro.Launcher.Services;

public sealed record LauncherOptions(
    bool ForceRepair,
    bool Uninstall,
    bool UninstallHelper,
    bool ReturnFromGame,
    int? SourceProcessId,
    string[] GameArguments)
{
    public static LauncherOptions Parse(IReadOnlyList<string> args)
    {
        var forceRepair = false;
        var uninstall = false;
        var uninstallHelper = false;
        var returnFromGame = false;
        int? sourceProcessId = null;
        var gameArguments = new List<string>();
        for (var index = 0; index < args.Count; index += 1)
        {
            var arg = args[index];
            if (string.Equals(arg, "--repair", StringComparison.OrdinalIgnoreCase))
            {
                forceRepair = true;
            }
            else if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                uninstall = true;
            }
            else if (string.Equals(arg, "--uninstall-helper", StringComparison.OrdinalIgnoreCase))
            {
                uninstallHelper = true;
            }
            else if (string.Equals(arg, "--return-from-game", StringComparison.OrdinalIgnoreCase))
            {
                returnFromGame = true;
            }
            else if (string.Equals(arg, "--source-process-id", StringComparison.OrdinalIgnoreCase)
                && index + 1 < args.Count)
            {
                // The value after --source-process-id is always consumed but is kept only if it
                // parses as a positive int. For example, --repair --source-process-id 0 -x gives
                // ForceRepair true, SourceProcessId null and GameArguments [-x]. When the flag
                // comes last, it has no value and lands in the game arguments.
                if (int.TryParse(args[++index], out var processId)
                    && processId > 0)
                {
                    // A later valid id overwrites an earlier one.
                    sourceProcessId = processId;
                }
            }
            else
            {
                gameArguments.Add(arg);
            }
        }

        return new LauncherOptions(
            forceRepair,
            uninstall,
            uninstallHelper,
            returnFromGame,
            sourceProcessId,
            gameArguments.ToArray());
    }
}
