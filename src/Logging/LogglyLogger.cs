/*
 * Sends log entries to Loggly, one event per call, tagged with the level, this machine's UUID, the
 * formatted message and the logger's category; an exception adds a nested data object holding its
 * message and stack trace. Scopes are ignored, and only Information, Warning, Error and Critical
 * report as enabled.
 */
using Loggly;
using Microsoft.Extensions.Logging;
using PrintSharp.Utils;

namespace PrintSharp.Logging;

public class LogglyLogger : ILogger
{
    /// <summary>
    /// Each logger owns its own client, so every category logger the provider creates builds one.
    /// </summary>
    private readonly LogglyClient _loggly = new();
    private readonly string _machineUUID = Machine.GetUUID();
    private readonly string _categoryName;

    public LogglyLogger(string categoryName)
    {
        _categoryName = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        // Nothing to do here...
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel is
            LogLevel.Information or
            LogLevel.Warning or
            LogLevel.Error or
            LogLevel.Critical;
    }

    /// <summary>
    /// Log does not check IsEnabled itself; it sends whatever call reaches it.
    /// </summary>
    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        var e = new LogglyEvent();
        e.Data.Add("level", logLevel.ToString());
        e.Data.Add("host", _machineUUID);
        e.Data.Add("message", formatter(state, exception));
        e.Data.Add("category", _categoryName);
        if (exception is not null)
        {
            e.Data.Add("data", new
            {
                exception = new
                {
                    message = exception.Message,
                    stacktrace = exception.StackTrace,
                },
            });
        }

        _loggly.Log(e);
    }
}
