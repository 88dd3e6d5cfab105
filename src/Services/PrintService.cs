/*
 * Wraps System.Drawing printing and WMI to list installed printers, report the default one, print
 * bitmaps one per page, check whether a printer is idle, and gather page geometry and resolution.
 * Each query about a named printer builds a fresh PrinterSettings, so the instance made in the
 * constructor only supplies the default printer name.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Management;

namespace PrintSharp.Services;

public class PrintService : IPrintService
{
    private readonly ILogger<PrintService> _logger;
    private readonly PrinterSettings _printerSettings;

    public PrintService(ILogger<PrintService> logger)
    {
        _logger = logger;
        _printerSettings = new PrinterSettings();
    }

    public string[] GetPrinters()
    {
        return [.. PrinterSettings.InstalledPrinters.Cast<string>()];
    }

    public string GetDefaultPrinter()
    {
        return _printerSettings.PrinterName;
    }

    /// <summary>
    /// Returns false for an empty sequence, an invalid printer or a cancelled job, and true
    /// otherwise. The sequence is enumerated twice, first by Any and then by the enumerator, so it
    /// must yield the same items both times.
    /// </summary>
    public bool PrintBmps(string printerName, IEnumerable<Bitmap> bitmaps)
    {
        if (!bitmaps.Any())
        {
            return false;
        }

        var cancelled = false;
        var printDocument = new PrintDocument
        {
            PrinterSettings = { PrinterName = printerName }
        };
        using var bitmapsEnumerator = bitmaps.GetEnumerator();
        // Primes the enumerator so Current already holds the first bitmap when the first PrintPage
        // fires.
        bitmapsEnumerator.MoveNext();

        // Each page draws the current bitmap and then advances. With three bitmaps, the third
        // call's MoveNext returns false, which ends the job after three pages.
        printDocument.PrintPage += (_, e) =>
        {
            if (e.Graphics is null || bitmapsEnumerator.Current is null)
            {
                cancelled = true;
                e.Cancel = true;
                return;
            }

            // Pixel units make DrawImage place the bitmap from the top-left corner at its own
            // width and height in device pixels.
            e.Graphics.PageUnit = GraphicsUnit.Pixel;

            e.Graphics.DrawImage(bitmapsEnumerator.Current, 0, 0, bitmapsEnumerator.Current.Width, bitmapsEnumerator.Current.Height);

            e.HasMorePages = bitmapsEnumerator.MoveNext();
        };

        try
        {
            printDocument.Print();
        }
        catch (InvalidPrinterException e)
        {
            _logger.LogError(e, "Failed to print");
            return false;
        }

        // The flag carries a cancellation from the page handler back to the caller.
        return !cancelled;
    }

    /// <summary>
    /// Queries WMI for all printers and returns the status of the first one whose name matches
    /// exactly; an empty result or a missing printer is logged and returns false.
    /// </summary>
    public bool IsAvailable(string printerName)
    {
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
        using var printers = searcher.Get();

        if (printers is null || printers.Count == 0)
        {
            _logger.LogError("No printers were found during search");
            return false;
        }

        foreach(var printer in printers)
        {
            if ((string) printer["Name"] == printerName)
            {
                var status = (ushort) printer["PrinterStatus"];

                return status == 3; // 3 = Printer is idle, ready to print
            }
        }

        _logger.LogWarning("Printer '{printerName}' not found for status check", printerName);

        return false;
    }

    /// <summary>
    /// Paper size and printable area come from the default page settings in hundredths of an inch
    /// and are converted to millimeters. Availability and DPI come from separate calls, so this
    /// also runs a WMI query and builds a second PrinterSettings.
    /// </summary>
    public Models.PrinterInfo GetPrinterInfo(string printerName)
    {
        var printerSettings = new PrinterSettings
        {
            PrinterName = printerName
        };
            
        var pageArea = new Models.PageBox
        {
            X = 0,
            Y = 0,
            Width = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PaperSize.Width),
            Height = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PaperSize.Height)
        };
        var printableArea = new Models.PageBox
        {     
            X = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PrintableArea.X),
            Y = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PrintableArea.Y),
            Width = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PrintableArea.Width),
            Height = Utils.Convert.HundredthsOfInchToMillimeters(printerSettings.DefaultPageSettings.PrintableArea.Height)
        };

        return new Models.PrinterInfo
        {
            Printer = printerSettings.PrinterName,
            Available = IsAvailable(printerName),
            Dpi = GetDpi(printerName),
            PageArea = pageArea,
            PrintableArea = printableArea,
        };
    }

    public Models.Resolution GetDpi(string printerName)
    {
        var printerSettings = new PrinterSettings
        {
            PrinterName = printerName
        };

        return new Models.Resolution
        {
            X = printerSettings.DefaultPageSettings.PrinterResolution.X,
            Y = printerSettings.DefaultPageSettings.PrinterResolution.Y
        };
    }
}
