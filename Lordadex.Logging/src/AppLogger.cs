using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Lordadex.Logging;

/// <summary>
/// Centralized logging helper.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Guards factory creation and serializes bootstrap appends, so startup lines are not
    /// interleaved with each other.
    /// </summary>
    private static readonly Lock SyncRoot = new();
    private const string StartupLogFileName = "lordadex-startup.log";
    private static ILoggerFactory? _factory;

    /// <summary>
    /// Gets the resolved log file path for the current application.
    /// </summary>
    /// <remarks>
    /// The value is determined during initialization. It is null when logging is disabled or not yet initialized.
    /// </remarks>
    public static string? LogFilePath { get; private set; }

    /// <summary>
    /// Initializes application logging.
    /// </summary>
    public static void Initialize(
        string? companyName = null,
        string? appName = null,
        bool enableLogging = true,
        string? logFilePath = null,
        Action<ILoggingBuilder>? configureLogging = null,
        LogLevel minimumLevel = LogLevel.Information)
    {
        lock (SyncRoot)
        {
            // First call wins; later calls with different arguments are ignored, including calls
            // that would enable or redirect logging.
            if (_factory is not null)
            {
                return;
            }

            if (!enableLogging)
            {
                LogFilePath = null;
                // An empty factory still counts as initialized, so GetFactory never re-enables
                // logging after it was disabled.
                _factory = LoggerFactory.Create(static _ => { });
                return;
            }

            var resolvedCompanyName = string.IsNullOrWhiteSpace(companyName) ? "Lordadex" : companyName.Trim();
            var resolvedAppName = string.IsNullOrWhiteSpace(appName) ? GetEntryAssemblyName() : appName.Trim();
            // An explicit path is only trimmed, never validated; a relative path resolves against
            // the current directory.
            LogFilePath = string.IsNullOrWhiteSpace(logFilePath)
                    ? ResolveLogPath(resolvedCompanyName, resolvedAppName)
                    : logFilePath.Trim();

            // Creating the directory up front lets the file provider append without checking for
            // it on every line.
            EnsureLogDirectory(LogFilePath);

            _factory = LoggerFactory.Create(builder =>
            {
                var effectiveMinimumLevel = minimumLevel;
                // With no custom configuration, the same minimum level applies to every provider.
                if (configureLogging is null)
                {
                    builder.SetMinimumLevel(minimumLevel);
                }
                else
                {
                    // Let custom providers decide their own level filtering.
                    builder.SetMinimumLevel(LogLevel.Trace);
                    // The callback runs after the Trace floor, so it can add providers or filters,
                    // or lower the minimum level again.
                    configureLogging(builder);
                    // The file provider then accepts every level, because the caller's filters
                    // decide what reaches it.
                    effectiveMinimumLevel = LogLevel.Trace;
                }

                builder.AddDebug();
                builder.AddConsole();

                // Always add our file provider so AppLogger's own resolved path is honored.
                if (!string.IsNullOrWhiteSpace(LogFilePath))
                    builder.AddProvider(new FileLoggerProvider(LogFilePath!, effectiveMinimumLevel));
            });
        }
    }

    /// <summary>
    /// Creates a typed logger.
    /// </summary>
    public static ILogger<T> CreateLogger<T>() => new SanitizingLogger<T>(LoggerFactoryExtensions.CreateLogger<T>(GetFactory()));

    /// <summary>
    /// Creates a named logger.
    /// </summary>
    public static ILogger CreateLogger(string categoryName) => new SanitizingLogger(GetFactory().CreateLogger(categoryName));

    private static ILoggerFactory GetFactory()
    {
        if (_factory is null)
        {
            // Lazy initialization uses defaults, so a logger created before Initialize fixes the
            // configuration for the rest of the process. Reading _factory outside the lock is fine
            // because Initialize checks again under the lock.
            Initialize(null, null, true, null, null, LogLevel.Information);
        }

        return _factory!;
    }

    private static string ResolveLogPath(string companyName, string appName)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            companyName,
            appName,
            "Logs");

        // Creating the directory here duplicates EnsureLogDirectory, but the returned path is
        // valid even when it is called alone.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "lordadex.log");
    }

    /// <summary>
    /// Gets the startup log path used by early bootstrap logging before AppLogger initialization completes.
    /// </summary>
    /// <param name="companyName">Company folder name under %TEMP%. Defaults to <c>Fabrikam Software</c>.</param>
    /// <param name="appName">Application folder name under <paramref name="companyName"/>. Defaults to <c>Lordadex</c>.</param>
    /// <returns>Absolute file path where startup/bootstrap logs should be written as structured text lines.</returns>
    public static string ResolveStartupLogPath(string? companyName = null, string? appName = null)
    {
        var resolvedCompanyName = string.IsNullOrWhiteSpace(companyName) ? "Fabrikam Software" : companyName.Trim();
        var resolvedAppName = string.IsNullOrWhiteSpace(appName) ? "Lordadex" : appName.Trim();

        // Under the temp folder rather than LocalApplicationData, so it can be used before company
        // and app names are settled.
        var dir = Path.Combine(Path.GetTempPath(), resolvedCompanyName, resolvedAppName);
        Directory.CreateDirectory(dir);

        return Path.Combine(dir, StartupLogFileName);
    }

    /// <summary>
    /// Appends a startup/bootstrap log line using the same structured text format as the file logger.
    /// </summary>
    /// <param name="logFilePath">Target startup log file path.</param>
    /// <param name="message">Log message text.</param>
    /// <param name="exception">Optional exception whose type is redacted and appended to the line.</param>
    /// <exception cref="ArgumentException">Thrown when an expected argument is invalid.</exception>
    public static void AppendBootstrapLogLine(string logFilePath, string message, Exception? exception = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);

        EnsureLogDirectory(logFilePath);

        var timestamp = DateTimeOffset.Now;
        // Uses the same line shape as FileLogger, with "Bootstrap" in the level slot, so both logs
        // parse alike.
        var line = $"{timestamp:O} [Bootstrap] {message}";

        if (exception is not null)
        {
            line += " ExceptionType=" + LogSanitizer.RedactException(exception);
        }

        lock (SyncRoot)
        {
            // Only serializes other bootstrap appends; FileLogger writes use the provider's own
            // lock, not SyncRoot.
            AppendLineBestEffort(logFilePath, line);
        }
    }

    /// <summary>
    /// Opens and closes the file per line, so other processes can read, rotate or delete it between
    /// writes.
    /// </summary>
    internal static void AppendLineBestEffort(string logFilePath, string line)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);
        ArgumentNullException.ThrowIfNull(line);

        try
        {
            using var stream = new FileStream(logFilePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
            using var writer = new StreamWriter(stream);
            writer.Write(line + Environment.NewLine);
        }
        catch (IOException)
        {
            // Logging must never crash the app.
        }
        catch (UnauthorizedAccessException)
        {
            // Logging must never crash the app.
        }
    }

    private static void EnsureLogDirectory(string logFilePath)
    {
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            return;
        }

        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        var dir = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    private static string GetEntryAssemblyName()
    {
        var name = Assembly.GetEntryAssembly()?.GetName().Name;
        return string.IsNullOrWhiteSpace(name) ? "Lordadex" : name;
    }
}
