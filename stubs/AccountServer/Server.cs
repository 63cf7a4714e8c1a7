// Stand-in for the launcher's account server, which can't be had here: accounts and tokens in
// memory, news from news.json and the game files from files/ beside the program.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace AccountServer;

public static class Server
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args);
        var dir = AppContext.BaseDirectory;
        var files = Path.Combine(dir, "files");
        var accounts = new ConcurrentDictionary<string, string>(); // name -> password
        var tokens = new ConcurrentDictionary<string, string>();   // token -> name
        IResult Error(int code, string text) => Results.Json(new { error = text }, statusCode: code);
        IResult Issue(string username)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = username;
            return Results.Json(new { token, username });
        }
        string Bearer(HttpRequest r) => r.Headers.Authorization.ToString().Replace("Bearer ", "");

        app.MapPost("/api/register", (Account a) => a.Username is "" || a.Password is "" ? Error(400, "Укажите имя и пароль.")
            : accounts.TryAdd(a.Username, a.Password) ? Issue(a.Username) : Error(409, "Это имя уже занято."));
        app.MapPost("/api/login", (Account a) => accounts.GetValueOrDefault(a.Username) == a.Password
            ? Issue(a.Username) : Error(401, "Неверное имя или пароль."));
        app.MapGet("/api/me", (HttpRequest r) => tokens.TryGetValue(Bearer(r), out var username)
            ? Results.Json(new { username }) : Error(401, "Войдите снова."));
        app.MapPost("/api/logout", (HttpRequest r) => tokens.TryRemove(Bearer(r), out _));
        app.MapGet("/api/status", () =>
        {
            var players = tokens.Values.Distinct().ToList();
            return new { online = players.Count, max = 100, players, state = "online", accounts = accounts.Count };
        });
        app.MapGet("/api/news", () => Results.File(Path.Combine(dir, "news.json"), "application/json"));
        app.MapGet("/api/files", () => Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(f => new
        {
            path = Path.GetRelativePath(files, f).Replace('\\', '/'),
            sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(f))),
        }));
        app.MapGet("/files/{**path}", (string path) => Results.File(Path.Combine(files, path)));
        return app;
    }
}

record Account(string Username = "", string Password = "");
