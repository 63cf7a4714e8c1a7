using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BwLauncher;

/// Настройки игрока, которые лаунчер передаёт игре.
public sealed record PlayerSettings
{
    public string Nickname { get; init; } = "";
}

/// Подготовка файлов игры по списку сервера и запуск игры.
public sealed class GameRunner(LauncherConfig cfg)
{
    private static readonly HttpClient Http = new();

    /// Скачивает недостающие и изменённые файлы, затем пишет player.json для игры.
    /// Бросает исключение, если список файлов не получен.
    public async Task PrepareAsync(PlayerSettings player, string? token,
                                   IProgress<string> status, IProgress<double> progress)
    {
        var list = await new AuthApi(cfg.ApiUrl).GetJsonAsync("/api/files")
                   ?? throw new InvalidOperationException("Не удалось получить список файлов игры.");
        // Each entry is {path, sha1}: the path relative to the game folder, the SHA-1 in lower-case hex.
        var files = list.EnumerateArray().ToList();
        var dir = cfg.ResolvedGameDir;
        var done = 0;
        foreach (var file in files)
        {
            var path = file.GetProperty("path").GetString()!;
            var local = Path.Combine(dir, path);
            if (!File.Exists(local) || Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(local))) !=
                file.GetProperty("sha1").GetString())
            {
                status.Report($"Загрузка {path}");
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await File.WriteAllBytesAsync(local,
                    await Http.GetByteArrayAsync($"{cfg.ApiUrl.TrimEnd('/')}/files/{path}"));
            }
            progress.Report(++done / (double)files.Count);
        }
        progress.Report(1);
        await File.WriteAllTextAsync(Path.Combine(dir, "player.json"),
            JsonSerializer.Serialize(new { nickname = player.Nickname, token }));
    }

    /// Запускает игру из её папки.
    public void Launch() =>
        Process.Start(new ProcessStartInfo(Path.Combine(cfg.ResolvedGameDir, cfg.GameExe))
        {
            WorkingDirectory = cfg.ResolvedGameDir,
            UseShellExecute = true,
        });
}
