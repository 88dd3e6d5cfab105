/*
 * Loads the printer icon from the assembly's embedded resources, throwing
 * InvalidOperationException when the resource is absent.
 */
using System.Drawing;

namespace PrintSharp.Utils;

public static class Embedded
{
    private const string PrinterIconResource = "PrintSharp.Resources.printer.ico";

    public static Icon GetPrinterIcon()
    {
        using var stream = typeof(Embedded).Assembly.GetManifestResourceStream(PrinterIconResource)
            ?? throw new InvalidOperationException($"Missing embedded resource {PrinterIconResource}");
        return new Icon(stream);
    }
}
