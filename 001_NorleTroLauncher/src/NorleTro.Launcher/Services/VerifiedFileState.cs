namespace NorleTro.Launcher.Services;

public sealed class VerifiedFileState
{
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTime LastWriteTimeUtc { get; set; }
}
