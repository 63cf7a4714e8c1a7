/*
 * Wraps the account server's HTTP API over one shared HttpClient with an 8-second timeout,
 * building each URL from the slash-trimmed base. Login and register post JSON credentials and turn
 * the reply, or a connection failure, into an AuthResult. Status, arbitrary JSON and news reads
 * return null or an empty list on network, timeout or JSON errors. MeAsync lets non-401 failures
 * throw, and LogoutAsync ignores network failures.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace BwLauncher;

public sealed record AuthResult(bool Ok, string? Token, string? Username, string? Error);
public sealed record ServerStatus(int Online, int Max, List<string> Players, string State,
                                  int Accounts, string? Maintenance = null);
public sealed record NewsItem(string Title, string Date, string Text);

/// Клиент аккаунт-сервера. При успехе ответ содержит {token, username},
/// при ошибке — {error}.
public sealed class AuthApi
{
    private readonly string _base;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Trailing slashes are removed so that appending a path that begins with '/' gives exactly one
    /// slash between base and path.
    /// </summary>
    public AuthApi(string baseUrl) => _base = baseUrl.TrimEnd('/');

    public Task<AuthResult> LoginAsync(string username, string password) =>
        AuthAsync("login", username, password);
    public Task<AuthResult> RegisterAsync(string username, string password) =>
        AuthAsync("register", username, password);

    private async Task<AuthResult> AuthAsync(string action, string username, string password)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(new { username, password }), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{_base}/api/{action}", content);
            // A non-JSON error reply falls back to the status below.
            var body = JsonSerializer.SerializeToElement(new { });
            try { body = await response.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (JsonException) when (!response.IsSuccessStatusCode) { }
            if (response.IsSuccessStatusCode)
                return new AuthResult(true, body.GetProperty("token").GetString(),
                                      body.GetProperty("username").GetString(), null);
            // With no error field, a 503 reply, for example, yields "Ошибка 503".
            return new AuthResult(false, null, null,
                body.TryGetProperty("error", out var e) ? e.GetString()
                                                        : $"Ошибка {(int)response.StatusCode}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Both refused connections and the 8-second timeout, which surfaces as
            // TaskCanceledException, end up here.
            return new AuthResult(false, null, null, "Сервер аккаунтов недоступен. Он запущен?");
        }
    }

    /// Проверка сохранённого токена. Возвращает имя пользователя
    /// или null, если сервер ответил 401.
    public async Task<string?> MeAsync(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_base}/api/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        // Only 401 counts as an invalid token; any other error status throws from
        // EnsureSuccessStatusCode, and network failures are not caught here.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return body.GetProperty("username").GetString();
    }

    public async Task LogoutAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_base}/api/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The reply status is never checked, so logout is best-effort.
            using var response = await Http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    public async Task<ServerStatus?> StatusAsync()
    {
        try { return await Http.GetFromJsonAsync<ServerStatus>($"{_base}/api/status", Json.Options); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// Произвольный JSON-эндпоинт по пути относительно базового адреса;
    /// null, если запрос не удался.
    public async Task<JsonElement?> GetJsonAsync(string path)
    {
        // The path is appended as given, so it needs a leading '/'; unlike the status and news
        // reads, this call uses default serializer options.
        try { return await Http.GetFromJsonAsync<JsonElement>($"{_base}{path}"); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    public async Task<List<NewsItem>> NewsAsync()
    {
        // The ?? [] also covers a body that is the JSON literal null.
        try { return await Http.GetFromJsonAsync<List<NewsItem>>($"{_base}/api/news", Json.Options) ?? []; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return []; }
    }
}
