namespace Lordadex.Logging;

using System;
using Microsoft.Extensions.Logging;

/// <summary>
/// Logger wrapper that redacts exception details before forwarding entries.
/// </summary>
internal class SanitizingLogger(ILogger inner) : ILogger
{
    private readonly ILogger _inner = inner;

    /// <inheritdoc />
    public IDisposable BeginScope<TState>(TState state)
    {
        return _inner.BeginScope<TState>(state);
    }

    /// <inheritdoc />
    public bool IsEnabled(LogLevel logLevel)
    {
        return _inner.IsEnabled(logLevel);
    }

    /// <inheritdoc />
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Passing through when there is no exception keeps the inner logger's formatter untouched.
        if (exception is null)
        {
            _inner.Log(logLevel, eventId, state, null, formatter);
            return;
        }

        // Capture only the redacted type name so the exception itself is not forwarded.
        var exceptionType = LogSanitizer.RedactException(exception);
        // The exception is never passed on, so no provider can call ToString or log its message or
        // stack trace.
        _inner.Log(logLevel, eventId, state, null, (currentState, _) =>
                formatter(currentState, null) + " ExceptionType=" + exceptionType);
    }
}

/// <summary>
/// Typed logger wrapper that redacts exception details before forwarding entries.
/// </summary>
internal sealed class SanitizingLogger<T>(ILogger<T> inner) : SanitizingLogger(inner), ILogger<T>
{
}
