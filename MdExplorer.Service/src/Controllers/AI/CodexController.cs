/*
 * Serves HTTP endpoints for the Codex engine: refreshing its model list, saying whether the
 * provider is available, and reading the installed CLI's version. The constructor picks the Codex
 * provider and model discovery out of all registered ones by provider type. Either can end up
 * null, which RefreshModels turns into a 500 and IsConfigured into false. GetVersion uses neither:
 * it resolves the executable path itself and runs it with --version.
 */
using Microsoft.AspNetCore.Mvc;
using MdExplorer.Abstractions.Services;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI;
using MdExplorer.Features.Services.AI.AgenticEnvironments;
using MdExplorer.Features.Services.AI.Codex;

namespace MdExplorer.Controllers.AI;

[ApiController]
[Route("api/[controller]")]
public class CodexController : ControllerBase
{
    private readonly CodexProvider? _provider;
    private readonly CodexModelDiscovery? _modelDiscovery;
    private readonly CodexModelSource _modelSource;
    private readonly ILogger<CodexController> _logger;

    public CodexController(IEnumerable<IAiProvider> providers,
                           IEnumerable<IModelDiscoveryProvider> discoveryProviders,
                           CodexModelSource modelSource,
                           ILogger<CodexController> logger)
    {
        // The "as" cast gives null both when no provider has the Codex type and when the match is
        // not a CodexProvider, so later code must allow for null.
        _provider = providers.FirstOrDefault(p => p.GetProviderType() == MdExplorer.Abstractions.Models.AI.ProviderType.Codex) as CodexProvider;
        _modelDiscovery = discoveryProviders.FirstOrDefault(d => d.ProviderType == MdExplorer.Abstractions.Models.AI.ProviderType.Codex) as CodexModelDiscovery;
        _modelSource = modelSource;
        _logger = logger;
    }

    /// <summary>
    /// Refreshes the list of models Codex offers and returns it with the default model.
    /// </summary>
    [HttpPost("refresh-models")]
    public async Task<IActionResult> RefreshModels()
    {
        if (_modelDiscovery is null)
            return StatusCode(500, new { error = UiText.Say(
                "CodexModelDiscovery non registrato: controlla Startup.cs",
                "CodexModelDiscovery not registered: check Startup.cs") });

        try
        {
            var models = await _modelDiscovery.RefreshModelsAsync();
            return Ok(new
            {
                success = true,
                count = models.Count,
                defaultModel = _modelSource.DefaultModelId,
                models = models.Select(m => new { id = m.Id, name = m.Name, description = m.Description }),
            });
        }
        catch (TimeoutException ex)
        {
            // A timeout is reported as 408 so the caller can tell it apart from other failures,
            // which fall through to the 500 below; both return the exception message.
            _logger.LogWarning(ex, "Elenco dei modelli di Codex: nessuna risposta in tempo");
            return StatusCode(408, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Elenco dei modelli di Codex non disponibile");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("configured")]
    public IActionResult IsConfigured() => Ok(new { configured = _provider?.IsAvailable() == true });

    [HttpGet("version")]
    public async Task<IActionResult> GetVersion()
    {
        var path = CodexProcessLauncher.ResolvePath();
        if (path is null)
            return NotFound(new { error = CodexProcessLauncher.NotInstalled().Message });

        try
        {
            // The request's abort token is passed so the CLI run is tied to the client's request.
            var result = await CliCommand.RunAsync(path, ["--version"], HttpContext.RequestAborted);
            // A null Stdout becomes an empty version string, and the trim drops the trailing
            // newline.
            return Ok(new { version = (result.Stdout ?? string.Empty).Trim(), path });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "codex --version fallito");
            return StatusCode(500, new { error = ex.Message });
        }
    }
}
