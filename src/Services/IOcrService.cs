/*
 * Turns a scanned bitmap into a recognised JSON document, or null.
 */
using System.Drawing;
using System.Text.Json;

namespace PrintSharp.Services;

public interface IOcrService
{
    Task<JsonDocument?> Recognise(Bitmap image, CancellationToken cancellationToken);
}
