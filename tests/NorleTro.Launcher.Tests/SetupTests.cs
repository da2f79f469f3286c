using Microsoft.Win32;
using NorleTro.Launcher.Setup;

namespace NorleTro.Launcher.Tests;

public sealed class SetupTests : IDisposable
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorleTroLauncher";
    private static readonly string StandInTools = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
    private static readonly string LauncherExe = Path.Combine(InstallPaths.LauncherDirectory, "NorleTro.Launcher.exe");
    private static readonly string DesktopShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NorleTro.lnk");

    private readonly WindowsAppsRegistrationSnapshot _userRegistration = WindowsAppsRegistration.Capture();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH")!;
    private readonly string _directory = Environment.CurrentDirectory;

    public SetupTests()
    {
        TestSupport.ResetDefaultInstall();
        File.Delete(DesktopShortcut);
        Environment.CurrentDirectory = Directory.CreateDirectory(TestSupport.NewLayout().RootDirectory).FullName;
    }

    private static SetupForm RunInstall(string path)
    {
        Environment.SetEnvironmentVariable("PATH", path);
        var form = new SetupForm(SetupOptions.Parse([]));
        form.Show();
        form.Controls.OfType<CheckBox>().Single().Checked = false;
        Button install = form.Controls.OfType<Button>().Single();
        install.PerformClick();
        TestSupport.PumpUntil(() => form.IsDisposed || install.Enabled);
        return form;
    }

    private static object? Registered(string name) => Registry.CurrentUser.OpenSubKey(UninstallKey)?.GetValue(name);

    [Fact]
    public void InstallPutsTheLauncherInPlaceWithShortcutsAndRegistration()
    {
        TestSupport.OnUiThread(() =>
        {
            using SetupForm form = RunInstall(StandInTools + Path.PathSeparator + _path);

            Assert.True(form.IsDisposed);
            Assert.Equal(
                File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "NorleTro.Launcher.exe")),
                File.ReadAllBytes(LauncherExe));
            Assert.Equal(LauncherExe, File.ReadAllText(DesktopShortcut).Trim());
            Assert.Equal($"\"{LauncherExe}\" --uninstall", Registered("UninstallString"));
            Assert.Equal($"\"{LauncherExe}\" --repair", Registered("ModifyPath"));
            Assert.Equal(InstallPaths.RootDirectory, Registered("InstallLocation"));
        });
    }

    [Fact]
    public void FailedActivationRestoresThePreviousLauncherAndRegistrationAndAllowsAnotherTry()
    {
        TestSupport.OnUiThread(() =>
        {
            Directory.CreateDirectory(InstallPaths.LauncherDirectory);
            File.WriteAllText(LauncherExe, "previous launcher");
            WindowsAppsRegistration.Register(InstallPaths.RootDirectory, "previous.exe");

            using SetupForm form = RunInstall("/nonexistent");

            Assert.StartsWith("Install failed: ", form.Controls.OfType<Label>().ElementAt(1).Text);
            Assert.True(form.Controls.OfType<Button>().Single().Enabled);
            Assert.Equal("previous launcher", File.ReadAllText(LauncherExe));
            Assert.Equal("\"previous.exe\" --uninstall", Registered("UninstallString"));
            Assert.False(File.Exists(DesktopShortcut));
        });
    }

    [Fact]
    public void FailedFirstInstallLeavesNothingBehind()
    {
        string root = TestSupport.NewLayout().RootDirectory;
        string staging = Path.Combine(root, "Launcher.staging");
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, "NorleTro.Launcher.exe"), "new");
        bool integrationRestored = false;

        Assert.Throws<InvalidOperationException>(() => LauncherInstallTransaction.Activate(
            staging,
            Path.Combine(root, "Launcher"),
            Path.Combine(root, "Launcher.rollback"),
            integrate: () => throw new InvalidOperationException("shortcut failed"),
            restoreIntegration: () => integrationRestored = true));

        Assert.True(integrationRestored);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void SetupOptionsReadTheUpdateFlagsAndTheSourceProcess()
    {
        Assert.Equal(new SetupOptions(true, true, 42), SetupOptions.Parse(["--UPDATE", "--source-process-id", "0", "--source-process-id", "42", "--launch-repair"]));
        Assert.Equal(new SetupOptions(false, false, null), SetupOptions.Parse(["--source-process-id"]));
    }

    public void Dispose()
    {
        WindowsAppsRegistration.Restore(_userRegistration);
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.CurrentDirectory = _directory;
    }
}
