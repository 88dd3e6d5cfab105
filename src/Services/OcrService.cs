/*
 * Encodes the bitmap as PNG, posts it to the configured URL and parses the answer as JSON.
 * Failures are sorted into two exceptions: OcrRecognitionException for a 422 answer, and
 * OcrServiceException for a transport failure or any other unsuccessful status.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using PrintSharp.Errors;

namespace PrintSharp.Services;

/// <summary>
/// Posts the scanned coupon as PNG to the OCR service at OcrService:Url. Its answer's "data" is an
/// object for a lottery coupon and an array for a sport coupon.
/// </summary>
public class OcrService(HttpClient httpClient, IConfiguration configuration) : IOcrService
{
    /// <summary>
    /// Read once at construction, so a missing setting fails when the service is first created
    /// rather than on the first call.
    /// </summary>
    private readonly string _url = configuration["OcrService:Url"]
        ?? throw new InvalidOperationException("OcrService:Url is not configured");

    public async Task<JsonDocument?> Recognise(Bitmap image, CancellationToken cancellationToken)
    {
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        using var content = new ByteArrayContent(png.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        HttpResponseMessage response;
        try
        {
            response = await httpClient.PostAsync(_url, content, cancellationToken);
        }
        catch (HttpRequestException e)
        {
            // Only HttpRequestException is wrapped; cancellation and HttpClient timeouts propagate
            // as they are.
            throw new OcrServiceException("Failed to call OCR service", e);
        }

        // The body is parsed in full before the response is disposed; the returned JsonDocument is
        // the caller's to dispose.
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                throw new OcrRecognitionException("OCR service could not recognise the coupon");

            if (!response.IsSuccessStatusCode)
                throw new OcrServiceException($"OCR service answered {(int)response.StatusCode}");

            var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
        }
    }
}
