namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// What the scripts of a workspace can offer each other (<c>CodeGraph-Reference.md</c> §5).
/// Read-only and deliberately defensive: the same export name in two programs is offered as a
/// choice (L3), never decided by file order. File names are matched without their folder, so a
/// copy inside the repository (the synchronised tooling tree) resolves exactly like one outside
/// it; whether a project may use a copy because its own tree has none is the <i>project's</i>
/// decision, recorded as an edge of its own.
/// </summary>
public sealed class CodeLinkIndex
{
    private readonly Func<string, string> _norm;
    private readonly bool _ignoreCase;
    private readonly Dictionary<string, List<string>> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _programs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _moduleOf = new(StringComparer.Ordinal);              // script path -> its program
    private readonly Dictionary<string, string> _pathOfModule = new(StringComparer.Ordinal);          // program -> its script path
    private readonly Dictionary<string, List<(string Path, string Id)>> _symbols = new(StringComparer.Ordinal);
    private readonly HashSet<string> _declarations = new(StringComparer.Ordinal);                     // the symbol ids an interface declares
    private readonly Dictionary<string, HashSet<string>> _imports = new(StringComparer.Ordinal);       // script path -> program paths it imports
    // Every indexed member of a named container, under "Container.Name".
    private readonly Dictionary<string, List<(string Path, string Id)>> _owned = new(StringComparer.Ordinal);
    // The indexed symbols at the top level or directly in the program, under the bare name.
    private readonly Dictionary<string, List<(string Path, string Id)>> _topLevel = new(StringComparer.Ordinal);
    private readonly HashSet<string> _containers = new(StringComparer.Ordinal);
    // The parameters of every indexed symbol, for the call-site check of §5.2.
    private readonly Dictionary<string, List<(string Name, bool HasDefault)>> _parameters = new(StringComparer.Ordinal);
    private readonly bool _allSymbols;
    private readonly bool _fileStems;

    private CodeLinkIndex(bool ignoreCase, bool allSymbols, bool fileStems)
    {
        // Keys are stored already uppercased, which is why every dictionary compares with Ordinal.
        _norm = ignoreCase ? n => n.ToUpperInvariant() : n => n;
        _allSymbols = allSymbols;
        _ignoreCase = ignoreCase;
        _fileStems = fileStems;
    }

    /// <summary>
    /// Whether the index holds every named symbol of every script, so that a qualified file + member
    /// reference resolves to a member's body instead of merely to the file, and a call's modifier
    /// arguments disambiguate between overloads (<c>CodeGraph-Reference.md</c> §3.7, §4.6).
    /// </summary>
    public bool AllSymbols => _allSymbols;

    /// <summary>
    /// Whether a symbol is linked by its own name: a named one that is not the program, an external
    /// or a fragment, which are found as a whole.
    /// </summary>
    internal static bool Indexed(ScriptSymbol s) => s.Kind is not ("module" or "external" or "fragment") && !string.IsNullOrEmpty(s.Name);

    /// <summary>Indexes the already-extracted scripts of a workspace.</summary>
    /// <param name="ignoreCase">Matching ignores case (PowerShell, Visual Basic.NET, SQL).</param>
    /// <param name="allSymbols">
    /// Index every named symbol of every script, not only the program's functions.
    /// </param>
    /// <param name="fileStems">
    /// Also accept a reference to a script by its file name without its extension, in addition to the
    /// name with its extension.
    /// </param>
    public static CodeLinkIndex Build(bool ignoreCase, IEnumerable<(string RelativePath, CodeScript Script)> scripts,
        bool allSymbols = false, bool fileStems = false)
    {
        var index = new CodeLinkIndex(ignoreCase, allSymbols, fileStems);
        foreach (var (path, script) in scripts)
            index.Add(path, script);
        return index;
    }

