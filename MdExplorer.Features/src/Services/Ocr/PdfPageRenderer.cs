using PDFtoImage;
using SkiaSharp;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Pagine di un pdf in PNG con Pdfium (PDFtoImage): 150 dpi, con il lato lungo limitato a 2048.
/// </summary>
public static class PdfPageRenderer
{
    public const int Dpi = 150;
    public const int MaxLongEdge = 2048;

    public static int CountPages(string pdfPath)
    {
        using var stream = File.OpenRead(pdfPath);
        return Conversion.GetPageCount(stream);
    }

    /// PNG per pagina, pronti per la chat del modello, lato lungo in ogni caso a tetto.
    public static IEnumerable<byte[]> RenderPages(string pdfPath)
    {
        using var stream = File.OpenRead(pdfPath);

        // Lazy: the file stays open until enumeration ends, and each page bitmap is disposed after
        // encoding.
        foreach (var page in Conversion.ToImages(stream, options: new RenderOptions(Dpi: Dpi, AntiAliasing: PdfAntiAliasing.All)))
        {
            using (page)
            {
                var longEdge = Math.Max(page.Width, page.Height);
                // A4 at 150 dpi is about 1240×1754, under the cap, so it goes through unscaled.
                if (longEdge <= MaxLongEdge)
                {
                    using var full = page.Encode(SKEncodedImageFormat.Png, 100);
                    yield return full.ToArray();
                    continue;
                }

                // 3000×2000 gives a scale of 0.6827 and a 2048×1365 image, with the aspect ratio
                // kept.
                var scale = (double)MaxLongEdge / longEdge;
                var info = new SKImageInfo(
                    (int)Math.Round(page.Width * scale),
                    (int)Math.Round(page.Height * scale)
                );
                // Mitchell cubic resampling for the downscale.
                using var smaller = page.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
                using var encoded = smaller.Encode(SKEncodedImageFormat.Png, 100);
                yield return encoded.ToArray();
            }
        }
    }
}
