/*
 * Brings the game folder in line with the server's file list, then starts the game. PrepareAsync
 * gets the list through AuthApi, downloads each missing or changed file, reports progress and
 * writes player.json. Launch is meant to follow PrepareAsync, as MainWindow calls them.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BwLauncher;

/// Настройки игрока для игры.
public sealed record PlayerSettings
{
    public string Nickname { get; init; } = "";
}

/// Подготовка файлов игры и её запуск.
public sealed class GameRunner(LauncherConfig cfg)
{
    /// <summary>
    /// One client shared by every runner for file downloads; the list itself is fetched through
    /// AuthApi.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// Скачивает недостающие и изменённые файлы, пишет player.json;
    /// бросает исключение без списка файлов.
    public async Task PrepareAsync(PlayerSettings player, string? token,
                                   IProgress<string> status, IProgress<double> progress)
    {
        var files = (await new AuthApi(cfg.ApiUrl).GetJsonAsync("/api/files")
                     ?? throw new InvalidOperationException("Не удалось получить список файлов игры."))
                    .EnumerateArray().ToList();
        var dir = cfg.ResolvedGameDir;
        var done = 0;
        foreach (var file in files)
        {
            var path = file.GetProperty("path").GetString()!;
            var local = Path.Combine(dir, path);
            // The whole local file is hashed, and its lowercase hex SHA-1 must equal the list's
            // sha1 string, or the file is fetched again.
            if (!File.Exists(local) || Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(local))) !=
                file.GetProperty("sha1").GetString())
            {
                status.Report($"Загрузка {path}");
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await File.WriteAllBytesAsync(local, await Http.GetByteArrayAsync($"{cfg.ApiUrl}/files/{path}"));
            }
            // With 4 files this reports 0.25, 0.5, 0.75, 1, counting skipped files too.
            progress.Report(++done / (double)files.Count);
        }
        // Needed for an empty list, where the loop reports nothing.
        progress.Report(1);
        // A null token is written as JSON null.
        await File.WriteAllTextAsync(Path.Combine(dir, "player.json"),
            JsonSerializer.Serialize(new { nickname = player.Nickname, token }));
    }

    /// Запускает игру из её папки.
    public void Launch() => Process.Start(new ProcessStartInfo(Path.Combine(cfg.ResolvedGameDir, cfg.GameExe))
        { WorkingDirectory = cfg.ResolvedGameDir, UseShellExecute = true });
}
