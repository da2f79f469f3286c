using System.Text.Json.Serialization;

namespace NorleTro.Launcher.Models;

public sealed class BuildManifest
{
    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("configuration")]
    public string Configuration { get; set; } = "";

    [JsonPropertyName("serverAuthority")]
    public bool ServerAuthority { get; set; }

    [JsonPropertyName("runtimeFiles")]
    public List<RuntimeFileManifestEntry> RuntimeFiles { get; set; } = new();
}
