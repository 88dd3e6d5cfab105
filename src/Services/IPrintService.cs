/*
 * Printer operations: listing printers, the default printer, availability, resolution, printer
 * details and printing bitmaps.
 */
using System.Drawing;
using PrintSharp.Models;

namespace PrintSharp.Services;

public interface IPrintService
{
    string[] GetPrinters();
    string GetDefaultPrinter();
    bool IsAvailable(string printerName);
    Resolution GetDpi(string printerName);
    PrinterInfo GetPrinterInfo(string printerName);
    bool PrintBmps(string printerName, IEnumerable<Bitmap> bitmaps);
}
