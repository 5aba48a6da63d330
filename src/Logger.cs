namespace Zaldalia;

/// <summary>
/// One log file a day under %LocalAppData%\Zaldalia\logs. The exception handlers call it from
/// the thread pool as well as the UI thread, so writes are serialized, and it never throws:
/// a failure to log must not become a failure of the app.
/// </summary>
public static class Logger
{
    private const int KeepDays = 14;
    private static readonly object WriteLock = new();

    private static string LogFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zaldalia", "logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    public static void PruneOldLogs()
    {
        try
        {
            if (!Directory.Exists(LogFolder)) return;
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var file in Directory.GetFiles(LogFolder, "*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // Old logs only take disk space, so a failed clean-up is noted and left for next time.
            Warn("Could not prune old logs: " + ex.Message);
        }
    }

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (exception != null) line += Environment.NewLine + exception;

            lock (WriteLock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch
        {
            // Nowhere left to report it; logging stays best effort.
        }
    }
}
