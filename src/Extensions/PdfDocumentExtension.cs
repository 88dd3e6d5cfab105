using System.Collections.Generic;
using System.Drawing;
using PdfiumViewer;
using PrintSharp.Models;

namespace PrintSharp.Extensions;

public static class PdfDocumentExtension
{
    /// <summary>
    /// Pages are rendered lazily, one per step of the enumeration. Each Bitmap depends on its
    /// MemoryStream, which must stay open as long as the bitmap is used.
    /// </summary>
    public static IEnumerable<Bitmap> RenderToBmp(this PdfDocument document, Resolution dpi)
    {
        for (int pageNumber = 0; pageNumber < document.PageCount; pageNumber++)
        {
            var rendered = document.Render(
                pageNumber,
                dpi.X,
                dpi.Y,
                PdfRenderFlags.Transparent
            );

            var memoryStream = new MemoryStream();

            rendered.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);

            yield return new Bitmap(memoryStream);
        }
    }
}