    private void Add(string path, CodeScript script)
    {
        // THE INDEXED NAMES are every named symbol of the script when allSymbols is on - anything
        // else only references the functions of the program, plus the program itself.
        var module = script.Symbols.FirstOrDefault(s => s.Kind == "module");
        var file = LastSegment(path);
        Push(_files, _norm(file), path);
        if (_fileStems)
        {
            // The file name without its extension is itself a reference name: a doc title naming a
            // component without the extension still reaches the file that defines it.
            var stem = Path.GetFileNameWithoutExtension(file);
            // GetFileNameWithoutExtension returns "" for a name like ".profile" and the name
            // itself when there is no extension. Both cases are skipped, so no empty key or
            // duplicate entry is created.
            if (stem.Length > 0 && stem != file)
                Push(_files, _norm(stem), path);
        }
        // A script without a program can still be found by file name, but it adds no program,
        // symbols, parameters or imports.
        if (module?.Id is null)
            return;

        _moduleOf[path] = module.Id;
        _pathOfModule[module.Id] = path;
        if (!string.IsNullOrEmpty(module.Name))
            Push(_programs, _norm(module.Name), path);

        // With AllSymbols off, only named functions placed directly in the program are indexed by
        // bare name.
        foreach (var s in script.Symbols.Where(s => AllSymbols ? Indexed(s) : s.Kind == "function" && s.ParentId == module.Id && !string.IsNullOrEmpty(s.Name)))
        {
            if (!_symbols.TryGetValue(_norm(s.Name), out var list))
                _symbols[_norm(s.Name)] = list = [];
            // Declaration-wins reads declaration status by SYMBOL identity, never by path (§5.3).
            list.Add((path, s.Id));
            // A member of an interface is a declaration rather than an implementation.
            if (s.ParentId != null && script.Symbols.FirstOrDefault(p => p.Id == s.ParentId)?.Kind == "interface")
                _declarations.Add(s.Id);
        }

        // Its parameters, indexed beside their symbol, for telling overloads apart at the call site
        // (§5.2) - by position.
        foreach (var p in script.Parameters.Where(p => p.SymbolId != null).GroupBy(p => p.SymbolId!))
            _parameters[p.Key] = p.OrderBy(p => p.Position).Select(p => (p.Name, HasDefault: p.DefaultValue != null)).ToList();

        // Every indexed symbol resolves under its container's name; one at the top level or directly
        // in the program resolves under its bare name, so a `using module` program's exports resolve too.
        foreach (var s in script.Symbols.Where(Indexed))
        {
            // A ParentId that matches no symbol in the script is treated like the top level.
            var parent = s.ParentId is null ? null : script.Symbols.FirstOrDefault(p => p.Id == s.ParentId);
            if (parent is null || parent.Kind == "module")
            {
                Push(_topLevel, _norm(s.Name), (path, s.Id));
                continue;
            }
            // A member of an unnamed container cannot be reached by a qualified name.
            if (string.IsNullOrEmpty(parent.Name))
                continue;
            // Recording the container lets Symbols distinguish a container qualifier from a
            // program qualifier.
            _containers.Add(_norm(parent.Name));
            Push(_owned, _norm($"{parent.Name}.{s.Name}"), (path, s.Id));
            // Marked here as well, because with AllSymbols off an interface member never passes
            // through the earlier loop.
            if (parent.Kind == "interface")
                _declarations.Add(s.Id);
        }
        // Only programs already indexed resolve here. SetImports can be called again once the
        // whole workspace has been added.
        SetImports(path, script);
    }

    /// <summary>
    /// Records the programs a script's `using module` statements name (<c>CodeGraph-Reference.md</c>
    /// §5.2) - apart from <see cref="Add"/> because a program may be indexed after the scripts
    /// importing it.
    /// </summary>
    internal void SetImports(string path, CodeScript script) => _imports[path] = new HashSet<string>(
        script.Edges.Where(e => e.Relation == "imports" && _pathOfModule.ContainsKey(e.TargetId ?? "")).Select(e => _pathOfModule[e.TargetId!]),
        StringComparer.Ordinal);

