// Stand-in for WMI's System.Management (Windows only): the Win32_Printer query the program makes,
// answered from CUPS's `lpstat -p` (Name; PrinterStatus 3 idle, 4 printing, 7 stopped).
using System.Diagnostics;

namespace System.Management;

public class ManagementBaseObject(Dictionary<string, object> properties)
{
    public object this[string propertyName] => properties[propertyName];
}

public class ManagementObjectCollection(List<ManagementBaseObject> objects) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public int Count => objects.Count;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    // The answer is read from lpstat whole, so no WMI handle stays open.
    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher(string queryString) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        if (!queryString.EndsWith("FROM Win32_Printer", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"only Win32_Printer is answered: {queryString}");

        var lpstat = new ProcessStartInfo("lpstat", "-p") { RedirectStandardOutput = true, RedirectStandardError = true };
        lpstat.Environment["LC_ALL"] = "C";
        using var process = Process.Start(lpstat)!;
        var printers = new List<ManagementBaseObject>();
        while (process.StandardOutput.ReadLine() is { } line)
        {
            // e.g. "printer PDF is idle.  enabled since ...", "printer PDF now printing PDF-3.", "printer PDF disabled since ..."
            var words = line.Split(' ');
            if (words.Length < 3 || words[0] != "printer")
                continue;

            ushort status = words[2] switch { "is" => 3, "now" => 4, _ => 7 };
            printers.Add(new ManagementBaseObject(new() { ["Name"] = words[1], ["PrinterStatus"] = status }));
        }
        process.WaitForExit();
        return new ManagementObjectCollection(printers);
    }

    public void Dispose()
    {
    }
}
