/*
 * Scanner contract: bitmap scans, an availability probe and a string status map.
 */
using System.Drawing;

namespace PrintSharp.Services;

public interface ICouponService
{
    Task<Bitmap?> Scan(CancellationToken cancellationToken);
    bool IsDeviceAvailable();
    Dictionary<string, string> GetStatus();
}
