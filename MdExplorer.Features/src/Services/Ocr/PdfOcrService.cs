/*
 * Converts a PDF to markdown by OCR. It validates that the model is an installed catalog OCR
 * model, counts the pages, and starts one engine session for the whole document. It then sends
 * each rendered page PNG with a fixed prompt, one request at a time. Each answer goes through
 * OcrMarkdown.FromPage, and the pages are joined at the end. Truncated pages are logged and
 * recorded by 1-based number. The session is disposed by await using on success, failure or
 * cancellation.
 */
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.Ocr;

public class PdfOcrResult
{
    public string Markdown { get; set; }
    /// <summary>
    /// The count from CountPages, set before any page is read, so it may exceed the pages processed
    /// if conversion fails.
    /// </summary>
    public int Pages { get; set; }

    /// Pagine interrotte al tetto di token del modello.
    public List<int> TruncatedPages { get; set; } = [];
}

public class PdfOcrService(
    IModelDownloadService models,
    IOcrEngine engine,
    ILogger<PdfOcrService> logger
) : IPdfOcrService
{
    /// Tetto di generazione per pagina: una pagina che lo raggiunge esce troncata.
    public const int MaxTokensPerPage = 4096;

    /// Il prompt per ogni pagina.
    private const string DocumentPrompt =
        "Extract all information from the main body of the document image and represent it in markdown format, ignoring headers and footers. Tables should be expressed in OTSL format, formulas in the document should be represented using LATEX format, and the parsing should be organized according to the reading order.";

    public async Task<PdfOcrResult> ConvertAsync(
        string pdfPath,
        string modelId,
        Action<int, int>? pageDone,
        CancellationToken ct
    )
    {
        var model = models.FindModel(modelId);
        // The model must exist in the catalog with category "ocr", otherwise ArgumentException.
        if (model == null || model.Category != "ocr")
            throw new ArgumentException(
                UiText.Say(
                    $"«{modelId}» non è un modello OCR del catalogo.",
                    $"\"{modelId}\" is not an OCR model of the catalog."
                )
            );
        if (!model.IsInstalled)
        {
            throw new OcrNotReadyException(
                UiText.Say(
                    $"Il modello OCR «{model.Name}» non è installato: scaricalo dal passo «Conversione in markdown».",
                    $"The OCR model \"{model.Name}\" is not installed: download it from the \"Convert to markdown\" step."
                )
            );
        }

        var total = PdfPageRenderer.CountPages(pdfPath);
        var result = new PdfOcrResult { Pages = total };
        var pages = new List<string>();

        // Single() requires exactly one companion file, the projector. Otherwise it throws before
        // the server starts.
        await using var session = await engine.StartAsync(
            model.LocalPath,
            models.GetModelPath(model.Companions.Single().FileName),
            model.ContextLength,
            ct
        );

        // 1-based page number: the first page reported is 1.
        var number = 0;
        foreach (var png in PdfPageRenderer.RenderPages(pdfPath))
        {
            ct.ThrowIfCancellationRequested();
            number++;

            var answer = await session.ReadPageAsync(png, DocumentPrompt, ct);
            if (answer.Truncated)
            {
                result.TruncatedPages.Add(number);
                logger.LogWarning(
                    "[OCR] {Pdf}: pagina {Page} interrotta al tetto di {Max} token",
                    pdfPath,
                    number,
                    MaxTokensPerPage
                );
            }

            // A truncated page is still converted and kept.
            pages.Add(OcrMarkdown.FromPage(answer.Text));
            // Reports (page, total) after each page, such as (3, 10).
            pageDone?.Invoke(number, total);
        }

        // Blank pages are dropped by JoinPages.
        result.Markdown = OcrMarkdown.JoinPages(pages);
        return result;
    }
}
