using MdExplorer.Features.Services.SourceMapping;
using MdExplorer.Features.Slides;
using MdExplorer.Services.Templates;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace MdExplorer.Controllers.Templates;

/// <summary>La vetrina dei template.</summary>
/// <remarks>
/// <para>
/// <c>describe</c> dice che cosa è un template. <c>deck</c>, <c>standin</c>, <c>empty</c> e
/// <c>agent-city</c> restituiscono le pagine renderizzate come slide.
/// </para>
/// <para>
/// Il percorso <c>deck</c> accetta anche file non-markdown, che vengono serviti così come sono.
/// </para>
/// </remarks>
[ApiController]
[Route("api/templateshowcase")]
public class TemplateShowcaseController : ControllerBase
{
    /// <summary>
    /// Shared across requests; maps a file's extension to a MIME type for the raw files Deck
    /// serves.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly ITemplateShowcase _showcase;
    private readonly ILogger<TemplateShowcaseController> _logger;

    public TemplateShowcaseController(ITemplateShowcase showcase, ILogger<TemplateShowcaseController> logger)
    {
        _showcase = showcase;
        _logger = logger;
    }

    [HttpGet("describe")]
    public async Task<IActionResult> Describe([FromQuery] string? url, [FromQuery] string? language, CancellationToken ct)
    {
        try
        {
            var entry = await _showcase.DescribeAsync(url, language, ct);
            return Ok(entry);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("[Vetrina] {Url} ({Language}): {Message}", url, language, ex.Message);
            // A failed describe is only logged as a warning and reported to the caller as 502 with
            // the exception message.
            return StatusCode(502, new { error = ex.Message });
        }
    }

    [HttpGet("deck/{hash}/{tip}/{**path}")]
    public IActionResult Deck(string hash, string tip, string path, [FromQuery] string? theme)
    {
        // Hash and tip are joined into one key, so hash abc and tip main give abc/main; a null
        // result ends in 404.
        var file = _showcase.FileOf($"{hash}/{tip}", path);
        if (file == null)
        {
            return NotFound();
        }

        // The extension check ignores case, so README.MD is still rendered as a slide deck.
        if (!file.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            // Extensions the provider does not know fall back to application/octet-stream.
            return PhysicalFile(file, ContentTypes.TryGetContentType(file, out var contentType)
                ? contentType : "application/octet-stream");
        }

        // The file name is used only to label the log entry and the error page.
        return Page(System.IO.File.ReadAllText(file), Path.GetFileName(file), theme);
    }

    [HttpGet("standin/{hash}/{tip}")]
    public IActionResult StandIn(string hash, string tip, [FromQuery] string? language, [FromQuery] string? theme)
    {
        try
        {
            return Page(_showcase.StandInDeck($"{hash}/{tip}", language), "template", theme);
        }
        catch (InvalidOperationException ex)
        {
            // Unlike Describe, a showcase failure here still answers 200 with an HTML page
            // carrying the message.
            return Content(ErrorPage("template", ex.Message), "text/html");
        }
    }

    [HttpGet("empty")]
    public IActionResult Empty([FromQuery] string? language, [FromQuery] string? theme)
    {
        return Page(_showcase.EmptyProjectDeck(language), "empty", theme);
    }

    [HttpGet("agent-city")]
    public IActionResult AgentCity([FromQuery] string? language, [FromQuery] string? theme)
    {
        return Page(_showcase.AgentCityDeck(language), "agent-city", theme);
    }

    /// <summary>
    /// Used by every deck route; name only labels the warning log and the error page title.
    /// </summary>
    private ContentResult Page(string markdown, string name, string? theme)
    {
        try
        {
            // A new pipeline is built on each call. Any theme other than dark or milan, including
            // none, renders the light variant.
            var html = SlideDeckRenderer.Render(markdown, new SlideDeckRenderOptions
            {
                Pipeline = DocumentViewPipeline.Build(),
                DarkTheme = theme is "dark" or "milan",
                StaticExport = true,
            });
            return Content(html, "text/html");
        }
        catch (SlideDeckException ex)
        {
            _logger.LogWarning("[Vetrina] {Name}: {Message}", name, ex.Message);
            return Content(ErrorPage(name, ex.Message), "text/html");
        }
    }

    /// <summary>
    /// Both title and message are HTML-encoded, so markup in exception messages or file names is
    /// shown as text.
    /// </summary>
    private static string ErrorPage(string name, string message) => $"""
        <!DOCTYPE html>
        <html><head><meta charset="utf-8"><title>{System.Net.WebUtility.HtmlEncode(name)}</title></head>
        <body style="font-family: sans-serif; padding: 2em; line-height: 1.5">
        <p>{System.Net.WebUtility.HtmlEncode(message)}</p>
        </body></html>
        """;
}
