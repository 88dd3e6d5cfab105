/*
 * Identifies the machine by the trimmed text of /etc/machine-id, paired with the runtime's OS
 * description; a missing file throws.
 */
using System.Runtime.InteropServices;
using PrintSharp.Models;

namespace PrintSharp.Utils;

public static class Machine
{
    private const string MachineIdFile = "/etc/machine-id";

    public static string GetUUID() => File.ReadAllText(MachineIdFile).Trim();

    public static MachineInfo Info() => new()
    {
        ID = GetUUID(),
        OS = RuntimeInformation.OSDescription
    };
}
