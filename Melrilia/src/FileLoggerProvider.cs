using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Melrilia;

/// <summary>
/// Custom file logger provider for structured Melrilia logging.
/// Implements Microsoft.Extensions.Logging.ILoggerProvider for native .NET logging integration.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _filePath;
    private readonly object _lock = new();

    /// <summary>
    /// All loggers from this provider share one path and one lock object, so writes from every
    /// category are serialised into one file.
    /// </summary>
    public FileLoggerProvider(string filePath)
    {
        _filePath = filePath;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(categoryName, _filePath, _lock);
    }

    /// <summary>
    /// Nothing to release: no file handle is held open between writes.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Custom debug logger provider.
/// Routes log messages to Debug trace output for real-time debugging.
/// </summary>
public sealed class DebugLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        return new DebugLogger(categoryName);
    }

    public void Dispose() { }
}

/// <summary>
/// Debug output logger that writes to System.Diagnostics.Debug.
/// </summary>
public sealed class DebugLogger : ILogger
{
    private readonly string _categoryName;

    public DebugLogger(string categoryName)
    {
        _categoryName = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Trace and None fall below Debug, so only Debug through Critical are written.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The formatter is never called for a disabled level.
        if (!IsEnabled(logLevel)) return;
        var message = $"[{logLevel}] {_categoryName}: {formatter(state, exception)}";
        if (exception != null)
        {
            // The full exception text, including its stack trace, goes on following lines after
            // the message.
            message += Environment.NewLine + exception;
        }
        System.Diagnostics.Debug.WriteLine(message);
    }
}

/// <summary>
/// File logger that appends to a log file.
/// </summary>
public sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly string _filePath;
    private readonly object _lock;

    public FileLogger(string categoryName, string filePath, object lockObj)
    {
        _categoryName = categoryName;
        _filePath = filePath;
        _lock = lockObj;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

    /// <summary>
    /// Each call opens, appends to and closes the file under the shared lock, so lines from
    /// concurrent threads never interleave. No message text is redacted here.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        // Only time of day is stamped; the date comes from the file itself.
        var message = $"{DateTime.Now:HH:mm:ss.fff} [{logLevel}] {_categoryName}: {formatter(state, exception)}";
        if (exception != null)
        {
            message += Environment.NewLine + exception;
        }

        lock (_lock)
        {
            try
            {
                // A failed write is dropped, not retried, and the log call never throws.
                File.AppendAllText(_filePath, message + Environment.NewLine);
            }
            catch
            {
                // Fallback silently - don't crash the app on logging failure
            }
        }
    }
}
