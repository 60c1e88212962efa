using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Index of declared names of a declarative language: which files declare a name as program and which as symbol.
/// Regex based.
/// </summary>
public sealed class DeclarationIndex
{
    private readonly Dictionary<string, List<string>> _programs = new(System.StringComparer.Ordinal);

    private readonly Dictionary<string, List<string>> _symbols = new(System.StringComparer.Ordinal);

    private readonly System.Func<string, string> _norm;

    private DeclarationIndex(bool ignoreCase)
    {
        // With ignoreCase, both stored keys and lookup names are upper-cased invariantly, so "foo"
        // finds "FOO".
        _norm = ignoreCase ? n => n.ToUpperInvariant() : n => n;
    }

    /// <summary>Builds the index by searching the workspace files of the language with its module, block and declaration rules.</summary>
    public static DeclarationIndex Build(DeclarativeLanguage lang, ICodeWorkspace workspace)
    {
        var index = new DeclarationIndex(lang.IgnoreCase);
        // Only blocks that are unrestricted or allowed at module level count as declarations.
        var programBlocks = lang.Blocks.Where(b => b.In == null || b.In.Count == 0 || b.In.Contains("module")).ToList();
        var declarations = lang.Declarations.Where(d => d.Emit && (d.In == null || d.In.Count == 0 || d.In.Contains("module"))).ToList();
        var rules = new List<(Regex At, Dictionary<string, List<string>> Map, string? Template)>();
        // The module rule fills the program map and uses no template, so the captured name is
        // stored as is.
        if (lang.ModuleName != null) rules.Add((lang.ModuleName, index._programs, null));
        rules.AddRange(programBlocks.Select(b => (b.Begin, index._symbols, b.NameTemplate)));
        rules.AddRange(declarations.Select(d => (d.At, index._symbols, d.NameTemplate)));
        // ruleIndex refers to the position in the regex list passed here, so that list must keep
        // the same order as rules.
        foreach (var (ruleIndex, path, _, text) in workspace.GrepMany(rules.Select(r => r.At).ToList(), lang.Extensions.ToList()))
        {
            var (_, map, template) = rules[ruleIndex];
            // The line is matched again to read the "name" group. A rule without that group, or a
            // line it no longer matches, adds nothing.
            var m = rules[ruleIndex].At.Match(text);
            if (m.Success && m.Groups["name"].Success) index.Add(map, Apply(template, m.Groups["name"].Value), path);
        }
        return index;
    }

    /// <summary>
    /// For example, the template "pkg.{name}" with the name "Foo" gives "pkg.Foo".
    /// </summary>
    private static string Apply(string? template, string name) => template is null ? name : template.Replace("{name}", name);

    private void Add(Dictionary<string, List<string>> map, string name, string path)
    {
        // The name is trimmed before normalising, so surrounding whitespace from the capture does
        // not split keys.
        var key = _norm(name.Trim());
        if (!map.TryGetValue(key, out var list)) map[key] = list = new();
        // A file that declares the same name more than once is listed once, in the order it was
        // first found.
        if (!list.Contains(path)) list.Add(path);
    }

    /// <summary>Files declaring the name as program (module rule).</summary>
    public IReadOnlyList<string> Programs(string name) => _programs.TryGetValue(_norm(name), out var l) ? l : System.Array.Empty<string>();

    /// <summary>Files declaring the name as symbol (block and declaration rules).</summary>
    public IReadOnlyList<string> Symbols(string name) => _symbols.TryGetValue(_norm(name), out var l) ? l : System.Array.Empty<string>();
}
