namespace NorleTro.Launcher.Models;

public sealed class ReleaseChannelManifest
{
    public string Channel { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public bool ServerAuthority { get; set; }
    public List<ReleaseArtifact> Artifacts { get; set; } = new();
}
