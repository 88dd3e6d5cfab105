/*
 * Checks the background behaviour of the fixture process through its console output and its
 * JSON-lines events file. The spooler worker logs status, printers, memory use and printer list
 * changes made with lpadmin. A log entry reaches the events file with level, host, category and
 * exception details. Typing Exit into a separate process ends it cleanly.
 */
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrintSharp.Tests;

public class WorkerTests(ProgramProcess program) : IClassFixture<ProgramProcess>
{
    /// <summary>
    /// Runs lpadmin and waits for it to finish, so it needs that tool on the machine.
    /// </summary>
    private static void LpAdmin(params string[] arguments) => Process.Start("lpadmin", arguments).WaitForExit();

    /// <summary>
    /// Each line of the file is one JSON object. A missing file yields an empty array, so WaitFor
    /// keeps polling.
    /// </summary>
    private JObject[] LogglyEvents() =>
        File.Exists(program.LogglyFile) ? [.. File.ReadAllLines(program.LogglyFile).Select(JObject.Parse)] : [];

    [Fact]
    public void SpoolerWorkerLogsTheSpoolerThePrintersAndTheirChanges()
    {
        program.WaitForOutput("Print Spooler status: Running");
        program.WaitForOutput(@"Printers: \[.*PDF");
        program.WaitForOutput(@"Print Spooler memory usage: \d+ MB");

        // Adds a printer named "Second" on the cups-pdf backend. The finally block removes it
        // again even if the wait times out.
        LpAdmin("-p", "Second", "-E", "-v", "cups-pdf:/", "-m", "lsb/usr/cups-pdf/CUPS-PDF_opt.ppd");
        try
        {
            program.WaitForOutput(@"Printers state changed from \[.*\] to \[.*Second");
        }
        finally
        {
            LpAdmin("-x", "Second");
        }
    }

    [Fact]
    public async Task EveryLogEntryGoesToLogglyWithItsException()
    {
        // A body that is not a PDF makes the print request fail with status 500 and logs "Failed
        // to print".
        var failed = await program.Client.PostAsync("/api/print", new StringContent("no pdf"));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);

        var events = ProgramProcess.WaitFor(LogglyEvents, all => all.Any(e => (string?)e["message"] == "Failed to print"), "the Loggly events");
        var status = events.First(e => (string?)e["message"] == "Print Spooler status: Running");
        Assert.Equal("Information", (string?)status["level"]);
        // The host field holds the machine id without its trailing newline.
        Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), (string?)status["host"]);
        Assert.Equal("PrintSharp.Services.SpoolerWorker", (string?)status["category"]);
        var error = events.First(e => (string?)e["message"] == "Failed to print");
        Assert.Equal("Error", (string?)error["level"]);
        Assert.False(string.IsNullOrEmpty((string?)error["data"]?["exception"]?["message"]));
        Assert.False(string.IsNullOrEmpty((string?)error["data"]?["exception"]?["stacktrace"]));
    }

    [Fact]
    public void TrayExitStopsTheWebHostAndEndsTheProgram()
    {
        // A separate process is used so that ending it leaves the shared fixture running.
        using var tray = new ProgramProcess();
        tray.WaitForOutput("Tray icon \"Printer application\", menu: Exit");

        Assert.Equal(0, tray.Exit());
        Assert.Contains("Worker stopped", tray.Output);
        // Once the program has exited, nothing answers on its port, so the request throws.
        Assert.ThrowsAny<HttpRequestException>(() => tray.Client.GetAsync("/api/settings").GetAwaiter().GetResult());
    }
}
