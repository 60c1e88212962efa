/*
 * Looks up a named question in the catalogue, reads its parameters through Args, and either
 * answers it directly from the graph store or hands it on to RunAsync's navigation branch. Direct
 * answers are store rows projected into anonymous objects. ProgramOutlineAsync and
 * UnknownExternalsAsync build compound answers from several store calls. Folder parameters are
 * turned into path prefixes by Prefix before any store call. Every check on name, required value
 * or numeric range throws CodeQueryException, using UiText.Say for the Italian and English
 * wording.
 */
using System.Globalization;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Runs the named questions of <see cref="CodeQueryCatalog"/> on a project's graph, with the parameters,
/// ranges and defaults the catalogue states. A question that is not in the catalogue, a required parameter
/// that is missing or a value out of its range is a <see cref="CodeQueryException"/>.
/// </summary>
public sealed partial class CodeQueryService
{
    private readonly ICodeGraphStore _store;
    private readonly ICodeAnalysisService _analysis;

    public CodeQueryService(ICodeGraphStore store, ICodeAnalysisService analysis)
    {
        _store = store;
        _analysis = analysis;
    }

    public async Task<object> RunAsync(string projectPath, string name, Dictionary<string, string>? parameters, CancellationToken ct = default)
    {
        // The name is trimmed and compared ordinally, so case must match. The error message lists
        // every catalogue name so the caller can pick a valid one.
        var info = CodeQueryCatalog.All.FirstOrDefault(q => string.Equals(q.Name, name?.Trim(), StringComparison.Ordinal))
            ?? throw new CodeQueryException(UiText.Say(
                $"query '{name}' sconosciuta: {string.Join(", ", CodeQueryCatalog.All.Select(q => q.Name))}",
                $"unknown query '{name}': {string.Join(", ", CodeQueryCatalog.All.Select(q => q.Name))}"));
        // Null parameters become an empty dictionary, so every Int falls back to its default,
        // while Required still throws.
        var p = new Args(info, parameters ?? new Dictionary<string, string>());
        // The optional folder is read once for all branches; ProgramOutline instead demands its
        // own folder through Required.
        var folder = p.Folder("folder");
        // Each branch carries its own range and default: a hotspots limit of "500" throws, and a
        // missing one gives 20.
        return info.Name switch
        {
            CodeQueryCatalog.EntryPoints => (await _store.EntryPointsAsync(projectPath, folder, p.Int("limit", 1, 200, 30), ct))
                .Select(x => new { symbol = Symbol(x.Symbol), score = x.Score }).ToList(),
            CodeQueryCatalog.Hotspots => (await _store.HotspotsAsync(projectPath, folder, p.Int("limit", 1, 200, 20), ct))
                .Select(x => new { symbol = Symbol(x.Symbol), calls = x.Calls, callers = x.Callers }).ToList(),
            CodeQueryCatalog.Unused => (await _store.UnusedAsync(projectPath, folder, p.Int("limit", 1, 300, 50), ct)).Select(Symbol).ToList(),
            CodeQueryCatalog.Uncertain => (await _store.UncertainAsync(projectPath, folder, p.Int("limit", 1, 200, 30), ct))
                .Select(x => new { symbol = Symbol(x.Symbol), confidence = x.Confidence, edges = x.Edges }).ToList(),
            CodeQueryCatalog.ProgramOutline => await ProgramOutlineAsync(projectPath, p.Required("folder"), p.Int("limit", 1, 200, 40), ct),
            CodeQueryCatalog.UnknownExternals => await UnknownExternalsAsync(projectPath, folder, p.Int("limit", 1, 200, 30), p.Int("members", 1, 2000, 10), ct),
            _ => await RunNavigationAsync(projectPath, info.Name, p, ct),
        };
    }

    /// <summary>A symbol as a query answers it: identity, place and summary.</summary>
    private static object Symbol(CodeSymbolView s) => new
    {
        s.Id, s.Kind, s.Name, s.QualifiedName, s.Path, s.LineStart, s.Signature, s.Summary,
    };

