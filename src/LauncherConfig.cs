using System.Text.Json;

namespace BwLauncher;

/// Общие настройки JSON: сервер отвечает в camelCase.
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// Настройки из launcher.json рядом с программой.
public sealed record LauncherConfig
{
    public string ApiUrl { get; init; } = "http://localhost:5080";
    public string GameDir { get; init; } = "game";
    public string GameExe { get; init; } = "game.cmd";

    /// Абсолютный путь папки игры.
    public string ResolvedGameDir =>
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(GameDir), AppContext.BaseDirectory);

    /// Повреждённый файл даёт JsonException.
    public static LauncherConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json.Options) ?? new()
            : new();
    }
}
