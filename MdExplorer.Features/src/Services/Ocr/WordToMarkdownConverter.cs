using System.Text;
using System.Text.RegularExpressions;
using Mammoth;
using ReverseMarkdown;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// The outcome of reading a Word document: the markdown, the images that went beside it, and the
/// warnings the reading produced on its way.
/// </summary>
public class WordToMarkdownResult
{
    public string Markdown { get; set; }

    /// <summary>Images written beside the markdown.</summary>
    public int Images { get; set; }

    /// <summary>Attached files written beside the markdown.</summary>
    public int Attachments { get; set; }

    public List<string> Warnings { get; set; } = new();

    /// <summary>The attachments themselves.</summary>
    public IReadOnlyList<WordAttachmentFile> AttachmentFiles { get; set; } = new List<WordAttachmentFile>();

}

/// <summary>
/// Word into markdown. Mammoth turns the document into html, the tables are turned into blocks on
/// the way, and ReverseMarkdown writes that html as markdown.
/// </summary>
public static class WordToMarkdownConverter
{
    /// <summary>Converts the document, saving its images under the given directory.</summary>
    public static WordToMarkdownResult Convert(string docxPath, string imagesDirectory, string imagesLinkPrefix) =>
        Convert(docxPath, imagesDirectory, imagesLinkPrefix, MetafileToPng.Convert);

    /// <summary>
    /// The metafile conversion is passed in, so a caller can replace it. It returns null when the
    /// PNG was written, and otherwise the reason it was not.
    /// </summary>
    internal static WordToMarkdownResult Convert(string docxPath, string imagesDirectory,
        string imagesLinkPrefix, Func<byte[], string, string?, string?> metafileToPng)
    {
        if (!File.Exists(docxPath))
            throw new FileNotFoundException(UiText.Say($"Il documento Word non c'è: {docxPath}", $"The Word document does not exist: {docxPath}"), docxPath);
        var result = new WordToMarkdownResult();
        var links = new WordLinkRepair(result.Warnings);
        var metafilesLeft = 0;
        string? whyMetafilesLeft = null;

        var converter = new DocumentConverter()
            .AddStyleMap(WordLinkRepair.StyleMap)
            .ImageConverter(image =>
            {
                // The directory is created only when an image actually arrives.
                Directory.CreateDirectory(imagesDirectory);
                // The counter goes up before the name is built, so names start at img1 and follow
                // document order.
                result.Images++;
                var extension = ExtensionOf(image.ContentType);
                byte[]? bytes;
                using (var stream = image.GetStream())
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }
                var fileName = $"img{result.Images}{extension}";
                // An EMF or a WMF is a drawing a browser does not show: it becomes a PNG where that
                // can be done, and otherwise it stays as it is and the warning below explains why.
                if (extension is ".emf" or ".wmf")
                {
                    var pngName = $"img{result.Images}.png";
                    // The converter writes the PNG itself at the given path. Null means it did, so
                    // nothing else is written.
                    var why = metafileToPng(bytes, extension, Path.Combine(imagesDirectory, pngName));
                    if (why == null)
                    {
                        fileName = pngName;
                        bytes = null; // already on the disk
                    }
                    else
                    {
                        metafilesLeft++;
                        // Only the last failure reason is kept. The warning gives the count and
                        // that one reason.
                        whyMetafilesLeft = why;
                    }
                }
                if (bytes != null) File.WriteAllBytes(Path.Combine(imagesDirectory, fileName), bytes);
                var attributes = new Dictionary<string, string?> { ["src"] = imagesLinkPrefix + "/" + fileName };
                if (!string.IsNullOrEmpty(image.AltText))
                    attributes["alt"] = Regex.Replace(image.AltText.Trim(), @"\s+", " ");
                return attributes;
            });

