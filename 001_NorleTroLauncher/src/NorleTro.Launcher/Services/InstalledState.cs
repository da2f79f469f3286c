/*
 * Holds the installed build's recorded version, manifest hash, last full verification time and
 * per-file states, with file keys compared case-insensitively.
 */
namespace NorleTro.Launcher.Services;

public sealed class InstalledState
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string BuildManifestSha256 { get; set; } = "";
    public DateTimeOffset LastFullVerificationUtc { get; set; }
    public Dictionary<string, VerifiedFileState> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
