/*
 * Defines the launcher's logging contract and three implementations: a daily file log, a log that
 * discards everything, and an in-memory list. FileLauncherLog passes each message through
 * Redactor, adds a timestamp and level, and appends the line under a lock to the file for the
 * current local date. It then raises MessageLogged with the same line. MemoryLauncherLog also
 * redacts, but it stores no timestamp.
 */
using System.Text;

namespace LanraLin.Launcher.Core.Logging;

public interface ILauncherLog
{
    void Info(string message);
    void Warn(string message);
    /// <summary>
    /// Logs the exception with its type and message; never its StackTrace or
    /// Data, which can contain paths and sensitive values.
    /// </summary>
    void Error(string message, Exception? exception = null);
}

public sealed class FileLauncherLog : ILauncherLog
{
    private readonly string _directory;
    /// <summary>
    /// Serializes appends from threads that log at the same moment.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Raised after the lock is released, on the logging thread, even when the file append failed.
    /// </summary>
    public event Action<string>? MessageLogged;

    public FileLauncherLog(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Recomputed on every write, so entries after local midnight go to a new file named
    /// launcher-yyyyMMdd.log.
    /// </summary>
    public string CurrentFile => Path.Combine(_directory, $"launcher-{DateTime.Now:yyyyMMdd}.log");
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// Only the exception's type name and message are appended after " | ".
    /// </summary>
    public void Error(string message, Exception? exception = null)
        => Write("ERROR", exception is null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}");

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Redactor.Redact(message)}";
        lock (_gate)
        {
            // An append that fails with IOException is dropped, but subscribers still receive the
            // line.
            try { File.AppendAllText(CurrentFile, line + Environment.NewLine, Encoding.UTF8); }
            catch (IOException) { } // the log never breaks the launcher
        }
        MessageLogged?.Invoke(line);
    }
}

public sealed class NullLauncherLog : ILauncherLog
{
    /// <summary>
    /// One shared instance for callers that need a log but keep no output.
    /// </summary>
    public static readonly NullLauncherLog Instance = new();
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? exception = null) { }
}

public sealed class MemoryLauncherLog : ILauncherLog
{
    public List<string> Lines { get; } = [];
    public void Info(string message) => Lines.Add("INFO " + Redactor.Redact(message));
    public void Warn(string message) => Lines.Add("WARN " + Redactor.Redact(message));
    /// <summary>
    /// The exception message is joined to the text before redaction, so secrets in it are masked
    /// too.
    /// </summary>
    public void Error(string message, Exception? exception = null)
        => Lines.Add("ERROR " + Redactor.Redact(message + (exception is null ? "" : " " + exception.Message)));
}
