/*
 * Runs scans, device checks and status reads on the coupon scanner driver. Each one holds a
 * one-slot semaphore, so a concurrent caller fails at once rather than queuing, and each closes
 * the device in a finally. A scan switches the scanner on and polls the feeder sensors until a
 * sheet arrives. It then reads the side chosen by SelectDownSide into unmanaged memory and widens
 * each gray line into a 24-bit bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PrintSharp.Errors;
using PrintSharp.Lib;

namespace PrintSharp.Services;

/// <summary>
/// Drives the coupon scanner through its driver, one user at a time. Sheets come as 8-bit gray
/// lines of at most PixelDataSize pixels, at most LineNumber lines a sheet.
/// </summary>
public class CouponService : ICouponService
{
    private const int PixelDataSize = 1728;
    private const int LineNumber = 4096;
    private const int SelectDownSide = 1;
    private const int FeederSensors = WnScan.MASK_F_SENSOR_1 | WnScan.MASK_F_SENSOR_2 | WnScan.MASK_F_SENSOR_3 |
                                      WnScan.MASK_F_SENSOR_4 | WnScan.MASK_F_SENSOR_5;
    private static readonly TimeSpan FeederPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Held for a whole operation, including the wait for paper, so every other call made meanwhile
    /// throws CouponScannerIsAlreadyInUseException.
    /// </summary>
    private readonly SemaphoreSlim _scanner = new(1, 1);

    /// <summary>
    /// Returns null only when cancelled while waiting for a sheet; once a sheet is detected, the
    /// token is no longer checked.
    /// </summary>
    public async Task<Bitmap?> Scan(CancellationToken cancellationToken)
    {
        TakeScanner();
        try
        {
            WnScan.DeviceOpen();
            try
            {
                WnScan.SetPixelDataSize(PixelDataSize);
                WnScan.SetLineNumber(LineNumber);
                WnScan.ScannerOn();

                // Any one of the five feeder sensor bits counts as a sheet present; the status is
                // polled every 100 ms.
                while ((WnScan.GetStatus() & FeederSensors) == 0)
                {
                    try
                    {
                        await Task.Delay(FeederPollInterval, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }
                }

                return ScanSheet();
            }
            finally
            {
                // Runs on return, cancellation and driver errors alike, switching the scanner off
                // before the device is closed.
                WnScan.ScannerOff();
                WnScan.DeviceClose();
            }
        }
        finally
        {
            _scanner.Release();
        }
    }

    /// <summary>
    /// Throws when the device is missing.
    /// </summary>
    public bool IsDeviceAvailable()
    {
        TakeScanner();
        try
        {
            WnScan.DeviceOpen();
            try
            {
                WnScan.IsDevice();
                return true;
            }
            finally
            {
                WnScan.DeviceClose();
            }
        }
        finally
        {
            _scanner.Release();
        }
    }

    /// <summary>
    /// A missing device or driver is reported under "error" rather than thrown.
    /// </summary>
    public Dictionary<string, string> GetStatus()
    {
        // Taken outside the try, so a busy scanner throws rather than being reported under
        // "error", and the finally never releases a slot that was not taken.
        TakeScanner();
        var status = new Dictionary<string, string>();
        try
        {
            // Read before the device is opened, so the library version is reported even when
            // opening fails.
            status["libVersion"] = WnScan.GetLibVersion();
            WnScan.DeviceOpen();
            try
            {
                status["firmwareVersion"] = WnScan.GetFirmwareVersion().ToString();
                status["usbSpeed"] = WnScan.GetUSBSpeed();
                status["serial"] = WnScan.GetSerial();
                status["status"] = $"0x{WnScan.GetStatus():X}";
            }
            finally
            {
                WnScan.DeviceClose();
            }
        }
        catch (Exception e)
        {
            status["error"] = e.Message;
        }
        finally
        {
            _scanner.Release();
        }

        return status;
    }

    private void TakeScanner()
    {
        if (!_scanner.Wait(0))
            throw new CouponScannerIsAlreadyInUseException();
    }

    private static Bitmap ScanSheet()
    {
        var pixels = Marshal.AllocHGlobal(PixelDataSize * LineNumber);
        var imagePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WnScan.Image>());
        try
        {
            // The driver gets the pixel buffer through pbuf; fDeleteOld is false because the
            // freshly allocated block holds no earlier structure to free.
            Marshal.StructureToPtr(new WnScan.Image { pbuf = pixels }, imagePtr, false);
            WnScan.ScanSelectBuf(imagePtr, SelectDownSide);
            var image = Marshal.PtrToStructure<WnScan.Image>(imagePtr);

            var bitmap = new Bitmap(image.width, image.height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, image.width, image.height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var gray = new byte[image.width];
            var rgb = new byte[image.width * 3];
            for (var y = 0; y < image.height; y++)
            {
                // Driver lines are packed width bytes apart, while bitmap rows are Stride bytes
                // apart, rounded up to a multiple of four: a width of 1727 gives 5181-byte RGB
                // rows inside a 5184-byte stride.
                Marshal.Copy(image.pbuf + y * image.width, gray, 0, image.width);
                for (var x = 0; x < image.width; x++)
                    rgb[3 * x] = rgb[3 * x + 1] = rgb[3 * x + 2] = gray[x];
                Marshal.Copy(rgb, 0, data.Scan0 + y * data.Stride, rgb.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
        finally
        {
            // The bitmap holds copied pixels, so both blocks are freed on success as well as on
            // failure.
            Marshal.FreeHGlobal(imagePtr);
            Marshal.FreeHGlobal(pixels);
        }
    }
}
