/*
 * Tests the launcher against the in-process account server, a fresh server and temp folder per
 * test instance. They cover account calls and their error texts, behaviour with no server, file
 * sync, config loading and the log format.
 */
using System.Text.Json;
using BwLauncher;
using Xunit;

namespace Tests;

/// Through the stand-in account server, started in-process.
public sealed class LauncherTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; Url reads the bound address after StartAsync.
    /// </summary>
    private readonly Microsoft.AspNetCore.Builder.WebApplication _server =
        AccountServer.Server.Build(["--urls", "http://127.0.0.1:0"]);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public Task InitializeAsync() => _server.StartAsync();
    public async Task DisposeAsync() => await _server.DisposeAsync();
    private string Url => _server.Urls.First();

    /// <summary>
    /// Writes into the temp folder with nickname anna and token t1; progress reports are discarded.
    /// </summary>
    private Task Prepare(string url) => new GameRunner(new() { ApiUrl = url, GameDir = _dir })
        .PrepareAsync(new() { Nickname = "anna" }, "t1", new Progress<string>(), new Progress<double>());

    [Fact]
    public async Task Account_and_status()
    {
        var api = new AuthApi(Url);
        Assert.True((await api.RegisterAsync("anna", "pw")).Ok);
        Assert.Equal("Это имя уже занято.", (await api.RegisterAsync("anna", "x")).Error);
        Assert.False((await api.RegisterAsync("", "x")).Ok);
        Assert.Equal("Неверное имя или пароль.", (await api.LoginAsync("anna", "bad")).Error);
        // A base URL under /x makes the login request miss its route, so the 404 turns into this
        // error text.
        Assert.Equal("Ошибка 404", (await new AuthApi(Url + "/x").LoginAsync("a", "b")).Error);
        var token = (await api.LoginAsync("anna", "pw")).Token!;
        Assert.Equal("anna", await api.MeAsync(token));
        var status = await api.StatusAsync();
        Assert.Equal((1, "anna"), (status!.Accounts, string.Join(",", status.Players)));
        Assert.NotEmpty((await api.NewsAsync())[0].Title);
        await api.LogoutAsync(token);
        Assert.Null(await api.MeAsync(token));
    }

    [Fact]
    public async Task Unreachable_server()
    {
        // Nothing listens on port 1, so every request fails to connect.
        var api = new AuthApi("http://localhost:1");
        Assert.Equal("Сервер аккаунтов недоступен. Он запущен?", (await api.LoginAsync("a", "b")).Error);
        Assert.Null(await api.StatusAsync());
        Assert.Empty(await api.NewsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Prepare("http://localhost:1"));
    }

    [Fact]
    public async Task Prepare_fetches_missing_and_changed_files()
    {
        var game = Path.Combine(_dir, "game.cmd");
        await Prepare(Url);
        var served = File.ReadAllText(game);
        var player = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "player.json"))).RootElement;
        Assert.Equal("anna t1", $"{player.GetProperty("nickname")} {player.GetProperty("token")}");

        // The epoch timestamp marks the file: an unchanged file is not rewritten, so the timestamp
        // survives the next Prepare.
        File.SetLastWriteTimeUtc(game, DateTime.UnixEpoch);
        await Prepare(Url);
        Assert.Equal(DateTime.UnixEpoch, File.GetLastWriteTimeUtc(game));
        // New content breaks the hash match, so Prepare downloads the served file again.
        File.WriteAllText(game, "changed");
        await Prepare(Url);
        Assert.Equal(served, File.ReadAllText(game));
    }

    [Fact]
    public void Config_and_log()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        Environment.SetEnvironmentVariable("BW_TEST", "sub");
        // Truncated JSON; ThrowsAny also accepts exceptions derived from JsonException.
        File.WriteAllText(file, "{ \"gameDir\": ");
        Assert.ThrowsAny<JsonException>(LauncherConfig.Load);
        // %BW_TEST% expands to sub, and the relative path resolves against the program folder.
        File.WriteAllText(file, "{ \"gameDir\": \"%BW_TEST%/g\" }");
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "sub", "g"), LauncherConfig.Load().ResolvedGameDir);
        File.Delete(file);

        Log.FilePath = Path.Combine(_dir, "launcher.log");
        Log.Write("один");
        Log.Write("два");
        // Checks the timestamp format and line order, with either line ending.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d один\r?\n.+ два\r?\n$", File.ReadAllText(Log.FilePath));
    }
}
