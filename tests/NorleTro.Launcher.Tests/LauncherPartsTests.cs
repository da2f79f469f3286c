using System.Diagnostics;

namespace NorleTro.Launcher.Tests;

public sealed class LauncherPartsTests
{
    [Fact]
    public void InstanceGuardRefusesASecondHolderUntilTheFirstIsDisposed()
    {
        TestSupport.OnUiThread(() =>
        {
            LauncherInstanceGuard? first = LauncherInstanceGuard.TryAcquire();
            Assert.NotNull(first);
            Assert.Null(LauncherInstanceGuard.TryAcquire());

            first!.Dispose();
            using LauncherInstanceGuard? next = LauncherInstanceGuard.TryAcquire();

            Assert.NotNull(next);
        });
    }

    [Fact]
    public void SecondLauncherExitsAndAsksTheRunningOneToComeToTheFront()
    {
        TestSupport.OnUiThread(() =>
        {
            using LauncherInstanceGuard? guard = LauncherInstanceGuard.TryAcquire();
            using var window = new Form();
            window.Show();
            string request = Path.Combine(InstallPaths.StateDirectory, "launcher.activate");

            using Process second = Process.Start(Path.Combine(AppContext.BaseDirectory, "NorleTro.Launcher.exe"))!;
            bool exited = second.WaitForExit(30_000);
            if (!exited)
            {
                second.Kill();
            }

            Assert.True(exited);
            Assert.True(File.Exists(request));
            TestSupport.PumpUntil(() => !File.Exists(request));
        });
    }

    [Fact]
    public void GameIsStartedWithEachLauncherArgumentPassedThrough()
    {
        TestSupport.ResetDefaultInstall();
        Directory.CreateDirectory(InstallPaths.GameDirectory);
        File.Copy(TestSupport.GameStandIn, InstallPaths.ResolveGameExecutable());

        GameProcessLauncher.Launch(["--windowed", "-name=Two Words"]);

        Assert.Equal(
            "\"--windowed\" \"-name=Two Words\"",
            TestSupport.WaitForLaunchArguments(Path.Combine(InstallPaths.GameDirectory, "Saved", "launch-args.txt")));
    }

    [Fact]
    public void QuarantineDialogDeletesEverythingAndShowsTheNewCount()
    {
        TestSupport.OnUiThread(() =>
        {
            InstallLayout layout = TestSupport.NewLayout();
            Directory.CreateDirectory(Path.Combine(layout.QuarantineDirectory, "Content"));
            File.WriteAllText(Path.Combine(layout.QuarantineDirectory, "cheat.dll"), "12345");
            File.WriteAllText(Path.Combine(layout.QuarantineDirectory, "Content", "extra.pak"), "678");
            var quarantine = new QuarantineService(layout);
            using var dialog = new QuarantineForm(quarantine);
            dialog.Show();
            Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text == "2 file(s)  |  8 bytes");

            dialog.Controls.OfType<Button>().Single(button => button.Text == "Delete All").PerformClick();

            Assert.Empty(Directory.EnumerateFileSystemEntries(layout.QuarantineDirectory));
            Assert.Equal(0, quarantine.GetSummary().FileCount);
            Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text == "0 file(s)  |  0 bytes");
        });
    }

    [Fact]
    public void SettingsDialogSavesBothPreferencesAndADamagedFileReadsAsDefaults()
    {
        TestSupport.OnUiThread(() =>
        {
            TestSupport.ResetDefaultInstall();
            using (var dialog = new LauncherSettingsForm(LauncherPreferences.Load()))
            {
                dialog.Show();
                foreach (CheckBox option in dialog.Controls.OfType<CheckBox>())
                {
                    option.Checked = false;
                }

                dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }

            LauncherPreferences saved = LauncherPreferences.Load();
            Assert.False(saved.LaunchAutomaticallyWhenReady);
            Assert.False(saved.CloseLauncherAfterGameStarts);

            File.WriteAllText(InstallPaths.LauncherPreferencesFile, "{ damaged");
            Assert.True(LauncherPreferences.Load().LaunchAutomaticallyWhenReady);
        });
    }

    [Fact]
    public void UninstallRemovesTheNorleTroFolderAndRefusesAnyOther()
    {
        TestSupport.ResetDefaultInstall();
        Directory.CreateDirectory(InstallPaths.LauncherDirectory);
        Directory.CreateDirectory(InstallPaths.GameDirectory);
        File.WriteAllText(Path.Combine(InstallPaths.GameDirectory, "NorleTro.exe"), "game");
        string sibling = Path.Combine(Path.GetDirectoryName(InstallPaths.RootDirectory)!, "Other");
        Directory.CreateDirectory(sibling);

        Assert.Throws<InvalidOperationException>(() => LauncherMaintenance.SafeDeleteInstallTree(sibling));
        Assert.Throws<InvalidOperationException>(() => LauncherMaintenance.SafeDeleteInstallTree(InstallPaths.GameDirectory));
        LauncherMaintenance.SafeDeleteInstallTree(InstallPaths.RootDirectory);

        Assert.False(Directory.Exists(InstallPaths.RootDirectory));
        Assert.True(Directory.Exists(sibling));
    }

    [Fact]
    public void LauncherOptionsTakeTheFlagsAndHandTheRestToTheGame()
    {
        LauncherOptions options = LauncherOptions.Parse(
            ["--REPAIR", "--return-from-game", "--source-process-id", "42", "-windowed", "--uninstall-helper", "--source-process-id", "x"]);

        Assert.True(options.ForceRepair);
        Assert.True(options.ReturnFromGame);
        Assert.True(options.UninstallHelper);
        Assert.False(options.Uninstall);
        Assert.Equal(42, options.SourceProcessId);
        Assert.Equal(["-windowed"], options.GameArguments);
    }
}
