/*
 * Loads launcher-settings.json from the application folder, lets the NORLETRO_LAUNCHER_API_BASE
 * environment variable replace the API base, then validates the result. A missing file gives
 * defaults, while an unparsable one throws.
 */
using System.Text.Json.Serialization;

namespace NorleTro.Launcher.Services;

public sealed class LauncherSettings
{
    private const string DefaultProductionApiBase = "https://releases.example/api";

    [JsonPropertyName("apiBase")]
    public string ApiBase { get; set; } = DefaultProductionApiBase;

    [JsonPropertyName("allowInsecureHttp")]
    public bool AllowInsecureHttp { get; set; }

    [JsonPropertyName("allowDevelopmentBuilds")]
    public bool AllowDevelopmentBuilds { get; set; }

    public static LauncherSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
        LauncherSettings settings;
        try
        {
            // JSON null also falls back to defaults; any read or parse error is wrapped, so
            // callers see a single exception type.
            settings = File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new LauncherSettings()
                : new LauncherSettings();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Launcher settings are invalid.", ex);
        }

        var apiBaseOverride = Environment.GetEnvironmentVariable("NORLETRO_LAUNCHER_API_BASE");
        // Blank or whitespace-only values are ignored, so the file or default value stays.
        if (!string.IsNullOrWhiteSpace(apiBaseOverride))
        {
            settings.ApiBase = apiBaseOverride;
        }

        settings.Validate();
        return settings;
    }

    private void Validate()
    {
        if (!Uri.TryCreate(ApiBase, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("Launcher apiBase must be an absolute HTTP(S) URL.");
        }

        // Plain HTTP passes only when allowInsecureHttp is set or the host is loopback; HTTPS
        // always passes.
        if (uri.Scheme != Uri.UriSchemeHttps && !AllowInsecureHttp && !uri.IsLoopback)
        {
            throw new InvalidOperationException(
                "The production launcher requires HTTPS for release manifests and downloads.");
        }

        // Trailing slashes are trimmed, so a base ending in /api/ becomes /api.
        ApiBase = ApiBase.TrimEnd('/');
    }
}
