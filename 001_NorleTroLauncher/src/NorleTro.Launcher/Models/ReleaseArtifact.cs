namespace NorleTro.Launcher.Models;

public sealed class ReleaseArtifact
{
    public string ProductId { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public bool Required { get; set; }
    public string Platform { get; set; } = "";
    public string Configuration { get; set; } = "";
    public string BuildManifestFileName { get; set; } = "";
    public long BuildManifestSizeBytes { get; set; }
    public string BuildManifestSha256 { get; set; } = "";
}
