using System.IO.Compression;

namespace NorleTro.Launcher.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private static readonly byte[] GameBytes = File.ReadAllBytes(TestSupport.GameStandIn);
    private readonly ReleaseServer _server = new();
    private readonly InstallLayout _layout = TestSupport.NewLayout();
    private readonly ReleaseChannelClient _client;

    public UpdateServiceTests()
    {
        _client = new ReleaseChannelClient(_server.ApiBase);
    }

    private static Dictionary<string, byte[]> Release(string notes) => new()
    {
        ["NorleTro.exe"] = GameBytes,
        ["Content/data.pak"] = Enumerable.Range(0, 20_000).Select(value => (byte)value).ToArray(),
        ["Content/notes.txt"] = System.Text.Encoding.UTF8.GetBytes(notes)
    };

    private string GamePath(string relativePath) => Path.Combine(_layout.GameDirectory, relativePath);

    private async Task<InstallationCheck> CheckAsync(UpdateService updater)
    {
        ReleaseChannelManifest channel = await _client.FetchChannelAsync(CancellationToken.None);
        return await updater.CheckInstallationAsync(
            channel, ReleaseChannelClient.SelectGameArtifact(channel)!, false, CancellationToken.None);
    }

    private async Task<UpdateService> InstallAsync(string version = "1.0.0", string notes = "first", TimeProvider? clock = null)
    {
        _server.Publish(version, Release(notes));
        var updater = new UpdateService(_client, _layout, clock);
        ReleaseChannelManifest channel = await _client.FetchChannelAsync(CancellationToken.None);
        ReleaseArtifact artifact = ReleaseChannelClient.SelectGameArtifact(channel)!;
        InstallationCheck check = await updater.CheckInstallationAsync(channel, artifact, false, CancellationToken.None);
        Assert.True(check.NeedsRepair);
        await updater.ApplyUpdateAsync(channel, artifact, check.BuildManifest, null, CancellationToken.None);
        return updater;
    }

    private void WriteGameFile(string relativePath, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GamePath(relativePath))!);
        File.WriteAllText(GamePath(relativePath), text);
    }

    [Fact]
    public async Task FirstInstallPutsTheGameInPlaceRecordedAndHealthy()
    {
        UpdateService updater = await InstallAsync();

        Assert.Equal(GameBytes, File.ReadAllBytes(_layout.ResolveGameExecutable()));
        Assert.Equal("first", File.ReadAllText(GamePath("Content/notes.txt")));
        Assert.Equal("1.0.0", updater.ReadLocalVersion());
        Assert.True(updater.HasRecordedInstallation());
        InstallationCheck check = await CheckAsync(updater);
        Assert.False(check.NeedsRepair);
        Assert.Equal("All 3 managed files were verified.", check.Detail);
    }

    [Fact]
    public async Task UnlistedFilesAreQuarantinedWhilePlayerDataStays()
    {
        UpdateService updater = await InstallAsync();
        WriteGameFile("Saved/settings.ini", "mine");
        WriteGameFile("Content/cheat.dll", "unlisted");

        InstallationCheck check = await CheckAsync(updater);

        Assert.False(check.NeedsRepair);
        Assert.Equal(1, check.QuarantinedFileCount);
        Assert.False(File.Exists(GamePath("Content/cheat.dll")));
        Assert.Equal("unlisted", File.ReadAllText(Path.Combine(_layout.QuarantineDirectory, "Content", "cheat.dll")));
        Assert.Equal("mine", File.ReadAllText(GamePath("Saved/settings.ini")));
        Assert.True(File.Exists(GamePath("manifest/norletro-build-manifest.json")));
    }

    [Fact]
    public async Task ForcedFullVerificationFindsAChangedFileThatTheQuickCheckTrustsAndRepairRestoresIt()
    {
        UpdateService updater = await InstallAsync();
        string notes = GamePath("Content/notes.txt");
        DateTime written = File.GetLastWriteTimeUtc(notes);
        WriteGameFile("Content/notes.txt", "fir5t");
        File.SetLastWriteTimeUtc(notes, written);

        Assert.False((await CheckAsync(updater)).NeedsRepair);
        ReleaseChannelManifest channel = await _client.FetchChannelAsync(CancellationToken.None);
        ReleaseArtifact artifact = ReleaseChannelClient.SelectGameArtifact(channel)!;
        InstallationCheck full = await updater.CheckInstallationAsync(channel, artifact, true, CancellationToken.None);

        Assert.True(full.NeedsRepair);
        Assert.True(full.FullVerificationPerformed);
        Assert.Equal("1 managed file(s) are missing or damaged and need repair.", full.Detail);
        await updater.ApplyUpdateAsync(channel, artifact, full.BuildManifest, null, CancellationToken.None);
        Assert.Equal("first", File.ReadAllText(notes));
    }

    [Fact]
    public async Task NewReleaseUpdatesIncrementallyDownloadingOnlyTheChangedFile()
    {
        UpdateService updater = await InstallAsync();
        WriteGameFile("Saved/save.dat", "progress");
        ReleaseArtifact artifact = _server.Publish("1.1.0", Release("second"));
        int requestsBefore = _server.Requests.Length;
        ReleaseChannelManifest channel = await _client.FetchChannelAsync(CancellationToken.None);

        InstallationCheck check = await updater.CheckInstallationAsync(channel, artifact, false, CancellationToken.None);
        IncrementalUpdatePlan plan = updater.TryPlanIncrementalUpdate(artifact, check.BuildManifest)!;
        await updater.ApplyIncrementalUpdateAsync(channel, artifact, check.BuildManifest, plan, null, CancellationToken.None);

        Assert.Equal("Content/notes.txt", Assert.Single(plan.RequiredFiles).Path);
        string[] downloads = _server.Requests.Skip(requestsBefore).Where(request => !request.EndsWith("manifest.json")).ToArray();
        Assert.Equal(["channel", "file/" + TestSupport.Sha256(Release("second")["Content/notes.txt"])], downloads);
        Assert.Equal("second", File.ReadAllText(GamePath("Content/notes.txt")));
        Assert.Equal("progress", File.ReadAllText(GamePath("Saved/save.dat")));
        Assert.Equal("1.1.0", updater.ReadLocalVersion());
        Assert.False((await CheckAsync(updater)).NeedsRepair);
    }

    [Fact]
    public async Task ChannelOlderThanTheInstallIsRefusedAndTheInstallIsLeftAlone()
    {
        UpdateService updater = await InstallAsync("2.0.0", "new");
        _server.Publish("1.9.0", Release("old"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CheckAsync(updater));

        Assert.StartsWith("Release channel rollback refused: installed 2.0.0", error.Message);
        Assert.Equal("new", File.ReadAllText(GamePath("Content/notes.txt")));
        Assert.Equal("2.0.0", updater.ReadLocalVersion());
    }

    [Fact]
    public async Task FullVerificationIsDueSevenDaysAfterTheLastOne()
    {
        var clock = new ManualTimeProvider();
        await InstallAsync(clock: clock);

        clock.Now += TimeSpan.FromDays(6);
        InstallationCheck quick = await CheckAsync(new UpdateService(_client, _layout, clock));
        clock.Now += TimeSpan.FromDays(2);
        InstallationCheck due = await CheckAsync(new UpdateService(_client, _layout, clock));
        InstallationCheck afterRefresh = await CheckAsync(new UpdateService(_client, _layout, clock));

        Assert.False(quick.FullVerificationPerformed);
        Assert.True(due.FullVerificationPerformed);
        Assert.False(afterRefresh.FullVerificationPerformed);
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("Content/../../escape.txt")]
    [InlineData("./NorleTro.exe")]
    [InlineData("Content//data.pak")]
    public void UnsafeRelativePathsAreRefused(string path)
    {
        Assert.Throws<InvalidOperationException>(() => IntegrityService.NormalizeRelativePath(path));
        Assert.Throws<InvalidOperationException>(() => IntegrityService.ResolveManagedPath(_layout.GameDirectory, path));
    }

    [Theory]
    [InlineData("none")]
    [InlineData("duplicate")]
    [InlineData("negative")]
    [InlineData("hash")]
    [InlineData("unsafe")]
    [InlineData("embedded")]
    public void ManifestsThatCannotBeInstalledSafelyAreRefused(string fault)
    {
        string hash = new('a', 64);
        var entries = new List<RuntimeFileManifestEntry> { new() { Path = "NorleTro.exe", Sha256 = hash, SizeBytes = 1 } };
        RuntimeFileManifestEntry extra = fault switch
        {
            "duplicate" => new() { Path = "norletro.EXE", Sha256 = hash },
            "negative" => new() { Path = "a.pak", Sha256 = hash, SizeBytes = -1 },
            "hash" => new() { Path = "a.pak", Sha256 = "abc" },
            "unsafe" => new() { Path = "../a.pak", Sha256 = hash },
            "embedded" => new() { Path = "manifest/norletro-build-manifest.json", Sha256 = hash },
            _ => entries[0]
        };
        entries.Add(extra);
        var manifest = new BuildManifest { RuntimeFiles = fault == "none" ? [] : entries };

        Assert.Throws<InvalidOperationException>(() => IntegrityService.ValidateManifest(manifest));
    }

    [Fact]
    public void ArchiveEntryThatEscapesTheDestinationIsRefused()
    {
        string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            archive.CreateEntry("../escaped.txt");
        }

        Assert.Throws<InvalidOperationException>(() => UpdateService.ExtractZipSafely(zipPath, _layout.StagingDirectory));
        Assert.False(File.Exists(Path.Combine(_layout.RootDirectory, "escaped.txt")));
    }

    public void Dispose() => _server.Dispose();

    private sealed class ManualTimeProvider : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
