/*
 * Handles the code-graph HTTP endpoints. It checks seed proposals and puts them in the pending
 * store, exports a language package as a zip, and reads or saves a folder's language
 * configuration. It also runs analysis of a folder, of the whole project, of outdated scripts or
 * of folders changed after a turn, and answers symbol, relation and file-outline queries. Every
 * public action first calls ValidateProject and returns at once when that gives a non-null
 * response. Symbol and edge results go through View with a Locator built once per request from the
 * project's code roots, so each logical path is returned next to its disk path and an unavailable
 * flag.
 */
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Service;
using MdExplorer.Services.CodeGraph;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph
{
    /// <summary>
    /// API del grafo del codice.
    ///
    /// Espone la configurazione per cartella: quali <b>linguaggi</b> sono
    /// usati, l'analisi delle cartelle e l'interrogazione del grafo
    /// (simboli, relazioni, contorno di un file).
    ///
    /// Quando si salva un insieme non vuoto di linguaggi viene anche acceso il
    /// gruppo MCP "code" del progetto.
    /// </summary>
    public partial class CodeGraphController : ControllerBase
    {
        /// <summary>Les programmes que <i>MarkAgent</i> propose au graphe de code, en attente d'application.</summary>
        [HttpPost("seeds/propose")]
        public async Task<IActionResult> ProposeSeeds([FromBody] SeedProposeRequest request, CancellationToken ct)
        {
            // A non-null result is already the error response and is returned as is. The request?.
            // access keeps a missing body from throwing at this point.
            var invalid = ValidateProject(request?.ProjectPath);
            if (invalid != null)
            {
                return invalid;
            }

            // The reason is checked before the seeds, and a whitespace-only reason counts as
            // missing. The value is trimmed later, when the proposal is stored.
            if (string.IsNullOrWhiteSpace(request.Reason))
            {
                // Every message in this controller gives an Italian and an English text to
                // UiText.Say; status 422 marks a well-formed request whose content is rejected.
                return StatusCode(422, new { error = UiText.Say(
                    "reason è obbligatorio: perché servono, in parole semplici per l'utente.",
                    "reason is required: why they are needed, in plain words for the user.") });
            }

            // A null list becomes empty, and each seed passes through NormalizeSeed. Entries that
            // normalize to an empty string are dropped, and Distinct uses ordinal string equality.
            // So two spellings that normalize to the same path become one seed, and the same path
            // sent twice counts once.
            var seeds = (request.Seeds ?? new List<string>())
                .Select(CodeAnalysisService.NormalizeSeed)
                .Where(s => s.Length > 0)
                .Distinct()
                .ToList();
            // This check runs after normalization, so a list whose entries all normalize to empty
            // is rejected in the same way as a null or empty list.
            if (seeds.Count == 0)
            {
                return StatusCode(422, new { error = UiText.Say(
                    "seeds è vuoto: i file da cui partire, coi percorsi logici (@alias/… o del progetto).",
                    "seeds is empty: the files to start from, with logical paths (@alias/… or of the project).") });
            }

            // Ogni seme deve avere un linguaggio del progetto e, se sta sul
            // computer, esistere su disco.
            var catalog = CodeLanguageCatalog.ForProject(request.ProjectPath);
            // The roots are listed once for the whole request, and every @alias seed below is
            // matched against this same list.
            var roots = await HttpContext.RequestServices.GetRequiredService<ICodeRootService>().ListAsync(request.ProjectPath, ct);
            // Problems are gathered for all seeds instead of stopping at the first one, so a
            // single 422 reports every bad seed, joined with "; ".
            var problems = new List<string>();
            foreach (var seed in seeds)
            {
                // An extension that no language of the project accepts ends the checks for this
                // seed with continue, so each seed adds at most one message.
                if (catalog.ForFile(seed) == null)
                {
                    problems.Add(UiText.Say(
                        $"{seed}: nessun linguaggio del progetto ha questa estensione",
                        $"{seed}: no language of the project has this extension"));
                    continue;
                }

                string? onDisk = null;
                // A seed starting with @ is a logical path under a linked code root. Any other
                // seed is taken as relative to the project folder.
                if (seed.StartsWith("@", StringComparison.Ordinal))
                {
                    // Parse splits the seed into the root alias and the path inside that root. The
                    // alias is then compared with == against the aliases of the listed roots.
                    var (alias, rest) = CodeRootPaths.Parse(seed);
                    var root = roots.FirstOrDefault(r => r.Alias == alias);
                    // An unknown alias and a root whose status is not Ok give the same message,
                    // and the seed is not checked for existence.
                    if (root == null || root.Status != CodeRootStatus.Ok)
                    {
                        problems.Add(UiText.Say(
                            $"{seed}: la radice @{alias} non è collegata",
                            $"{seed}: the root @{alias} is not linked"));
                        continue;
                    }
                    // Una radice senza cartella sul computer non si controlla qui.
                    if (!root.IsRemote)
                    {
                        // Logical paths use '/', so it is swapped for the platform separator
                        // before Path.Combine. A remote root leaves onDisk null, which skips the
                        // existence check below.
                        onDisk = Path.Combine(root.RootPath, rest.Replace('/', Path.DirectorySeparatorChar));
                    }
                }
                else
                {
                    // For a project-relative seed, something like "src/a.cs" becomes the project
                    // folder joined with src and a.cs using the platform separator.
                    onDisk = Path.Combine(request.ProjectPath, seed.Replace('/', Path.DirectorySeparatorChar));
                }
                // onDisk is null only for seeds under a remote root, so those pass here without
                // touching the disk.
                if (onDisk != null && !System.IO.File.Exists(onDisk))
                {
                    problems.Add(UiText.Say($"{seed}: il file non c'è", $"{seed}: the file does not exist"));
                }
            }
            // If any seed failed, nothing is stored and the whole request is rejected with all the
            // messages.
            if (problems.Count > 0)
            {
                return StatusCode(422, new { error = string.Join("; ", problems) });
            }

            // The proposal is reached only when every seed passed. The Id comes from the proposal
            // that AddSeeds returns. ProposedBy falls back to "MarkAgent" when blank, and
            // ProposedAt is the current UTC time in round-trip "o" format.
            var proposal = Pending.AddSeeds(new CodeSeedProposal
            {
                ProjectPath = request.ProjectPath,
                Seeds = seeds,
                Reason = request.Reason.Trim(),
                ProposedBy = string.IsNullOrWhiteSpace(request.ProposedBy) ? "MarkAgent" : request.ProposedBy,
                ProposedAt = DateTime.UtcNow.ToString("o"),
            });
            // The response returns the normalized, de-duplicated seeds, which may differ from what
            // the caller sent.
            return Ok(new { proposalId = proposal.Id, seeds = proposal.Seeds });
        }

        /// <summary>Le proposte di programma in attesa, per progetto.</summary>
        [HttpGet("seeds/proposals")]
        public IActionResult SeedProposals([FromQuery] string projectPath)
        {
            var invalid = ValidateProject(projectPath);
            if (invalid != null)
            {
                return invalid;
            }
            // Returns whatever Pending holds for this exact project path string.
            return Ok(Pending.Seeds(projectPath));
        }

        /// <summary>Toglie un seme dalle proposte in attesa, e dice se c'era.</summary>
        [HttpPost("seeds/proposals/done")]
        public IActionResult SeedProposalDone([FromBody] SeedApplyRequest request)
        {
            var invalid = ValidateProject(request?.ProjectPath);
            if (invalid != null)
            {
                return invalid;
            }
            // The seed is normalized in the same way as in ProposeSeeds, so a raw spelling of a
            // stored seed still matches. removed is the value returned by RemoveSeed.
            return Ok(new { removed = Pending.RemoveSeed(request.ProjectPath, CodeAnalysisService.NormalizeSeed(request.Seed)) });
        }

        /// <summary>Impacchetta in uno .zip un linguaggio installato nel progetto,
        /// da provare o da proporre alla comunità.</summary>
        [HttpPost("language-packages/export")]
        public IActionResult ExportLanguagePackage([FromBody] LanguagePackageExportRequest request)
        {
            var invalid = ValidateProject(request?.ProjectPath);
            if (invalid != null)
            {
                return invalid;
            }

            // result is declared outside the try because every catch block returns, so it is
            // assigned whenever the code after the try runs.
            LanguagePackageExport.Result result;
            try
            {
                // The destination folder is passed through exactly as the caller gave it.
                result = LanguagePackageExport.Export(request.ProjectPath, request.Id, request.DestinationFolder);
            }
            catch (LanguagePackageExportExistsException e)
            {
                // Non soprascrivere in silenzio: lo .zip c'è già. Il chiamante
                // decide se rifarlo.
                return Conflict(new { error = e.Message, zipPath = e.ZipPath });
            }
            catch (LanguageDefinitionException e)
            {
                // A problem with the language definition is reported as a client error, with the
                // exception message.
                return BadRequest(new { error = e.Message });
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // Only I/O, argument and access exceptions become 400. Any other exception leaves
                // the action uncaught.
                return BadRequest(new { error = e.Message });
            }

            // Unchanged adds a log suffix saying an identical zip was already there; the response
            // carries the same flag.
            _logger.LogInformation("[CodeGraph] pacchetto di linguaggio '{Id}' v{Version} esportato in {Zip}{Unchanged}",
                result.Id, result.Version, result.ZipPath, result.Unchanged ? " (c'era già, identico)" : "");
            return Ok(new
            {
                id = result.Id,
                displayName = result.DisplayName,
                version = result.Version,
                zipPath = result.ZipPath,
                files = result.Files,
                unchanged = result.Unchanged,
            });
        }

        /// <summary>Lingue della configurazione della cartella.</summary>
        [HttpGet("languages")]
        public async Task<IActionResult> Languages(
            [FromQuery] string projectPath,
            [FromQuery] string folderPath,
            CancellationToken ct)
        {
            var invalid = ValidateProject(projectPath);
            if (invalid != null)
            {
                return invalid;
            }

            // ToRelative gives null when folderPath is missing or lies outside the project, as the
            // error text states.
            var folder = ToRelative(projectPath, folderPath);
            if (folder == null)
            {
                return BadRequest(new { error = UiText.Say(
                    "folderPath è obbligatorio e deve stare dentro il progetto",
                    "folderPath is required and must be inside the project") });
            }

            try
            {
                // DescriptionParallel is set on the result by the controller, after the analysis
                // service returns, using the value from the description job service.
                var result = await _analysis.GetLanguagesAsync(projectPath, folder, ct);
                // Quante descrizioni si scrivono in parallelo.
                result.DescriptionParallel = HttpContext.RequestServices
                    .GetRequiredService<ICodeDocJobService>().Parallelism();
                return Ok(result);
            }
            catch (DirectoryNotFoundException e)
            {
                // A folder that does not exist on disk is reported as a client error.
                return BadRequest(new { error = e.Message });
            }
            catch (InvalidOperationException e)
            {
                // Any InvalidOperationException from the analysis service is also reported as a
                // client error.
                return BadRequest(new { error = e.Message });
            }
        }

        /// <summary>Salva la configurazione della cartella; con <c>Describe</c>
        /// chiede anche la descrizione degli script.</summary>
        [HttpPost("languages")]
        public IActionResult SaveLanguages([FromBody] LanguagesRequest request)
        {
            var invalid = ValidateProject(request?.ProjectPath);
            if (invalid != null)
            {
                return invalid;
            }

            var folder = ToRelative(request.ProjectPath, request.FolderPath);
            if (folder == null)
            {
                return BadRequest(new { error = UiText.Say(
                    "folderPath è obbligatorio e deve stare dentro il progetto",
                    "folderPath is required and must be inside the project") });
            }

            try
            {
                // A null language list is saved as an empty list, and the Describe flag is
                // forwarded unchanged.
                _analysis.SaveLanguages(request.ProjectPath, folder, request.Languages ?? new List<string>(), request.Describe);

                // Con almeno un linguaggio si accende il gruppo MCP "code" del progetto.
                string? mcpGroups = null;
                // ?.Count > 0 is false for a null list, so both a null and an empty list skip the
                // MCP step.
                if (request.Languages?.Count > 0)
                {
                    try
                    {
                        // When TurnOnCodeMcpGroup returns null, RefreshMcpRegistration is skipped
                        // and mcpGroups is reported as null.
                        var groups = ProjectsManager.TurnOnCodeMcpGroup(
                            HttpContext.RequestServices.GetRequiredService<MdExplorer.Abstractions.DB.IUserSettingsDB>(),
                            request.ProjectPath);
                        if (groups != null)
                        {
                            ProjectsManager.RefreshMcpRegistration(request.ProjectPath, groups);
                        }
                        mcpGroups = groups;
                    }
                    catch (InvalidOperationException e)
                    {
                        // The languages are already saved at this point, so an MCP failure still
                        // returns 200 with mcpError. This inner catch also keeps the outer catch
                        // from turning it into a 400.
                        _logger.LogWarning(e, "[CodeGraph] gruppo MCP 'code' non acceso per {Project}", request.ProjectPath);
                        return Ok(new { folder, languages = request.Languages, mcpError = e.Message });
                    }
                }

                return Ok(new { folder, languages = request.Languages, mcpGroups });
            }
            catch (InvalidOperationException e)
            {
                // This catch covers SaveLanguages itself failing, before any MCP work is done.
                return BadRequest(new { error = e.Message });
            }
        }

        /// <summary>Analizza un sotto-progetto (o l'intero progetto).</summary>
        [HttpPost("analyze")]
        public Task<IActionResult> Analyze([FromBody] FolderRequest request, CancellationToken ct)
            => Guarded(async () =>
            {
                var invalid = ValidateProject(request?.ProjectPath);
                if (invalid != null)
                {
                    return invalid;
                }

                // A blank folderPath analyses the whole project, and the response lists every
                // folder outcome under folders.
                if (string.IsNullOrWhiteSpace(request.FolderPath))
                {
                    var all = await _analysis.AnalyzeProjectAsync(request.ProjectPath, true, ct);
                    // The status is read after the analysis, so it reflects the run that just
                    // finished.
                    var status = await _store.GetStatusAsync(request.ProjectPath, ct);
                    return Ok(new { folders = all, status });
                }

                // The path is made relative only when a folder was given; one outside the project
                // is rejected.
                var rel = ToRelative(request.ProjectPath, request.FolderPath);
                if (rel == null)
                {
                    return BadRequest(new { error = UiText.Say(
                        "folderPath deve stare dentro il progetto",
                        "folderPath must be inside the project") });
                }

                var analysed = await _analysis.AnalyzeFolderAsync(request.ProjectPath, rel, true, ct);
                var newStatus = await _store.GetStatusAsync(request.ProjectPath, ct);
                return Ok(new { folder = analysed, status = newStatus });
            });

        /// <summary>Script indicizzati con un estrattore diverso da quello corrente.</summary>
        [HttpGet("outdated")]
        public async Task<IActionResult> Outdated(
            [FromQuery] string projectPath,
            [FromQuery] string folder = "",
            CancellationToken ct = default)
        {
            var invalid = ValidateProject(projectPath);
            if (invalid != null)
            {
                return invalid;
            }

            // Backslashes become slashes and outer slashes are removed, so "\src\app\" becomes
            // "src/app", while a null folder becomes the empty string.
            var relFolder = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
            var outdated = await _analysis.ListOutdatedScriptsAsync(projectPath, relFolder, ct);
            // Groups are keyed by the tuple of language, old extractor and version, and current
            // extractor and version. For example, three scripts of one language going from "A 1"
            // to "A 2" make a single entry with files = 3.
            return Ok(new
            {
                count = outdated.Count,
                // Per passaggio di estrattore, così il pannello non deve
                // contarli dalla lista sotto.
                changes = outdated
                    .GroupBy(o => (o.Language, o.Extractor, o.Version, o.CurrentExtractor, o.CurrentVersion))
                    .Select(g => new
                    {
                        g.Key.Language,
                        from = $"{g.Key.Extractor} {g.Key.Version}",
                        to = $"{g.Key.CurrentExtractor} {g.Key.CurrentVersion}",
                        files = g.Count(),
                    }),
                scripts = outdated,
            });
        }

        /// <summary>Il modello che compila le descrizioni del progetto: di quale
        /// motore è, quello predefinito del motore e quello scelto dal progetto.</summary>
        [HttpGet("description-model")]
        public IActionResult DescriptionModel([FromQuery] string projectPath)
        {
            var invalid = ValidateProject(projectPath);
            if (invalid != null)
            {
                return invalid;
            }

            try
            {
                // The tuple gives the engine, the model chosen by the project, and tabModel. The
                // response adds the engine id, its label and the engine's default description
                // model. An InvalidOperationException becomes 409.
                var (engine, model, tabModel) = ProjectsManager.CodeDescriptionChoice(
                    HttpContext.RequestServices.GetRequiredService<MdExplorer.Abstractions.DB.IUserSettingsDB>(), projectPath);
                return Ok(new
                {
                    engine = MdExplorer.Utilities.MarkAgentEngines.IdOf(engine),
                    engineName = MdExplorer.Services.LlmSessions.ReadOnlyEngineSessions.Label(engine),
                    model,
                    defaultModel = MdExplorer.Utilities.MarkAgentEngines.CodeDescriptionDefaultModelOf(engine),
                    tabModel,
                });
            }
            catch (InvalidOperationException e)
            {
                return Conflict(new { error = e.Message });
            }
        }

        /// <summary>Imposta (o, col modello vuoto, togli) il modello delle descrizioni del progetto.</summary>
        [HttpPost("description-model")]
        public IActionResult SaveDescriptionModel([FromBody] DescriptionModelRequest request)
        {
            var invalid = ValidateProject(request?.ProjectPath);
            if (invalid != null)
            {
                return invalid;
            }

            try
            {
                ProjectsManager.SaveCodeDescriptionModel(
                    HttpContext.RequestServices.GetRequiredService<MdExplorer.Abstractions.DB.IUserSettingsDB>(),
                    request.ProjectPath, request.Model);
                // The echoed model is null when blank, and otherwise trimmed.
                return Ok(new { model = string.IsNullOrWhiteSpace(request.Model) ? null : request.Model.Trim() });
            }
            catch (InvalidOperationException e)
            {
                return Conflict(new { error = e.Message });
            }
        }

        /// <summary>
        /// Re-analizza tutte le cartelle con script indicizzati con un
        /// estrattore diverso da quello corrente: li aggiorna al nuovo schema.
        /// </summary>
        [HttpPost("outdated/upgrade")]
        public Task<IActionResult> UpgradeOutdated(
            [FromBody] UpgradeRequest request,
            CancellationToken ct)
            => Guarded(async () =>
            {
                var invalid = ValidateProject(request?.ProjectPath);
                if (invalid != null)
                {
                    return invalid;
                }

                // The folder is normalized in the same way as in Outdated.
                var relFolder = (request.Folder ?? string.Empty).Replace('\\', '/').Trim('/');

                // Quali cartelle hanno davvero script obsoleti (per estrattore
                // diverso da quello corrente).
                var outdated =
                    await _analysis.ListOutdatedScriptsAsync(request.ProjectPath, relFolder, ct);

                // Una sola analisi per cartella, anche se ha più script obsoleti.
                var outcomes = new List<CodeFolderAnalysisOutcome>();
                // Distinct with ordinal comparison analyses a folder once even when it holds
                // several outdated scripts. Folders are analysed one after another, each awaited
                // before the next starts.
                foreach (var folder in outdated.Select(o => o.Folder).Distinct(StringComparer.Ordinal))
                {
                    outcomes.Add(await _analysis.AnalyzeFolderAsync(request.ProjectPath, folder, true, ct));
                }

                // Every folder is analysed before this check. If any outcome has an error, only
                // the first error is returned with 500, and the other outcomes are left out of the
                // response.
                var error = outcomes.FirstOrDefault(o => o.Error != null)?.Error;
                if (error != null)
                {
                    return StatusCode(500, new { error });
                }
                // reparsed is the sum of Reparsed across all the analysed folders.
                return Ok(new { folders = outcomes, reparsed = outcomes.Sum(o => o.Reparsed) });
            });

        /// <summary>Dopo un turno di MarkAgent: rianalizza solo le cartelle modificate.</summary>
        [HttpPost("refresh")]
        public Task<IActionResult> Refresh([FromBody] GenerateRequest request, CancellationToken ct)
            => Guarded(async () =>
            {
                var invalid = ValidateProject(request?.ProjectPath);
                if (invalid != null)
                {
                    return invalid;
                }

                // RefreshAfterTurnAsync chooses which folders to analyse again; the controller
                // only shapes its outcomes.
                var folders = await _analysis.RefreshAfterTurnAsync(request.ProjectPath, ct);
                // loaded is 0 when an outcome has no Load.
                return Ok(folders.Select(o => new
                {
                    o.Folder,
                    o.Mode,
                    o.Reparsed,
                    o.ScriptsRemoved,
                    o.Error,
                    o.Warnings,
                    loaded = o.Load?.Loaded ?? 0,
                }));
            });

        /// <summary>Traduce i percorsi logici del grafo in percorsi sul disco,
        /// con le radici del progetto.</summary>
        private async Task<Locator> LocatorAsync(string projectPath, CancellationToken ct)
            => new Locator(await HttpContext.RequestServices.GetRequiredService<ICodeRootService>().CreateResolverAsync(projectPath, ct));

        /// <summary>Un simbolo per il pannello, col percorso sul disco accanto a
        /// quello logico.</summary>
        private static object? View(CodeSymbolView? s, Locator at)
        {
            // Returning null lets the edge View pass a missing other symbol through as symbol =
            // null.
            if (s == null)
            {
                return null;
            }
            // at.Of gives the disk path for the logical path together with a flag saying whether
            // it could not be resolved.
            var (absolute, unavailable) = at.Of(s.Path);
            return new
            {
                id = s.Id,
                kind = s.Kind,
                name = s.Name,
                qualifiedName = s.QualifiedName,
                path = s.Path,
                absolutePath = absolute,
                pathUnavailable = unavailable,
                lineStart = s.LineStart,
                lineEnd = s.LineEnd,
                signature = s.Signature,
                returnType = s.ReturnType,
                visibility = s.Visibility,
                isStatic = s.IsStatic,
                isAsync = s.IsAsync,
                parentId = s.ParentId,
                language = s.Language,
                summary = s.Summary,
                returnsDescription = s.ReturnsDescription,
                remarks = s.Remarks,
                // Chi ha scritto la descrizione.
                writtenBy = s.WrittenBy,
                // Se il simbolo è cambiato dopo che la descrizione è stata scritta.
                descriptionStale = s.DescriptionStale,
                guard = s.Guard,
                comment = s.Comment,
                parameters = s.Parameters.Count == 0 ? null : s.Parameters.Select(p => new
                {
                    p.Position,
                    p.Name,
                    p.Type,
                    p.Direction,
                    p.DefaultValue,
                    p.IsNullable,
                    p.Description,
                }),
            };
        }

        /// <summary>Una relazione per il pannello, con il simbolo all'altro estremo.</summary>
        private static object View(CodeEdgeView e, Locator at)
        {
            // The edge's own path is resolved here, and the symbol at the other end is resolved
            // separately by the symbol View.
            var (absolute, unavailable) = at.Of(e.Path);
            return new
            {
                e.Relation,
                e.Confidence,
                e.Guard,
                e.Path,
                absolutePath = absolute,
                pathUnavailable = unavailable,
                e.Line,
                e.Depth,
                symbol = View(e.Other, at),
            };
        }

        /// <summary>
        /// Il percorso di una cartella come prefisso sui file salvati (che non
        /// iniziano con il <c>/</c>): <c>"MdExplorer.Service/"</c>, o <c>null</c>
        /// se la cartella è la base del progetto.
        /// </summary>
        private static string? FolderPrefix(string folder)
        {
            // Whitespace is trimmed before slashes. "\MdExplorer.Service\" gives
            // "MdExplorer.Service/", while "", "/" and null all give null.
            var f = (folder ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
            return f.Length == 0 ? null : f + "/";
        }

        /// <summary>Trova simboli per nome, con o senza il nome del contenitore.</summary>
        [HttpGet("symbols/resolve")]
        public Task<IActionResult> Resolve(
            [FromQuery] string projectPath,
            [FromQuery] string q,
            [FromQuery] int limit = 10,
            [FromQuery] string? folder = null,
            [FromQuery] string? kind = null,
            CancellationToken ct = default)
            => Guarded(async () =>
            {
                // The folder and kind filters are optional. limit is passed to the store
                // unchanged.
                var invalid = ValidateProject(projectPath);
                if (invalid != null)
                {
                    return invalid;
                }
                // A blank query is rejected; otherwise it is trimmed before the lookup.
                if (string.IsNullOrWhiteSpace(q))
                {
                    return BadRequest(new { error = UiText.Say("q è obbligatorio", "q is required") });
                }

                // One Locator is built per request and reused for every symbol found.
                var at = await LocatorAsync(projectPath, ct);
                // FolderPrefix turns the folder into the "name/" prefix of the stored paths, or
                // null when there is no folder filter.
                var found = await _store.ResolveAsync(projectPath, q.Trim(), FolderPrefix(folder), kind, limit, ct);
                return Ok(found.Select(s => View(s, at)));
            });

        /// <summary>Quello che c'è da sapere su un simbolo.</summary>
        [HttpGet("symbols/{id}")]
        public Task<IActionResult> Describe(
            [FromQuery] string projectPath,
            string id,
            CancellationToken ct = default)
            => Guarded(async () =>
            {
                var invalid = ValidateProject(projectPath);
                if (invalid != null)
                {
                    return invalid;
                }

                // The Locator is built only after the symbol is found, so an unknown id returns
                // 404 without listing the roots.
                var symbol = await _store.DescribeAsync(projectPath, id, ct);
                if (symbol == null)
                {
                    return NotFound(new { error = UiText.Say(
                        $"simbolo '{id}' non trovato",
                        $"symbol '{id}' not found") });
                }
                var at = await LocatorAsync(projectPath, ct);
                return Ok(View(symbol, at));
            });

        /// <summary>I simboli di un file e la sua descrizione.</summary>
        [HttpGet("outline")]
        public Task<IActionResult> Outline(
            [FromQuery] string projectPath,
            [FromQuery] string path,
            CancellationToken ct = default)
            => Guarded(async () =>
            {
                var invalid = ValidateProject(projectPath);
                if (invalid != null)
                {
                    return invalid;
                }
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = UiText.Say(
                        "path è obbligatorio (relativo al progetto, con /)",
                        "path is required (relative to the project, with /)") });
                }

                // Backslashes become slashes and leading slashes are removed, so "/src/a.cs" and
                // "src\a.cs" both become "src/a.cs". That form is used for both queries and echoed
                // back.
                var logical = path.Replace('\\', '/').TrimStart('/');
                var at = await LocatorAsync(projectPath, ct);
                // The outline and the file summary are fetched one after the other for the same
                // logical path.
                var symbols = await _store.OutlineAsync(projectPath, logical, ct);
                var summary = await _store.FileSummaryAsync(projectPath, logical, ct);

                return Ok(new
                {
                    path = logical,
                    summary,
                    symbols = symbols.Select(s => View(s, at)),
                });
            });
    }
}
