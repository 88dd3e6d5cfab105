/*
 * Exceptions for a busy coupon scanner, an unrecognised coupon and a failed OCR call, each with a
 * fixed or given message.
 */
namespace PrintSharp.Errors;

public class CouponScannerIsAlreadyInUseException() : Exception("coupon scanner is already in use");

public class OcrRecognitionException(string message) : Exception(message);

public class OcrServiceException(string message, Exception? innerException = null) : Exception(message, innerException);
