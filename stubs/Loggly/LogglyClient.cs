// Stand-in for the Loggly cloud log service's client (the service can't be had here): each event is
// appended as one JSON line to a local file, LOGGLY_EVENTS_FILE or else loggly-events.jsonl in the
// working folder.
using System.Text.Json;

namespace Loggly;

public class LogglyEvent
{
    public Dictionary<string, object?> Data { get; } = new();
}

public class LogglyClient
{
    private static readonly Lock FileLock = new();

    private static string EventsFile =>
        Environment.GetEnvironmentVariable("LOGGLY_EVENTS_FILE") ?? "loggly-events.jsonl";

    public void Log(LogglyEvent logglyEvent)
    {
        var line = JsonSerializer.Serialize(logglyEvent.Data) + Environment.NewLine;
        lock (FileLock)
        {
            File.AppendAllText(EventsFile, line);
        }
    }
}
