using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeAnalysisService
{
    /// <summary>L'analisi di una cartella-programma (o di una radice del codice): scorre i suoi file,
    /// estrae per ogni linguaggio scelto gli script dei file cambiati (o scritti da un altro estrattore,
    /// con «includeExtractorChanges»), toglie quelli dei file usciti, carica i cambiamenti nel grafo,
    /// rifà le relazioni di sistema e le regole, e registra lo stato dello scorrimento. Sotto «_gate».
    /// Con «onlyIfChanged» (il giro dopo un turno) una cartella in cui nulla è cambiato non si ricarica.
    /// Un errore torna in <see cref="CodeFolderAnalysisOutcome.Error"/>.</summary>
    private async Task<CodeFolderAnalysisOutcome> AnalyzeScopeAsync(string projectPath, string folderRelative, bool includeExtractorChanges, bool onlyIfChanged, CancellationToken ct)
    {
        folderRelative = NormalizeRelative(folderRelative);
        var outcome = new CodeFolderAnalysisOutcome { Folder = folderRelative };
        var started = DateTime.UtcNow.ToString("o");
        var progress = new CodeScanInProgress { ProjectPath = projectPath, Folder = folderRelative, StartedAt = started, Phase = "queued", PhaseStartedAt = started };
        var key = projectPath + "|" + folderRelative;
        _scanning[key] = progress;
        await AnnounceScanAsync(projectPath, folderRelative, "started", progress: progress);
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;
            await AnalyzeUnderGateAsync(projectPath, folderRelative, includeExtractorChanges, onlyIfChanged, outcome, progress, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "[CodeGraph] analisi di '{Folder}' fallita", folderRelative);
            outcome.Error = ex.Message;
        }
        finally
        {
            if (entered)
            {
                _gate.Release();
            }

            _scanning.TryRemove(key, out _);
            await AnnounceScanAsync(projectPath, folderRelative, outcome.Error is null ? "done" : "failed", outcome);
        }

        if (outcome.Error is null)
        {
            await MaybeDescribeAsync(projectPath, folderRelative, outcome);
        }

        return outcome;
    }

    private async Task AnalyzeUnderGateAsync(string projectPath, string folder, bool includeExtractorChanges, bool onlyIfChanged,
        CodeFolderAnalysisOutcome outcome, CodeScanInProgress progress, CancellationToken ct)
    {
        var scope = await ScopeOfAsync(projectPath, folder, ct);
        outcome.Languages = scope.Languages;
        if (scope.Unusable is not null)
        {
            outcome.Error = scope.Unusable;
            return;
        }

        if (!scope.IsProgram || scope.Languages.Count == 0)
        {
            outcome.Error = UiText.Say(
                $"'{folder}' non è una cartella program con dei linguaggi scelti: scegli prima i linguaggi.",
                $"'{folder}' is not a program folder with chosen languages: choose the languages first.");
            return;
        }

        var catalog = CodeLanguageCatalog.ForProject(projectPath);
        var registry = _extractors.ForProject(catalog);
        var previous = await _store.GetScanStateAsync(projectPath, folder, ct);
        Step(progress, "scanning");
        var (scan, remote) = await ScanScopeAsync(projectPath, scope, previous?.AnalyzedCommit, previous?.RemoteStamps, catalog, ct);
        outcome.Mode = scan.Mode;
        outcome.Reason = scan.Reason;
        var all = await WithInlinePagesAsync(catalog, scope.Languages, scan, scope, remote, ct);
        var perimeter = all.Where(f => scope.Languages.Contains(catalog.LanguageOf(f) ?? string.Empty, StringComparer.OrdinalIgnoreCase)).ToList();
        outcome.FilesInPerimeter = perimeter.Count;
        if (remote is not null)
        {
            Step(progress, "reading", total: perimeter.Count);
            await remote.LoadAsync(perimeter, ct);
        }

        ICodeSources sources = remote?.Sources ?? new LocalCodeSources(scope.Encodings);
        var bridges = await BridgesForAsync(projectPath, folder, scope.Languages, outcome, ct);
        var bridgesChanged = !string.Equals(previous?.Bridges ?? string.Empty, bridges.Signature, StringComparison.Ordinal);
        var candidates = new HashSet<string>(scan.Candidates.Select(f => f.LogicalPath), StringComparer.Ordinal);
        outcome.Candidates = candidates.Count;

        var written = new List<string>();
        var elsewhere = new List<CodeDeclarations>();
        var diskPaths = CodeProjectFiles.CachedDisk();
        foreach (var languageId in scope.Languages)
        {
            ct.ThrowIfCancellationRequested();
            var lang = catalog.ById(languageId);
            var files = perimeter.Where(f => string.Equals(catalog.LanguageOf(f), languageId, StringComparison.OrdinalIgnoreCase)).ToList();
            var extractor = lang is null ? null : registry.Get(lang.Id);
            if (extractor is null)
            {
                foreach (var ext in files.GroupBy(f => Path.GetExtension(f.LogicalPath).ToLowerInvariant()))
                {
                    outcome.FilesWithoutExtractor[ext.Key] = outcome.FilesWithoutExtractor.GetValueOrDefault(ext.Key) + ext.Count();
                }

                var links = lang is null ? null : PackageLinksLabel(new[] { lang });
                outcome.Warnings.Add(CodeWarnings.ExtractorUnavailable, UiText.Say(
                    $"{languageId}: {files.Count} file senza estrattore ({registry.Availability(languageId)})",
                    $"{languageId}: {files.Count} files without extractor ({registry.Availability(languageId)})") + (links is null ? string.Empty : " — " + links));
                continue;
            }

            // Si rifanno i file cambiati il cui script non è più quello del sorgente, quelli di un altro
            // estrattore se richiesto, e tutti se i ponti verso altre cartelle sono cambiati.
            var bridged = bridges.Files.GetValueOrDefault(lang.Id) ?? new List<CodeSourceFile>();
            var emit = files.Where(f =>
                    (bridgesChanged && bridged.Count > 0)
                    || (candidates.Contains(f.LogicalPath) && NeedsReparse(projectPath, f, extractor, sources))
                    || (includeExtractorChanges && ScriptFromOtherExtractor(projectPath, f, extractor)))
                .ToList();
            if (emit.Count == 0)
            {
                continue;
            }

            Step(progress, "extracting", lang.Id, 0, emit.Count);
            var extracted = extractor.Extract(new CodeExtractionRequest
            {
                ProjectPath = projectPath,
                AllFiles = files.Concat(bridged).ToList(),
                FilesToEmit = emit,
                ExtensionEncodings = scope.Encodings,
                Sources = remote?.Sources,
                Progress = (step, done, total) => Step(progress, step, lang.Id, done, total),
            }, ct);
            outcome.Warnings.AddRange(extracted.Warnings);

            var declarations = new CodeDeclarations();
            foreach (var (file, script) in extracted.Scripts)
            {
                declarations.Add(file.LogicalPath, script);
            }

            outcome.SharedNames += Enumerable.Range(0, extracted.Warnings.Count).Count(i => extracted.Warnings.KindAt(i) == CodeWarnings.DuplicateNames);
            var foreignIds = ForeignIds(projectPath, extracted, elsewhere);
            var resolved = new List<(CodeSourceFile file, CodeScript script, string path, CodeScriptHeader? old)>();
            foreach (var (file, script) in extracted.Scripts)
            {
                var target = CodeScriptWriter.ScriptPathFor(projectPath, file.LogicalPath, CodeScriptKind.Ast);
                outcome.UnresolvedTargets += CodeFileScope.Apply(script, declarations, elsewhere, null, foreignIds);
                resolved.Add((file, script, target, CodeScriptTurtle.ReadHeaderLine(target)));
            }

            elsewhere.Add(declarations);
            if (CrossLinkable(lang))
            {
                CrossLink(projectPath, lang, resolved.Select(p => (p.file.LogicalPath, p.script)).ToList(), [], written, outcome, new HashSet<string>(StringComparer.Ordinal));
            }

            WriteScripts(projectPath, lang, extractor, extracted, sources, resolved, diskPaths, outcome, written);
        }

        // Gli script dei file usciti dal perimetro, che nessun altro contesto rivendica.
        var (orphans, _) = FindOrphanScripts(projectPath, folder, perimeter, await ClaimsAsync(projectPath, null!, ct));
        var removed = RemoveOrphanScripts(projectPath, orphans);
        outcome.ScriptsRemoved = removed.Count;
        outcome.ScriptsRetired = await _store.RetireOldScriptsAsync(projectPath, ct);
        if (onlyIfChanged && previous is not null && written.Count == 0 && removed.Count == 0 && outcome.ScriptsRetired == 0)
        {
            return;
        }

        Step(progress, "loading");
        outcome.Load = await _store.LoadProjectAsync(projectPath, ct, true, (step, done, total) => Step(progress, step, done: done, total: total));
        await CodeSqlRelinkNotice.SendAsync(_hub, projectPath, outcome.Load);
        await SystemRelationsAsync(projectPath, catalog, outcome, ct);

        await _store.UpsertScanStateAsync(projectPath, new CodeScanState
        {
            ProgramFolder = folder,
            RepositoryRoot = scan.RepositoryRoot,
            AnalyzedCommit = scan.HeadCommit,
            Mode = scan.Mode,
            ScannedAt = DateTime.UtcNow.ToString("o"),
            Candidates = outcome.Candidates,
            Reparsed = outcome.Reparsed,
            Bridges = bridges.Signature,
            RemoteStamps = remote?.Stamps,
            SourceControl = scope.Remote is null ? await _sourceControl.ProbeAsync(scope.FolderAbs, ct) : null,
        }, ct);
        outcome.OutdatedScripts = (await ListOutdatedScriptsAsync(projectPath, folder, ct)).Count;
        CodeAnalysisWarnings.Write(projectPath, folder, outcome.Reparsed, outcome.FilesInPerimeter, outcome.Warnings);
        try
        {
            await _report.WriteAsync(projectPath, outcome.Warnings.ToList(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[CodeGraph] rapporto del grafo non scritto");
        }

        _logger.LogInformation("[CodeGraph] '{Folder}' analizzata ({Mode}): {Files} file, {Reparsed} riletti, {Removed} script tolti, {Loaded} caricati",
            folder, outcome.Mode, outcome.FilesInPerimeter, outcome.Reparsed, outcome.ScriptsRemoved, outcome.Load.Loaded);
    }

    /// <summary>Le relazioni di sistema che non vengono da una sola cartella (pagine → script, cataloghi
    /// XML, registrazioni) e le regole d'arricchimento del progetto, rifatte dopo un caricamento. Un passo
    /// che fallisce diventa un avviso.</summary>
    private async Task SystemRelationsAsync(string projectPath, CodeLanguageCatalog catalog, CodeFolderAnalysisOutcome outcome, CancellationToken ct)
    {
        if (_services.GetService(typeof(CodeRuleService)) is not CodeRuleService rules)
        {
            return;
        }

        async Task StepAsync(string what, Func<Task> step)
        {
            try
            {
                await step();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                outcome.Warnings.Add(CodeWarnings.StepFailed, what + ": " + ex.Message);
            }
        }

        var declarative = catalog.All.Where(l => l.Definition is not null).ToList();
        await StepAsync("page-scripts", () => rules.ApplyPageScriptsAsync(projectPath,
            declarative.Where(l => l.Definition!.Template is not null).Select(l => l.Id).ToList(), ct));
        await StepAsync("xml-catalogs", async () =>
        {
            var (_, misses) = await rules.ApplyXmlCatalogsAsync(projectPath, declarative.Select(l => l.Definition!).ToList(), ct);
            outcome.Warnings.AddRange(CodeWarnings.LanguageRules, misses.Select(m => $"{m.Path}:{m.Line}: {m.Text}"));
        });
        await StepAsync("registrations", async () =>
        {
            var (files, skipped) = await RegistrationFilesAsync(projectPath, ct);
            outcome.Warnings.AddRange(CodeWarnings.EnrichmentRules, skipped);
            var (_, misses) = await rules.ApplyRegistrationsAsync(projectPath, files, ct);
            outcome.Warnings.AddRange(CodeWarnings.EnrichmentRules, misses);
        });
        await StepAsync("rules", async () =>
        {
            foreach (var preview in (await rules.ReapplyAllAsync(projectPath, ct)).Where(p => !p.Accepted))
            {
                outcome.Warnings.Add(CodeWarnings.EnrichmentRules, preview.RuleId + ": " + string.Join(" ", preview.RejectReasons));
            }
        });
    }
}
