namespace MdExplorer.Features.Services.Ocr;

using System.Text;

/// <summary>A pdf attached to a Word document whose markdown page is still to be filled in.</summary>
public sealed class PendingPdfAttachment
{
    public string Name { get; set; }
    public string PdfFullPath { get; set; }
    public string MarkdownFullPath { get; set; }
    public string PdfLink { get; set; }
}

/// <summary>
/// The markdown of the converted document, the warnings of the whole tree,
/// and the pages written for the attached Word, Excel and pdf files.
/// </summary>
public sealed class WordAttachmentTreeResult
{
    public string? Markdown { get; set; }
    public List<string> Warnings { get; } = new List<string>();
    public List<string> WordDocuments { get; } = new List<string>();
    public List<string> ExcelDocuments { get; } = new List<string>();
    public List<PendingPdfAttachment> Pdfs { get; } = new List<PendingPdfAttachment>();
}

/// <summary>
/// Converts a Word document to markdown and gives each attached Word, Excel
/// or pdf file a markdown page of its own next to it, linked from the
/// attachment's line in the parent page.
/// </summary>
public sealed class WordAttachmentTree
{
    /// <summary>
    /// How many levels of Word documents attached inside Word documents are
    /// converted; deeper ones stay as files.
    /// </summary>
    public const int MaxDepth = 3;

    private readonly string _documentFolder;
    private readonly Func<string, string> _link;
    private readonly string? _whyNoPdf;
    private readonly Func<byte[], string, string, string> _metafileToPng;
    /// <summary>
    /// Set by Convert and shared by every level of ConvertWord, so warnings and pages from all
    /// levels gather in one result. Convert must run before ConvertWord.
    /// </summary>
    private WordAttachmentTreeResult? _result;

    /// <param name="documentFolder">The folder the pages and their images are written to.</param>
    /// <param name="link">Gives the link to a file from its absolute path.</param>
    /// <param name="whyNoPdf">
    /// Why attached pdfs cannot be converted now, or null when their
    /// conversion is going to follow.
    /// </param>
    public WordAttachmentTree(string documentFolder, Func<string, string> link, string? whyNoPdf)
        : this(documentFolder, link, whyNoPdf, MetafileToPng.Convert)
    {
    }

    /// <summary>
    /// Constructor that takes the metafile-to-png conversion to use, so tests can replace it.
    /// </summary>
    internal WordAttachmentTree(string documentFolder, Func<string, string> link, string? whyNoPdf, Func<byte[], string, string, string> metafileToPng)
    {
        _documentFolder = documentFolder;
        _link = link;
        _whyNoPdf = whyNoPdf;
        _metafileToPng = metafileToPng;
    }

    public WordAttachmentTreeResult Convert(string docxPath, string baseName)
    {
        _result = new WordAttachmentTreeResult();
        // The top document is depth 1. Its warnings carry no page prefix.
        _result.Markdown = ConvertWord(docxPath, baseName, 1);
        return _result;
    }

