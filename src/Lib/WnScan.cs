/*
 * Wraps the native WNScan.dll scanner library for managed callers. Each public wrapper except
 * GetLibVersion runs its native call through CheckedCall, which turns a failure into a
 * ScannerException. Values written through out parameters or a buffer are returned only after
 * CheckedCall returns. Integer results from calls that do not throw are discarded.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace PrintSharp.Lib;

public partial class WnScan
{
    /// <summary>
    /// Carries the native result in ErrorCode and the Win32 error read right after the call in
    /// Win32ErrorCode, which is 0 when none was set.
    /// </summary>
    public class ScannerException : Exception
    {
        public ScannerException(string message, int errorCode, int win32ErrorCode = 0)
            : base(message)
        {
            ErrorCode = errorCode;
            Win32ErrorCode = win32ErrorCode;
        }

        public int ErrorCode { get; }
        public int Win32ErrorCode { get; }
    }

    /// <summary>
    /// Single-bit masks from bit 4 (0x10) to bit 8 (0x100), so they can be combined with | or
    /// tested one at a time with &amp;.
    /// </summary>
    public const int MASK_F_SENSOR_1 = 0x10;
    public const int MASK_F_SENSOR_2 = 0x20;
    public const int MASK_F_SENSOR_3 = 0x40;
    public const int MASK_F_SENSOR_4 = 0x80;
    public const int MASK_F_SENSOR_5 = 0x100;

    /// <summary>
    /// Sequential layout keeps the native field order; pbuf is only a pointer, and the struct holds
    /// no image bytes itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Image
    {
        public int width;            // Image width
        public int height;           // Image height
        public int info;             // Depth and view direction
        public IntPtr pbuf;          // Address of image data (DWORD boundary)
    }

    [LibraryImport("WNScan.dll")]
    private static partial IntPtr WT_GetLibVer();

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_DeviceOpen();

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_DeviceClose();

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_IsDevice();

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_GetFirmwareVersion(out byte version);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_GetUSBSpeed(out byte speed);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_ScannerOn();

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_ScannerOff();

    /// <summary>
    /// Only this import states the cdecl convention; the others use the platform default.
    /// </summary>
    [LibraryImport("WNScan.dll", SetLastError = true)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe partial int WT_ScanSelectBuf(IntPtr image_down, IntPtr e, int select);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_SetPixelDataSize(int pixel);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_SetLineNumber(int LineNumber);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_GetSerial(IntPtr no);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_SetUseOption(int use_option, int e);

    [LibraryImport("WNScan.dll", SetLastError = true)]
    private static partial int WT_GetStatus(out int status);

    /// <summary>
    /// Returns 0 on success and throws on any positive result. A negative result throws only when a
    /// Win32 error was set; otherwise it is returned. For example, -1 with last error 0 returns -1.
    /// </summary>
    public static int CheckedCall(Func<int> nativeFunction, string functionName)
    {
        int result = nativeFunction();

        // Read straight after the native call, before other interop can overwrite the last-error
        // value that SetLastError = true keeps.
        int win32 = Marshal.GetLastWin32Error();

        if (result == 0)
            return result;

        if (result > 0)
            throw new ScannerException(
                $"{functionName} failed with error code {result}",
                result,
                win32
            );

        if (win32 != 0)
            throw new ScannerException(
                functionName + " caused Win32 error: " + new Win32Exception(win32).Message,
                result,
                win32
            );

        return result;
    }

    public static void DeviceOpen()
    {
        CheckedCall(WT_DeviceOpen, "WT_DeviceOpen");
    }

    public static void DeviceClose()
    {
        CheckedCall(WT_DeviceClose, "WT_DeviceClose");
    }

    public static void IsDevice()
    {
        CheckedCall(WT_IsDevice, "WT_IsDevice");
    }

    /// <summary>
    /// Not passed through CheckedCall; a null pointer from the library yields an empty string.
    /// </summary>
    public static string GetLibVersion() => Marshal.PtrToStringAnsi(WT_GetLibVer()) ?? string.Empty;

    public static byte GetFirmwareVersion()
    {
        byte version = 0;
        // The lambda captures version, so the out value written by the native call is visible here
        // after CheckedCall returns.
        CheckedCall(() => WT_GetFirmwareVersion(out version), nameof(WT_GetFirmwareVersion));
        return version;
    }

    public static string GetUSBSpeed()
    {
        byte speed = 0;
        CheckedCall(() => WT_GetUSBSpeed(out speed), nameof(WT_GetUSBSpeed));

        // Maps the raw speed byte: 0x11 gives "USB 1.1", and any value other than 0x11 or 0x20
        // gives "unknown".
        return speed switch
        {
            0x11 => "USB 1.1",
            0x20 => "USB 2.0",
            _ => "unknown",
        };
    }

    public static void ScannerOn()
    {
        CheckedCall(WT_ScannerOn, nameof(WT_ScannerOn));
    }

    public static void ScannerOff()
    {
        CheckedCall(WT_ScannerOff, nameof(WT_ScannerOff));
    }

    public static void ScanSelectBuf(IntPtr imageDown, int select)
    {
        // The second native argument is always IntPtr.Zero.
        CheckedCall(
            () => WT_ScanSelectBuf(imageDown, IntPtr.Zero, select),
            nameof(WT_ScanSelectBuf)
        );
    }

    public static void SetPixelDataSize(int pixel)
    {
        CheckedCall(() => WT_SetPixelDataSize(pixel), nameof(WT_SetPixelDataSize));
    }

    public static void SetLineNumber(int lineNumber)
    {
        CheckedCall(() => WT_SetLineNumber(lineNumber), nameof(WT_SetLineNumber));
    }

    public static string GetSerial()
    {
        int bufferSize = 24; // should be at least 21: 20 characters + null terminator
        IntPtr stringPtr = IntPtr.Zero;

        try
        {
            // Allocated inside try, so the finally block frees the buffer even when CheckedCall
            // throws.
            stringPtr = Marshal.AllocHGlobal(bufferSize);
            CheckedCall(() => WT_GetSerial(stringPtr), nameof(WT_GetSerial));

            // Convert ANSI string returned by native code into a .NET string
            string serial = Marshal.PtrToStringAnsi(stringPtr, bufferSize);

            // Trim any trailing nulls (just in case)
            int nullIndex = serial.IndexOf('\0');
            // PtrToStringAnsi with a length reads all 24 bytes, so "AB12" followed by nulls comes
            // back as "AB12".
            return nullIndex >= 0 ? serial.Substring(0, nullIndex) : serial;
        }
        finally
        {
            // Free allocated unmanaged memory
            Marshal.FreeHGlobal(stringPtr);
        }
    }

    public static void SetUseOption(int useOption)
    {
        // The second native argument is fixed at 0.
        CheckedCall(() => WT_SetUseOption(useOption, 0), nameof(WT_SetUseOption));
    }

    public static int GetStatus()
    {
        int status = 0;
        CheckedCall(() => WT_GetStatus(out status), nameof(WT_GetStatus));

        return status;
    }
}
