/*
 * Tests the printing, status, settings and XML storage endpoints of a running program. PDFs are
 * built by hand so that each page holds a known black rectangle. Printed output is found as new
 * files in the PDF folder of the user's home, and PDFtoImage reads it back to check page count and
 * pixels. Several tests reset settings with DELETE /api/settings, since all tests share one
 * program.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using PDFtoImage;
using Xunit;

namespace PrintSharp.Tests;

public class PrintingTests(ProgramProcess program) : IClassFixture<ProgramProcess>
{
    private static readonly string PrintedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    /// <summary>
    /// xUnit makes a new instance for each test, and CreateDirectory does not fail on an existing
    /// folder, so every test reuses the same xml folder under the program's folder.
    /// </summary>
    private readonly string _xmlFolder = Directory.CreateDirectory(Path.Combine(program.Folder, "xml")).FullName;

    private Task SetSettings(object settings) => program.Client.PostAsJsonAsync("/api/settings", settings);

    private Task StoreXml(bool printAndStore = false) =>
        SetSettings(new { xml2fs = new { enabled = true, printAndStore, outputDir = _xmlFolder } });

    /// <summary>
    /// A PDF of the given pages, each a black rectangle.
    /// </summary>
    private static byte[] Pdf(int pages)
    {
        // Object 1 is the catalog, 2 the page tree, and page i takes object 3+2i with its content
        // stream 4+2i: two pages give Kids [3 0 R 5 0 R] with contents 4 and 6.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{3 + 2 * i} 0 R"))}] /Count {pages} >>"
        };
        for (var i = 0; i < pages; i++)
        {
            // Black fill colour, then a 300 by 200 point rectangle at (100, 300), filled, on a 612
            // by 792 point page, so most of the page stays blank.
            const string drawing = "0 0 0 rg 100 300 300 200 re f";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {4 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {drawing.Length} >>\nstream\n{drawing}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (body, number) in objects.Select((body, i) => (body, i + 1)))
        {
            // The builder's length is a byte offset only because every character is ASCII,
            // matching the final encoding.
            offsets.Add(pdf.Length);
            pdf.Append($"{number} 0 obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table has one entry per object plus entry 0, the head of the free list with
        // generation 65535. Each entry is exactly 20 bytes: ten digits, space, five digits, space,
        // n or f, space, newline. startxref then points at the table's first byte.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static MultipartFormDataContent PdfAndXml(string xmlName) => new()
    {
        { new ByteArrayContent(Pdf(1)), "pdf", "coupon.pdf" },
        { new StringContent("<coupon/>"), "xml", xmlName }
    };

    private static string[] Printed() => Directory.Exists(PrintedFolder) ? Directory.GetFiles(PrintedFolder) : [];

    [Fact]
    public async Task StatusAnswersThePrinterAndTheMachine()
    {
        var status = JObject.Parse(await program.Client.GetStringAsync("/api/"));

        Assert.Equal("PDF", (string)status["printer"]!["printer"]!);
        Assert.True((int)status["printer"]!["dpi"]!["x"]! > 0);
        Assert.Contains("PDF", status["printers"]!.Values<string>());
        Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), (string)status["machine"]!["uuid"]!);
        Assert.Equal("PrintSharp", (string)status["productName"]!);
    }

    [Fact]
    public async Task CheckStoresTheRealmIdOnceAndFindsTheIdlePrinter()
    {
        // Settings are cleared first so that no realm id is stored; the first check stores 7, and
        // the later check with 9 leaves it unchanged.
        await program.Client.DeleteAsync("/api/settings");

        Assert.Equal(HttpStatusCode.NoContent, (await program.Client.GetAsync("/api/check?realmID=7")).StatusCode);
        await program.Client.GetAsync("/api/check?realmID=9");

        Assert.Equal(7, (int)JObject.Parse(await program.Client.GetStringAsync("/api/settings"))["realmId"]!);
    }

    [Fact]
    public async Task CheckOfAPrinterThatIsNotThereIsAConflict()
    {
        await SetSettings(new { printer = "NoSuchPrinter" });

        var response = await program.Client.GetAsync("/api/check");

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal("printer is unavailable", await ProgramProcess.ErrorOf(response));
        await program.Client.DeleteAsync("/api/settings");
    }

    [Fact]
    public async Task PrintPrintsEveryPageOfThePdf()
    {
        // Files already printed are set aside so that only this test's output counts.
        var before = Printed();

        var response = await program.Client.PostAsync("/api/print", new ByteArrayContent(Pdf(2)));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        var printed = ProgramProcess.WaitFor(() => Printed().Except(before).ToArray(), files => files.Length > 0, "a printed PDF");
        // Polled until the file ends with %%EOF and a newline, so a file still being written is
        // not read half way.
        var pdf = ProgramProcess.WaitFor(() => File.ReadAllBytes(printed[0]), bytes => bytes.EndsWith("%%EOF\n"u8), "the whole PDF");
        Assert.Equal(2, Conversion.GetPageCount(pdf));
        // Rendered at 20 dpi, dark pixels come from the black rectangle and light ones from the
        // blank paper, showing that the page was drawn.
        using var page = Conversion.ToImage(pdf, 0, options: new RenderOptions(Dpi: 20));
        Assert.Contains(page.Pixels, pixel => pixel.Red < 64);
        Assert.Contains(page.Pixels, pixel => pixel.Red > 192);
    }

    [Fact]
    public async Task PrintOfWhatIsNoPdfFails()
    {
        var response = await program.Client.PostAsync("/api/print", new StringContent("no pdf"));

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("internal printer app failure", await ProgramProcess.ErrorOf(response));
    }

    [Fact]
    public async Task PrintMultipartPrintsAndStoresTheXmlOnce()
    {
        await StoreXml(printAndStore: true);

        var response = await program.Client.PostAsync("/api/print-multipart", PdfAndXml("coupon.xml"));
        // Storing the same XML name a second time is refused with 409.
        var again = await program.Client.PostAsync("/api/print-multipart", PdfAndXml("coupon.xml"));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("<coupon/>", File.ReadAllText(Path.Combine(_xmlFolder, "coupon.xml")));
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task PrintMultipartRefusesWhatItMayNotStore()
    {
        await StoreXml(printAndStore: true);
        // _xmlFolder is the program folder's xml subfolder, so "../coupon.xml" would land in the
        // program folder itself, which is where the last assertion looks.
        var outsideTheFolder = await program.Client.PostAsync("/api/print-multipart", PdfAndXml("../coupon.xml"));
        var notMultipart = await program.Client.PostAsync("/api/print-multipart", new ByteArrayContent(Pdf(1)));
        await StoreXml(printAndStore: false);
        var notPrintAndStore = await program.Client.PostAsync("/api/print-multipart", PdfAndXml("other.xml"));

        Assert.Equal(HttpStatusCode.BadRequest, outsideTheFolder.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, notMultipart.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, notPrintAndStore.StatusCode);
        Assert.False(File.Exists(Path.Combine(program.Folder, "coupon.xml")));
    }

    [Fact]
    public async Task Xml2fsStoresTheBodyAsXmlFile()
    {
        await StoreXml();

        var response = await program.Client.PutAsync("/api/xml2fs/ticket.xml", new StringContent("<ticket/>"));

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("<ticket/>", File.ReadAllText(Path.Combine(_xmlFolder, "ticket.xml")));
    }

    [Fact]
    public async Task Xml2fsRefusesOtherNamesAndWhenDisabled()
    {
        await StoreXml();
        var notXml = await program.Client.PutAsync("/api/xml2fs/ticket.txt", new StringContent("<ticket/>"));
        // Clearing the settings disables xml2fs, so the next store is refused with 400.
        await program.Client.DeleteAsync("/api/settings");
        var disabled = await program.Client.PutAsync("/api/xml2fs/disabled.xml", new StringContent("<ticket/>"));

        Assert.Equal(HttpStatusCode.BadRequest, notXml.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, disabled.StatusCode);
        Assert.Empty(Directory.GetFiles(_xmlFolder, "*.txt"));
    }

    [Fact]
    public async Task CashOpAnswersNoContent()
    {
        var response = await program.Client.PostAsync("/api/cash-op", null);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }
}
