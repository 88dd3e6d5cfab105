/*
 * Background service that watches the print subsystem and logs changes: the Print Spooler service
 * status every second, the installed printer list every second, and the spooler process memory
 * every minute. Each round starts the three watchers on a linked token and logs a heartbeat every
 * hour; cancelling that token in finally stops the watchers before the next round begins.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Text;
using System.Diagnostics;
using PrintSharp.Utils;

namespace PrintSharp.Services;

public class SpoolerWorker : BackgroundService
{
    private const string PRINT_SPOOLER_SERVICE_NAME = "Print Spooler";
    private const string PRINT_SPOOLER_PROCESS_NAME = "spoolsv";
    private readonly ILogger<SpoolerWorker> _logger;
    private readonly IPrintService _printService;

    public SpoolerWorker(ILogger<SpoolerWorker> logger, IPrintService printService)
    {
        _logger = logger;
        _printService = printService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var token = linkedTokenSource.Token;
            try
            {
                // The watcher tasks are discarded, so their exceptions never reach the catch
                // blocks here; only the heartbeat loop can trigger a restart.
                _ = WatchPrintSpoolerServiceStatusAsync(token);
                _ = WatchPrintersAsync(token);
                _ = WatchPrintSpoolerMemoryAsync(token);

                while (!token.IsCancellationRequested)
                {
                    _logger.LogInformation("Worker running");
                    await Task.Delay(TimeSpan.FromHours(1), token);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Worker stopped");
            }
            catch (Exception e)
            {
                // Any other error ends the round, and the outer loop then starts fresh watchers on
                // a new linked token.
                _logger.LogError(e, "Error in Worker... restarting");
            }
            finally
            {
                // Stops this round's watchers, which would otherwise keep polling alongside the
                // next round's.
                linkedTokenSource.Cancel();
            }
        }
    }

    private async Task WatchPrintSpoolerServiceStatusAsync(CancellationToken stoppingToken)
    {
        var sc = new ServiceController(PRINT_SPOOLER_SERVICE_NAME);
        var lastPrintSpoolerServiceStatus = sc.Status;

        _logger.LogInformation("Print Spooler status: {status}", lastPrintSpoolerServiceStatus);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Refresh is needed because ServiceController caches Status after its first read.
            sc.Refresh();
            var status = sc.Status;
            // Only transitions are logged, such as Running to Stopped, not every poll.
            if (lastPrintSpoolerServiceStatus != status)
            {
                _logger.LogWarning("Print Spooler status changed from {lastStatus} to {status}", lastPrintSpoolerServiceStatus, status);
                lastPrintSpoolerServiceStatus = status;
            }
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
    }

    private async Task WatchPrintersAsync(CancellationToken stoppingToken)
    {
        var lastPrintersState = "";

        try
        {
            lastPrintersState = GetFormattedPrinters();

            _logger.LogInformation("Printers: [{printers}]", lastPrintersState);
        }
        catch (Win32Exception e)
        {
            _logger.LogError(e, "Error getting printers");
            // If the first read fails, the loop still starts, from an empty state, after a
            // ten-second wait.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var printersState = GetFormattedPrinters();
                if(!lastPrintersState.Equals(printersState))
                {
                    _logger.LogWarning("Printers state changed from [{lastPrinters}] to [{printers}]", lastPrintersState, printersState);
                    lastPrintersState = printersState;
                }
            }
            catch (Win32Exception e)
            {
                _logger.LogError(e, "Error getting printers");
                // Clearing the last state makes the next successful read log a change from [] to
                // the full list; after an error, the next poll comes about eleven seconds later.
                lastPrintersState = "";
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }

            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
    }

    private async Task WatchPrintSpoolerMemoryAsync(CancellationToken stoppingToken)
    {
        var lastMemUsage = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            var processes = Process.GetProcessesByName(PRINT_SPOOLER_PROCESS_NAME);
            if (processes.Length == 0)
            {
                _logger.LogWarning("Print Spooler process not found");
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                continue;
            }

            // Bytes to MB
            var memUsageMB = (int)(processes[0].WorkingSet64 / Unit.Megabyte);
            // Each returned Process is disposed once its working set has been read.
            foreach (var process in processes)
                process.Dispose();

            // Only the first process is measured. Integer division drops the fraction, so a change
            // is logged only when the whole-megabyte value differs, and the first reading is
            // logged unless it is 0.
            if (lastMemUsage != memUsageMB)
            {
                _logger.LogInformation("Print Spooler memory usage: {usage} MB", memUsageMB);
                lastMemUsage = memUsageMB;
            }

            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }

    /// <summary>
    /// Joins printer names with commas, so a reordered list also counts as a change.
    /// </summary>
    private string GetFormattedPrinters()
    {
        var sb = new StringBuilder();
        sb.AppendJoin(", ", _printService.GetPrinters());
        return sb.ToString();
    }
}
