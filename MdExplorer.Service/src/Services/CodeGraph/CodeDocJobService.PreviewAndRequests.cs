/*
 * Computes the description figures of a folder of graph scripts and describes or hand-corrects
 * single symbols and files. The figures come from the plan a run would build: PreviewAsync and
 * KeepPreviewAfterRunAsync build it, PreviewOf turns it into counts, and CodeFolderFiguresStore
 * keeps them so LastPreview can return them later with fresh file counts. Describing one symbol or
 * one file follows a fixed order: find its AST script, parse it, read the existing descriptions
 * script, pick the engine, load the prompt body, then hand everything to the inner
 * DescribeFileAsync overload. Hand edits go through CodeDocEditor, rewrite the descriptions script
 * and reload it into the store. Every public entry point reports failures in its outcome or
 * preview rather than by throwing, except where noted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Hubs;
using MdExplorer.Service;
using MdExplorer.Services.LlmSessions;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Runs «Describe» and «Refine» over the code graph: it asks the description engine for
/// the comment of each symbol and of the file, writes the descriptions script beside the
/// AST script and loads it into the graph database. It also computes the description
/// figures of a folder and lets a description be corrected by hand.
/// </summary>
public sealed partial class CodeDocJobService : ICodeDocJobService
{
    /// <summary>
    /// The label of a group: its only source, or all its sources joined when the group is
    /// a cycle across files.
    /// </summary>
    internal static string GroupLabel(CodeDocGroup g)
        => g.IsCrossFileCycle ? string.Join(" + ", g.Sources) : g.Sources[0];

    /// <summary>
    /// Built with no byte-order mark and with throwOnInvalidBytes set, so decoding malformed UTF-8
    /// throws instead of inserting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// What a run read and works on: the groups to describe, the links to fold in, the
    /// summaries and the assessment. The preview and the run read the same plan.
    /// </summary>
    private sealed class DocPlan
    {
        public Dictionary<string, DocFile> DocFiles;
        public ConcurrentDictionary<string, string> Summaries;
        public CodeDocGraph Graph;
        /// <summary>
        /// PreviewOf reads each group's Level as zero-based: the figure Levels is the highest level
        /// plus one.
        /// </summary>
        public List<CodeDocGroup> Groups;
        public Dictionary<int, string> AskFileIn;
        public List<CodeDocCandidate> Candidates;
        public CodeDocAssessment Assessment;
        /// <summary>
        /// Copied unchanged into the preview's Trivial figure.
        /// </summary>
        public int Trivial;
        public int Realigned;
        public CodeDocLanguagePrompts Prompts;
        /// <summary>
        /// Starts as an empty list, so Links.Count is zero rather than failing when a plan gathers
        /// no links.
        /// </summary>
        public List<(CodeEnrichmentRule Rule, CodeLinkPoint Focus, List<ScriptEdge> Edges)> Links
            = new();
    }

    /// <summary>
    /// One <c>.ast.ttl</c> and the file where its result goes, in the project's scripts folder.
    /// </summary>
    private sealed class DocFile
    {
        public CodeScript Ast;
        public string DocPath;
        public string DocRel;
    }

    /// <summary>
    /// Maps a normalized folder such as "src/Services" to the same subfolder under the scripts
    /// root, for example root\src\Services on Windows.
    /// </summary>
    private static string ScriptsFolderOf(string projectPath, string normalized)
    {
        // The forward slashes of the normalized path are turned into the platform separator, so
        // the nested folder is found on every platform.
        var folder = Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath),
            normalized.Replace('/', Path.DirectorySeparatorChar));
        // Without this check the later EnumerateFiles calls would fail with a bare
        // DirectoryNotFoundException; here the message tells the user to run the analysis first.
        if (!Directory.Exists(folder))
        {
            throw new InvalidOperationException(UiText.Say(
                $"Nessun file del grafo (AST) in {folder}: eseguire prima «Analizza il codice».",
                $"No graph file (AST) in {folder}: run «Analyse the code» first."));
        }
        return folder;
    }

    /// <summary>
    /// The last saved figures of the folder, with the count and size of the graph files
    /// as they are now.
    /// </summary>
    public CodeDocPreview LastPreview(string projectPath, string folderRelative)
    {
        var normalized = CodeAnalysisService.NormalizeRelative(folderRelative);
        var scriptsFolder = ScriptsFolderOf(projectPath, normalized);
        // Null when no figures were ever saved for this folder.
        var figures = CodeFolderFiguresStore.Get(projectPath, normalized);
        // The fallback has an empty CascadeByLevel, so a caller that shows cascade levels gets
        // none instead of a null array.
        var result = figures?.Preview ?? new CodeDocPreview
        {
            Folder = normalized,
            CascadeByLevel = Array.Empty<int>(),
        };
        // Without a saved preview ComputedAt stays null, and the check below then leaves Stale
        // false.
        result.ComputedAt = figures?.Preview is null ? null : figures.PreviewAt;
        // Stale is true only when something under the scripts folder changed after the saved time.
        result.Stale = result.ComputedAt is not null
            && CodeFolderFiguresStore.ChangedSince(scriptsFolder, result.ComputedAt);
        // These two counts are taken from disk on every call, not from the saved figures, so they
        // match the folder as it is now.
        result.AnalyzedFiles = Directory
            .EnumerateFiles(scriptsFolder, "*.ast.ttl", SearchOption.AllDirectories).Count();
        // Sums the size of every file under the folder, of any kind, recursively.
        result.ScriptsBytes = Directory
            .EnumerateFiles(scriptsFolder, "*", SearchOption.AllDirectories)
            .Sum(f => new FileInfo(f).Length);
        return result;
    }

    /// <summary>
    /// The figures of a «Refine» as they are now, against the graph already built:
    /// no engine call is made.
    /// </summary>
    public async Task<CodeDocPreview> PreviewAsync(string projectPath,
        string folderRelative, bool review,
        CancellationToken ct = default,
        Action<string, int, int> progress = null)
    {
        var normalized = CodeAnalysisService.NormalizeRelative(folderRelative);
        var scriptsFolder = ScriptsFolderOf(projectPath, normalized);
        // The time is taken before the plan is built and kept in round-trip ("o") form; the same
        // string becomes ComputedAt and the saved time.
        var at = DateTime.UtcNow.ToString("o");
        var resolver = await _roots.CreateResolverAsync(projectPath, ct);
        // The review flag goes into the plan; the progress callback, when given, is passed through
        // for the build to report its steps.
        var preview = PreviewOf(
            await BuildPlanAsync(projectPath, resolver, scriptsFolder, false, review,
                PromptVersion(projectPath, "mde-code-doc"), false, null, ct, null, progress),
            normalized, scriptsFolder);
        preview.ComputedAt = at;
        if (!review)
        {
            // a review preview is not saved as the folder's figures
            CodeFolderFiguresStore.SavePreview(projectPath, normalized, preview, at);
        }
        return preview;
    }

    /// <summary>
    /// Recomputes and saves the folder's figures once a run ended. Failures are logged,
    /// never rethrown: the descriptions are already on disk.
    /// </summary>
    private async Task KeepPreviewAfterRunAsync(string projectPath, string normalized,
        string scriptsFolder, IReadOnlyDictionary<string, DocFile> docFiles)
    {
        // The whole recompute sits in one try, so nothing it throws reaches the caller.
        try
        {
            var at = DateTime.UtcNow.ToString("o");
            // This method takes no token and passes CancellationToken.None, so the recompute
            // cannot be cancelled.
            var resolver = await _roots.CreateResolverAsync(projectPath, CancellationToken.None);
            // Unlike PreviewAsync, it passes the run's docFiles to the plan, and review is false,
            // so the result is saved as the folder's figures.
            var preview = PreviewOf(
                await BuildPlanAsync(projectPath, resolver, scriptsFolder, false, false,
                    PromptVersion(projectPath, "mde-code-doc"), false, null, CancellationToken.None,
                    docFiles, null), normalized, scriptsFolder);
            preview.ComputedAt = at;
            CodeFolderFiguresStore.SavePreview(projectPath, normalized, preview, at);
        }
        catch (Exception exc)
        {
            // On any failure, whatever figures were saved before are left untouched.
            _logger.LogWarning(exc, "[CodeDoc] numeri dell'anteprima non aggiornati dopo il giro: "
                + "restano «da ricalcolare»");
        }
    }

    /// <summary>
    /// Example: groups at levels 0, 0 and 2 give Levels 3, and no groups give 0. Files counts
    /// distinct source paths by ordinal comparison, so a cross-file cycle adds each of its sources,
    /// while a file in several groups counts once.
    /// </summary>
    private static CodeDocPreview PreviewOf(DocPlan plan, string normalized, string scriptsFolder)
    {
        var assessment = plan.Assessment;
        return new CodeDocPreview
        {
            Folder = normalized,
            Questions = plan.Groups.Count,
            Levels = plan.Groups.Count == 0 ? 0
                : plan.Groups.Max(g => g.Level) + 1,
            Missing = assessment.Count(CodeDocVerdict.Missing),
            SignatureChanged = assessment.Count(CodeDocVerdict.SignatureChanged),
            BodyChanged = assessment.Count(CodeDocVerdict.BodyChanged),
            Incomplete = assessment.Count(CodeDocVerdict.Incomplete),
            ReviewContext = assessment.Count(CodeDocVerdict.ReviewContext),
            ReviewPrompt = assessment.Count(CodeDocVerdict.ReviewPrompt),
            ReviewNoFingerprint = assessment.Count(CodeDocVerdict.ReviewNoFingerprint),
            Cascade = assessment.Cascade.Count,
            CascadeByLevel = assessment.CascadeByLevel,
            Links = plan.Links.Count,
            Fresh = assessment.Count(CodeDocVerdict.Fresh),
            Trivial = plan.Trivial,
            BodyUnknown = assessment.BodyUnknown,
            Files = plan.Groups.SelectMany(g => g.Sources).Distinct(StringComparer.Ordinal).Count(),
            AnalyzedFiles = Directory
                .EnumerateFiles(scriptsFolder, "*.ast.ttl", SearchOption.AllDirectories).Count(),
            ScriptsBytes = Directory
                .EnumerateFiles(scriptsFolder, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length),
        };
    }

    /// <summary>
    /// Numbers the levels from one. For example, [3, 0, 5] gives "liv 1: 3 · liv 2: 0 · liv 3: 5",
    /// and an empty array gives "-".
    /// </summary>
    private static string CascadeLevelsText(int[] byLevel)
        => byLevel.Length == 0 ? "-"
            : string.Join(" · ", byLevel.Select(
                (n, i) => $"liv {i + 1}: {n}"));

    /// <summary>
    /// Describes one symbol of the graph: its file's descriptions script is rewritten and
    /// loaded. Modules ask for the description of the file.
    /// </summary>
    public async Task<CodeSymbolDescribeOutcome> DescribeSymbolAsync(string projectPath,
        string symbolId, CancellationToken ct = default)
    {
        // Every failure below is returned in the outcome's Error and ends the method early;
        // nothing is thrown for a missing symbol, file or engine.
        var outcome = new CodeSymbolDescribeOutcome();
        var symbol = await _store.DescribeAsync(projectPath, symbolId, ct);
        if (symbol is null)
        {
            outcome.Error = UiText.Say($"simbolo '{symbolId}' non trovato nel grafo",
                $"symbol '{symbolId}' not found in the graph");
            return outcome;
        }
        // A symbol with no path lies outside the project, so it has no AST script to read.
        if (string.IsNullOrEmpty(symbol.Path))
        {
            outcome.Error = UiText.Say(
                $"'{symbol.QualifiedName}' non ha un file sorgente (è esterno al progetto)",
                $"'{symbol.QualifiedName}' has no source file (it is outside the project)");
            return outcome;
        }
        var astPath = CodeScriptWriter.ScriptPathFor(projectPath, symbol.Path,
            CodeScriptKind.Ast);
        if (!File.Exists(astPath))
        {
            outcome.Error = UiText.Say(
                $"manca il file del grafo (AST) di {symbol.Path}: eseguire prima «Analizza il codice»",
                $"the graph file (AST) of {symbol.Path} is missing: run «Analyse the code» first");
            return outcome;
        }
        // The project-relative name is passed along with the text.
        var ast = CodeScriptParser.Parse(
            File.ReadAllText(astPath, Encoding.UTF8), CodeGraphPaths.ToProjectRelative(projectPath, astPath));
        // The descriptions path is derived from the source recorded in the AST header, not from
        // the symbol's path.
        var docPath = CodeScriptWriter.ScriptPathFor(projectPath, ast.Header.Source,
            CodeScriptKind.Doc);
        CodeScript existing = null;
        // An unreadable descriptions script is logged and treated as absent, so it is written
        // again from what this call produces.
        try
        {
            existing = CodeDocPlanner.ReadScriptOrNull(docPath,
                CodeGraphPaths.ToProjectRelative(projectPath, docPath));
        }
        catch (CodeScriptFormatException exc)
        {
            _logger.LogWarning("[CodeDoc] doc esistente non leggibile, si riscrive: {Why}", exc.Message);
        }
        // force: true makes every symbol of the file a candidate whatever its current state; only
        // the requested id is kept.
        var candidates = CodeDocPlanner.Select(ast, existing, force: true)
            .Where(c => c.Symbol.Id == symbolId).ToList();
        // A module may have no candidate, and it still goes on with isScript set, so that the
        // file's own description is asked for.
        var isScript = symbol.Kind == "module";
        if (candidates.Count == 0 && !isScript)
        {
            // fields and external symbols are not candidates of their file
            outcome.Error = UiText.Say(
                $"«{symbol.Name}» è un {symbol.Kind}: i campi e i simboli esterni non si descrivono",
                $"«{symbol.Name}» is a {symbol.Kind}: fields and external symbols are not described");
            return outcome;
        }
        MarkAgentEngine engine;
        string model;
        // The settings database comes from a scope that is disposed straight after the engine and
        // model are read.
        using (var scope = _scopeFactory.CreateScope())
        {
            (engine, model) = ProjectsManager.CodeDescriptionEngine(
                scope.ServiceProvider.GetService<Abstractions.DB.IUserSettingsDB>(),
                projectPath);
        }
        // WhyNot yields a refusal text or null; the property pattern binds only a non-null text,
        // which becomes the error.
        if (ReadOnlyEngineSessions.WhyNot(engine) is { } refusal)
        {
            outcome.Error = refusal;
            return outcome;
        }
        outcome.Engine = ReadOnlyEngineSessions.Label(engine, model);
        // The version reads "?" when the prompt cannot be read, giving for example "mde-code-doc ?
        // / " followed by the engine label.
        var writtenBy = "mde-code-doc " + PromptVersion(projectPath, "mde-code-doc") + " / " + outcome.Engine;
        string skillBody;
        // Only FileNotFoundException and InvalidOperationException become the outcome's error; any
        // other exception from loading the prompt propagates.
        try
        {
            skillBody = LoadPromptBody(projectPath, "mde-code-doc");
        }
        catch (Exception exc) when (
            exc is FileNotFoundException or InvalidOperationException)
        {
            outcome.Error = exc.Message;
            return outcome;
        }

        var resolver = await _roots.CreateResolverAsync(projectPath, ct);
        // The inner overload asks the engine, writes the descriptions script and loads it; its
        // counts are mapped onto the outcome below.
        var result = await DescribeFileAsync(projectPath, resolver, ast, candidates, existing,
            docPath, engine, model, skillBody, writtenBy, ct, isScript);
        // Described is true as soon as at least one description was written.
        outcome.Described = result.Described > 0;
        outcome.Rejected = result.Rejected;
        outcome.FirstRejected = result.FirstRejected;
        // An engine or run error takes precedence over an error from loading into the database.
        outcome.Error = result.Error ?? result.LoadError;
        _logger.LogInformation("[CodeDoc] simbolo {Symbol}: {Outcome}",
            symbol.QualifiedName, outcome.Error ?? "descritto");
        return outcome;
    }

    /// <summary>
    /// Describes a whole code file by its path in the graph: the description of the file
    /// itself is asked for.
    /// </summary>
    public async Task<CodeSymbolDescribeOutcome> DescribeFileAsync(string projectPath,
        string logicalPath, CancellationToken ct = default)
    {
        // Follows the same steps as DescribeSymbolAsync, but needs no symbol lookup and asks only
        // for the file's description.
        var outcome = new CodeSymbolDescribeOutcome();
        if (string.IsNullOrWhiteSpace(logicalPath))
        {
            outcome.Error = UiText.Say("path è obbligatorio (il percorso del file nel grafo)",
                "path is required (the path of the file in the graph)");
            return outcome;
        }
        // Backslashes become slashes and leading slashes are dropped. For example, "\src\a.cs"
        // becomes "src/a.cs", matching the form the graph uses.
        logicalPath = logicalPath.Replace('\\', '/').TrimStart('/');
        var astPath = CodeScriptWriter.ScriptPathFor(projectPath, logicalPath,
            CodeScriptKind.Ast);
        if (!File.Exists(astPath))
        {
            outcome.Error = UiText.Say(
                $"manca il file del grafo (AST) di {logicalPath}: eseguire prima «Analizza il codice»",
                $"the graph file (AST) of {logicalPath} is missing: run «Analyse the code» first");
            return outcome;
        }
        var ast = CodeScriptParser.Parse(
            File.ReadAllText(astPath, Encoding.UTF8), CodeGraphPaths.ToProjectRelative(projectPath, astPath));
        var docPath = CodeScriptWriter.ScriptPathFor(projectPath, ast.Header.Source,
            CodeScriptKind.Doc);
        CodeScript existing = null;
        try
        {
            existing = CodeDocPlanner.ReadScriptOrNull(docPath,
                CodeGraphPaths.ToProjectRelative(projectPath, docPath));
        }
        catch (CodeScriptFormatException exc)
        {
            _logger.LogWarning("[CodeDoc] doc esistente non leggibile, si riscrive: {Why}", exc.Message);
        }

        MarkAgentEngine engine;
        string model;
        using (var scope = _scopeFactory.CreateScope())
        {
            (engine, model) = ProjectsManager.CodeDescriptionEngine(
                scope.ServiceProvider.GetService<Abstractions.DB.IUserSettingsDB>(),
                projectPath);
        }
        if (ReadOnlyEngineSessions.WhyNot(engine) is { } refusal)
        {
            outcome.Error = refusal;
            return outcome;
        }
        outcome.Engine = ReadOnlyEngineSessions.Label(engine, model);
        var writtenBy = "mde-code-doc " + PromptVersion(projectPath, "mde-code-doc") + " / " + outcome.Engine;
        string skillBody;
        try
        {
            skillBody = LoadPromptBody(projectPath, "mde-code-doc");
        }
        catch (Exception exc) when (
            exc is FileNotFoundException or InvalidOperationException)
        {
            outcome.Error = exc.Message;
            return outcome;
        }

        var resolver = await _roots.CreateResolverAsync(projectPath, ct);
        // No symbol candidates and isScript set to true, so only the description of the file
        // itself is asked for.
        var result = await DescribeFileAsync(projectPath, resolver, ast,
            Array.Empty<CodeDocCandidate>(), existing, docPath, engine, model,
            skillBody, writtenBy, ct, true);
        outcome.Described = result.Described > 0;
        outcome.Rejected = result.Rejected;
        outcome.FirstRejected = result.FirstRejected;
        outcome.Error = result.Error ?? result.LoadError;
        _logger.LogInformation("[CodeDoc] file {File}: {Outcome}",
            logicalPath, outcome.Error ?? "descritto");
        return outcome;
    }

    /// <summary>
    /// Corrects a description by hand: either the description of a file (by path) or
    /// that of a symbol and its parameters (by symbol id). The descriptions script is
    /// rewritten and loaded into the graph database.
    /// </summary>
    public async Task<CodeDescriptionEditOutcome> SetDescriptionAsync(CodeDescriptionEdit edit,
        CancellationToken ct = default)
    {
        var outcome = new CodeDescriptionEditOutcome();
        var bySymbol = !string.IsNullOrWhiteSpace(edit.SymbolId);
        var byFile = !string.IsNullOrWhiteSpace(edit.Path);
        // Exactly one of path and symbolId must be given; giving both or neither is rejected with
        // the same message.
        if (bySymbol == byFile)
        {
            outcome.Error = UiText.Say(
                "indica path (la descrizione del file) oppure symbolId (un simbolo e i suoi parametri), uno solo dei due",
                "give path (the description of the file) or symbolId (a symbol and its parameters), only one of the two");
            return outcome;
        }

        // For an edit by symbol this value is replaced by the symbol's own path below.
        var logicalPath = edit.Path?.Replace('\\', '/').TrimStart('/');
        if (bySymbol)
        {
            var symbol = await _store.DescribeAsync(edit.ProjectPath, edit.SymbolId, ct);
            if (symbol is null)
            {
                outcome.Error = UiText.Say($"simbolo '{edit.SymbolId}' non trovato nel grafo",
                    $"symbol '{edit.SymbolId}' not found in the graph");
                return outcome;
            }
            if (string.IsNullOrEmpty(symbol.Path))
            {
                outcome.Error = UiText.Say(
                    $"'{symbol.QualifiedName}' non ha un file sorgente (è esterno al progetto)",
                    $"'{symbol.QualifiedName}' has no source file (it is outside the project)");
                return outcome;
            }
            logicalPath = symbol.Path;
        }
        outcome.Path = logicalPath;

        var astPath = CodeScriptWriter.ScriptPathFor(edit.ProjectPath, logicalPath,
            CodeScriptKind.Ast);
        if (!File.Exists(astPath))
        {
            outcome.Error = UiText.Say(
                $"manca il file del grafo (AST) di {logicalPath}: eseguire prima «Analizza il codice»",
                $"the graph file (AST) of {logicalPath} is missing: run «Analyse the code» first");
            return outcome;
        }
        var ast = CodeScriptParser.Parse(
            File.ReadAllText(astPath, Encoding.UTF8), CodeGraphPaths.ToProjectRelative(edit.ProjectPath, astPath));
        var docPath = CodeScriptWriter.ScriptPathFor(edit.ProjectPath, ast.Header.Source,
            CodeScriptKind.Doc);
        CodeScript existing;
        // Unlike the describe paths, an unreadable descriptions script is an error here. A hand
        // edit never starts a new script over it: the file must be fixed or regenerated first.
        try
        {
            existing = CodeDocPlanner.ReadScriptOrNull(docPath,
                CodeGraphPaths.ToProjectRelative(edit.ProjectPath, docPath));
        }
        catch (CodeScriptFormatException exc)
        {
            outcome.Error = UiText.Say(
                "il file delle descrizioni non è leggibile: va corretto o rigenerato con «Descrivi con Mark»: ",
                "the descriptions file cannot be read: fix it or regenerate it with «Describe with Mark»: ")
                + exc.Message;
            return outcome;
        }
        // A blank WrittenBy falls back to "code_set_description"; any other value is trimmed.
        var by = string.IsNullOrWhiteSpace(edit.WrittenBy) ? "code_set_description" : edit.WrittenBy.Trim();
        CodeScript updated;
        try
        {
            // Rule violations found by the editor come back as CodeDocEditException, and their
            // message becomes the outcome's error.
            updated = bySymbol
                ? CodeDocEditor.EditSymbol(ast, existing, edit.SymbolId, edit.Summary,
                    edit.ReturnsDescription, edit.Remarks, edit.Parameters, by)
                : CodeDocEditor.EditFile(ast, existing, edit.Summary, by);
        }
        catch (CodeDocEditException exc)
        {
            outcome.Error = exc.Message;
            return outcome;
        }
        CodeScriptWriter.WriteIfChanged(docPath, CodeScriptWriter.Serialize(updated));
        // Script is set before loading, so it is reported even when loading fails.
        outcome.Script = CodeGraphPaths.ToProjectRelative(edit.ProjectPath, docPath);
        // A failed load does not undo the write: the file stays on disk, and the error says it was
        // not loaded.
        var loaded = await _store.LoadScriptAsync(edit.ProjectPath, docPath, ct);
        if (loaded.Error is not null)
        {
            outcome.Error = UiText.Say("file del grafo scritto ma non caricato nel database: ",
                "graph file written but not loaded into the database: ") + loaded.Error;
        }
        _logger.LogInformation("[CodeDoc] descrizione corretta ({Target}) da {Who}: {Outcome}",
            bySymbol ? edit.SymbolId : logicalPath, by, outcome.Error ?? "ok");
        return outcome;
    }

    /// <summary>
    /// The prompt's body with its front matter removed and its HTML comments removed,
    /// except the <c>mde-section</c> markers.
    /// </summary>
    private static string LoadPromptBody(string projectPath, string name)
    {
        // Read errors are not caught here. The describe methods turn a FileNotFoundException into
        // the outcome's error.
        var asset = MdeAssetResolver.PromptFullPath(projectPath, name);
        var body = File.ReadAllText(asset);
        // Without Multiline, ^ anchors at the start of the text, and the lazy .*? stops at the
        // first closing "---" line. For example, "---\nversion: 3\n---\nBody" leaves "Body".
        var frontMatter = Regex.Match(body, @"^---[ \t]*\r?\n.*?\r?\n---[ \t]*\r?\n",
            RegexOptions.Singleline);
        if (frontMatter.Success && frontMatter.Index == 0) body = body[frontMatter.Length..];
        // Removes every HTML comment, across lines, unless its text starts (after blanks) with the
        // whole word mde-section or /mde-section. For example, "<!-- note -->" goes, while "<!--
        // mde-section intro -->" stays.
        body = Regex.Replace(body, @"<!--(?!\s*/?mde-section\b).*?-->", string.Empty,
            RegexOptions.Singleline);
        return body.Trim();
    }

    /// <summary>
    /// The prompt's <c>mde-section</c> pieces; none when the prompt cannot be read.
    /// </summary>
    private static CodeDocPromptSections PromptSections(string projectPath, string name)
    {
        string text;
        try
        {
            // The raw text, front matter and comments included, is handed to FromPromptText.
            text = File.ReadAllText(MdeAssetResolver.PromptFullPath(projectPath, name));
        }
        catch (IOException)
        {
            return CodeDocPromptSections.None;
        }
        return CodeDocPromptSections.FromPromptText(text);
    }

    /// <summary>
    /// The prompt's <c>version</c> front-matter field, or "?" when it cannot be read.
    /// </summary>
    private static string PromptVersion(string projectPath, string name)
    {
        try
        {
            // Multiline lets ^ match at any line, so the first line starting with "version:"
            // counts, in the front matter or not. Only the first run of non-blank characters is
            // kept: "version: 1.4 beta" gives "1.4".
            var match = Regex.Match(
                File.ReadAllText(MdeAssetResolver.PromptFullPath(projectPath, name)),
                @"^\s*version:\s*(\S+)", RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Sends ProgressEvent to a single connection. A failed send is logged and swallowed, so a
    /// client that has gone away does not stop the job.
    /// </summary>
    private async Task SendAsync(string connectionId, object payload)
    {
        try
        {
            await _hub.Clients.Client(connectionId).SendAsync(ProgressEvent, payload);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "[CodeDoc] SignalR send failed");
        }
    }
}
