/*
 * Serves the printing API: printer and settings queries, settings updates, printer checks, PDF
 * printing, and writing XML files into a configured output directory. Both print endpoints resolve
 * a printer through GetPrinter, load the PDF with PdfiumViewer, render its pages to bitmaps at the
 * printer's DPI and pass them to IPrintService.PrintBmps. The XML endpoints share
 * ValidateXmlToFsSettings and ValidateXmlFile, which require the integration to be enabled, the
 * output directory to exist and the target to be a new .xml file inside that directory.
 */
using Microsoft.AspNetCore.Mvc;
using PdfiumViewer;
using PrintSharp.Errors;
using PrintSharp.Extensions;
using PrintSharp.Models;
using PrintSharp.Services;
using PrintSharp.Utils;

namespace PrintSharp.Controllers;

[ApiController]
[Route("")]
public class PrintController : ControllerBase
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<PrintController> _logger;
    private readonly IPrintService _printService;

    public PrintController(ILogger<PrintController> logger, ISettingsService settingsService, IPrintService printService)
    {
        _settingsService = settingsService;
        _logger = logger;
        _printService = printService;
    }

    [HttpGet]
    public IActionResult Index()
    {
        try
        {
            // When neither settings nor the system default yield a printer name, the whole
            // response is replaced by PrinterNotFound, so no settings or printer list are
            // returned.
            var currentPrinterName = GetPrinter();
            if (string.IsNullOrWhiteSpace(currentPrinterName))
                return ApiErrors.PrinterNotFound();

            var printerInfo = _printService.GetPrinterInfo(currentPrinterName);
            var settings = _settingsService.GetSettings();

            return Ok(new
            {
                printer = printerInfo,
                settings,
                printers = _printService.GetPrinters(),
                machine = Machine.Info(),
                version = ApplicationData.Version,
                productName = ApplicationData.Name
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to get index");
            return ApiErrors.InternalError();
        }
    }

    [HttpGet("settings")]
    public IActionResult Settings()
    {
        try
        {
            return Ok(_settingsService.GetSettings());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to get settings");
            return ApiErrors.InternalError();
        }
    }

    [HttpPost("settings")]
    public IActionResult Settings([FromBody] AppSettings newSettings)
    {
        // Rejects a null settings body before anything is saved.
        if (newSettings is null)
            return ApiErrors.InvalidAppSettings();

        try
        {
            _settingsService.SaveSettings(newSettings);
            return Ok();
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            // A CouponScannerIsAlreadyInUseException raised while saving is mapped to its own
            // error instead of the generic internal error.
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }        
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to update settings");
            return ApiErrors.InternalError();
        }
    }

    [HttpDelete("settings")]
    public IActionResult RestoreDefaultSettings()
    {
        try
        {
            _settingsService.RestoreDefaultSettings();
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Resetting settings to default");
            return ApiErrors.InternalError();
        }
    }

    [HttpGet("check")]
    public IActionResult Check([FromQuery] int realmID)
    {
        try
        {
            // Migrates a realm ID into older settings: the callback returns the changed settings
            // only when the stored RealmID is 0 and the query gives a non-zero value, and returns
            // null otherwise. For example, stored 0 with ?realmID=7 becomes 7, stored 5 with
            // ?realmID=7 stays 5, and a missing query value binds to 0 and changes nothing.
            _settingsService.UpdateOldSettings(oldSettings =>
            {
                if (oldSettings.RealmID == 0 && realmID != 0)
                {
                    oldSettings.RealmID = realmID;
                    return oldSettings;
                }

                return null;
            });

            var printerName = GetPrinter();

            if (string.IsNullOrWhiteSpace(printerName))
                return ApiErrors.PrinterNotFound();

            // A name that resolves but whose printer is not available yields PrinterUnavailable,
            // which is distinct from PrinterNotFound when no name exists at all; 204 means both
            // tests passed.
            if (!_printService.IsAvailable(printerName))
                return ApiErrors.PrinterUnavailable();

            return NoContent();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to check printer status");
            return ApiErrors.InternalError();
        }
    }
    
    [HttpPost("print")]
    public async Task<IActionResult> PrintAsync()
    {
        try
        {
            var printerName = GetPrinter();

            if (string.IsNullOrWhiteSpace(printerName))
                return ApiErrors.PrinterNotFound();

            // The request body is copied into memory so the whole PDF can be handed to
            // PdfDocument.Load.
            var memoryStream = new MemoryStream();
            await Request.Body.CopyToAsync(memoryStream);

            using var pdfFile = PdfDocument.Load(memoryStream);

            if (pdfFile == null)
                return ApiErrors.InvalidPdfFile("loaded PDF was null");

            if (pdfFile.PageCount == 0)
                return ApiErrors.InvalidPdfFile("loaded PDF has no pages");

            // Pages are rendered at the printer's resolution; a false result from PrintBmps
            // becomes PrintingFailed, while exceptions end up as InternalError.
            var bitmaps = pdfFile.RenderToBmp(_printService.GetDpi(printerName));
            var isPrintSuccess = _printService.PrintBmps(printerName, bitmaps);

            return !isPrintSuccess ? ApiErrors.PrintingFailed() : NoContent();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to print");
            return ApiErrors.InternalError();
        }
    }
    
    [HttpPost("cash-op")]
    public IActionResult CashOp()
    {
        // at this moment, this endpoint does nothing
        return NoContent();
    }
    
    [HttpPost("print-multipart")]
    public async Task<IActionResult> PrintMultipartAsync()
    {
        try
        {
            // The checks run in a fixed order: content type, integration settings, print-and-store
            // mode, printer, then the form files. Nothing is printed or written until all of them
            // pass.
            if (!Request.HasFormContentType)
                return BadRequest("request must be multipart/form-data");

            {
                // The inner block limits xmlToFsBadRequest to this check.
                var xmlToFsBadRequest = ValidateXmlToFsSettings();
                if (xmlToFsBadRequest is not null)
                    return xmlToFsBadRequest;
            }
            
            var settings = _settingsService.GetSettings();

            // Beyond being enabled, the integration must allow PrintAndStore for this endpoint,
            // which both prints and stores.
            if (!settings.XMLToFS.PrintAndStore)
                return BadRequest("XML to FS integration is not configured to print and store");

            var printerName = GetPrinter();
            if (string.IsNullOrWhiteSpace(printerName))
                return ApiErrors.PrinterNotFound();

            var form = await Request.ReadFormAsync();

            // Files are matched by form field name, not by file name; the first field named xml or
            // pdf is used and any other parts are ignored.
            var xmlFile = form.Files.FirstOrDefault(f => f.Name == "xml");
            if (xmlFile is null || xmlFile.Length == 0)
                return BadRequest("XML file is required");

            // The XML target is validated before printing, so a name clash or a bad path is
            // rejected without producing a printout.
            var xmlFileBadRequest = ValidateXmlFile(xmlFile.FileName, settings.XMLToFS.OutputDir);
            if (xmlFileBadRequest is not null)
                return xmlFileBadRequest;

            var pdfFile = form.Files.FirstOrDefault(f => f.Name == "pdf");
            if (pdfFile is null || pdfFile.Length == 0)
                return BadRequest("PDF file is required");

            await using var pdfStream = new MemoryStream();
            await pdfFile.CopyToAsync(pdfStream);
            // CopyToAsync leaves the position at the end of the copied data, so it is reset to 0
            // before loading.
            pdfStream.Position = 0;

            using var pdfDocument = PdfDocument.Load(pdfStream);

            if (pdfDocument is null)
                return ApiErrors.InvalidPdfFile("loaded PDF was null");

            if (pdfDocument.PageCount == 0)
                return ApiErrors.InvalidPdfFile("loaded PDF has no pages");

            var bitmaps = pdfDocument.RenderToBmp(_printService.GetDpi(printerName));
            var isPrintSuccess = _printService.PrintBmps(printerName, bitmaps);

            // The XML is stored only after printing succeeds; a failed print leaves the output
            // directory unchanged.
            if (!isPrintSuccess)
                return ApiErrors.PrintingFailed();

            var xmlFilePath = Path.Combine(settings.XMLToFS.OutputDir, xmlFile.FileName);

            await using var xmlStream = xmlFile.OpenReadStream();
            using var reader = new StreamReader(xmlStream);
            
            // The upload is read as text and rewritten with WriteAllTextAsync, which writes UTF-8
            // without a byte order mark by default.
            var xmlContent = await reader.ReadToEndAsync();
            await System.IO.File.WriteAllTextAsync(xmlFilePath, xmlContent);

            return NoContent();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to print multipart");
            return ApiErrors.InternalError();
        }
    }
    
    [HttpPut("xml2fs/{filename}")]
    public async Task<IActionResult> StoreXMLFile([FromRoute] string filename)
    {
        // Unlike the multipart endpoint, this one neither needs PrintAndStore nor prints; it only
        // needs the integration enabled and the filename accepted by ValidateXmlFile.
        var xmlToFsBadRequest = ValidateXmlToFsSettings();
        if (xmlToFsBadRequest is not null)
            return xmlToFsBadRequest;

        var settings = _settingsService.GetSettings();

        var xmlFileBadRequest = ValidateXmlFile(filename, settings.XMLToFS.OutputDir);
        if (xmlFileBadRequest is not null)
            return xmlFileBadRequest;

        var filePath = Path.Combine(settings.XMLToFS.OutputDir, filename);
        try
        {                
            using var reader = new StreamReader(Request.Body);
            var content = await reader.ReadToEndAsync();
            await System.IO.File.WriteAllTextAsync(filePath, content);
            return NoContent();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "failed to save XML file {filename}", filename);
            return ApiErrors.InternalError();
        }
    }
    
    private string? GetPrinter()
    {
        // An empty or whitespace printer setting counts as unset.
        var printerName = _settingsService.GetSettings().Printer;
        // fallback to default printer if we can't get the printer name from settings
        return !string.IsNullOrWhiteSpace(printerName) ? printerName : _printService.GetDefaultPrinter();
    }

    /// <summary>
    /// Returns null when the integration is usable, otherwise a 400 naming the first condition that
    /// fails; callers return any non-null result as the response.
    /// </summary>
    private BadRequestObjectResult? ValidateXmlToFsSettings()
    {
        var settings = _settingsService.GetSettings();

        if (!settings.XMLToFS.Enabled)
            return BadRequest("XML to FS integration is disabled");

        if (string.IsNullOrWhiteSpace(settings.XMLToFS.OutputDir))
            return BadRequest("output directory is not set");

        if (!Directory.Exists(settings.XMLToFS.OutputDir))
            return BadRequest("output directory does not exist");

        return null;
    }
    
    private IActionResult? ValidateXmlFile(string filename, string outputDir)
    {
        // EndsWith without a comparison argument uses a case-sensitive culture comparison, so
        // report.XML is rejected.
        if (!filename.EndsWith(".xml"))
            return BadRequest("XML filename must end with .xml");

        // Path.Combine returns a rooted second argument unchanged, so the containment test below
        // catches absolute names as well as names like ../x.xml.
        var formattedFilename = Path.Combine(outputDir, filename);

        if (!IsInsideDirectory(outputDir, formattedFilename))
            return BadRequest("XML filename must point into the output directory");

        // An existing file yields 409 Conflict, so an existing file is not replaced.
        return System.IO.File.Exists(formattedFilename) ? Conflict($"{filename} already exists") : null;
    }

    private static bool IsInsideDirectory(string baseDir, string path)
    {
        // Both paths are made absolute first, so . and .. segments are resolved before comparing.
        // With base /out, /out/a.xml gives a.xml and passes, /out gives . and /x.xml gives
        // ../x.xml, and both are rejected; a rooted result from another drive is rejected too.
        var relative = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        return relative != "."
               && relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
               && !Path.IsPathRooted(relative);
    }
}
