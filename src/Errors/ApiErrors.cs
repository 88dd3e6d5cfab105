/*
 * Builds the JSON error results that controllers return. Each factory in ApiErrors creates an
 * ApiError, which is an ObjectResult whose body is an ApiErrorResponse holding a short error text,
 * an optional message and the machine UUID. Status codes come from HttpStatusCode cast to int.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PrintSharp.Utils;

namespace PrintSharp.Errors;

/// <summary>
/// Shape of the response body; MachineUUID is filled from Machine.GetUUID each time a response is
/// constructed.
/// </summary>
public class ApiErrorResponse(string error, string? message)
{
    public string Error { get; } = error;

    /// <summary>
    /// Newtonsoft.Json leaves Message out of the JSON when it is null, which is the case for every
    /// factory except InvalidPdfFile.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Message { get; } = message;
    public string MachineUUID { get; } = Machine.GetUUID();
}

//Generic ApiError class
public class ApiError : ObjectResult
{
    /// <summary>
    /// The body object goes to ObjectResult, and the status code set afterwards decides the HTTP
    /// status, e.g. 404 for PrinterNotFound.
    /// </summary>
    public ApiError(int statusCode, string error, string? message = null) : base(new ApiErrorResponse(error, message))
    {
        StatusCode = statusCode;
    }
}


/// <summary>
/// Each factory builds a new ApiError on every call, grouped by status: 400, 404, 408, 409 and 500.
/// </summary>
public static class ApiErrors
{
    //Bad Request

    public static ApiError InvalidPdfFile(string msg) => new(
        statusCode: (int)HttpStatusCode.BadRequest,
        error: "reading PDF file",
        message: msg
    );

    public static ApiError InvalidAppSettings() => new(
            statusCode: (int)HttpStatusCode.BadRequest,
            error: "invalid app settings"
    );


    //Not Found

    public static ApiError PrinterNotFound() => new(
        statusCode: (int)HttpStatusCode.NotFound,
        error: "no printer found"
    );

    //Request Timeout
    public static ApiError RequestTimedOut() => new(
        statusCode: (int)HttpStatusCode.RequestTimeout,
        error: "request timed out"
    );

    //Conflict

    public static ApiError PrinterUnavailable() => new(
        statusCode: (int)HttpStatusCode.Conflict,
        error: "printer is unavailable"
    );

    public static ApiError CouponScannerIsAlreadyInUse() => new(
        statusCode: (int)HttpStatusCode.Conflict,
        error: "coupon scanner is already in use"
    );


    //500

    public static ApiError PrintingFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "print operation was unsuccessful"
    );

    public static ApiError CouponScanFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "failed to scan coupon"
    );

    public static ApiError CouponScannerCheckFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "failed to check coupon scanner"
    );

    public static ApiError CouponScannerGetStatusFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "failed to get coupon scanner status"
    );

    public static ApiError CouponRecognitionFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "failed to recognise coupon"
    );

    public static ApiError CouponOcrCallFailed() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "failed to call OCR service"
    );

    public static ApiError InternalError() => new(
        statusCode: (int)HttpStatusCode.InternalServerError,
        error: "internal printer app failure"
    );
}