    private async Task<object> ProgramOutlineAsync(string projectPath, string folder, int limit, CancellationToken ct)
    {
        var prefix = Prefix(folder);
        var files = await _store.FilesUnderAsync(projectPath, prefix, limit, ct);
        // Files are capped at limit, but a file has several top-level types, so types get ten
        // times as much room. For example, limit 40 allows up to 400 types, which are then matched
        // to files by exact path.
        var types = await _store.TopLevelTypesAsync(projectPath, prefix, limit * 10, ct);
        // These counts cover the whole prefix, not just the files listed.
        var (all, described) = await _store.DescribedCountsAsync(projectPath, prefix, ct);
        return new
        {
            folder = prefix,
            symbols = all,
            describedSymbols = described,
            files = files.Select(f => new
            {
                path = f.Path, symbols = f.Symbols, summary = f.Summary,
                types = types.Where(t => t.Path == f.Path).Select(t => new { t.Id, t.Kind, t.QualifiedName, t.Summary }),
            }),
        };
    }

    private async Task<object> UnknownExternalsAsync(string projectPath, string? folder, int limit, int members, CancellationToken ct)
    {
        var uses = await _store.ExternalUsesAsync(projectPath, folder, ct);
        // The type of a member called by name is what stands before its last dot; '?' when nothing does.
        static (string Type, string Member) Split(string qualifiedName)
        {
            // A dot must exist past position 0. "System.IO.File.ReadAllText" gives
            // ("System.IO.File", "ReadAllText"), ".X" gives ("?", ".X") and null gives ("?", "").
            var dot = qualifiedName?.LastIndexOf('.') ?? -1;
            return dot > 0 ? (qualifiedName![..dot], qualifiedName[(dot + 1)..]) : ("?", qualifiedName ?? string.Empty);
        }
        // Grouped by type, uses and callers are summed. The package is the type up to its last dot
        // (for "System.IO.File" that is "System.IO"), or null for "?" and single-segment types.
        // Types are ordered by total uses, with ties broken by ordinal name.
        var byType = uses.GroupBy(u => Split(u.QualifiedName).Type, StringComparer.Ordinal)
            .Select(g => new
            {
                type = g.Key,
                package = g.Key == "?" || g.Key.LastIndexOf('.') < 0 ? null : g.Key[..g.Key.LastIndexOf('.')],
                uses = g.Sum(u => u.Uses),
                callers = g.Sum(u => u.Callers),
                membersTotal = g.Count(),
                members = g.OrderByDescending(u => u.Uses).Take(members)
                    .Select(u => new { member = Split(u.QualifiedName).Member, u.Relation, u.Uses, u.Example }),
            })
            .OrderByDescending(t => t.uses).ThenBy(t => t.type, StringComparer.Ordinal).ToList();
        // typeCount counts every group before limit trims the list, so the caller can tell how
        // many were left out.
        return new { types = byType.Take(limit), typeCount = byType.Count };
    }

    /// <summary>A folder as the graph's path prefix: "/" at the end, null for the whole graph.</summary>
    private static string? Prefix(string? folder)
    {
        // Backslashes become slashes, then spaces and slashes are trimmed at both ends. "
        // \\src\\Core\\ " gives "src/Core/", while "", " " or "/" give null.
        var f = (folder ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        return f.Length == 0 ? null : f + "/";
    }

    /// <summary>The parameters of one question, read with the catalogue's ranges and defaults.</summary>
    private sealed class Args(CodeQueryInfo info, Dictionary<string, string> values)
    {
        /// <summary>
        /// A blank value counts as absent, so it also triggers the fallback or the required error.
        /// </summary>
        public string? Text(string name) =>
            values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

        public string? Folder(string name) => Prefix(Text(name));

        public string Required(string name) => Text(name) ?? throw new CodeQueryException(UiText.Say(
            $"{info.Name}: il parametro '{name}' è obbligatorio", $"{info.Name}: the parameter '{name}' is required"));

        public int Int(string name, int min, int max, int fallback)
        {
            var text = Text(name);
            if (text is null) return fallback;
            // Values are parsed with the invariant culture, so signs and surrounding spaces are
            // accepted but group separators are not. A value outside min..max throws rather than
            // being clamped: "0" or "abc" for limit both fail.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
                throw new CodeQueryException(UiText.Say(
                    $"{info.Name}: '{name}' deve essere un numero da {min} a {max}", $"{info.Name}: '{name}' must be a number from {min} to {max}"));
            return value;
        }
    }
}