        // Attachments are taken out of the document before Mammoth reads it; the markdown gets a
        // link to each one when it is finished.
        var attachments = new WordAttachments();
        IResult<string> converted;
        using (var numbered = WordNumberingRepair.RepairedCopy(docxPath))
        using (var original = numbered == null ? File.OpenRead(docxPath) : null)
        using (var cleaned = attachments.Extract(numbered ?? (Stream)original!,
                                                 imagesDirectory, imagesLinkPrefix, result.Warnings))
        {
            // Extract has already read the stream it was given. When it returns no cleaned copy,
            // the repaired copy is rewound and read again.
            if (cleaned != null) converted = converter.ConvertToHtml(cleaned);
            else if (numbered != null)
            {
                numbered.Position = 0;
                converted = converter.ConvertToHtml(numbered);
            }
            else converted = converter.ConvertToHtml(docxPath);
        }
        result.Attachments = attachments.Count;
        result.AttachmentFiles = attachments.Files;

        foreach (var warning in converted.Warnings)
        {
            // Mammoth's warning about images a browser cannot show is dropped. EMF and WMF images
            // get the warning below instead.
            if (warning.IndexOf("unlikely to display in web browsers", StringComparison.OrdinalIgnoreCase) < 0)
                result.Warnings.Add(warning);
        }
        if (metafilesLeft > 0) result.Warnings.Add(UiText.Say(
            $"{metafilesLeft} immagini in formato EMF o WMF sono rimaste in quel formato, che nella pagina non si vede: {whyMetafilesLeft}.",
            $"{metafilesLeft} images in EMF or WMF format stayed in that format, which a page cannot show: {whyMetafilesLeft}."));

        // The tables are melted and the links prepared in the html, before it becomes markdown.
        var prepared = links.PrepareHtml(WordTableCards.Apply(converted.Value, result.Warnings));
        var converter2 = new Converter(new Config { GithubFlavored = true, RemoveComments = true });
        var markdown = converter2.Convert(prepared);
        // Line endings become "\n" before the link and attachment passes run. The result ends with
        // exactly one newline.
        result.Markdown = ColonBeforeEmphasis(
            attachments.FinishMarkdown(links.FinishMarkdown(markdown.Replace("\r\n", "\n")))).Trim() + "\n";
        return result;
    }

    /// <summary>
    /// A colon counts only at the start of a line or after a blank, followed right away by
    /// asterisks.
    /// </summary>
    private static readonly Regex ColonThenAsterisks = new(@"(?<=^|[ \t]):(?<marks>\*+)", RegexOptions.Multiline);

    /// <summary>
    /// A colon glued to the asterisks of an emphasis (":**key:**") keeps the emphasis from being
    /// read: a space goes between them. Where the marks are followed by a blank or by the end of the
    /// text, the colon is escaped instead. Inside code nothing changes.
    /// </summary>
    internal static string ColonBeforeEmphasis(string markdown)
    {
        var code = MdExplorer.Features.Utilities.MarkdownCodeRegions.Of(markdown);
        return ColonThenAsterisks.Replace(markdown, match =>
        {
            if (code.IsCode(match.Index)) return match.Value;
            var after = match.Index + match.Length;
            // ":**key:**" becomes ": **key:**". A colon whose marks end the text or meet a blank,
            // as in "x :**", becomes "x \:**".
            if (after >= markdown.Length || char.IsWhiteSpace(markdown[after]))
                return @"\:" + match.Groups["marks"].Value;
            return ": " + match.Groups["marks"].Value;
        });
    }

    /// <summary>
    /// A null content type reads as empty. It throws like any unknown type and stops the whole
    /// conversion.
    /// </summary>
    private static string ExtensionOf(string contentType) => (contentType ?? string.Empty).ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/bmp" => ".bmp",
        "image/tiff" => ".tiff",
        "image/svg+xml" => ".svg",
        "image/x-emf" => ".emf",
        "image/x-wmf" => ".wmf",
        _ => throw new NotSupportedException(UiText.Say($"Il Word contiene un'immagine di un tipo che MdExplorer non sa salvare: «{contentType}».", $"The Word document contains an image of a type MdExplorer cannot save: \"{contentType}\"."))
    };
}
