using Microsoft.Extensions.Logging;

namespace Lordadex.Logging;

/// <summary>
/// Simple append-only file logger.
/// </summary>
internal sealed class FileLogger : ILogger
{
    private readonly string _path;
    private readonly string _categoryName;
    private readonly LogLevel _minLevel;
    /// <summary>
    /// Shared by every logger from one provider, so all categories writing the same file append
    /// whole lines.
    /// </summary>
    private readonly object _lock;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileLogger"/> class.
    /// </summary>
    /// <param name="path">Log file path.</param>
    /// <param name="categoryName">Logger category name.</param>
    /// <param name="minLevel">Minimum enabled log level.</param>
    /// <param name="sharedLock">Lock object shared by the parent provider.</param>
    public FileLogger(string path, string categoryName, LogLevel minLevel, object sharedLock)
    {
        _path = path;
        _categoryName = categoryName;
        _minLevel = minLevel;
        _lock = sharedLock;
    }

    /// <inheritdoc />
    public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

    /// <inheritdoc />
    public bool IsEnabled(LogLevel logLevel) => logLevel >= _minLevel;

    /// <inheritdoc />
    public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        // The formatter is given the real exception; only its type name is appended to the line
        // below.
        var message = formatter(state, exception);
        var timestamp = DateTimeOffset.Now;

        // Redact exception details here too — do NOT log exception.ToString().
        var line = $"{timestamp:O} [{logLevel}] {_categoryName}: {message}";
        if (exception is not null)
            line += " ExceptionType=" + LogSanitizer.RedactException(exception);

        lock (_lock)
        {
            // Writes to the same path from a different provider or from bootstrap logging are not
            // covered by this lock.
            AppLogger.AppendLineBestEffort(_path, line);
        }
    }
}

/// <summary>
/// Provider that appends log lines to a file with a lock to avoid interleaved writes.
/// </summary>
internal sealed class FileLoggerProvider(string path, LogLevel minLevel) : ILoggerProvider
{
    private readonly string _path = path;
    private readonly LogLevel _minLevel = minLevel;
    /// <summary>
    /// One lock per provider instance; two providers on one path do not serialize against each
    /// other.
    /// </summary>
    private readonly object _lock = new();

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(_path, categoryName, _minLevel, _lock);

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
