/*
 * Starts the launcher by loading the config and, if that JSON is malformed, showing an error box
 * and exiting with code 1. It then creates the game folder, sends the log there and installs
 * handlers that log UI-thread, fatal and unobserved task exceptions. Arguments of exactly
 * "--prepare" and a nickname run GameRunner.PrepareAsync with no window and exit with 0 or 1. Any
 * other arguments open MainWindow, which plays automatically when "--play" is among them.
 */
using System.Text.Json;
using System.Windows;

namespace BwLauncher;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        LauncherConfig cfg;
        try { cfg = LauncherConfig.Load(); }
        catch (JsonException ex)
        {
            MessageBox.Show($"Файл launcher.json повреждён:\n{ex.Message}",
                "WelriRen", MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown does not end this method, and cfg is unassigned on this path, so the return
            // below is required.
            Shutdown(1);
            return;
        }

        // The log file sits inside the game folder, so the folder must exist before the first
        // Log.Write.
        Directory.CreateDirectory(cfg.ResolvedGameDir);
        Log.FilePath = Path.Combine(cfg.ResolvedGameDir, "launcher.log");
        Log.Write($"Лаунчер {typeof(App).Assembly.GetName().Version?.ToString(3)} · " +
                  $"{Environment.OSVersion} · {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}");

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write($"Непойманная ошибка: {ex.Exception}");
            // Marking the exception handled keeps the launcher running after a UI-thread exception
            // instead of ending the process.
            ex.Handled = true;
            MessageBox.Show($"Ошибка лаунчера:\n{ex.Exception.Message}\n\nПодробности в launcher.log " +
                            $"в папке игры.", "WelriRen", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        AppDomain.CurrentDomain.UnhandledException +=
            (_, ex) => Log.Write($"Фатальная ошибка: {ex.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log.Write($"Ошибка в фоне: {ex.Exception}");
            ex.SetObserved();
        };

        // Тихий режим: тот же GameRunner.PrepareAsync, что и у кнопки «Играть»,
        // но без единого окна — подготовить файлы игры для указанного ника и выйти.
        // Код выхода 0/1 сообщает, удалась ли подготовка.
        if (e.Args is ["--prepare", var nickname])
        {
            // No window is opened in this mode, so the process stays up until the explicit
            // Shutdown(exitCode) below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int exitCode;
            try
            {
                var progress = new Progress<string>(Log.Write);
                await new GameRunner(cfg).PrepareAsync(
                    new PlayerSettings { Nickname = nickname }, null, progress, new Progress<double>());
                Log.Write("PREPARE OK");
                exitCode = 0;
            }
            catch (Exception ex)
            {
                Log.Write($"PREPARE FAILED: {ex}");
                exitCode = 1;
            }

            Shutdown(exitCode);
            return;
        }

        new MainWindow(cfg) { AutoPlay = e.Args.Contains("--play") }.Show();
    }
}
