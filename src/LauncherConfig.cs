using System.Text.Json;

namespace BwLauncher;

/// Общие настройки JSON: сервер отвечает в camelCase.
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// Настройки лаунчера из launcher.json рядом с программой;
/// без файла — значения по умолчанию.
public sealed record LauncherConfig
{
    public string ApiUrl { get; init; } = "http://localhost:5080";
    public string GameDir { get; init; } = "game";
    public string GameExe { get; init; } = "game.cmd";

    /// Папка игры: переменные окружения раскрыты, путь абсолютный относительно папки программы.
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
