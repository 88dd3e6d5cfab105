// Stand-in for System.ServiceProcess's ServiceController (the Service Control Manager, Windows only),
// for the print spooler: Running while the CUPS scheduler answers (`lpstat -r`), else Stopped.
using System.Diagnostics;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4
}

public class ServiceController
{
    private ServiceControllerStatus? _status;

    /// <summary>
    /// Only the print spooler is known, so the name is not looked up.
    /// </summary>
    public ServiceController(string name)
    {
    }

    /// <summary>
    /// Read once, then kept until Refresh.
    /// </summary>
    public ServiceControllerStatus Status => _status ??= QuerySchedulerStatus();

    public void Refresh() => _status = null;

    private static ServiceControllerStatus QuerySchedulerStatus()
    {
        var lpstat = new ProcessStartInfo("lpstat", "-r") { RedirectStandardOutput = true, RedirectStandardError = true };
        lpstat.Environment["LC_ALL"] = "C";
        using var process = Process.Start(lpstat)!;
        var answer = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return answer.Trim() == "scheduler is running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
    }
}
