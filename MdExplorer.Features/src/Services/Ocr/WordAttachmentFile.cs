namespace MdExplorer.Features.Services.Ocr;

/// <summary>An attachment taken out of a Word document and saved as a file.</summary>
public sealed class WordAttachmentFile
{
    /// <summary>
    /// Counts from 1. It is the number in the document token and in the saved file name "attach" +
    /// Number.
    /// </summary>
    public int Number { get; set; }
    public string Name { get; set; }
    public string Extension { get; set; }
    public string FullPath { get; set; }
    public string Link { get; set; }
    /// <summary>
    /// Already escaped for Markdown, so MarkdownLink uses it as it is.
    /// </summary>
    public string LinkText { get; set; }

    /// <summary>The Markdown link to the saved file.</summary>
    public string MarkdownLink => "[" + LinkText + "](" + Link + ")";
}
