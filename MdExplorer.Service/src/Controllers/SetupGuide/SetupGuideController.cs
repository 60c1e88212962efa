using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.AgenticEnvironments;
using MdExplorer.Features.Services.SetupGuide;
using MdExplorer.Features.Utilities;
using MdExplorer.Services.Java;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.SetupGuide;

/// <summary>
/// Il controllo dell'ambiente:
/// lo stato di tutto quello che serve — git, i motori di agente, Pandoc, Java — e, dove sappiamo
/// farlo, il comando per installarlo.
/// </summary>
/// <remarks>
/// Una pagina web non sa cosa siano «macOS, Windows, Linux»: chiede a quale sistema appartiene qui.
/// Lo stato del proposito di aprire la pagina da sola è un setting: sopravvive ai riavvii
/// e non dipende dalla cache del browser.
/// </remarks>
[ApiController]
[Route("api/SetupGuide/{action}")]
public class SetupGuideController : ControllerBase
{
    private const string ShownSettingName = "SetupGuideShown";

    private readonly IUserSettingsDB _session;
    private readonly IAgenticEnvironmentProbe _harnessProbe;
    private readonly JavaHealthService _javaHealth;
    private readonly WingetInstaller _installer;
    private readonly ILogger<SetupGuideController> _logger;

    public SetupGuideController(
        IUserSettingsDB session,
        IAgenticEnvironmentProbe harnessProbe,
        JavaHealthService javaHealth,
        WingetInstaller installer,
        ILogger<SetupGuideController> logger)
    {
        _session = session;
        _harnessProbe = harnessProbe;
        _javaHealth = javaHealth;
        _installer = installer;
        _logger = logger;
    }

