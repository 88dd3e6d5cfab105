// Stand-in for the PdfiumViewer library (not served on NuGet): the members the program calls,
// with the rendering handed on to the served package PDFtoImage.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;

namespace PdfiumViewer;

[Flags]
public enum PdfRenderFlags
{
    None = 0,
    Transparent = 1
}

public class PdfDocument : IDisposable
{
    private readonly byte[] _pdf;

    private PdfDocument(byte[] pdf)
    {
        _pdf = pdf;
        PageCount = Conversion.GetPageCount(pdf);
    }

    public int PageCount { get; }

    /// <summary>
    /// Reads the whole stream from its start, wherever its position stands.
    /// </summary>
    public static PdfDocument Load(Stream stream)
    {
        stream.Position = 0;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new PdfDocument(copy.ToArray());
    }

    /// <summary>
    /// Transparent leaves the background white with no alpha, as PDFium fills it, so that a copy
    /// without alpha shows white paper.
    /// </summary>
    public Image Render(int page, float dpiX, float dpiY, PdfRenderFlags flags)
    {
        var size = Conversion.GetPageSize(_pdf, page);
        var options = new RenderOptions(
            Width: (int)Math.Round(size.Width * dpiX / 72),
            Height: (int)Math.Round(size.Height * dpiY / 72),
            BackgroundColor: flags.HasFlag(PdfRenderFlags.Transparent) ? SKColors.Transparent : SKColors.White);

        // PDFtoImage gives premultiplied BGRA; System.Drawing's 32bppArgb is BGRA, not premultiplied.
        using var rendered = Conversion.ToImage(_pdf, page, options: options);
        var pixels = rendered.Bytes;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3];
            for (var c = i; c < i + 3; c++)
                pixels[c] = alpha == 0 ? byte.MaxValue : (byte)(pixels[c] * 255 / alpha);
        }

        var image = new Bitmap(rendered.Width, rendered.Height, PixelFormat.Format32bppArgb);
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        image.UnlockBits(data);
        return image;
    }

    /// <summary>
    /// PDFtoImage opens and closes the document on each call, so no native handle stays to free.
    /// </summary>
    public void Dispose()
    {
    }
}
