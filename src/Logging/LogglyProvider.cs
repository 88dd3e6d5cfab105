using Microsoft.Extensions.Logging;

namespace PrintSharp.Logging;

public class LogglyProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        // Creates a new logger, and so a new Loggly client, for every category requested.
        return new LogglyLogger(categoryName);
    }

    // Nothing to dispose in this disposable object...
    public void Dispose() => GC.SuppressFinalize(this);
}
