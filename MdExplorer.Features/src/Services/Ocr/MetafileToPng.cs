using System.Diagnostics; using System.Runtime.InteropServices; using System.Runtime.Versioning; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.Threading.Tasks;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Disegna un EMF/WMF su un PNG, per farlo leggere all'OCR. .NET mette <c>Metafile</c> in
/// Drawing.Common anche oggi (che su LINUX/MAC è solo uno stub, da qui il CA1416), quindi lassù
/// si passa per LibreOffice — lo stesso binario usato per i documenti. Su Windows si usa
/// Drawing: niente dipendenza da installare dove c'è già tutto.
/// </summary>
public static class MetafileToPng
{
    /// <summary>
    /// Doubles the drawing size for OCR, but never past MaxSide.
    /// </summary>
    private const float Scale = 2f;
    /// <summary>Il lato massimo del PNG, allineato a quello del render DOCX.</summary>
    private const int MaxSide = 4000;
    /// <summary>Un LibreOffice che non esce non deve congelare l'intake.</summary>
    private const int LibreOfficeTimeoutMs = 90_000;

    /// <summary>Ritorna <c>null</c> se ha scritto <paramref name="pngPath"/>, altrimenti il perché non si è potuto.</summary>
    public static string? Convert(byte[] metafile, string extension, string pngPath)
    {
        // Checked before either path, so neither renderer is handed bytes without a metafile
        // header.
        if (!LooksLikeMetafile(metafile))
        {
            return UiText.Say("il file non è un EMF o un WMF valido", "the file is not a valid EMF or WMF");
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                RenderWithWindows(metafile, pngPath);
                return null;
            }
            catch (Exception ex) when (ex is ExternalException or ArgumentException or OutOfMemoryException)
            {
                return UiText.Say("Windows non è riuscito a disegnarla (" + ex.Message + ")", "Windows could not draw it (" + ex.Message + ")");
            }
        }
        return ConvertWithLibreOffice(metafile, extension, pngPath);
    }

    [SupportedOSPlatform("windows")]
    private static void RenderWithWindows(byte[] metafile, string pngPath)
    {
        using var stream = new MemoryStream(metafile);
        using var meta = new Metafile(stream);

        // The longer side is capped at MaxSide. 3000 × 1000 at 2× would be 6000 wide, so the scale
        // drops to 4000 / 3000 and the output is 4000 × 1334. Max(1, …) avoids dividing by zero.
        var scale = Math.Min(Scale, (float)MaxSide / Math.Max(1, Math.Max(meta.Width, meta.Height)));
        var width = Math.Max(1, (int)Math.Ceiling(meta.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(meta.Height * scale));

        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Cleared to white so areas the metafile doesn't paint are not left transparent.
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.DrawImage(meta, new Rectangle(0, 0, width, height));
        }
        bitmap.Save(pngPath, ImageFormat.Png);
    }

    /// <summary>
    /// LibreOffice riconosce l'EMF/WMF e lo converte, con <c>-env:UserInstallation</c> su un profilo
    /// temporaneo proprio: lo stesso binario che CleanupActuator ha già per il render dei documenti.
    /// Lo si cerca in PATH, come <c>soffice</c> o <c>libreoffice</c>.
    /// </summary>
    private static string? ConvertWithLibreOffice(byte[] metafile, string extension, string pngPath)
    {
        var soffice = FindInPath("soffice") ?? FindInPath("libreoffice");
        if (soffice == null)
        {
            return UiText.Say(
                "su questo sistema le converte LibreOffice, che non è installato",
                "on this system LibreOffice converts them, and it is not installed");
        }

        // A fresh folder per call keeps concurrent conversions and their profiles apart.
        var folder = Path.Combine(Path.GetTempPath(), "mde-metafile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var source = Path.Combine(folder, "image" + extension);
            File.WriteAllBytes(source, metafile);

            using var process = Process.Start(new ProcessStartInfo(soffice)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "-env:UserInstallation=" + new Uri(Path.Combine(folder, "profile")).AbsoluteUri,
                    "--headless", "--convert-to", "png", "--outdir", folder, source
                }
            })!;
            // Both pipes are drained before waiting, so a full output buffer can't stall the child
            // until the timeout.
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(LibreOfficeTimeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return UiText.Say("LibreOffice non ha finito in tempo", "LibreOffice did not finish in time");
            }

            // LibreOffice names the output after the source's base name, hence "image.png".
            var produced = Path.Combine(folder, "image.png");
            if (!File.Exists(produced))
            {
                var detail = (errors.Result ?? string.Empty).Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
                return UiText.Say(
                    $"LibreOffice non l'ha convertita (uscita {process.ExitCode}{(detail == null ? string.Empty : ": " + detail)})",
                    $"LibreOffice did not convert it (exit {process.ExitCode}{(detail == null ? string.Empty : ": " + detail)})");
            }
            File.Move(produced, pngPath, overwrite: true);
            return null;
        }
        finally
        {
            // Only IOException is swallowed during cleanup; any other exception escapes from the
            // finally block.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>ENHMETAHEADER al byte 0 per un EMF, 0xD7CDC69A per un WMF anche con wrapper di capienza.</summary>
    private static bool LooksLikeMetafile(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 18)
        {
            return false;
        }
        // The EMF test reads bytes 40–43, so it needs 44 bytes. The other two tests look only at
        // the first four bytes.
        bool emf = bytes.Length >= 44
                   && bytes[0] == 0x01 && bytes[1] == 0x00 && bytes[2] == 0x00 && bytes[3] == 0x00
                   && bytes[40] == 0x20 && bytes[41] == 0x45 && bytes[42] == 0x4D && bytes[43] == 0x46;
        bool placeable = bytes[0] == 0xD7 && bytes[1] == 0xCD && bytes[2] == 0xC6 && bytes[3] == 0x9A;
        bool wmf = (bytes[0] == 0x01 || bytes[0] == 0x02) && bytes[1] == 0x00 && bytes[2] == 0x09 && bytes[3] == 0x00;
        return emf || placeable || wmf;
    }

    /// <summary>
    /// Matches the exact file name with no extension added. This path only runs off Windows.
    /// </summary>
    private static string? FindInPath(string program)
        => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, program))
            .FirstOrDefault(File.Exists);
}