    /// <summary>Si è già aperta da sola?</summary>
    [HttpGet]
    public IActionResult Shown()
    {
        // The read runs in its own transaction. Any exception rolls it back and is rethrown.
        _session.BeginTransaction();

        try
        {
            var setting = _session.GetDal<Abstractions.Entities.UserDB.Setting>()
                .GetList()
                .FirstOrDefault(x => x.Name == ShownSettingName);
            // A missing setting, or any ValueInt other than 1, counts as not yet shown.
            var shown = setting?.ValueInt == 1;

            _session.Commit();
            return Ok(new { shown });
        }
        catch
        {
            _session.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lo ricorda, così la pagina non si riapre a ogni caricamento.
    /// </summary>
    [HttpPost]
    public IActionResult MarkShown()
    {
        _session.BeginTransaction();

        try
        {
            var dal = _session.GetDal<Abstractions.Entities.UserDB.Setting>();
            var setting = dal.GetList().FirstOrDefault(x => x.Name == ShownSettingName);
            if (setting != null)
            {
                // The loaded row is evicted so the session stops tracking it. The value is then
                // written with a direct parameterized UPDATE rather than through the entity.
                _session.Evict(setting);
                _session.CreateSQLQuery("UPDATE Setting SET ValueInt = 1 WHERE Name = :name")
                    .SetParameter("name", ShownSettingName)
                    .ExecuteUpdate();
            }
            else
            {
                // The first call creates the row. Later calls only update it, so repeated calls
                // leave a single setting.
                dal.Save(new Abstractions.Entities.UserDB.Setting
                {
                    Name = ShownSettingName,
                    Description = "La pagina «Che cosa installare» si è già aperta da sola",
                    ValueInt = 1,
                });
            }

            _session.Commit();
        }
        catch
        {
            _session.Rollback();
            throw;
        }

        // Reached only after a successful commit, because failures are rethrown.
        return Ok(new { shown = true });
    }

    /// <summary>Lo stato di tutto.</summary>
    [HttpGet]
    public async Task<IActionResult> Status(CancellationToken ct)
    {
        // All four probes start before any is awaited, so they run at the same time. Java's check
        // is synchronous and goes to the thread pool.
        var harnessTask = _harnessProbe.ProbeAsync(ct);
        var pandocTask = PandocProbe.ProbeAsync(ct);
        var gitTask = GitProbe.ProbeAsync(ct);
        var javaTask = Task.Run(() => _javaHealth.Run(), ct);

        object harness;
        try
        {
            var statuses = await harnessTask;
            harness = new
            {
                environments = statuses.Select(e => new
                {
                    e.Id,
                    e.Installed,
                    e.Usable,
                    e.Reason,
                    e.Detail,
                }),
                usable = statuses.Where(e => e.Usable).Select(e => e.Id).ToArray(),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Se il controllo stesso fallisce, non si finge un esito: si dice che il controllo è fallito.
            _logger.LogError(ex, "[SetupGuide] controllo dei motori fallito");
            harness = new { error = UiText.Say("Il controllo dei motori non è riuscito: " + ex.Message, "Checking the engines failed: " + ex.Message) };
        }

        object java;
        try
        {
            var report = await javaTask;
            java = new
            {
                // ok = apribile, anche se non su quella giusta.
                ok = report.Outcome is JavaHealthOutcome.Ok or JavaHealthOutcome.WrongDefault,
                outcome = report.Outcome.ToString(),
                path = report.EffectivePath,
                major = report.Outcome == JavaHealthOutcome.WrongDefault ? report.BestMajor : report.ConfiguredMajor,
                report.BestPath,
                report.BestMajor,
                report.ConfiguredPath,
                minimum = report.MinimumMajor,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetupGuide] controllo di Java fallito");
            // Come per i motori: se il controllo stesso fallisce, non si finge che vada bene;
            // resta il `minimum`, perché si deve sapere comunque quale Java chiedere.
            java = new { error = UiText.Say("Il controllo di Java non è riuscito: " + ex.Message, "Checking Java failed: " + ex.Message), minimum = 21 };
        }

        ExecutableStatus pandoc;
        try
        {
            pandoc = await pandocTask;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetupGuide] controllo di Pandoc fallito");
            pandoc = new ExecutableStatus { Error = UiText.Say("Il controllo di Pandoc non è riuscito: " + ex.Message, "Checking Pandoc failed: " + ex.Message) };
        }

        ExecutableStatus git;
        try
        {
            git = await gitTask;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SetupGuide] controllo di git fallito");
            git = new ExecutableStatus { Error = UiText.Say("Il controllo di git non è riuscito: " + ex.Message, "Checking git failed: " + ex.Message) };
        }

        // Any system that is neither Windows nor macOS is reported as linux.
        var operatingSystem = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

        // winget is only looked up on Windows. Elsewhere the field is null.
        object? winget = OperatingSystem.IsWindows()
            ? new { available = WingetInstaller.FindWinget() is not null }
            : null;

        return Ok(new
        {
            os = operatingSystem,
            copilotCliVersion = Features.Services.AI.CopilotSdk.CopilotCliCompatibility.ExpectedCliVersion,
            git,
            harness,
            java,
            pandoc,
            winget,
        });
    }

    /// <summary>
    /// Installa uno strumento col gestore del sistema.
    /// </summary>
    [HttpPost]
    public IActionResult Install([FromBody] InstallRequest request)
    {
        try
        {
            // A missing body passes a null tool to Start. InvalidOperationException from Start
            // becomes 422 with its message.
            return Ok(_installer.Start(request?.Tool));
        }
        catch (InvalidOperationException ex)
        {
            return UnprocessableEntity(new { error = ex.Message });
        }
    }

    /// <summary>A che punto è l'installazione.</summary>
    [HttpGet]
    public IActionResult InstallStatus([FromQuery] string? tool)
    {
        // No job for the tool gives 404, with the requested name echoed in the message.
        return _installer.Status(tool) is { } job
            ? Ok(job)
            : NotFound(new { error = UiText.Say("Nessuna installazione di «" + tool + "».", "No install of «" + tool + "».") });
    }

    public class InstallRequest
    {
        public string? Tool { get; set; }
    }
}
