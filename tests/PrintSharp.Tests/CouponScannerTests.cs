/*
 * Tests the scanner endpoints of a running program. It covers the PNG preview of a dropped sheet,
 * the 409 answer while a scan waits for paper, the device check with the feeder folder present and
 * removed, the status fields, and the log line on enabling the scanner.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrintSharp.Tests;

public class CouponScannerTests(ProgramProcess program) : IClassFixture<ProgramProcess>
{
    /// <summary>
    /// The status code of check: 204 while the scanner is free and present, 409 while a scan holds
    /// it.
    /// </summary>
    private Task<HttpStatusCode> CheckStatus() =>
        program.Client.GetAsync("/api/coupon/scan/check").ContinueWith(response => response.Result.StatusCode);

    [Fact]
    public async Task PreviewAnswersTheScannedSheetAsPng()
    {
        // Gray level x*3+y runs from 0 at the top left to 63*3+31 = 220 at the bottom right,
        // within a byte. R, G and B are equal, so exact equality holds after the scan copies gray
        // into all three channels and the preview is saved as lossless PNG.
        var sheet = new Bitmap(64, 32);
        for (var y = 0; y < sheet.Height; y++)
            for (var x = 0; x < sheet.Width; x++)
                sheet.SetPixel(x, y, Color.FromArgb(x * 3 + y, x * 3 + y, x * 3 + y));
        program.DropSheet("sheet.pgm", sheet);

        var response = await program.Client.GetAsync("/api/coupon/scan/preview");

        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        var preview = new Bitmap(await response.Content.ReadAsStreamAsync());
        Assert.Equal(sheet.Size, preview.Size);
        for (var y = 0; y < sheet.Height; y++)
            for (var x = 0; x < sheet.Width; x++)
                Assert.Equal(sheet.GetPixel(x, y), preview.GetPixel(x, y));
        // The scan consumes the dropped sheet, leaving the feeder folder empty.
        Assert.Empty(Directory.GetFiles(program.Feeder));
    }

    [Fact]
    public async Task ASecondScanWhileOneWaitsForASheetIsAConflict()
    {
        // Not awaited: this preview waits for paper, and check is polled until it answers 409, so
        // the second request comes only once the first holds the scanner.
        var waiting = program.Client.GetAsync("/api/coupon/scan/preview");
        ProgramProcess.WaitFor(() => CheckStatus().Result, status => status == HttpStatusCode.Conflict, "the scanner in use");

        var second = await program.Client.GetAsync("/api/coupon/scan/preview");

        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        Assert.Equal("coupon scanner is already in use", await ProgramProcess.ErrorOf(second));
        // A blank sheet lets the waiting preview complete with 200, unlike a blank scan, which
        // fails recognition.
        program.DropSheet("sheet.pgm", ProgramProcess.TextSheet(""));
        Assert.Equal(HttpStatusCode.OK, (await waiting).StatusCode);
    }

    [Fact]
    public async Task CheckFindsTheDeviceOnlyWhileItIsThere()
    {
        Assert.Equal(HttpStatusCode.NoContent, await CheckStatus());
        // Removing the feeder folder makes the device missing; the finally recreates it because
        // the other tests share this program.
        Directory.Delete(program.Feeder);
        try
        {
            var response = await program.Client.GetAsync("/api/coupon/scan/check");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("failed to check coupon scanner", await ProgramProcess.ErrorOf(response));
        }
        finally
        {
            Directory.CreateDirectory(program.Feeder);
        }
    }

    [Fact]
    public async Task StatusAnswersTheDevicesVersionsAndState()
    {
        var status = JObject.Parse(await program.Client.GetStringAsync("/api/coupon/scan/status"));

        Assert.Equal("USB 2.0", (string)status["usbSpeed"]!);
        Assert.False(string.IsNullOrEmpty((string?)status["serial"]));
        Assert.Null(status["error"]);
    }

    [Fact]
    public async Task EnablingTheScannerLogsItsStatus()
    {
        await program.Client.PostAsJsonAsync("/api/settings", new { couponScanner = new { enabled = true } });

        program.WaitForOutput("Coupon scanner enabled. Status: .*usbSpeed, USB 2.0");
        // Settings are reset so that the enabled scanner does not carry into other tests sharing
        // the program.
        await program.Client.DeleteAsync("/api/settings");
    }
}
