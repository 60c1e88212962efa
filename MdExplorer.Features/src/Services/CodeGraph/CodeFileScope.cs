namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// File-scoped symbol ids: a name that holds only inside the file that declares it (a script module, a
/// page, a procedure of a line-based language) gets an id made of that file and its plain id, so the same
/// name in two files stays two symbols.
/// </summary>
public static class CodeFileScope
{
    /// <summary>The id of <paramref name="id"/> declared in the file at <paramref name="logicalPath"/>.</summary>
    public static string FileId(string logicalPath, string id) =>
        RoslynCSharpExtractor.StableId("file", logicalPath.Replace('\\', '/'), id);

    /// <summary>
    /// Resolves the edge targets of <paramref name="script"/> that it does not declare itself: a name of
    /// another language takes the id that <paramref name="foreignIds"/> gives it (its declaring script may
    /// hold it file-scoped); a name declared by a file of <paramref name="declarations"/>, of the sets in
    /// <paramref name="elsewhere"/> or among the ids <paramref name="known"/> stays as it is. Returns how
    /// many edges point at a target declared nowhere: not in the script (not even as an external), not in
    /// the sets, not known.
    /// </summary>
    public static int Apply(CodeScript script, CodeDeclarations declarations,
        IReadOnlyList<CodeDeclarations>? elsewhere, ISet<string>? known, Func<string, string?>? foreignIds)
    {
        var own = new HashSet<string>(script.Symbols.Where(s => s.Id != null).Select(s => s.Id), StringComparer.Ordinal);
        var unresolved = 0;
        foreach (var edge in script.Edges)
        {
            if (edge.TargetId == null || own.Contains(edge.TargetId)) continue;
            if (foreignIds?.Invoke(edge.TargetId) is { } foreign)
            {
                edge.TargetId = foreign;
                continue;
            }
            if (declarations.IsDeclared(edge.TargetId)
                || (elsewhere?.Any(d => d.IsDeclared(edge.TargetId)) ?? false)
                || (known?.Contains(edge.TargetId) ?? false)) continue;
            unresolved++;
        }
        return unresolved;
    }
}

/// <summary>
/// The symbols that a set of scripts declares, with the file that declares each: what a reference to a
/// name is resolved against when the name is declared in another file of the same set.
/// </summary>
public sealed class CodeDeclarations
{
    private readonly Dictionary<string, List<string>> _sources = new(StringComparer.Ordinal);

    /// <summary>Records every symbol the script declares (external ones are not declarations).</summary>
    public void Add(string logicalPath, CodeScript script)
    {
        foreach (var symbol in script.Symbols.Where(s => !s.IsExternal && s.Id != null))
        {
            if (!_sources.TryGetValue(symbol.Id, out var sources)) _sources[symbol.Id] = sources = new List<string>();
            if (!sources.Contains(logicalPath, StringComparer.Ordinal)) sources.Add(logicalPath);
        }
    }

    /// <summary>The ids declared by one file only, with that file.</summary>
    public IEnumerable<(string Id, string Source)> Single =>
        _sources.Where(kv => kv.Value.Count == 1).Select(kv => (kv.Key, kv.Value[0]));

    public bool IsDeclared(string id) => _sources.ContainsKey(id);

    /// <summary>The file-scoped id of a name declared by one file; null when no file or several declare it.</summary>
    public string Resolve(string id) =>
        _sources.TryGetValue(id, out var sources) && sources.Count == 1 ? CodeFileScope.FileId(sources[0], id) : null;
}
