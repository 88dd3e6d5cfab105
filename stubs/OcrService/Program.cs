// Stand-in for the OCR web service that reads scanned coupons (it can't be had here): POST /recognise
// takes a PNG and reads its text with Debian's tesseract. It answers {"data": {"text": ...}}, or 422
// when it reads no text.
using System.Diagnostics;

var app = WebApplication.Create(args);

app.MapPost("/recognise", async (HttpRequest request) =>
{
    var image = Path.GetTempFileName();
    try
    {
        await using (var file = File.Create(image))
            await request.Body.CopyToAsync(file);

        using var tesseract = Process.Start(new ProcessStartInfo("tesseract", [image, "stdout"]) { RedirectStandardOutput = true })!;
        var text = (await tesseract.StandardOutput.ReadToEndAsync()).Trim();
        await tesseract.WaitForExitAsync();

        if (tesseract.ExitCode != 0)
            return Results.Problem("tesseract could not read the image");

        return text.Length == 0
            ? Results.UnprocessableEntity(new { error = "no text recognised" })
            : Results.Ok(new { data = new { text } });
    }
    finally
    {
        File.Delete(image);
    }
});

app.Run();
