/*
 * Drives the coupon scan endpoints of a running program over HTTP. Each test drops a sheet image
 * through ProgramProcess. It then checks the recognised text, the error message for a blank sheet
 * or an unreachable OCR service, or the server-sent events of the scan stream.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrintSharp.Tests;

/// <summary>
/// An xUnit class fixture: one program process serves every test in this class, so settings and
/// scanner state carry over between them.
/// </summary>
public class CouponRecognitionTests(ProgramProcess program) : IClassFixture<ProgramProcess>
{
    /// <summary>
    /// The next server-sent event: its name and its data.
    /// </summary>
    private static async Task<(string Name, string Data)> NextEvent(StreamReader stream)
    {
        string name = "", data = "";
        // Stops at the blank line ending an event or at the end of the stream, keeping the last
        // event and data values: "event: scan", "data: {}", "" gives ("scan", "{}").
        while (await stream.ReadLineAsync() is { Length: > 0 } line)
        {
            if (line.StartsWith("event: ")) name = line["event: ".Length..];
            if (line.StartsWith("data: ")) data = line["data: ".Length..];
        }
        return (name, data);
    }

    [Fact]
    public async Task ScanAnswersTheTextOfTheSheet()
    {
        program.DropSheet("sheet.pgm", ProgramProcess.TextSheet("TICKET 4711"));

        var response = await program.Client.GetAsync("/api/coupon/scan");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("TICKET 4711", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["data"]!["text"]!);
    }

    [Fact]
    public async Task ScanOfABlankSheetFailsToRecognise()
    {
        program.DropSheet("blank.pgm", ProgramProcess.TextSheet(""));

        var response = await program.Client.GetAsync("/api/coupon/scan");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("failed to recognise coupon", await ProgramProcess.ErrorOf(response));
    }

    [Fact]
    public async Task ScanWithTheOcrServiceDownFailsToCallIt()
    {
        // A separate program whose OCR URL, the key OcrService:Url in double-underscore form,
        // reaches no service; it is disposed at the end of the test.
        using var withoutOcr = new ProgramProcess(new() { ["OcrService__Url"] = "http://127.0.0.1:9/recognise" });
        withoutOcr.DropSheet("sheet.pgm", ProgramProcess.TextSheet("TICKET 4711"));

        var response = await withoutOcr.Client.GetAsync("/api/coupon/scan");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("failed to call OCR service", await ProgramProcess.ErrorOf(response));
    }

    [Fact]
    public async Task StreamSendsAnEventPairForEachSheetUntilTheClientGoesAway()
    {
        // ResponseHeadersRead makes GetAsync return once the headers arrive, since the event
        // stream's body does not end while the client listens.
        using (var response = await program.Client.GetAsync("/api/coupon/scan/stream", HttpCompletionOption.ResponseHeadersRead))
        {
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
            using var stream = new StreamReader(await response.Content.ReadAsStreamAsync());

            // Sheets are dropped only after the stream is open, and the second only after the
            // first sheet's two events are read.
            program.DropSheet("1.pgm", ProgramProcess.TextSheet("TICKET 4711"));
            Assert.Equal("scan", (await NextEvent(stream)).Name);
            var recognition = await NextEvent(stream);
            program.DropSheet("2.pgm", ProgramProcess.TextSheet(""));
            Assert.Equal("scan", (await NextEvent(stream)).Name);
            var recognitionError = await NextEvent(stream);

            Assert.Equal("recognition", recognition.Name);
            Assert.Equal("lottery", (string)JObject.Parse(recognition.Data)["type"]!);
            // The event data wraps the OCR answer, so the text sits under data.data.text.
            Assert.Contains("TICKET 4711", (string)JObject.Parse(recognition.Data)["data"]!["data"]!["text"]!);
            Assert.Equal("recognitionError", recognitionError.Name);
        }

        // After the response is closed, check is polled until it answers 204, rather than asserted
        // once, because freeing the scanner may lag behind.
        ProgramProcess.WaitFor(() => program.Client.GetAsync("/api/coupon/scan/check").Result.StatusCode,
            status => status == HttpStatusCode.NoContent, "the scanner free again");
    }
}