    private string ConvertWord(string docxPath, string baseName, int depth)
    {
        // Each page gets an images folder named after its base name, so pages in the same tree
        // never share one.
        var imagesFolder = Path.Combine(_documentFolder, "assets", baseName + "_img");
        var children = WordToMarkdownConverter.Convert(docxPath, imagesFolder, _link(imagesFolder), _metafileToPng);
        // Warnings of an attached document name the page they belong to.
        _result!.Warnings.AddRange(depth == 1
            ? children.Warnings
            : children.Warnings.ConvertAll(warning => baseName + ".md: " + warning));
        var markdown = children.Markdown;
        var pdfsWithoutMarkdown = 0;
        var skippedDepth = 0;
        foreach (var attachment in children.AttachmentFiles)
        {
            // A nested page is written in the same folder as the top one. For example, attachment
            // 2 of "report" becomes "report.attach2.md", and attachment 1 inside that becomes
            // "report.attach2.attach1.md".
            var attachBase = baseName + ".attach" + attachment.Number;
            var partnerPath = Path.Combine(_documentFolder, attachBase + ".md");
            var extension = attachment.Extension;
            var word = extension is ".docx" or ".docm";
            var excel = extension is ".xlsx" or ".xlsm";
            // Other kinds keep only the plain link to the saved file.
            if (!word && !excel && extension != ".pdf")
            {
                continue;
            }
            // Counted for the summary warning, but such a pdf still gets a placeholder page below.
            if (extension == ".pdf" && _whyNoPdf != null)
            {
                pdfsWithoutMarkdown++;
            }
            // Only Word attachments are limited by depth. With MaxDepth 3, a third-level page
            // still links its Word attachments as plain files, while Excel and pdf attachments get
            // pages at any depth.
            if (word && depth >= MaxDepth)
            {
                skippedDepth++;
                continue;
            }
            // The IOException is not caught here, so an existing page stops the whole tree before
            // this attachment writes anything.
            if (File.Exists(partnerPath))
            {
                throw new IOException(UiText.Say("Esiste già un file " + partnerPath + ": non lo sovrascrivo.", "A file " + partnerPath + " already exists: it will not be overwritten."));
            }
            try
            {
                if (word)
                {
                    // The nested document's pages are written before this page, and it adds its
                    // warnings to the same result.
                    File.WriteAllText(partnerPath, ConvertWord(attachment.FullPath, attachBase, depth + 1));
                    _result.WordDocuments.Add(partnerPath);
                }
                else if (excel)
                {
                    File.WriteAllText(partnerPath, ExcelToMarkdown.Convert(attachment.FullPath, attachment.Name, _result.Warnings));
                    _result.ExcelDocuments.Add(partnerPath);
                }
                else
                {
                    var why = _whyNoPdf == null
                        ? UiText.Say("_La conversione di questo pdf in markdown è in corso: la pagina si riempie quando finisce._", "_This pdf is being converted to markdown: the page fills in when it is done._")
                        : UiText.Say("_Questo pdf non è ancora stato convertito in markdown: " + _whyNoPdf + " Con il modello scaricato, aggiungi il pdf da «Aggiungi come collegamento» scegliendo anche la versione markdown._", "_This pdf has not been converted to markdown yet: " + _whyNoPdf + " Once the model is downloaded, add the pdf from \"Add as link\" choosing the markdown version too._");
                    // A placeholder page linking the original pdf; the pdf is queued in Pdfs so
                    // that its page can be filled in later.
                    File.WriteAllText(partnerPath, "# " + attachment.Name + "\n\n" + why + "\n\n[" + UiText.Say("Il pdf originale", "The original pdf") + "](" + attachment.Link + ")\n");
                    _result.Pdfs.Add(new PendingPdfAttachment { Name = attachment.Name, PdfFullPath = attachment.FullPath, MarkdownFullPath = partnerPath, PdfLink = attachment.Link });
                }
            }
            catch (Exception cannot) when (cannot is InvalidDataException
                or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException
                or System.Xml.XmlException)
            {
                // Only format errors are tolerated: the attachment keeps its plain link and the
                // loop goes on. Other errors stop the conversion.
                _result.Warnings.Add(UiText.Say("L'allegato «" + attachment.Name + "» non è stato convertito in markdown, resta come file: " + cannot.Message, "The attachment \"" + attachment.Name + "\" was not converted to markdown, it stays a file: " + cannot.Message));
                continue;
            }
            // Adds the page link only where the plain link appears exactly as MarkdownLink built
            // it, turning it into "📎 Name (XLSX) — [markdown version](…) · [original](…)".
            markdown = markdown.Replace(attachment.MarkdownLink,
                attachment.LinkText + " — [" + UiText.Say("versione markdown", "markdown version") + "](" + _link(partnerPath) + ") · [" + UiText.Say("originale", "original") + "](" + attachment.Link + ")");
        }
        // One warning per page, not per pdf.
        if (pdfsWithoutMarkdown > 0)
        {
            _result.Warnings.Add(UiText.Say($"{pdfsWithoutMarkdown} pdf allegati aspettano di essere convertiti in markdown: {_whyNoPdf}", $"{pdfsWithoutMarkdown} attached pdf files are waiting to be converted to markdown: {_whyNoPdf}"));
        }
        if (skippedDepth > 0)
        {
            _result.Warnings.Add(UiText.Say($"{skippedDepth} Word allegati stanno oltre il {MaxDepth}º livello di allegati dentro allegati: restano come file.", $"{skippedDepth} attached Word files sit beyond level {MaxDepth} of attachments inside attachments: they stay files."));
        }
        return markdown;
    }
}
