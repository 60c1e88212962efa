/*
 * Holds one page's recognized text and whether it was truncated.
 */
namespace MdExplorer.Features.Services.Ocr;

public class OcrPageAnswer
{
    public string Text { get; set; }

    public bool Truncated { get; set; }
}
