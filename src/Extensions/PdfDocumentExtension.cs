using System.Collections.Generic;
using System.Drawing;
using PdfiumViewer;
using PrintSharp.Models;

namespace PrintSharp.Extensions;

public static class PdfDocumentExtension
{
    /// <summary>
    /// Pages are rendered lazily, one per step of the enumeration. Each Bitmap depends on its
    /// MemoryStream, and is disposed when the enumeration moves on, so use it before the next step.
    /// </summary>
    public static IEnumerable<Bitmap> RenderToBmp(this PdfDocument document, Resolution dpi)
    {
        for (int pageNumber = 0; pageNumber < document.PageCount; pageNumber++)
        {
            using var rendered = document.Render(
                pageNumber,
                dpi.X,
                dpi.Y,
                PdfRenderFlags.Transparent
            );

            var memoryStream = new MemoryStream();

            rendered.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);

            using var bitmap = new Bitmap(memoryStream);
            yield return bitmap;
        }
    }
}
