using System;
using System.IO;

namespace LanteLin.Core.Hosting;

/// <summary>
/// Production and development roots for the service's diagnostic file log.
/// In production it logs under <c>%ProgramData%\LanteLin\Logs</c>,
/// in development under a per-user <c>LocalApplicationData</c> folder.
/// </summary>
public static class ServiceLogPaths
{
    /// <summary>Production root: <c>%ProgramData%\LanteLin\Logs</c>.</summary>
    public static string ProductionRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteLin", "Logs");

    /// <summary>Development/fallback root: <c>%LocalAppData%\LanteLin\Logs</c>.</summary>
    public static string DevFallbackRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteLin", "Logs");
}

/// <summary>Discards everything; used in tests and as a safe default.</summary>
public sealed class NullServiceLog : IServiceLog
{
    public static NullServiceLog Instance { get; } = new();

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? exception = null) { }
}

/// <summary>
/// Append-only plain-text log file. Each line is
/// <c>[UTC time] [LEVEL] message</c>, with an optional exception type name and message.
/// Writes are serialized and never throw — a logging failure must not take the service down.
/// </summary>
public sealed class FileServiceLog : IServiceLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileServiceLog(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Log file path is required.", nameof(filePath));
        }

        // The path is resolved once against the current directory at construction, so a later
        // change of working directory does not move the log.
        _path = System.IO.Path.GetFullPath(filePath);
    }

    /// <summary>Absolute path of the log file.</summary>
    public string Path => _path;

    /// <summary>Builds a daily log under <paramref name="directory"/>: <c>service-YYYYMMDD.log</c>.</summary>
    public static FileServiceLog CreateDaily(string directory, string prefix = "service")
    {
        // The date is fixed when the log is created, in UTC. A long-running instance keeps writing
        // to the same file after midnight.
        var name = $"{prefix}-{DateTimeOffset.UtcNow:yyyyMMdd}.log";
        return new FileServiceLog(System.IO.Path.Combine(directory, name));
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} :: {exception.GetType().Name}: {exception.Message}");

    private void Write(string level, string message)
    {
        // Diagnostics must not raise. Anything that can throw here is caught and dropped silently.
        try
        {
            // The timestamp is taken before the lock, so under contention lines can be appended
            // slightly out of timestamp order.
            var line = $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fffZ}] [{level}] {message}{Environment.NewLine}";
            lock (_gate)
            {
                var dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    // The directory is recreated on every write, so a folder deleted while running
                    // reappears on the next line.
                    Directory.CreateDirectory(dir);
                }

                // The lock serializes writers within this instance only; separate instances or
                // processes on the same path are not coordinated by it.
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
            // Intentionally swallowed: logging must never crash the service host.
        }
    }
}
