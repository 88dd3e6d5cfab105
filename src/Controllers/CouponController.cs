/*
 * Exposes a coupon scanner over HTTP through single scans returned as OCR JSON or as a PNG
 * preview, device check and status calls, and a server-sent-event stream that scans and recognises
 * coupons in a loop. Each scanning path first gets a bitmap from ICouponService.Scan and, except
 * the preview, hands it to IOcrService.Recognise. Scanner and OCR failures map to distinct
 * ApiErrors results or to distinct SSE error events. The one-shot endpoints cap each request at
 * one minute through a linked token, while the stream runs until the client disconnects or the
 * host begins stopping.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using PrintSharp.Enums;
using PrintSharp.Errors;
using PrintSharp.Services;

namespace PrintSharp.Controllers;

[ApiController]
[Route("coupon/scan")]
public class CouponController : ControllerBase
{
    /// <summary>
    /// Shared options for every SSE payload: camelCase property names and enums written as
    /// camelCase strings, so CouponTypeEnum.Lottery is sent as "lottery".
    /// </summary>
    private static readonly JsonSerializerOptions SseJsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly ILogger<CouponController> _logger;
    private readonly ICouponService _couponService;
    private readonly IOcrService _ocrService;
    private readonly IHostApplicationLifetime _appLifetime;

    /// <summary>
    /// Fixed messages sent as the data of scanError and recognitionError events; they go through
    /// JSON serialisation, so clients receive them as quoted strings.
    /// </summary>
    private const string SseErrorCouponScannerDeviceFail = "coupon scanner device fail";
    private const string SseErrorCouponScanFailed = "coupon scan failed";
    private const string SseErrorCouponRecognitionFailed = "coupon recognition failed";
    private const string SseErrorCouponOcrServiceTimeout = "coupon OCR service timeout";
    private const string SseErrorCouponScannerIsAlreadyInUse = "coupon scanner is already in use";

    public CouponController(ILogger<CouponController> logger, ICouponService couponService, IOcrService ocrService, IHostApplicationLifetime appLifetime)
    {
        _logger = logger;
        _couponService = couponService;
        _ocrService = ocrService;
        _appLifetime = appLifetime;
    }
    
    // get
    [HttpGet("")]
    public async Task<IActionResult> Scan(CancellationToken reqCancellationToken)
    {
        // The linked source cancels when the client aborts or when one minute passes; both look
        // the same downstream, so each stage reports a cancelled token as RequestTimedOut.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(reqCancellationToken);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(1));

        var cancellationToken = timeoutCts.Token;

        try
        {
            // Scan can return normally while the token is cancelled, so cancellation is checked
            // before the null test; the bitmap is disposed when the method returns, after OCR has
            // used it.
            using var bmp = await _couponService.Scan(cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return ApiErrors.RequestTimedOut();

            if (bmp is null)
                return ApiErrors.CouponScanFailed();

            // Recognise gets the same token, so the one-minute budget covers scanning and OCR
            // together, not each step separately.
            var data = await _ocrService.Recognise(bmp, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return ApiErrors.RequestTimedOut();

            if (data is null)
                return ApiErrors.CouponRecognitionFailed();

            // The OCR JSON is passed through verbatim as the body instead of being re-serialised.
            return Content(data.RootElement.GetRawText(), "application/json");
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            // A busy scanner gets its own error and is not logged; only OCR-service failures and
            // unexpected exceptions are logged.
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }
        catch (OcrRecognitionException)
        {
            // A thrown recognition failure and a null document from Recognise produce the same
            // result.
            return ApiErrors.CouponRecognitionFailed();
        }
        catch (OcrServiceException e)
        {
            _logger.LogError(e, "Failed to call OCR service");
            return ApiErrors.CouponOcrCallFailed();
        }
        catch (Exception e)
        {
            // OperationCanceledException is none of the types caught above, so a cancellation
            // thrown out of Scan or Recognise lands here and is reported as a scan failure.
            _logger.LogError(e, "Failed to scan coupon");
            return ApiErrors.CouponScanFailed();
        }
    }
    
    [HttpGet("preview")]
    public async Task<IActionResult> Preview(CancellationToken reqCancellationToken)
    {
        // Same one-minute budget as Scan, but with no OCR step; the raw scan is returned as an
        // image.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(reqCancellationToken);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(1));

        var cancellationToken = timeoutCts.Token;

        try
        {
            using var bmp = await _couponService.Scan(cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return ApiErrors.RequestTimedOut();

            if (bmp is null)
                return ApiErrors.CouponScanFailed();

            // FileStreamResult takes the stream and disposes it after writing, so it is not
            // disposed here; Save leaves the position at the end, and without the reset to 0 the
            // body would be empty.
            var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            ms.Position = 0;

            // The PNG is fully encoded into memory before the using declaration disposes the
            // bitmap, so the response does not depend on the bitmap.
            return new FileStreamResult(ms, "image/png");
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to scan coupon");
            return ApiErrors.CouponScanFailed();
        }
    }
    
    [HttpGet("check")]
    public IActionResult Check()
    {
        try
        {
            // The bool result is ignored; success is signalled only by the absence of an
            // exception, and 204 means the probe did not throw.
            _couponService.IsDeviceAvailable();
            return NoContent();
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to check coupon scanner");
            return ApiErrors.CouponScannerCheckFailed();
        }
    }
    
    [HttpGet("status")]
    public IActionResult Status()
    {
        try
        {
            // The status dictionary is returned as a JSON object of string keys and string values.
            var status = _couponService.GetStatus();
            return Ok(status);
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to get coupon scanner status");
            return ApiErrors.CouponScannerGetStatusFailed();
        }
    }

    [HttpGet("stream")]
    public async Task<IActionResult> Stream(CancellationToken reqCancellationToken)
    {
        // The device is probed before any SSE header is written, so a busy or failing scanner can
        // still be answered with a normal error status; once headers are flushed, only events can
        // report problems.
        try
        {
            _couponService.IsDeviceAvailable();
        }
        catch (CouponScannerIsAlreadyInUseException)
        {
            return ApiErrors.CouponScannerIsAlreadyInUse();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to check coupon scanner");
            return ApiErrors.CouponScannerCheckFailed();
        }
        
        const string sseContentType = "text/event-stream"; // https://html.spec.whatwg.org/multipage/server-sent-events.html#sse-processing-model:event-stream
        
        // keep a linked cancellation token, so the underlying requests for the scanner and OCR service are cancelled when the stream stops
        // on the server side BEFORE the request gets disposed (= before the ASP.NET Core trashes the automatically injected token)
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(reqCancellationToken, _appLifetime.ApplicationStopping);
        var cancellationToken = cts.Token;

        // Headers must be set before the first flush, because flushing sends them and they cannot
        // change afterwards.
        Response.Headers.ContentType = sseContentType;
        Response.Headers.CacheControl = "no-cache";
        Response.Headers.Connection = "keep-alive";
        await Response.Body.FlushAsync(cancellationToken); // flush headers

        // Each iteration waits for one scan, announces it with a scan event, then recognises it
        // and sends a recognition event; a failure in either stage sends an error event and moves
        // to the next scan rather than ending the stream.
        while (!cancellationToken.IsCancellationRequested)
        {
            Bitmap? bmp;
            try
            {
                bmp = await _couponService.Scan(cancellationToken);
                // Cancellation is checked before the null test, so a scan interrupted by a
                // disconnect or by shutdown leaves the loop instead of emitting a device-fail
                // event.
                if (cancellationToken.IsCancellationRequested) break;
                
                if (bmp is null)
                {
                    await PushSseEvent("scanError", SseErrorCouponScannerDeviceFail, cancellationToken);
                    // The continue skips recognition because there is no bitmap to process.
                    continue;
                }
                
                // The data field is an empty JSON string, "", so the event only signals that a
                // coupon was read and recognition has started.
                await PushSseEvent("scan", string.Empty, cancellationToken);
            }
            catch (CouponScannerIsAlreadyInUseException)
            {
                await PushSseEvent("scanError", SseErrorCouponScannerIsAlreadyInUse, cancellationToken);
                continue;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to scan coupon on stream");
                await PushSseEvent("scanError", SseErrorCouponScanFailed, cancellationToken);
                continue;
            }

            try
            {
                var data = await _ocrService.Recognise(bmp, cancellationToken);
                if (cancellationToken.IsCancellationRequested) break;

                // The coupon type comes from the shape of the OCR result: an object under "data"
                // means Lottery, anything else, such as an array, means Sport; the payload
                // serialises as {"type":"lottery","data":{...}}, and a missing "data" property
                // makes GetProperty throw, which becomes a recognitionError event.
                var processedData = new
                {
                    Type = data.RootElement.GetProperty("data").ValueKind == JsonValueKind.Object ? CouponTypeEnum.Lottery : CouponTypeEnum.Sport,
                    Data = data.RootElement
                };

                await PushSseEvent("recognition", processedData, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // OCR service timeout
                await PushSseEvent("recognitionError", SseErrorCouponOcrServiceTimeout, cancellationToken);
                // A TaskCanceledException also arises when the stream token itself is cancelled;
                // the push then does nothing and the loop condition ends the stream. The finally
                // block still runs on continue.
                continue;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to recognise coupon on stream");
                await PushSseEvent("recognitionError", SseErrorCouponRecognitionFailed, cancellationToken);
            }
            finally
            {
                // Runs on every exit from the recognition try, including break and continue, so
                // each iteration frees its own scan.
                bmp.Dispose();
            }
        }

        // The body was already written event by event; EmptyResult adds nothing and lets the
        // request complete.
        return new EmptyResult();
    }

    private async Task PushSseEvent(string name, object data, CancellationToken cancellationToken)
    {
        // Writes one SSE frame as an event line, a data line and a blank line that ends the event;
        // for example ("scanError", "coupon scan failed") sends event: scanError and data: "coupon
        // scan failed". Default serialisation is single-line, so the JSON cannot split the data
        // field.
        try
        {
            var json = JsonSerializer.Serialize(data, SseJsonSerializerOptions);
            await Response.WriteAsync($"event: {name}\ndata: {json}\n\n", cancellationToken);
            // Flushing after each frame sends the event to the client immediately instead of
            // leaving it in the response buffer.
            await Response.Body.FlushAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception e)
        {
            // Every failure is swallowed here, so a failed write cannot break the caller's loop;
            // cancellation is ignored silently and anything else is logged.
            _logger.LogError(e, "Failed to push SSE event: {eventName}", name);
        }
    }
}
