using System.Diagnostics;

namespace NorleTro.Launcher.Tests;

public sealed class LauncherUpdateServiceTests : IDisposable
{
    private static readonly byte[] SetupBytes = Enumerable.Range(0, 3000).Select(value => (byte)(value * 7)).ToArray();
    private readonly ReleaseServer _server = new();
    private readonly InstallLayout _layout = TestSupport.NewLayout();

    private async Task<(LauncherUpdateService Updater, ReleaseArtifact Setup)> PublishSetupAsync(string version, string? sha256 = null)
    {
        _server.AddDownload("NorleTro.Launcher.Setup.exe", SetupBytes);
        _server.Publish("1.0.0", new Dictionary<string, byte[]> { ["NorleTro.exe"] = [1] }, new ReleaseArtifact
        {
            ProductId = ReleaseChannelClient.LauncherProductId,
            Version = version,
            FileName = "NorleTro.Launcher.Setup.exe",
            SizeBytes = SetupBytes.Length,
            Sha256 = sha256 ?? TestSupport.Sha256(SetupBytes),
            Required = true
        });
        var client = new ReleaseChannelClient(_server.ApiBase);
        ReleaseChannelManifest channel = await client.FetchChannelAsync(CancellationToken.None);
        return (new LauncherUpdateService(client, _layout, "1.0.0"), ReleaseChannelClient.SelectLauncherArtifact(channel)!);
    }

    [Fact]
    public async Task NewerSetupIsDownloadedAndChecked()
    {
        var (updater, setup) = await PublishSetupAsync("1.1.0");

        Assert.True(updater.NeedsUpdate(setup));
        string path = await updater.DownloadVerifiedSetupAsync(setup, null, CancellationToken.None);

        Assert.Equal(_layout.LauncherUpdateSetupFile, path);
        Assert.Equal(SetupBytes, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task SetupWithTheWrongHashIsRefusedAndRemoved()
    {
        var (updater, setup) = await PublishSetupAsync("1.1.0", new string('0', 64));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            updater.DownloadVerifiedSetupAsync(setup, null, CancellationToken.None));

        Assert.Equal("Launcher setup failed its SHA-256 integrity check.", error.Message);
        Assert.False(File.Exists(_layout.LauncherUpdateSetupFile));
    }

    [Fact]
    public async Task SetupThatIsNotNewerIsNotTaken()
    {
        var (updater, setup) = await PublishSetupAsync("1.0.0");

        Assert.False(updater.NeedsUpdate(setup));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            updater.DownloadVerifiedSetupAsync(setup, null, CancellationToken.None));
        Assert.DoesNotContain(_server.Requests, request => request.Contains("Setup"));
    }

    [Fact]
    public async Task SetupIsStartedAsAnUpdateOfThisLauncherAndALeftoverOneIsRemoved()
    {
        string setupPath = _layout.LauncherUpdateSetupFile;
        Directory.CreateDirectory(_layout.TempDirectory);
        File.Copy(TestSupport.GameStandIn, setupPath);
        string recorded = Path.Combine(_layout.TempDirectory, "Saved", "launch-args.txt");

        LauncherUpdateService.StartSetupAndExitLauncher(setupPath, launchRepairAfterUpdate: true);
        string arguments = TestSupport.WaitForLaunchArguments(recorded);
        await LauncherUpdateService.CleanupDownloadedSetupAsync(_layout);

        Assert.Equal($"\"--update\" \"--source-process-id\" \"{Process.GetCurrentProcess().Id}\" \"--launch-repair\"", arguments);
        Assert.False(File.Exists(setupPath));
    }

    public void Dispose() => _server.Dispose();
}
