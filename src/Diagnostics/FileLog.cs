using Microsoft.Extensions.Logging;

namespace ECMessenger.Core.Diagnostics;

/// <summary>Local client logging: rolling daily files with 14-day retention. PHI must never be logged.</summary>
public sealed class FileLog : ILoggerProvider
{
    private const int RetentionDays = 14;
    private readonly string _directory;
    private readonly Lock _lock = new();

    public FileLog(string dataDirectory)
    {
        _directory = Path.Combine(dataDirectory, "logs");
        Directory.CreateDirectory(_directory);
        try
        {
            // Retention runs once at construction, by last write time: a file untouched for more
            // than 14 days is removed.
            foreach (var file in Directory.GetFiles(_directory, "client-*.log"))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-RetentionDays))
                    File.Delete(file);
        }
        catch (IOException) { /* retention is best-effort */ }
    }

    public void Write(string level, string message)
    {
        // Timestamps use local time with offset, so entries stay unambiguous across time-zone or
        // daylight-saving changes.
        var text = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {level,-5} {message}{Environment.NewLine}";
        // The lock serialises appends from concurrent requests so lines from different loggers
        // never interleave.
        lock (_lock)
        {
            // The file name uses the local date, so a new file starts at local midnight.
            try { File.AppendAllText(Path.Combine(_directory, $"client-{DateTime.Now:yyyyMMdd}.log"), text); }
            // Writing the log file is best-effort too: a locked file must not fail the request.
            catch (IOException) { }
        }
    }

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);
    public void Dispose() { }

    private sealed class Logger(FileLog log, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Only Warning and above are written; Information and Debug are always dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        // Never log the exception text itself — it can echo the failed request body.
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Only the category, event id and exception type name are written; the formatted
            // message and state are never used.
            log.Write(logLevel.ToString().ToUpperInvariant(),
                $"{category} event {eventId.Id} {exception?.GetType().Name}");
        }
    }
}
