namespace NorleTro.Launcher.Tests;

public sealed class ReleaseChannelClientTests
{
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["NorleTro.exe"] = File.ReadAllBytes(TestSupport.GameStandIn),
        ["Content/data.pak"] = Enumerable.Range(0, 5000).Select(value => (byte)value).ToArray()
    };

    [Fact]
    public async Task ChannelIsReadFromItsEnvelope()
    {
        using var server = new ReleaseServer();
        server.Publish("1.2.0", Files);

        ReleaseChannelManifest channel = await new ReleaseChannelClient(server.ApiBase).FetchChannelAsync(CancellationToken.None);

        Assert.Equal("1.2.0", channel.LatestVersion);
        Assert.Equal("norletro-1.2.0.zip", ReleaseChannelClient.SelectGameArtifact(channel)!.FileName);
    }
}
