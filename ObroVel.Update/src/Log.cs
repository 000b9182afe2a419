namespace ObroVel.Update;

/// <summary>
/// Append-only install/uninstall log. Best-effort: a full disk or a locked log file must never be
/// able to fail an install or an uninstall.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _file;

    public static void Init(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A log over 2 MB is deleted at start, which keeps it from growing without bound. A log
        // that may not be deleted is kept, and Write then drops what it cannot append.
        if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024)
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _file = file;
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        if (_file is null) return;
        // The lock keeps lines written from several threads from interleaving. IO errors and a
        // denied write are dropped.
        lock (Gate)
            try { File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {msg}{Environment.NewLine}"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
