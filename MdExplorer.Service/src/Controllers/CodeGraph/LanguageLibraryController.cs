/*
 * Exposes an HTTP API over a language-package library kept under the application data folder, and
 * over the use of those packages inside individual projects. Library endpoints list, import and
 * remove packages. Project endpoints first check that the project folder exists, then activate,
 * deactivate or adopt a package, and report which program folders cite each package id. After
 * activating or deactivating, skills are resynchronised in every harness whose skills folder
 * already exists in the project. Synchronous work runs through Guarded, which turns known
 * exceptions into 409 or 400 responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

[ApiController]
[Route("api/language-library")]
public class LanguageLibraryController : ControllerBase
{
    /// <summary>
    /// Only UsedByAsync reads this service, to find which programs of a project cite each language
    /// id.
    /// </summary>
    private readonly ICodeAnalysisService _analysis;
    private readonly ILogger<LanguageLibraryController> _logger;

    public LanguageLibraryController(ICodeAnalysisService analysis, ILogger<LanguageLibraryController> logger)
    {
        _analysis = analysis;
        _logger = logger;
    }

    // Radice della libreria: `language-library` nella cartella dati dell'applicazione.
    public static string Root => Path.Combine(CrossPlatformPath.GetAppDataPath(), "language-library");

    /// <summary>
    /// L'elenco dei pacchetti della libreria.
    /// </summary>
    [HttpGet]
    public IActionResult List() => Ok(new
    {
        folder = Root,
        packages = LanguageLibrary.List(Root)
    });

    /// <summary>
    /// Importa un pacchetto nella libreria. Se e gia presente un'altra
    /// versione e non si chiede di sostituirla, restituisce 409 con i due
    /// numeri di versione.
    /// </summary>
    [HttpPost("import")]
    public IActionResult Import([FromBody] SourceRequest request) => Guarded(() =>
    {
        // A null body reaches the library as a null source path with Replace false, so
        // LanguageLibrary.Import decides how a missing path fails, and Guarded maps that failure.
        var result = LanguageLibrary.Import(Root, request?.SourcePath, request?.Replace ?? false);
        _logger.LogInformation("[LanguageLibrary] '{Id}' v{Version} nella libreria da {Source}{Replaced}",
            result.Id, result.Version, request?.SourcePath, result.Replaced ? " (sostituito)" : "");
        return Ok(new
        {
            id = result.Id,
            displayName = result.DisplayName,
            version = result.Version,
            replaced = result.Replaced,
            skills = result.Skills
        });
    });

    /// <summary>
    /// Toglie un pacchetto dalla libreria.
    /// </summary>
    [HttpPost("remove")]
    public IActionResult Remove([FromBody] IdRequest request) => Guarded(() =>
    {
        var removed = LanguageLibrary.Remove(Root, request?.Id);
        // The removal is logged only when the library reports that something was actually removed.
        if (removed)
        {
            _logger.LogInformation("[LanguageLibrary] '{Id}' tolto dalla libreria", request!.Id);
        }
        return Ok(new { removed });
    });

    /// <summary>
    /// Stato di un progetto: le voci della libreria insieme ai programmi del
    /// progetto che le citano.
    /// </summary>
    [HttpGet("project")]
    public async Task<IActionResult> ForProject([FromQuery] string projectPath, CancellationToken ct)
    {
        var validation = ValidateProject(projectPath);
        if (validation != null)
        {
            return validation;
        }
        // The null-forgiving operator holds here because ValidateProject has already rejected null
        // and blank paths.
        var used = await UsedByAsync(projectPath!, ct);
        // The callback gives each package its citing folders, or an empty sequence when no program
        // cites it; the lookup ignores case because the map was built with OrdinalIgnoreCase.
        return Ok(new
        {
            folder = Root,
            packages = LanguageLibrary.ForProject(Root, projectPath!, id =>
                used.TryGetValue(id, out var folders) ? folders : Enumerable.Empty<string>())
        });
    }

    /// <summary>
    /// Attiva un pacchetto della libreria nel progetto e sincronizza le
    /// skill.
    /// </summary>
    [HttpPost("activate")]
    public IActionResult Activate([FromBody] ProjectIdRequest request) => Guarded(() =>
    {
        // Validation runs inside Guarded here, so a bad path returns its own 400 result and never
        // reaches LanguageLibrary.
        var validation = ValidateProject(request?.ProjectPath);
        if (validation != null)
        {
            return validation;
        }
        var result = LanguageLibrary.Activate(Root, request!.ProjectPath, request.Id, request.Replace);
        // Skills are synced only after Activate succeeds; if Activate throws, Guarded returns an
        // error and the harness folders are left untouched.
        var skills = SyncSkills(request.ProjectPath!);
        _logger.LogInformation("[LanguageLibrary] '{Id}' v{Version} attivato in {Project}{Replaced}; skill: {Skills}",
            result.Id, result.Version, request.ProjectPath, result.Replaced ? " (aggiornato)" : "",
            skills.Count == 0 ? "nessuna" : string.Join("; ", skills));
        return Ok(new
        {
            id = result.Id,
            displayName = result.DisplayName,
            version = result.Version,
            replaced = result.Replaced,
            installed = skills
        });
    });

    /// <summary>
    /// Disattiva un pacchetto nel progetto, passando i programmi che lo
    /// citano, e sincronizza le skill.
    /// </summary>
    [HttpPost("deactivate")]
    public async Task<IActionResult> Deactivate([FromBody] ProjectIdRequest request, CancellationToken ct)
    {
        var validation = ValidateProject(request?.ProjectPath);
        if (validation != null)
        {
            return validation;
        }
        // The analysis call is awaited before Guarded because Guarded takes a synchronous
        // delegate, so exceptions from this await are not translated into 400 or 409.
        var used = await UsedByAsync(request!.ProjectPath!, ct);
        return Guarded(() =>
        {
            // A null Id is looked up as "" because Dictionary.TryGetValue throws on a null key;
            // LanguageLibrary.Deactivate still receives the original Id.
            LanguageLibrary.Deactivate(request.ProjectPath!, request.Id,
                used.TryGetValue(request.Id ?? "", out var cited) ? cited : new List<string>());
            var skills = SyncSkills(request.ProjectPath!);
            _logger.LogInformation("[LanguageLibrary] '{Id}' disattivato in {Project}; skill: {Skills}",
                request.Id, request.ProjectPath, skills.Count == 0 ? "nessuna" : string.Join("; ", skills));
            // "removed" carries the same sync result list that Activate returns as "installed".
            return Ok(new { deactivated = true, removed = skills });
        });
    }

    /// <summary>
    /// Adotta nella libreria il pacchetto del progetto.
    /// </summary>
    [HttpPost("adopt")]
    public IActionResult Adopt([FromBody] ProjectIdRequest request) => Guarded(() =>
    {
        var validation = ValidateProject(request?.ProjectPath);
        if (validation != null)
        {
            return validation;
        }
        // Adopt copies in the opposite direction to Activate, from the project into the library,
        // and skills are not synced afterwards.
        var result = LanguageLibrary.Adopt(Root, request!.ProjectPath, request.Id, request.Replace);
        _logger.LogInformation("[LanguageLibrary] '{Id}' v{Version} dal progetto {Project} alla libreria",
            result.Id, result.Version, request.ProjectPath);
        return Ok(new
        {
            id = result.Id,
            displayName = result.DisplayName,
            version = result.Version,
            replaced = result.Replaced
        });
    });

    // Sincronizza le skill in ogni harness che ha gia la propria cartella di
    // skill nel progetto.
    private static List<string> SyncSkills(string projectPath)
    {
        var skills = new List<string>();
        foreach (var harness in HarnessLayout.All)
        {
            // SkillsFolder is written with '/' separators, so a value such as "a/b" becomes "a\b"
            // on Windows before the check. A harness without that folder is skipped, so syncing
            // never creates one.
            if (Directory.Exists(Path.Combine(projectPath, harness.SkillsFolder.Replace('/', Path.DirectorySeparatorChar))))
            {
                skills.AddRange(LanguageSkillInstaller.Sync(projectPath, harness));
            }
        }
        return skills;
    }

    // I programmi che citano ogni language id.
    private async Task<Dictionary<string, List<string>>> UsedByAsync(string projectPath, CancellationToken ct)
    {
        // Ids that differ only in case, such as "CSharp" and "csharp", share one entry.
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var program in await _analysis.ListProgramsAsync(projectPath, ct))
        {
            // A program whose Languages is null counts as citing nothing.
            foreach (var id in program.Languages ?? new List<string>())
            {
                if (!map.TryGetValue(id, out var folders))
                {
                    map[id] = folders = new List<string>();
                }
                // Each folder is listed at most once per id, even when several programs share it;
                // this check uses the default string comparer, so it is case-sensitive.
                if (!folders.Contains(program.Folder))
                {
                    folders.Add(program.Folder);
                }
            }
        }
        return map;
    }

    // Traduce le eccezioni note in risposte 409 o 400.
    private IActionResult Guarded(Func<IActionResult> action)
    {
        // Exceptions that match none of the catches below propagate unchanged.
        try
        {
            return action();
        }
        catch (LanguagePackageExistsException ex)
        {
            // The 409 body carries both version numbers, so the client can offer to retry with
            // Replace set to true.
            return Conflict(new
            {
                error = ex.Message,
                id = ex.Id,
                existingVersion = ex.ExistingVersion,
                importedVersion = ex.ImportedVersion
            });
        }
        catch (LanguageDefinitionException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// A null result means the path is usable; callers return any non-null result as it is. Both
    /// checks produce messages in Italian and English through UiText.Say.
    /// </summary>
    private IActionResult? ValidateProject(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return BadRequest(new { error = UiText.Say("projectPath è obbligatorio", "projectPath is required") });
        }
        if (!Directory.Exists(projectPath))
        {
            return BadRequest(new { error = UiText.Say($"projectPath non esiste: {projectPath}", $"projectPath does not exist: {projectPath}") });
        }
        return null;
    }

    public class SourceRequest
    {
        public string? SourcePath { get; set; }
        public bool Replace { get; set; }
    }

    public class IdRequest
    {
        public string? Id { get; set; }
    }

    /// <summary>
    /// Activate, deactivate and adopt share this body; Deactivate never reads Replace.
    /// </summary>
    public class ProjectIdRequest
    {
        public string? ProjectPath { get; set; }
        public string? Id { get; set; }
        public bool Replace { get; set; }
    }
}
