using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameIdeaLauncher;

public sealed class LauncherConfig
{
    public const string PlaceholderBaseUrl = "https://downloads.example.invalid/client";
    public const string WebsiteUrl = "https://studio.example";
    /// <summary>Arg the launcher appends when it starts the game, so the game can tell it apart from direct launch.</summary>
    public const string LaunchedByLauncherArg = "--from-launcher";

    /// <summary>
    /// A substring match anywhere in BaseUrl, so the default placeholder and any other ".invalid"
    /// host both count.
    /// </summary>
    public bool IsPlaceholder =>
        BaseUrl.Contains(".invalid", StringComparison.OrdinalIgnoreCase);

    public static LauncherConfig Load(string dir)
    {
        var path = Path.Combine(dir, "launcher.json");
        // Without launcher.json the defaults apply, which means the placeholder URL.
        if (!File.Exists(path)) return new();
        var json = File.ReadAllText(path);
        // Names match case-insensitively, so "baseUrl" fills BaseUrl. Properties absent from the
        // file keep their initializer defaults, and a JSON null falls back to a default config.
        return JsonSerializer.Deserialize<LauncherConfig>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? new();
    }

    /// <summary>Base URL that serves manifest.json and the game files.</summary>
    public string BaseUrl { get; set; } = PlaceholderBaseUrl;

    /// <summary>Executable to launch, relative to the game folder.</summary>
    public string GameExe { get; set; } = "GameIdea.exe";
}
