namespace BwLauncher;

/// Журнал лаунчера: строки с отметкой времени, дописываемые в launcher.log.
public static class Log
{
    private static readonly Lock Gate = new();

    public static string FilePath { get; set; } = "launcher.log";

    public static void Write(string message)
    {
        lock (Gate)
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
    }
}