    private static void Push(Dictionary<string, List<(string Path, string Id)>> map, string key, (string Path, string Id) value)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        // The duplicate check keeps a candidate from being offered twice as the same choice.
        if (!list.Contains(value))
            list.Add(value);
    }

    private static void Push(Dictionary<string, List<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        if (!list.Contains(value))
            list.Add(value);
    }

    /// <summary>The last segment of a relative path: the syntactic part of a reference mentions no folder.</summary>
    internal static string LastSegment(string path)
    {
        var p = (path ?? string.Empty).Replace('\\', '/');
        // LastIndexOf returns -1 when there is no slash, so the whole string is kept;
        // "src\\lib/a.ps1" gives "a.ps1".
        return p[(p.LastIndexOf('/') + 1)..];
    }

    /// <summary>The name as the index compares it.</summary>
    internal string Normalize(string name) => _norm(name);

    /// <summary>The scripts bearing a match of a referenced side file (none: dangling reference).</summary>
    internal IReadOnlyList<string> Files(string? fileName) =>
        _files.TryGetValue(_norm(LastSegment(fileName ?? string.Empty)), out var l) ? l : [];

    /// <summary>The scripts defining a referenced program (none: dangling reference).</summary>
    internal IReadOnlyList<string> Programs(string name) =>
        _programs.TryGetValue(_norm(name), out var l) ? l : [];

    /// <summary>The program a script is the program of, if any.</summary>
    internal string? ModuleOf(string path) => _moduleOf.TryGetValue(path, out var m) ? m : null;

    /// <summary>
    /// The symbols matching a referenced name, in file order, each with its script's path - or, given a
    /// QUALIFIED name, those the qualifier selects: a container's name selects that container's own
    /// members, any other qualifier the bare top-level symbols of that name. A qualified name, or any
    /// name with <see cref="AllSymbols"/>, prefers implementations over interface declarations
    /// (<c>CodeGraph-Reference.md</c> §4.6).
    /// </summary>
    internal IReadOnlyList<(string Path, string Id)> Symbols(string name)
    {
        var dot = name.LastIndexOf('.');
        var fromOrigin = dot > 0 && dot < name.Length - 1;
        // A qualifier needs text on both sides of the last dot, so ".x" or "x." falls back to the
        // plain lookup in _symbols. "Box.Open" searches _owned under the full name when "Box" is a
        // known container, and otherwise searches _topLevel for "Open", so a program's name can
        // qualify its exports.
        if (fromOrigin ? !(HasContainer(name[..dot]) ? _owned.TryGetValue(_norm(name), out var l) : _topLevel.TryGetValue(_norm(name[(dot + 1)..]), out l))
                       : !_symbols.TryGetValue(_norm(name), out l))
            return [];
        // Only an unqualified name with AllSymbols off keeps plain file order. Every other lookup
        // moves implementations ahead of interface declarations.
        return !AllSymbols && dot <= 0 ? l : CodeOwnerMember.PreferImplementations(l, c => _declarations.Contains(c.Id) ? "interface" : null);
    }

    /// <summary>Whether the name is, or is defined inside, some type - a possible layer of a qualified member reference.</summary>
    internal bool HasContainer(string name) => _containers.Contains(_norm(name));

    /// <summary>
    /// The candidates whose parameters the <paramref name="args">call's modifier arguments</paramref>
    /// fit (<c>CodeGraph-Reference.md</c> §4.6, §5.2). Keeps every candidate when no arguments are
    /// known, when there is only one candidate, or when no overload fits: an explicit call's target is
    /// what the caller put in, never a guess. A candidate without indexed parameters is judged against
    /// an empty parameter list.
    /// </summary>
    internal List<(string Path, string Id)> Accepting(List<(string Path, string Id)> candidates, DeclarativeLanguageExtractor.CallArguments? args)
    {
        // With no known arguments, or fewer than two candidates, there is nothing to narrow.
        if (args is null || candidates.Count < 2)
            return candidates;
        // Argument names follow the same case rule as the rest of the index.
        var names = _ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // A candidate with no recorded parameters is checked against an empty list, so it fits
        // only calls that pass nothing it would need.
        var fitting = candidates.Where(c => args.Fits(_parameters.TryGetValue(c.Id, out var p) ? p : [], names)).ToList();
        // When no overload fits, every candidate is kept rather than dropping the call target.
        return fitting.Count > 0 ? fitting : candidates;
    }

    /// <summary>
    /// The programs a script imports, followed transitively - a program imported by an imported program is
    /// imported too. The script itself is never part of the set, and the guard keeps an import cycle from
    /// looping.
    /// </summary>
    internal HashSet<string> ImportedClosure(string path)
    {
        var reached = new HashSet<string>(StringComparer.Ordinal);
        // A script with no recorded imports starts with an empty queue and yields an empty set.
        var pending = new Queue<string>(_imports.TryGetValue(path, out var direct) ? direct : Enumerable.Empty<string>());
        while (pending.Count > 0)
        {
            var next = pending.Dequeue();
            // The starting script is skipped even when a cycle leads back to it. reached.Add
            // returning false means the program was already expanded, so an import cycle ends
            // here.
            if (next == path || !reached.Add(next))
                continue;
            if (_imports.TryGetValue(next, out var transitive))
                foreach (var t in transitive)
                    pending.Enqueue(t);
        }
        return reached;
    }
}
