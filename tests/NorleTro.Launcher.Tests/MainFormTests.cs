namespace NorleTro.Launcher.Tests;

public sealed class MainFormTests : IDisposable
{
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["NorleTro.exe"] = File.ReadAllBytes(TestSupport.GameStandIn),
        ["Content/notes.txt"] = System.Text.Encoding.UTF8.GetBytes("release notes")
    };

    private static readonly string LaunchRecord = Path.Combine(InstallPaths.GameDirectory, "Saved", "launch-args.txt");
    private readonly ReleaseServer _server = new();

    public MainFormTests()
    {
        TestSupport.ResetDefaultInstall();
        Environment.SetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE", _server.ApiBase);
        _server.Publish("1.0.0", Files);
    }

    private static void SavePreferences(bool launchAutomatically)
    {
        new LauncherPreferences { LaunchAutomaticallyWhenReady = launchAutomatically, CloseLauncherAfterGameStarts = false }.Save();
    }

    private static MainForm RunLauncher(bool returnFromGame = false, bool forceFullRepair = false)
    {
        var form = new MainForm(["--windowed"], forceFullRepair, returnFromGame);
        form.Show();
        WaitUntilIdle(form);
        return form;
    }

    private static void WaitUntilIdle(MainForm form)
    {
        Button checkAgain = Find(form, "Check Again");
        TestSupport.PumpUntil(() => checkAgain.Enabled);
        for (int drain = 0; drain < 10; drain++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static Button Find(MainForm form, string text) =>
        form.Controls.OfType<Button>().Single(button => button.Text.StartsWith(text));

    private static string Shown(MainForm form) => string.Join(" / ", form.Controls.OfType<Control>().Select(control => control.Text));

    [Fact]
    public void FirstStartInstallsTheGameAndStartsItWithTheLauncherArguments()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: true);

            using MainForm form = RunLauncher();

            Assert.Equal("Bring to Front", Find(form, "Bring").Text);
            Assert.Equal("\"--windowed\"", TestSupport.WaitForLaunchArguments(LaunchRecord));
            Assert.Equal("release notes", File.ReadAllText(Path.Combine(InstallPaths.GameDirectory, "Content", "notes.txt")));
        });
    }

    [Fact]
    public void ReturnFromGameDoesNotStartTheGameAgain()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: true);

            using MainForm form = RunLauncher(returnFromGame: true);

            Assert.True(Find(form, "Play").Enabled);
            Assert.Equal("Play", Find(form, "Play").Text);
            Assert.False(File.Exists(LaunchRecord));
        });
    }

    [Fact]
    public void StartWithTheGameCurrentQuarantinesADroppedFileAndWaitsForReview()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: false);
            RunLauncher().Dispose();

            File.WriteAllText(Path.Combine(InstallPaths.GameDirectory, "Content", "cheat.dll"), "unlisted");
            using MainForm form = RunLauncher();

            Assert.Contains("Client ready. Review quarantined files or click Play.", Shown(form));
            Assert.Contains("All 2 managed files were verified. Quarantined 1 unauthorized file(s).", Shown(form));
            Assert.Equal("Review Quarantine (1)", Find(form, "Review Quarantine").Text);
        });
    }

    [Fact]
    public void VerifyRepairChecksEveryFileAndRepairsAChangedOne()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: false);
            using MainForm form = RunLauncher();
            string notes = Path.Combine(InstallPaths.GameDirectory, "Content", "notes.txt");
            DateTime written = File.GetLastWriteTimeUtc(notes);
            File.WriteAllText(notes, "release notez");
            File.SetLastWriteTimeUtc(notes, written);

            Find(form, "Verify / Repair").PerformClick();
            WaitUntilIdle(form);

            Assert.Equal("release notes", File.ReadAllText(notes));
        });
    }

    [Fact]
    public void PlayAfterAStartupRepairStartsTheGame()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: false);
            RunLauncher().Dispose();

            using MainForm form = RunLauncher(forceFullRepair: true);
            Assert.Contains("Repair complete. All managed files are verified.", Shown(form));
            Find(form, "Play").PerformClick();
            WaitUntilIdle(form);

            Assert.Contains("Game is running.", Shown(form));
            Assert.Equal("\"--windowed\"", TestSupport.WaitForLaunchArguments(LaunchRecord));
        });
    }

    [Fact]
    public void FailingServiceIsDescribedAndTheVerifiedInstallCanBePlayedOffline()
    {
        TestSupport.OnUiThread(() =>
        {
            SavePreferences(launchAutomatically: false);
            RunLauncher().Dispose();
            _server.FailWithStatus = 503;

            using MainForm form = RunLauncher();
            Assert.Contains("Update check failed.", Shown(form));
            Assert.Contains("(HTTP 503)", Shown(form));
            Find(form, "Launch Offline").PerformClick();

            Assert.Contains("Game is running.", Shown(form));
            Assert.Equal("\"--windowed\"", TestSupport.WaitForLaunchArguments(LaunchRecord));
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE", null);
        _server.Dispose();
    }
}
