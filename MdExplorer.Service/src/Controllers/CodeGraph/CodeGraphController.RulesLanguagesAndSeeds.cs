/*
 * Serves the HTTP endpoints that manage a project's enrichment-rule proposals, language proposals,
 * language package imports and seed files. Every endpoint first passes its project path to
 * ValidateProject and returns that result unchanged whenever it is not null. Rule routes run
 * inside RuleGuarded. Language routes run inside LanguageGuarded, which nests inside RuleGuarded
 * and turns a LanguageDefinitionException into a 422. Seed routes run inside Guarded and map their
 * known exceptions to 400. Proposals wait in the Pending store: they can be previewed any number
 * of times, and they leave the store only when discarded or after a successful apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Services.CodeGraph;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

/// <summary>
/// API del grafo di conoscenza: grafo della codebase e regole di arricchimento Neo4j.
/// </summary>
public partial class CodeGraphController : ControllerBase, IAsyncActionFilter {
    /// <summary>Anteprima di una proposta pendente: applica la regola salvata in rollback.</summary>
    [HttpPost("rules/proposals/preview")]
    public Task<IActionResult> PreviewProposal([FromBody] RuleProposalRequest request, CancellationToken ct)
        => RuleGuarded(async () => {
            // The null-conditional lets a missing request body reach ValidateProject as a null
            // path, so that case is answered there and the request is not dereferenced below.
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // A preview does not remove the proposal from Pending, so the same proposal can be
            // previewed again with another scope and then applied or discarded.
            var proposal = Pending.Get(request.ProjectPath, request.ProposalId);
            if (proposal == null) return NotFound(new { error = MdExplorer.Features.Services.UiText.Say("Proposta non trovata (già decisa, o il servizio è ripartito).", "Proposal not found (already decided, or the service restarted).") });
            // The stored rule is serialized and parsed again, and the scope below is set on the
            // parsed result rather than on proposal.Rule.
            var rule = MdExplorer.Features.Services.CodeGraph.CodeEnrichmentRule.Parse(proposal.Rule.ToJson());
            // The scope comes only from the request. When the request has none, an empty default
            // scope is used, whatever scope the stored rule carried.
            rule.Scope = request.Scope ?? new();
            return Ok(await Rules.PreviewAsync(request.ProjectPath, rule, ct));
        });

    /// <summary>Scarta una proposta in attesa (nessun YAML toccato).</summary>
    [HttpPost("rules/proposals/discard")]
    public IActionResult DiscardProposal([FromBody] RuleProposalRequest request) {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad != null) return bad;
        // Unlike preview and apply, an unknown or already decided id gives no 404 here. The
        // response just carries whatever Pending.Remove reports.
        return Ok(new { removed = Pending.Remove(request.ProjectPath, request.ProposalId) });
    }

    /// <summary>Applica una proposta in attesa: stesso percorso di <c>rules/apply</c>.</summary>
    [HttpPost("rules/proposals/apply")]
    public Task<IActionResult> ApplyProposal([FromBody] RuleProposalRequest request, CancellationToken ct)
        => RuleGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            var proposal = Pending.Get(request.ProjectPath, request.ProposalId);
            if (proposal == null) return NotFound(new { error = MdExplorer.Features.Services.UiText.Say("Proposta non trovata (già decisa, o il servizio è ripartito).", "Proposal not found (already decided, or the service restarted).") });
            var rule = MdExplorer.Features.Services.CodeGraph.CodeEnrichmentRule.Parse(proposal.Rule.ToJson());
            rule.Scope = request.Scope ?? new();
            // The author recorded with the applied rule is the proposer's name followed by a
            // localized note that the user approved it.
            var preview = await Rules.ApplyAsync(request.ProjectPath, rule,
                MdExplorer.Features.Services.UiText.Say($"{proposal.ProposedBy}, approvata dall'utente", $"{proposal.ProposedBy}, approved by the user"), ct);
            // The proposal is removed only after ApplyAsync returns. If the apply throws, the
            // exception skips this line, and the proposal stays pending so it can be retried.
            Pending.Remove(request.ProjectPath, proposal.Id);
            return Ok(new { ruleId = rule.Id, preview });
        });
    /// <summary>
    /// Listing has no guard wrapper. A CodeRuleException raised while reading the rules or the
    /// recorded analyses becomes a 422 with its message, and any other exception propagates.
    /// </summary>
    [HttpGet("rules")]
    public IActionResult ListRules([FromQuery] string projectPath) {
        var bad = ValidateProject(projectPath);
        if (bad != null) return bad;
        try {
            return Ok(new {
                rules = Rules.List(projectPath),
                analyses = CodeRuleProposals.ReadAnalyses(projectPath),
            });
        } catch (CodeRuleException ex) {
            return StatusCode(422, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Ritira (backup preservato) una regola del progetto. <c>RemovedBy</c>/<c>Reason</c>
    /// sono opzionali: se presenti, il ritiro viene registrato nel log.
    /// </summary>
    [HttpPost("rules/remove")]
    public Task<IActionResult> RemoveRule([FromBody] RuleRemoveRequest request, CancellationToken ct)
        => RuleGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // The rule id goes to the service exactly as sent. The removed flag it returns decides
            // both the log line and the response.
            var removed = await Rules.RemoveAsync(request.ProjectPath, request.RuleId, ct);
            // The retirement is logged only when something was actually removed and a remover was
            // named. A missing Reason is still logged, as an empty placeholder value.
            if (removed && !string.IsNullOrWhiteSpace(request.RemovedBy))
                _logger.LogInformation("[CodeRules] '{Project}': regola '{Rule}' ritirata da {By}: {Reason}",
                    request.ProjectPath, request.RuleId, request.RemovedBy, request.Reason);
            return Ok(new { removed });
        });

    // [CodeLanguages] Proposta di LINGUAGGIO: proponi (prova su campioni), rivedi,
    // approva, scarta.

    private MdExplorer.Services.CodeGraph.CodeLanguageService LanguageProposals =>
        HttpContext.RequestServices.GetRequiredService<MdExplorer.Services.CodeGraph.CodeLanguageService>();

    /// <summary>Runner comune di tutta la surface linguaggio: le LanguageDefinitionException sono il perché da mostrare all'autore -> 422 con il motivo esatto, mai un 500 muto.</summary>
    private Task<IActionResult> LanguageGuarded(Func<Task<IActionResult>> action) =>
        RuleGuarded(async () => {
            // This try sits inside the RuleGuarded callback, so a LanguageDefinitionException is
            // turned into a 422 before RuleGuarded ever sees it.
            try {
                return await action();
            } catch (MdExplorer.Features.Services.CodeGraph.LanguageDefinitionException ex) {
                // The body carries ex.Reason rather than the exception message, matching the
                // summary's promise to show the author the exact reason.
                return StatusCode(422, new { error = ex.Reason });
            }
        });

    /// <summary>
    /// Anteprima di un linguaggio proposto: definizione provata contro i campioni.
    /// Nulla di persistito.
    /// </summary>
    [HttpPost("languages/try")]
    public Task<IActionResult> TryLanguage([FromBody] LanguageTryRequest request, CancellationToken ct)
        => LanguageGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            return Ok(await LanguageProposals.TryAsync(request.ProjectPath, request.Definition, ct));
        });

    /// <summary>
    /// Mette in coda un linguaggio in attesa: lo prova contro i campioni; se è respinto,
    /// o se i controlli sui campioni non sono soddisfatti, risponde 422 con il perché.
    /// Altrimenti registra le analisi ulteriori e accoda la proposta fino all'approvazione.
    /// </summary>
    [HttpPost("languages/propose")]
    public Task<IActionResult> ProposeLanguage([FromBody] LanguageProposeRequest request, CancellationToken ct)
        => LanguageGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // This check runs before the costly trial run, so a blank or whitespace-only problem
            // text is rejected without touching the samples.
            if (string.IsNullOrWhiteSpace(request.Problem))
                return StatusCode(422, new {
                    error = MdExplorer.Features.Services.UiText.Say(
                        "problem è obbligatorio: che cosa il grafo non sa di queste pagine, in parole semplici per l'utente.",
                        "problem is required: what the graph does not know about these pages, in plain words for the user.")
                });
            // The trial run here is the same one languages/try uses, so a proposal is judged
            // exactly as its preview was.
            var preview = await LanguageProposals.TryAsync(request.ProjectPath, request.Definition, ct);
            // A rejected definition returns all of its reasons joined with spaces, together with
            // the full preview, so the caller can see which samples failed.
            if (!preview.Accepted)
                return StatusCode(422, new {
                    error = MdExplorer.Features.Services.UiText.Say("Linguaggio respinto: ", "Language rejected: ") + string.Join(" ", preview.RejectReasons),
                    preview = preview,
                });
            // SampleProblems returns one message for each unmet sample check. Any message at all
            // blocks the proposal. For example, two unmet checks give one error string made of
            // both messages joined by a space, and the sample is returned with it.
            var uncovered = CodeLanguageProposals.SampleProblems(preview, request.SampleChecks);
            if (uncovered.Count > 0)
                return StatusCode(422, new {
                    error = string.Join(" ", uncovered),
                    sample = preview.Sample,
                });
            // A blank or missing proposer falls back to a fixed default name. That name is used
            // both for the analyses and for the queued proposal.
            var proposedBy = string.IsNullOrWhiteSpace(request.ProposedBy) ? "MarkAgent" : request.ProposedBy;
            // Further analyses are recorded now, at proposal time, not at approval. The response
            // reports only how many were recorded. The problem text is passed here untrimmed,
            // although it is stored trimmed below.
            var furtherUrls = CodeRuleProposals.AddAnalyses(request.ProjectPath, request.FurtherAnalyses,
                request.Problem, proposedBy);
            // The queued proposal keeps the preview and the sample checks it passed. A null list
            // of further analyses is stored as empty, and the time is a UTC round-trip ("o")
            // timestamp.
            var lang = Pending.AddLanguage(new MdExplorer.Features.Services.CodeGraph.CodeLanguageProposal {
                ProjectPath = request.ProjectPath,
                Definition = request.Definition,
                Problem = request.Problem.Trim(),
                SampleChecks = request.SampleChecks,
                FurtherAnalyses = request.FurtherAnalyses ?? new(),
                Preview = preview,
                ProposedBy = proposedBy,
                ProposedAt = DateTime.UtcNow.ToString("o"),
            });
            // The proposal id returned here is the id the caller must send later to discard or
            // apply this language.
            return Ok(new { proposalId = lang.Id, preview.LanguageId, preview.Files, analyses = furtherUrls.Count });
        });

    /// <summary>Coda dei linguaggi in attesa di una codebase.</summary>
    [HttpGet("languages/proposals")]
    public IActionResult LanguageProposalList([FromQuery] string projectPath) {
        var bad = ValidateProject(projectPath);
        if (bad != null) return bad;
        // Lists only the languages waiting in Pending for this project. Applied languages do not
        // appear here.
        return Ok(Pending.Languages(projectPath));
    }

    /// <summary>Scarta un linguaggio in attesa.</summary>
    [HttpPost("languages/proposals/discard")]
    public IActionResult DiscardLanguageProposal([FromBody] LanguageProposalRequest request) {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad != null) return bad;
        // As with rule proposals, an unknown id is not an error. The removed value tells the
        // caller whether anything was dropped.
        return Ok(new { removed = Pending.RemoveLanguage(request.ProjectPath, request.ProposalId) });
    }

    /// <summary>Approva un linguaggio in attesa e lo applica.</summary>
    [HttpPost("languages/proposals/apply")]
    public Task<IActionResult> ApplyLanguageProposal([FromBody] LanguageProposalRequest request, CancellationToken ct)
        => LanguageGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // Language proposals are looked up with GetLanguage and kept apart from the rule
            // proposals, even though the not-found message is the same.
            var proposal = Pending.GetLanguage(request.ProjectPath, request.ProposalId);
            if (proposal == null) return NotFound(new { error = MdExplorer.Features.Services.UiText.Say("Proposta non trovata (già decisa, o il servizio è ripartito).", "Proposal not found (already decided, or the service restarted).") });
            // The stored proposal object is passed to ApplyAsync whole, so the language is applied
            // from the definition and data saved when it was proposed.
            var applied = await LanguageProposals.ApplyAsync(proposal, ct);
            // Removal comes after the apply succeeds. A LanguageDefinitionException from
            // ApplyAsync becomes a 422 and leaves the proposal queued.
            Pending.RemoveLanguage(request.ProjectPath, proposal.Id);
            return Ok(new { languageId = applied.LanguageId, preview = applied });
        });

    /// <summary>
    /// Ritira un overlay di linguaggio del progetto.
    /// </summary>
    [HttpPost("languages/undo")]
    public Task<IActionResult> UndoLanguage([FromBody] LanguageUndoRequest request, CancellationToken ct)
        => LanguageGuarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // The undone value is whatever UndoAsync reports for this language id. The endpoint
            // adds no separate not-found response.
            var removed = await LanguageProposals.UndoAsync(request.ProjectPath, request.LanguageId, ct);
            return Ok(new { undone = removed });
        });

    /// <summary>
    /// Importa un PACCHETTO DI LINGUAGGIO (cartella o .zip) nel progetto e sincronizza
    /// le sue skill negli harness presenti.
    /// </summary>
    [HttpPost("language-packages/import")]
    public IActionResult ImportLanguagePackage([FromBody] LanguagePackageImportRequest request) {
        // This import has no guard wrapper. Only the exception types caught below become 409 or
        // 400, and anything else propagates.
        var bad = ValidateProject(request?.ProjectPath);
        if (bad != null) return bad;
        MdExplorer.Features.Services.CodeGraph.LanguagePackageImport.Result result;
        List<string> synced;
        try {
            // request.Replace is passed through to the importer, which decides what to do when the
            // package id is already present.
            result = MdExplorer.Features.Services.CodeGraph.LanguagePackageImport.Import(request.ProjectPath, request.SourcePath, request.Replace);
        } catch (MdExplorer.Features.Services.CodeGraph.LanguagePackageExistsException ex) {
            // The 409 carries both the existing and the incoming version, so the caller can decide
            // whether to retry with Replace set.
            return Conflict(new { error = ex.Message, id = ex.Id, existingVersion = ex.ExistingVersion, importedVersion = ex.ImportedVersion });
        } catch (MdExplorer.Features.Services.CodeGraph.LanguageDefinitionException ex) {
            return BadRequest(new { error = ex.Message });
        } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or System.IO.InvalidDataException) {
            return BadRequest(new { error = ex.Message });
        }
        // L'harness riceve le skill solo dove esiste la sua cartella.
        synced = new();
        // Each harness's SkillsFolder is written with '/' separators and converted to the platform
        // separator before its existence is checked. A harness whose folder is absent receives
        // nothing.
        foreach (var h in MdExplorer.Utilities.HarnessLayout.All)
            if (Directory.Exists(Path.Combine(request.ProjectPath, h.SkillsFolder.Replace('/', Path.DirectorySeparatorChar))))
                synced.AddRange(MdExplorer.Utilities.LanguageSkillInstaller.Sync(request.ProjectPath, h));
        // The log records the package id and version, its source, whether it replaced an existing
        // package, and each synced result, or a word meaning none.
        _logger.LogInformation("[CodeGraph] pacchetto di linguaggio '{Id}' v{Version} importato da {Source}{Replaced}; skill: {Skills}",
            result.Id, result.Version, request.SourcePath, result.Replaced ? " (sostituito)" : "",
            synced.Count == 0 ? "nessuna" : string.Join("; ", synced));
        // The folder is reported relative to the project root. Installed lists the skill sync
        // results for each harness, while skills is the list the importer returned.
        return Ok(new {
            id = result.Id,
            displayName = result.DisplayName,
            version = result.Version,
            replaced = result.Replaced,
            folder = Features.Services.CodeGraph.CodeGraphPaths.ToProjectRelative(request.ProjectPath, result.Folder),
            skills = result.Skills,
            hasPrompt = result.HasPrompt,
            installed = synced,
        });
    }

    /// <summary>
    /// Anteprima della chiusura del file seme. Non scrive nulla: mostra cosa
    /// verrebbe incluso prima dell'applicazione.
    /// </summary>
    [HttpPost("seeds/preview")]
    public Task<IActionResult> PreviewSeed([FromBody] SeedPreviewRequest request, CancellationToken ct) =>
        Guarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // The seed service is resolved from the request's services each time, not held as a
            // field like _analysis.
            var seedService = HttpContext.RequestServices.GetRequiredService<CodeSeedService>();
            CodeSeedPreview preview;
            try {
                // The preview is given the same pruned and included settings that an apply would
                // save, plus the file, line and depth limits, so it shows the closure before
                // anything is written.
                preview = await seedService.PreviewAsync(request.ProjectPath, request.Seed, request.Pruned, request.MaxFiles, request.MaxLines, ct, request.Included, request.ConnectionId, request.MaxDepth);
            } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or MdExplorer.Features.Services.CodeGraph.LanguageDefinitionException) {
                return BadRequest(new { error = ex.Message });
            }
            // A budget or depth cut is reported through budgetReached and depthCut. The lists
            // below therefore describe only the part of the closure that was reached.
            var c = preview.Closure;
            // Forma minima della risposta: summary, miss e i contratti astratti con
            // le loro implementazioni. Cap sui simboli per file: evita elenchi
            // di decine di migliaia di id.
            return Ok(new {
                seed = preview.Seed,
                language = preview.Language,
                budgetReached = c.BudgetReached,
                lines = c.Lines,
                depthCut = c.DepthCut,
                files = c.Files.Select(f => new {
                    path = f.Path, depth = f.Depth, from = f.From, written = f.Written,
                    whole = f.Whole, lines = f.Lines,
                    symbolCount = f.Symbols.Count,
                    symbols = f.Symbols.Take(20),
                }),
                misses = c.Misses.Select(m => new {
                    kind = m.Kind, written = m.Written, uses = m.Uses,
                    from = m.From, candidates = m.Candidates,
                }),
                implementations = c.Implementations.Select(i => new {
                    contract = i.Contract, candidates = i.Candidates,
                    created = i.Created, followed = i.Followed,
                    auto = i.Auto, reason = i.Reason,
                }),
            });
        });

    /// <summary>
    /// Apply, analyze and remove share this response shape. Outcome is null when the result has
    /// none, and the load fields are null when the outcome has no load data.
    /// </summary>
    private static object SeedView(CodeSeedAnalysisOutcome r) => new {
        seed = r.Seed,
        needsConfirmation = r.NeedsConfirmation,
        added = r.Added,
        removed = r.Removed,
        budgetReached = r.BudgetReached,
        outcome = r.Outcome == null ? null : new {
            files = r.Outcome.FilesInPerimeter,
            reparsed = r.Outcome.Reparsed,
            scriptsRemoved = r.Outcome.ScriptsRemoved,
            crossLinked = r.Outcome.CrossLinked,
            loaded = r.Outcome.Load?.Loaded,
            failed = r.Outcome.Load?.Failed,
            firstError = r.Outcome.Load?.FirstError,
            warnings = r.Outcome.Warnings,
        },
    };

    /// <summary>
    /// Salva il file seme e ne analizza la chiusura.
    /// </summary>
    [HttpPost("seeds/apply")]
    public Task<IActionResult> ApplySeed([FromBody] SeedApplyRequest request, CancellationToken ct) =>
        Guarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            try {
                // The seed is saved before it is analyzed. If the analysis then throws, the caller
                // gets a 400, and nothing here undoes the save.
                _analysis.SaveSeed(request.ProjectPath, request.Seed, request.Pruned, false, request.Included);
                // Confirm is passed through, and NeedsConfirmation in the response tells the
                // caller to call again with confirmation set.
                var result = await _analysis.AnalyzeSeedAsync(request.ProjectPath, request.Seed, request.Confirm, ct);
                return Ok(SeedView(result));
            } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or MdExplorer.Features.Services.CodeGraph.LanguageDefinitionException) {
                return BadRequest(new { error = ex.Message });
            }
        });

    /// <summary>
    /// Analizza un file seme (chiusura import ricorsiva); vedi CodeSeedService.
    /// </summary>
    [HttpPost("seeds/analyze")]
    public Task<IActionResult> AnalyzeSeed([FromBody] SeedApplyRequest request, CancellationToken ct) =>
        Guarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            try {
                // This route analyzes the seed as it stands and writes no seed settings first,
                // unlike seeds/apply.
                var result = await _analysis.AnalyzeSeedAsync(request.ProjectPath, request.Seed, request.Confirm, ct);
                return Ok(SeedView(result));
            } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or MdExplorer.Features.Services.CodeGraph.LanguageDefinitionException) {
                return BadRequest(new { error = ex.Message });
            }
        });

    /// <summary>
    /// Rimuove un file seme dal grafo.
    /// </summary>
    [HttpPost("seeds/remove")]
    public Task<IActionResult> RemoveSeed([FromBody] SeedApplyRequest request, CancellationToken ct) =>
        Guarded(async () => {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad != null) return bad;
            // Unlike the other seed routes, removal maps no exception here. Any failure is left to
            // Guarded.
            var result = await _analysis.RemoveSeedAsync(request.ProjectPath, request.Seed, ct);
            return Ok(SeedView(result));
        });

    /// <summary>
    /// Lista dei file seme del progetto con la chiusura salvata, se presente.
    /// </summary>
    [HttpGet("seeds")]
    public IActionResult Seeds([FromQuery] string projectPath) {
        var bad = ValidateProject(projectPath);
        if (bad != null) return bad;
        var store = HttpContext.RequestServices.GetRequiredService<CodeSeedStore>();
        // Saved closures are looked up by seed path, so every seed is listed even when it has no
        // closure yet.
        var closures = store.All(projectPath);
        return Ok(CodeAnalysisService.SeedsOf(projectPath).Select(s => {
            // When no closure is saved for a seed, TryGetValue leaves c null, so language, files
            // and confirmedAt are sent as null while pruned and included still come from the seed
            // list.
            closures.TryGetValue(s.Path, out var c);
            return new {
                seed = s.Path,
                pruned = s.Pruned,
                included = s.Included,
                language = c?.Language,
                files = c?.Files.Count,
                confirmedAt = c?.ConfirmedAt
            };
        }));
    }
}
