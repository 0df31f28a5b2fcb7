/*
 * Writes log messages as plain text lines, appended to one file per logger category inside a given
 * directory. The provider creates the directory on construction and returns a new FileLogger on
 * each CreateLogger call. Each logger formats a timestamped record, adds any exception text, and
 * appends it to its file under its own lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace ZKTecoSyncService.Services;

public class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;

    public FileLoggerProvider(string directory)
    {
        _directory = directory;
        if (!Directory.Exists(_directory))
        {
            Directory.CreateDirectory(_directory);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        // A category "App.Worker" becomes the file zkteco_App_Worker.log.
        var safeCategory = categoryName.Replace('.', '_');
        var filePath = Path.Combine(_directory, $"zkteco_{safeCategory}.log");
        return new FileLogger(filePath);
    }

    public void Dispose() { }
}

public class FileLogger : ILogger
{
    private readonly string _filePath;
    private readonly object _lock = new();

    public FileLogger(string filePath)
    {
        _filePath = filePath;
    }

    public IDisposable? BeginScope<TState>(TState state) => null;

    /// <summary>
    /// Every level is written, since no filtering happens here.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        var message = formatter(state, exception);
        var logRecord = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{logLevel}] {message}";
        
        if (exception != null)
        {
            logRecord += $"\n  Exception: {exception}";
        }

        try
        {
            // The lock only orders writes from threads sharing this logger instance.
            lock (_lock)
            {
                File.AppendAllText(_filePath, logRecord + Environment.NewLine);
            }
        }
        catch
        {
            // Ignore logging failures so they don't crash the app
        }
    }
}
