using System.Drawing;
using Microsoft.Win32;
using PrintSharp.Extensions;
using PrintSharp.Models;
using PrintSharp.Utils;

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
