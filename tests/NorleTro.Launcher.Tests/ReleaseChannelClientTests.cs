using System.Net.Http;

namespace NorleTro.Launcher.Tests;

public sealed class ReleaseChannelClientTests : IDisposable
{
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["NorleTro.exe"] = File.ReadAllBytes(TestSupport.GameStandIn),
        ["Content/data.pak"] = Enumerable.Range(0, 5000).Select(value => (byte)value).ToArray()
    };

    private readonly ReleaseServer _server = new();

    [Fact]
    public async Task ChannelIsReadFromItsEnvelope()
    {
        _server.Publish("1.2.0", Files);

        ReleaseChannelManifest channel = await new ReleaseChannelClient(_server.ApiBase).FetchChannelAsync(CancellationToken.None);

        Assert.Equal("production", channel.Channel);
        Assert.Equal("1.2.0", channel.LatestVersion);
        Assert.Equal("norletro-1.2.0.zip", ReleaseChannelClient.SelectGameArtifact(channel)!.FileName);
    }

    [Fact]
    public async Task DownloadThatStoppedPartWayResumesWithARangeRequest()
    {
        ReleaseArtifact artifact = _server.Publish("1.2.0", Files);
        string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), artifact.FileName);
        var client = new ReleaseChannelClient(_server.ApiBase);
        await client.DownloadFileAsync(artifact.FileName, destination, null, CancellationToken.None);
        byte[] whole = File.ReadAllBytes(destination);
        File.WriteAllBytes(destination, whole.Take(1000).ToArray());

        await client.DownloadFileAsync(artifact.FileName, destination, null, CancellationToken.None);

        Assert.Equal("download/" + artifact.FileName + " bytes=1000-", _server.Requests.Last());
        Assert.Equal(whole, File.ReadAllBytes(destination));
        Assert.Equal(artifact.Sha256, TestSupport.Sha256(whole));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BuildManifestThatDiffersFromTheChannelIsRefused(bool wrongSize)
    {
        ReleaseArtifact artifact = _server.Publish("1.2.0", Files);
        if (wrongSize)
        {
            artifact.BuildManifestSizeBytes++;
        }
        else
        {
            artifact.BuildManifestSha256 = new string('0', 64);
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ReleaseChannelClient(_server.ApiBase).FetchBuildManifestAsync(artifact, CancellationToken.None));

        Assert.Contains(wrongSize ? "size does not match" : "failed its SHA-256 integrity check", error.Message);
    }

    [Fact]
    public async Task FailingServiceIsDescribedWithItsHttpStatus()
    {
        _server.FailWithStatus = 503;

        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new ReleaseChannelClient(_server.ApiBase).FetchChannelAsync(CancellationToken.None));

        Assert.Equal(
            "The NorleTro update service is temporarily unavailable (HTTP 503). Please try again shortly.",
            ReleaseChannelClient.DescribeConnectionFailure(error));
        Assert.StartsWith(
            "The NorleTro update service could not be reached.",
            ReleaseChannelClient.DescribeConnectionFailure(new HttpRequestException("No route to host")));
    }

    [Fact]
    public void DevelopmentBuildIsSelectedOnlyWhenAllowed()
    {
        var channel = new ReleaseChannelManifest
        {
            Artifacts = { new ReleaseArtifact { ProductId = ReleaseChannelClient.DevelopmentProductId } }
        };

        Assert.Null(ReleaseChannelClient.SelectGameArtifact(channel));
        Assert.Same(channel.Artifacts[0], ReleaseChannelClient.SelectGameArtifact(channel, allowDevelopmentBuilds: true));
    }

    [Fact]
    public void SettingsTakeTheEnvironmentAddressAndRequireHttpsAwayFromLoopback()
    {
        string settingsFile = Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
        try
        {
            Environment.SetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE", "http://127.0.0.1:5080/api/");
            Assert.Equal("http://127.0.0.1:5080/api", LauncherSettings.Load().ApiBase);

            Environment.SetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE", "http://releases.example/api");
            Assert.Throws<InvalidOperationException>(() => LauncherSettings.Load());

            File.WriteAllText(settingsFile, """{"apiBase": "https://ignored.example/api", "allowInsecureHttp": true}""");
            Assert.Equal("http://releases.example/api", LauncherSettings.Load().ApiBase);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE", null);
            File.Delete(settingsFile);
        }
    }

    public void Dispose() => _server.Dispose();
}
