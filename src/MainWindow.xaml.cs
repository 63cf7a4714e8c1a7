/*
 * Runs the launcher window. On load it shows server status and news, and restores a saved session
 * from the token file in the game folder. Sign-in, registration and logout change the session
 * through SetUser, which also switches panels and can start Play once for --play. Play prepares
 * the game files through GameRunner, then launches the game.
 */
using System.Net.Http;
using System.Windows;

namespace BwLauncher;

/// Главное окно: вход и регистрация, состояние сервера, новости и кнопка «Играть».
public partial class MainWindow : Window
{
    private readonly LauncherConfig _cfg;
    private readonly AuthApi _api;
    private readonly string _tokenFile;
    private string? _token, _username;

    /// Нажать «Играть» один раз, как только пользователь вошёл (--play).
    public bool AutoPlay { get; set; }

    public MainWindow(LauncherConfig cfg)
    {
        InitializeComponent();
        (_cfg, _api, _tokenFile) = (cfg, new(cfg.ApiUrl), Path.Combine(cfg.ResolvedGameDir, "token"));
        // Status, news and the saved token are handled in this order, so a slow news request
        // delays restoring the session.
        Loaded += async (_, _) =>
        {
            var s = await _api.StatusAsync();
            StatusText.Text = s is null ? "Сервер недоступен." :
                $"Сервер: {s.State}, онлайн {s.Online}/{s.Max}: {string.Join(", ", s.Players)}. " +
                $"Аккаунтов: {s.Accounts}. {s.Maintenance}";
            NewsList.ItemsSource = await _api.NewsAsync();
            if (!File.Exists(_tokenFile)) return;
            var token = File.ReadAllText(_tokenFile);
            // Only a 401 drops the saved token; an unreachable server keeps it.
            try { if (await _api.MeAsync(token) is { } name) SetUser(token, name); else File.Delete(_tokenFile); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { ErrorText.Text = "Сервер аккаунтов недоступен."; }
        };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Register and Login share this handler; the sender decides which call is made.
        var result = sender == RegisterButton ? await _api.RegisterAsync(UserBox.Text, PasswordBox.Password)
                                              : await _api.LoginAsync(UserBox.Text, PasswordBox.Password);
        ErrorText.Text = result.Error;
        if (!result.Ok) return;
        // Saved before SetUser so the next start can restore the session through MeAsync.
        File.WriteAllText(_tokenFile, result.Token);
        SetUser(result.Token, result.Username);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        await _api.LogoutAsync(_token!);
        // Without the file, the next start shows the login form.
        File.Delete(_tokenFile);
        SetUser(null, null);
    }

    /// Показывает вошедшего пользователя или, при null, форму входа.
    private void SetUser(string? token, string? username)
    {
        (_token, _username) = (token, username);
        // Also set on logout, when the panel holding it is collapsed.
        UserText.Text = $"Вы вошли как {username}";
        LoginPanel.Visibility = token is null ? Visibility.Visible : Visibility.Collapsed;
        UserPanel.Visibility = token is null ? Visibility.Collapsed : Visibility.Visible;
        PlayButton.IsEnabled = token is not null;
        if (token is null || !AutoPlay) return;
        // Cleared first so later sign-ins don't start the game again; Play_Click is async void, so
        // SetUser returns at its first await.
        AutoPlay = false;
        Play_Click(this, new RoutedEventArgs());
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Kept disabled during download and launch so a second click can't start a parallel
        // download into the same folder.
        PlayButton.IsEnabled = false;
        try
        {
            var runner = new GameRunner(_cfg);
            await runner.PrepareAsync(new PlayerSettings { Nickname = _username! }, _token,
                new Progress<string>(line => PlayText.Text = line),
                new Progress<double>(value => PlayBar.Value = value));
            runner.Launch();
            PlayText.Text = "Игра запущена.";
        }
        catch (Exception ex)
        {
            // The log gets the full exception with stack trace, while the user sees only its
            // message, including when the file list can't be fetched.
            Log.Write($"Ошибка запуска игры: {ex}");
            PlayText.Text = $"Ошибка: {ex.Message}";
        }
        // Re-enabled only while signed in, since a logout may have cleared the token during the
        // download.
        PlayButton.IsEnabled = _token is not null;
    }
}
