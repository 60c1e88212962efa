/*
 * Scans declarative page files, HTML with embedded directives, and builds for each page a
 * CodeScript of module, inline-function, control and external symbols joined by contains, calls,
 * includes and imports edges, many of them tagged with the guard condition that governs them. Read
 * builds one PageIndex over every file in the request, then runs a PageReader per emitted file.
 * The reader first splits the HTML into tags, then turns the language's directives and recognizers
 * into offset-ordered events and replays them on a block stack to record where the guard changes.
 * Only after that does it emit functions, controls, calls and includes, so each can look up the
 * guard in force at its own offset. Problems become warnings on the TemplatePage; a page is
 * dropped only when it cannot be read, lacks an inline rule, or a directive regex times out.
 */
namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Pagina dichiarativa (.aspx/.ascx/.master): giro HTML con direttive <c>&lt;% %&gt;</c>.
///
/// È uno scanner, non un parser: i tag HTML li legge da sé, e le direttive del linguaggio
/// — che nel modello sono una famiglia aperta, non un elenco — arrivano dalla sua definizione.
///
/// Un blocco di codice attraversa l'HTML:
/// <code><![CDATA[
///   <tr><%
///      if (x) { %>...righe...<% } else { %> <td></td> <% } %>
/// ]]></code>
/// e i simboli che contiene portano la guardia della pagina in <c>Guard</c>.
/// </summary>
public sealed class TemplatePageExtractor : ICodeExtractor
{
    /// <summary>Versione del motore. Entra nel fingerprint dell'indice.</summary>
    public const string EngineVersion = "5";

    /// <summary>
    /// Quanto della firma tenere.
    /// Il testo intero è nel sorgente, è lì per questo.
    /// </summary>
    public const int MaxSignatureLength = 200;

    /// <summary>
    /// Language definition for every page; the constructor guarantees Template is non-null, which
    /// is why the rest of the code dereferences it with the null-forgiving operator.
    /// </summary>
    private readonly DeclarativeLanguage _lang;

    public TemplatePageExtractor(DeclarativeLanguage language)
    {
        // Both checks run before anything else uses the language, so a definition without a
        // template section is rejected here rather than failing midway through a scan.
        _lang = language ?? throw new ArgumentNullException(nameof(language));
        if (language.Template is null)
            throw new ArgumentException(UiText.Say(language.DefinitionPath + ": non è un dialetto di pagine (manca template)", language.DefinitionPath + ": not a page dialect (template is missing)"), nameof(language));
    }

    public DeclarativeLanguage Language => _lang;

    public string LanguageId => _lang.Id;

    public string ExtractorName => "template";

    /// <summary>
    /// Joins the engine version with the definition's version and hash, so changing either the
    /// engine or the language file gives a different string, for example "5-" followed by the
    /// definition's version, a dot and its hash.
    /// </summary>
    public string ExtractorVersion => $"{EngineVersion}-{_lang.Version}.{_lang.DefinitionHash}";

    public string Availability => "ready";

    /// <summary>
    /// Flattens Read into the shared result shape: only pages that produced a script are kept, but
    /// warnings are copied from every page, including those that were skipped.
    /// </summary>
    public CodeExtractionResult Extract(
        CodeExtractionRequest request,
        CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        foreach (var page in Read(request, ct))
        {
            // Script stays null when the file could not be read, had no inline rule, or hit a
            // regex timeout; those pages add only their warnings.
            if (page.Script is not null) result.Scripts.Add((page.File, page.Script));
            result.Warnings.AddRange(page.Warnings);
        }
        return result;
    }

    /// <summary>
    /// La pagina vista piano: giro e listato insieme, perché non sono separabili.
    /// </summary>
    public IReadOnlyList<TemplatePage> Read(
        CodeExtractionRequest request,
        CancellationToken ct = default)
    {
        var pages = new List<TemplatePage>();
        // With nothing to emit, the index over all files is not even built.
        if (request.FilesToEmit.Count == 0) return pages;

        // The index is built from AllFiles rather than from FilesToEmit, so an include can resolve
        // to a page that is not being emitted in this run.
        var index = new PageIndex(_lang, request.AllFiles);
        var step = 0;
        foreach (var file in request.FilesToEmit)
        {
            ct.ThrowIfCancellationRequested();
            // Progress reports count from 1 up to the number of files to emit.
            request.Report("emit", ++step, request.FilesToEmit.Count);

            var page = new TemplatePage { File = file };
            // The page is added before reading, so a page that fails later still appears in the
            // list with its warnings.
            pages.Add(page);

            string text;
            try { text = request.ReadText(file); }
            catch (Exception ex)
            {
                page.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: non leggibile ({ex.Message})", $"{file.LogicalPath}: cannot be read ({ex.Message})"));
                continue;
            }
            // Inline pages are passed through CodeInlinePages.Blank with the rule's match pattern
            // before scanning; without a template.inline rule the page is skipped with a warning
            // instead.
            if (CodeInlinePages.IsInline(file.LogicalPath))
            {
                if (_lang.Template.Inline is not { } spec)
                {
                    page.Warnings.Add("language-rules", UiText.Say($"{file.LogicalPath}: {_lang.DefinitionPath} non ha template.inline", $"{file.LogicalPath}: {_lang.DefinitionPath} has no template.inline"));
                    continue;
                }
                text = CodeInlinePages.Blank(text, spec.Match);
            }

            // Only regex timeouts are turned into a warning here; any other exception from the
            // reader leaves Read altogether.
            try { page.Script = new PageReader(this, file, text, index, page, request).Read(); }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException ex)
            {
                page.Warnings.Add("language-rules", UiText.Say($"{file.LogicalPath}: template.directive di {_lang.DefinitionPath} impiega troppo ({ex.Pattern}); pagina saltata", $"{file.LogicalPath}: template.directive of {_lang.DefinitionPath} takes too long ({ex.Pattern}); page skipped"));
            }
        }
        return pages;
    }

    /// <summary>
    /// Module, function, control and external ids all go through the shared RoslynCSharpExtractor
    /// helper, with this language's id as the first part.
    /// </summary>
    private string StableId(string kind, string qualifiedName) => RoslynCSharpExtractor.StableId(_lang.Id, kind, qualifiedName);

    /// <summary>
    /// Come si risolvono le inclusioni tra pagine: prima per percorso, poi per suffisso,
    /// infine per nome del file.
    ///
    /// Un target senza estensione prova anche le estensioni del linguaggio.
    /// </summary>
    private sealed class PageIndex
    {
        private readonly DeclarativeLanguage _lang;
        /// <summary>
        /// Logical paths compared case-insensitively; HashSet.TryGetValue later returns the stored
        /// spelling, so a resolved include keeps the casing the file was indexed with.
        /// </summary>
        private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps both file name and extensionless stem to every path that has it, for the
        /// last-resort lookup in Resolve.
        /// </summary>
        private readonly Dictionary<string, List<string>> _byName = new(StringComparer.OrdinalIgnoreCase);

        public PageIndex(DeclarativeLanguage lang, IEnumerable<CodeSourceFile> files)
        {
            _lang = lang;
            foreach (var file in files)
            {
                // Inline pages are never include targets, and a second file with the same logical
                // path (ignoring case) is skipped entirely.
                if (CodeInlinePages.IsInline(file.LogicalPath) || !_paths.Add(file.LogicalPath)) continue;
                var name = Path.GetFileName(file.LogicalPath);
                Add(name, file.LogicalPath);
                // For "pages/Menu.ascx" the keys are "Menu.ascx" and "Menu"; a file with no
                // extension is registered only once, because its stem equals its name.
                var stem = Path.GetFileNameWithoutExtension(name);
                if (stem != name) Add(stem, file.LogicalPath);
            }
        }

        private void Add(string key, string path)
        {
            if (!_byName.TryGetValue(key, out var list)) _byName[key] = list = [];
            list.Add(path);
        }

        /// <summary>
        /// Tries three strategies in order and returns as soon as one finds anything: exact path
        /// (relative to the including page, or to the root for a leading slash), then path suffix,
        /// then bare file name or stem. Example: target "..\inc\head" from "site/pages/a.aspx" with
        /// language extension ".ascx" gives candidates "../inc/head" and "../inc/head.ascx", which
        /// normalize to "site/inc/head" and "site/inc/head.ascx".
        /// </summary>
        public IReadOnlyList<string> Resolve(string target, string fromLogicalPath)
        {
            var t = target.Replace('\\', '/').Trim();
            var candidates = new List<string> { t };
            // Only a target with no extension gets the language extensions appended; "head.ascx"
            // is tried as written.
            if (string.IsNullOrEmpty(Path.GetExtension(t))) candidates.AddRange(_lang.Extensions.Select(e => t + e));
            var dir = Path.GetDirectoryName(fromLogicalPath)?.Replace('\\', '/') ?? string.Empty;

            // A leading slash anchors the candidate at the project root; otherwise it is joined to
            // the including file's directory before normalizing, and a candidate that climbs out
            // of the root normalizes to null and is dropped.
            var matches = candidates
                .Select(v => Normalize(v.StartsWith('/') ? v.TrimStart('/') : dir.Length > 0 ? dir + "/" + v : v))
                .Select(p => p is not null && _paths.TryGetValue(p, out var hit) ? hit : null)
                .Where(p => p is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Cast<string>()
                .ToList();
            if (matches.Count > 0) return matches;

            // Un percorso con un prefisso che non è nel progetto si riconosce dalla coda.
            var suffixes = candidates.Select(v => "/" + v.TrimStart('.', '/')).ToList();
            var bySuffix = _paths.Where(p => suffixes.Any(s => ("/" + p).EndsWith(s, StringComparison.OrdinalIgnoreCase))).OrderBy(p => p, StringComparer.Ordinal).ToList();
            if (bySuffix.Count > 0) return bySuffix;

            // The last segment of the cleaned target, without the extension candidates, so
            // "inc/head" looks up "head" and hits the stem key of any head.* file.
            var bare = t[(t.LastIndexOf('/') + 1)..];
            return _byName.TryGetValue(bare, out var named)
                ? named.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
        }

        // Il normalizzatore dà null su ".." che esce dalla radice.
        public static string? Normalize(string path)
        {
            // Empty and "." segments vanish and ".." pops the previous one, so "a/./b//../c"
            // becomes "a/c". A ".." that would pop the only remaining segment when that segment
            // starts with '@' also yields null.
            var parts = new List<string>();
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..")
                {
                    if (parts.Count == 0 || parts[^1].StartsWith('@') && parts.Count == 1) return null;
                    parts.RemoveAt(parts.Count - 1);
                    continue;
                }
                parts.Add(part);
            }
            return string.Join('/', parts);
        }
    }

    /// <summary>
    /// Value is null for a bare attribute such as "disabled", and ValueOffset is then -1; otherwise
    /// ValueOffset is the page offset of the value's first character, inside any quotes.
    /// </summary>
    private sealed record Attr(string Name, string? Value, int ValueOffset);

    /// <summary>
    /// Start is the offset of '&lt;' and End is one past the closing '&gt;'; Name is lowercased by
    /// ReadTag. Get returns the first attribute with that name ignoring case, and null both when it
    /// is absent and when it has no value.
    /// </summary>
    private sealed record Tag(string Name, int Start, int End, List<Attr> Attrs)
    {
        public string? Get(string name) => Attrs.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// A function found in an inline script block; Start and End are page offsets and End is
    /// exclusive, one past the closing brace.
    /// </summary>
    private sealed class InlineFunction
    {
        public string Name = null!;
        public string Id = null!;
        public int Start;
        public int End;
    }

    /// <summary>
    /// Only Open, Close and Branch change the block stack and the guard list; Include and Call are
    /// set aside during the replay and handled after all guards are known.
    /// </summary>
    private enum EventKind
    {
        /// <summary>Chiude prima: va prima dell'apertura, sulla stessa posizione.</summary>
        Close,
        Open,
        Branch,
        Include,
        /// <summary>Invocazione di un componente: un call site quando c'è un'origine.</summary>
        Call,
    }

    /// <summary>
    /// One open block during the replay. Key pairs it with its close; Arg is the test as written at
    /// the opener; Condition is what currently holds for the content and is rewritten by else and
    /// case branches; Guard says whether the block's test counts as a condition.
    /// </summary>
    private sealed class Frame
    {
        public string Key = null!;
        public string Label = null!;
        public string CloseLabel = null!;
        public bool Guard;
        public string? Arg;
        public string? Condition;
        public int Line;
    }

    /// <summary>
    /// One recognized directive. Offset is where it takes effect and orders the replay; End is
    /// where an opening guard starts to apply, usually just past the directive's text.
    /// </summary>
    private sealed class Event
    {
        public EventKind Kind;
        public int Offset;
        public int End;
        public string Key = null!;
        public string Label = null!;
        public string CloseLabel = null!;
        public string? Arg;
        public bool Guard;
        public bool Else;
        public string? BranchOf;
        public string? Callee;
        public List<string?> Args = null!;
        public string? Then, ElseName;
        public string? Name;
    }

    /// <summary>
    /// Giro e listato vanno calcolati insieme: il blocco apre e chiude nel mezzo delle
    /// righe HTML, e la guardia che governa un tag dipende da quanti blocchi sono aperti lì.
    /// </summary>
    private sealed class PageReader
    {
        private readonly TemplatePageExtractor _owner;
        private readonly CodeSourceFile _file;
        private readonly string _text;
        private readonly PageIndex _index;
        private readonly TemplatePage _page;
        private readonly CodeExtractionRequest _request;
        private readonly CodeCallSites _calls;
        /// <summary>
        /// Assigned at the start of Read; every symbol and edge of the page hangs off this id.
        /// </summary>
        private string _moduleId = null!;
        /// <summary>
        /// Built lazily on the first markup recognizer that needs it, and then reused for the rest
        /// of the page.
        /// </summary>
        private List<(int Start, int End)>? _htmlComments;

        private readonly List<int> _lineStarts = [0];
        private readonly CodeScript _script = new();
        /// <summary>
        /// Edges keyed by source, target and relation, so repeated edges merge their guards instead
        /// of being added twice.
        /// </summary>
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        /// <summary>
        /// Qualified names already handed out on this page, used by Qualify to tell repeated names
        /// apart.
        /// </summary>
        private readonly HashSet<string> _qualified = new(StringComparer.Ordinal);

        // (da, guardia): una guardia vale finché non cambia. Cercarla per scansione
        // all'indietro sarebbe quadratico su tabelle di centinaia di tag.
        private readonly List<(int From, string? Guard)> _guards = [(0, null)];
        /// <summary>
        /// Includes, recognized calls and functions are collected during the scan and only turned
        /// into edges once guards, controls and functions are all known.
        /// </summary>
        private readonly List<(int Offset, string? Arg)> _includes = [];
        private readonly List<InlineFunction> _functions = [];
        private readonly List<Event> _recognizedCalls = [];
        /// <summary>
        /// Control ids by tag start offset, so a tag that is both an event host and a call site
        /// still gets exactly one control symbol.
        /// </summary>
        private readonly Dictionary<int, string> _controls = [];
        private List<Tag>? _tags;
        private DeclarativeLanguage.TemplateRule Rule => _owner._lang.Template!;
        private StringComparer Words => _owner._lang.NameComparer;

        public PageReader(
            TemplatePageExtractor owner,
            CodeSourceFile file,
            string text,
            PageIndex index,
            TemplatePage page,
            CodeExtractionRequest request)
        {
            _owner = owner;
            _file = file;
            _text = text;
            _index = index;
            _page = page;
            _request = request;
            // Every character after a newline starts a line; with CRLF the '\r' stays at the end
            // of the previous line, so the count is the same.
            for (var i = 0; i < text.Length; i++)
                if (text[i] == '\n') _lineStarts.Add(i + 1);
            // Call sites are written straight into _script, which is why callers compare
            // CallSites.Count before and after each Add.
            _calls = new CodeCallSites(_script);
        }

        /// <summary>
        /// The order of steps matters: tags before directives (element recognizers need _tags),
        /// directives before anything that asks GuardAt, and script functions before any call is
        /// linked.
        /// </summary>
        public CodeScript Read()
        {
            var source = _file.LogicalPath;
            _moduleId = _owner.StableId("module", source);

            // SourceHash is computed on the text actually scanned, which for inline pages is the
            // blanked version.
            _script.Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = source,
                Language = _owner.LanguageId,
                SourceHash = CodeSourceText.Hash(_text),
                Extractor = _owner.ExtractorName,
                ExtractorVersion = _owner.ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o"),
            };
            // LineEnd is the number of line starts, so a file ending in a newline counts one more,
            // empty, line.
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = _moduleId,
                Kind = "module",
                Name = Path.GetFileName(source),
                QualifiedName = source,
                LineStart = 1,
                LineEnd = _lineStarts.Count,
                Signature = source,
                Visibility = "public",
            });

            var raw = ReadTags();
            // Script tags are kept out of _tags, the list used by element recognizers and by
            // RecognizedCall to find the tag around an offset.
            _tags = [.. raw.Select(t => t.Tag).Where(t => t.Name != "script")];
            ReadDirectives();

            // Script returns a start of -1 for external or non-JavaScript scripts, which are
            // filtered out. ToList runs Script on every block first, so _functions holds the
            // functions of all blocks before any JsCalls runs and a call in the first block can
            // link to a function declared in a later one.
            var scripts = raw.Where(t => t.Tag.Name == "script").Select(t => Script(t.Tag, t.ContentEnd)).Where(s => s.Start >= 0).ToList();
            foreach (var (ds, de, functions) in scripts)
                JsCalls(ds, de, offset => functions.LastOrDefault(f => f.Start <= offset && offset < f.End)?.Id ?? _moduleId, always: false);

            // Every non-script tag is offered as a control; tags inside script and style content
            // were never collected by ReadTags.
            foreach (var (tag, _) in raw)
            {
                if (tag.Name == "script") continue;
                Control(tag);
            }
            foreach (var call in _recognizedCalls) RecognizedCall(call);
            foreach (var (offset, arg) in _includes) Include(offset, arg);
            return _script;
        }

        /// <summary>
        /// Collects events from the word directive and from each recognizer, sorts them, and
        /// replays them once, or twice when some opener names a then or else block.
        /// </summary>
        private void ReadDirectives()
        {
            var events = new List<Event>();

            if (Rule.Directive is not null) DirectiveEvents(events);
            foreach (var recognizer in Rule.Recognizers) RecognizerEvents(recognizer, events);

            // OrderBy is stable, so events at different offsets sort by position, and at the same
            // offset a Close goes before anything else; otherwise an element ending exactly where
            // a new block opens would close the new block instead of the old one.
            events = [.. events.OrderBy(e => e.Offset).ThenBy(e => e.Kind != EventKind.Close ? 1 : 0)];

            // Il pre-passo raccoglie le condizioni dei blocchi con nome; i suoi avvisi e le
            // sue guardie si scartano, altrimenti uscirebbero due volte.
            Dictionary<string, List<List<string>>> named = new(StringComparer.Ordinal);
            if (events.Any(e => e.Then is not null || e.ElseName is not null))
            {
                var warnings = _page.Warnings.Count;
                // The first pass runs with named set to null, so named openers get no condition
                // yet, while Then and ElseName chains are gathered into the dictionary.
                ApplyEvents(events, named: null, collect: named);
                _page.Warnings.TruncateTo(warnings);
                // Everything but the initial (0, null) entry is dropped; the second pass rebuilds
                // the guard list from scratch.
                _guards.RemoveRange(1, _guards.Count - 1);
            }
            ApplyEvents(events, named, null);
        }

        /// <summary>
        /// Replays the sorted events on a stack of open blocks. After every Open, Close and Branch
        /// the conjunction of current conditions is appended to _guards: at the directive's end for
        /// openers and branches, at the directive itself for closes. When collect is given, it
        /// records then and else chains and keeps includes and calls out of the lists.
        /// </summary>
        private void ApplyEvents(List<Event> events, Dictionary<string, List<List<string>>>? named, Dictionary<string, List<List<string>>>? collect)
        {
            var stack = new List<Frame>();
            // Condition of the last guarded block that closed, so that a keyed else right after
            // its closing brace can negate it.
            string? pending = null;

            foreach (var current in events)
            {
                var line = LineOf(current.Offset);
                switch (current.Kind)
                {
                    case EventKind.Include:
                        if (collect is null) _includes.Add((current.Offset, current.Arg));
                        break;
                    case EventKind.Call:
                        if (collect is null) _recognizedCalls.Add(current);
                        break;
                    // A named opener takes its condition from the chains gathered by the first
                    // pass, minus what enclosing blocks already imply.
                    case EventKind.Open when current.Name is not null:
                        stack.Add(new Frame
                        {
                            Key = current.Key,
                            Label = current.Label,
                            CloseLabel = current.CloseLabel,
                            Condition = NamedCondition(named, current.Name, stack),
                            Line = line,
                        });
                        _guards.Add((current.End, Current(stack)));
                        break;
                    // First pass only: a named then block gets the enclosing conditions plus the
                    // test, and a named else block the same with the test negated. Under an
                    // enclosing "a", an opener with test "b" records ["a", "b"] for then and ["a",
                    // "!(b)"] for else.
                    case EventKind.Open when collect is not null && !string.IsNullOrEmpty(current.Arg):
                    {
                        var around = stack.Where(f => f.Condition is not null).Select(f => f.Condition!).ToList();
                        if (current.Then is not null) Collect(collect, current.Then, around.Append(current.Arg));
                        if (current.ElseName is not null) Collect(collect, current.ElseName, around.Append("!(" + current.Arg + ")"));
                        stack.Add(new Frame { Key = current.Key, Label = current.Label, CloseLabel = current.CloseLabel, Guard = current.Guard, Arg = current.Arg, Condition = current.Guard && !string.IsNullOrEmpty(current.Arg) ? current.Arg : null, Line = line });
                        _guards.Add((current.End, Current(stack)));
                        break;
                    }
                    case EventKind.Open:
                        stack.Add(new Frame { Key = current.Key, Label = current.Label, CloseLabel = current.CloseLabel, Guard = current.Guard, Arg = current.Arg, Condition = current.Guard && !string.IsNullOrEmpty(current.Arg) ? current.Arg : null, Line = line });
                        _guards.Add((current.End, Current(stack)));
                        break;
                    case EventKind.Close:
                    {
                        // Matches the most recently opened block with the same key; a close with
                        // no matching opener only adds a warning and changes nothing.
                        var at = stack.FindLastIndex(f => f.Key == current.Key);
                        if (at < 0)
                        {
                            _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{line}: '{current.Label}' chiude un blocco che non è aperto", $"{_file.LogicalPath}:{line}: '{current.Label}' closes a block that is not open"));
                            break;
                        }
                        // Quelli sopra non hanno chiuso prima del loro genitore: restano aperti.
                        for (var i = stack.Count - 1; i > at; i--) Unclosed(stack[i]);
                        // Only a guarded block leaves its condition behind for an else that
                        // follows it.
                        pending = stack[at].Guard ? stack[at].Condition : null;
                        stack.RemoveRange(at, stack.Count - at);
                        // The guard drops back at the close directive itself, so the closing text
                        // is already outside the block.
                        _guards.Add((current.Offset, Current(stack)));
                        break;
                    }
                    case EventKind.Branch when current.Key is not null:
                    {
                        // A keyed branch, such as an else with its own brace or element, opens a
                        // new frame instead of changing an old one. After "if (x) { ... }" closes,
                        // a plain else gets "!(x)", and an else carrying test "y" gets "!(x) &&
                        // (y)"; with nothing pending, the else keeps its own test or none.
                        var complement = pending is null ? null : "!(" + pending + ")";
                        var condition = current.Else
                            ? string.IsNullOrEmpty(current.Arg) ? complement : complement is null ? current.Arg : complement + " && (" + current.Arg + ")"
                            : current.Arg;
                        stack.Add(new Frame { Key = current.Key, Label = current.Label, CloseLabel = "}", Guard = true, Arg = condition, Condition = condition, Line = line });
                        _guards.Add((current.End, Current(stack)));
                        break;
                    }
                    case EventKind.Branch:
                    {
                        // Word branches name their block through BranchOf; recognizer branches
                        // without a key attach to the nearest open guarded block.
                        var frame = current.BranchOf is not null ? stack.LastOrDefault(f => f.Key == current.BranchOf) : stack.LastOrDefault(f => f.Guard);
                        if (frame is null)
                        {
                            _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{line}: '{current.Label}' fuori da un blocco", $"{_file.LogicalPath}:{line}: '{current.Label}' outside a block"));
                            break;
                        }
                        // Il test resta di chi ha aperto: cambia solo ciò che regge oltre.
                        frame.Condition = current.Else
                            ? string.IsNullOrEmpty(frame.Arg) ? null : "!(" + frame.Arg + ")"
                            : string.IsNullOrEmpty(current.Arg) ? frame.Arg : string.IsNullOrEmpty(frame.Arg) ? current.Arg : frame.Arg + "=" + current.Arg;
                        _guards.Add((current.End, Current(stack)));
                        break;
                    }
                }
            }

            // Blocks still open at the end of the page are each reported once.
            foreach (var frame in stack) Unclosed(frame);
        }

        /// <summary>
        /// A name can be reached from several openers, so each chain is kept separately and
        /// NamedCondition combines them.
        /// </summary>
        private static void Collect(Dictionary<string, List<List<string>>> collect, string name, IEnumerable<string> conditions)
        {
            if (!collect.TryGetValue(name, out var list)) collect[name] = list = [];
            list.Add([.. conditions]);
        }

        /// <summary>
        /// Turns the chains recorded for a named block into one condition, leaving out clauses that
        /// enclosing frames already hold. Chains [["a","b"],["a","c"]] under an enclosing "a"
        /// become "(b) || (c)". If any chain is left empty the block holds unconditionally there,
        /// so the result is null.
        /// </summary>
        private static string? NamedCondition(Dictionary<string, List<List<string>>>? named, string name, List<Frame> stack)
        {
            if (named is null || !named.TryGetValue(name, out var chains)) return null;
            var around = stack.Where(f => f.Condition is not null).Select(f => f.Condition!).ToHashSet(StringComparer.Ordinal);
            var clauses = chains.Select(r => r.Where(c => !around.Contains(c)).ToList())
                .Select(r => r.Count > 0 ? string.Join(" && ", r) : null).Distinct().ToList();
            if (clauses.Contains(null)) return null;
            return clauses.Count == 1 ? clauses[0] : string.Join(" || ", clauses.Select(o => "(" + o + ")"));
        }

        // ---- Direttive dichiarate ----------------------------------------------------
        private void DirectiveEvents(List<Event> events)
        {
            // Each match must supply a word group and may supply an arg group. The word is checked
            // as an include, then as a block opener, then as a closer, then as an else or case
            // word; the first that fits wins.
            foreach (System.Text.RegularExpressions.Match match in Rule.Directive!.Matches(_text))
            {
                var word = match.Groups["word"].Value;
                var capture = match.Groups["arg"];
                var arg = capture.Success ? capture.Value.Trim() : null;
                // A match with an empty word is ignored without being counted.
                if (word.Length == 0) continue;
                var end = match.Index + match.Length;

                if (Rule.Include.Contains(word)) { Count(_page.Words, word); events.Add(new Event { Kind = EventKind.Include, Offset = match.Index, End = end, Arg = arg, Label = word }); continue; }

                var open = Rule.Blocks.FirstOrDefault(b => Words.Equals(b.Open, word));
                // Openers and closers both use "w:" followed by the block's opening word as key,
                // so a close pairs with the most recent open of the same block; words are compared
                // with the language's name comparer.
                if (open is not null) { Count(_page.Words, word); events.Add(new Event { Kind = EventKind.Open, Offset = match.Index, End = end, Key = "w:" + open.Open, Label = word, CloseLabel = open.Close, Guard = open.Guard, Arg = arg }); continue; }

                var close = Rule.Blocks.FirstOrDefault(b => Words.Equals(b.Close, word));
                if (close is not null) { Count(_page.Words, word); events.Add(new Event { Kind = EventKind.Close, Offset = match.Index, End = end, Key = "w:" + close.Open, Label = word }); continue; }

                // When several blocks list the same else or case word, the first block in the
                // definition claims it.
                var branch = Rule.Blocks.FirstOrDefault(b => b.Else.Contains(word, Words) || b.Cases.Contains(word, Words));
                if (branch is not null) { Count(_page.Words, word); events.Add(new Event { Kind = EventKind.Branch, Offset = match.Index, End = end, BranchOf = "w:" + branch.Open, Else = branch.Else.Contains(word, Words), Arg = arg, Label = word }); continue; }

                // An unrecognized word that has an argument is counted as unknown, with the
                // location of its first occurrence kept as an example; one without an argument
                // only increments the placeholder count.
                if (arg is not null) { Count(_page.UnknownWords, word); _page.UnknownWordExamples.TryAdd(word, $"{_file.LogicalPath}:{LineOf(match.Index)}"); }
                else _page.Placeholders++;
            }
        }

        // ---- Riconoscitori dichiarati -------------------------------------------------
        // Direttive che non portano parole riservate: inclusione, invocazione di un
        // componente, apertura e chiusura di elemento. Ciascuna è una regola del
        // linguaggio; qui si attraversa, non si decide.
        private void RecognizerEvents(DeclarativeLanguage.TemplateRecognizer r, List<Event> events)
        {
            // Each recognizer is a regex over the whole page text; its flags decide where the
            // block it opens ends, and its role decides which event it becomes.
            foreach (System.Text.RegularExpressions.Match match in r.Match.Matches(_text))
            {
                // Zero-length matches are skipped, since they would place an event without any
                // text.
                if (match.Length == 0) continue;
                // Nel commento HTML il marcatore di markup non vale.
                if (r.Markup && InHtmlComment(match.Index)) continue;
                Count(_page.Words, r.Id);
                var end = match.Index + match.Length;
                var grp = match.Groups["arg"];
                var arg = grp.Success ? grp.Value.Trim() : null;
                string? key = null;
                var inserted = match.Index;

                // For an element recognizer, the opener is moved to the start of the enclosing
                // tag, so the guard covers that tag's own attributes too, and a Close is placed at
                // the end of the element.
                if (r.Element)
                {
                    // Il blocco vale per il tag che contiene la direttiva, fino alla fine del suo elemento.
                    var tag = _tags!.FirstOrDefault(t => t.Start <= match.Index && match.Index < t.End);
                    if (tag is null) { _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{LineOf(match.Index)}: '{r.Id}' chiude all'elemento ma non sta dentro un tag", $"{_file.LogicalPath}:{LineOf(match.Index)}: '{r.Id}' closes at the element but is not inside a tag")); continue; }
                    key = "e:" + tag.Start;
                    inserted = tag.Start;
                    end = tag.Start;
                    events.Add(new Event { Kind = EventKind.Close, Offset = ElementEnd(tag), End = ElementEnd(tag), Key = key, Label = "</" + tag.Name + ">" });
                }
                else if (r.Brace)
                {
                    // La chiusura è la graffa del blocco di codice, che arriva più avanti.
                    var open = _text.IndexOf('{', match.Index);
                    if (open < 0 || open > end + 2) { _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{LineOf(match.Index)}: '{r.Id}' chiude alla graffa ma la graffa non c'è", $"{_file.LogicalPath}:{LineOf(match.Index)}: '{r.Id}' closes at the brace but there is no brace")); continue; }
                    var close = MatchingBrace(open);
                    key = "b:" + open;
                    // The guard starts after the opening brace, even when the match itself ends
                    // before it.
                    end = Math.Max(end, open + 1);
                    // With no matching brace, the warning replaces the whole event, so no opener
                    // is added either.
                    if (close < 0) { _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{LineOf(open)}: la graffa di '{r.Id}' non si chiude", $"{_file.LogicalPath}:{LineOf(open)}: the brace of '{r.Id}' never closes")); continue; }
                    events.Add(new Event { Kind = EventKind.Close, Offset = close, End = close + 1, Key = key, Label = "}" });
                }

                switch (r.Role)
                {
                    case DeclarativeLanguage.TemplateRole.Include:
                        events.Add(new Event { Kind = EventKind.Include, Offset = match.Index, End = end, Arg = arg, Label = r.Id });
                        break;
                    case DeclarativeLanguage.TemplateRole.Open:
                        events.Add(new Event
                        {
                            Kind = EventKind.Open,
                            Offset = inserted, // dove la guardia prende posto nel testo vero
                            End = end,
                            Key = key ?? "c:" + r.Close,
                            Label = r.Id,
                            CloseLabel = r.Brace ? "}" : r.Element ? "</…>" : r.Close,
                            Guard = r.Guard,
                            Arg = arg,
                            Then = Named(match, "then"),
                            ElseName = Named(match, "else"),
                        });
                        break;
                    // A named block is only emitted when the name group actually captured text;
                    // otherwise the match is counted but adds no event.
                    case DeclarativeLanguage.TemplateRole.Named when Named(match, "name") is { } name:
                        events.Add(new Event { Kind = EventKind.Open, Offset = inserted, End = end, Key = key, Label = r.Id, CloseLabel = r.Brace ? "}" : "</…>", Name = name });
                        break;
                    case DeclarativeLanguage.TemplateRole.Close:
                        events.Add(new Event { Kind = EventKind.Close, Offset = match.Index, End = end, Key = "c:" + r.Id, Label = r.Id });
                        break;
                    case DeclarativeLanguage.TemplateRole.Else:
                    case DeclarativeLanguage.TemplateRole.Case:
                        events.Add(new Event { Kind = EventKind.Branch, Offset = match.Index, End = end, Key = key, Else = r.Role == DeclarativeLanguage.TemplateRole.Else, Arg = arg, Label = r.Id });
                        break;
                    case DeclarativeLanguage.TemplateRole.Call:
                        {
                            // The callee comes from the rule if it fixes one, otherwise from the
                            // callee group; an empty callee drops the call. Argument slots run
                            // from a0 up to the highest declared group index, so ArgGroups {0, 2}
                            // gives three slots, and a slot is null unless its group matched text
                            // with no dynamic part.
                            var callee = r.Callee ?? match.Groups["callee"].Value.Trim();
                            if (callee.Length == 0) break;
                            var slots = r.ArgGroups.Count == 0 ? 0 : r.ArgGroups.Max() + 1;
                            var args = Enumerable.Range(0, slots).Select(k =>
                            {
                                var value = match.Groups["a" + k];
                                return value is not null && value.Success && !HasDirective(value.Value) ? value.Value.Trim() : null;
                            }).ToList();
                            events.Add(new Event
                            {
                                Kind = EventKind.Call,
                                Offset = match.Index,
                                End = end,
                                Callee = callee,
                                Args = args,
                                Label = r.Id,
                            });
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Null both for a group that did not match and for one that captured only whitespace.
        /// </summary>
        private static string? Named(System.Text.RegularExpressions.Match m, string group)
        {
            var capture = m.Groups[group];
            return capture is not null && capture.Success && capture.Value.Trim().Length > 0 ? capture.Value.Trim() : null;
        }

        /// <summary>
        /// Fine dell'elemento da cui parte il tag. I void non si chiudono mai, gli altri
        /// si cercano contando le aperture e le chiusure dello stesso nome.
        /// </summary>
        private int ElementEnd(Tag tag)
        {
            // Un nome che continua non è la stessa parola: </ht non è la chiusura di </html.
            bool Boundary(int k) => k >= _text.Length || !char.IsLetterOrDigit(_text[k]) && _text[k] is not ('-' or ':' or '_');

            // Void elements and self-closing tags end at their own '>'. Otherwise opens and closes
            // of the same name are counted from the tag onward, and the element ends one past the
            // '>' of the close that brings the depth back to zero, or at the end of the text if
            // none does.
            if (VoidElements.Contains(tag.Name) || _text[tag.End - 2] == '/') return tag.End;
            var depth = 1;
            var open = "<" + tag.Name;
            var close = "</" + tag.Name;
            for (var i = tag.End; i < _text.Length; i++)
            {
                if (_text[i] != '<') continue;
                if (string.Compare(_text, i, close, 0, close.Length, StringComparison.OrdinalIgnoreCase) == 0 && Boundary(i + close.Length))
                {
                    if (--depth == 0) { var e = _text.IndexOf('>', i); return e < 0 ? _text.Length : e + 1; }
                }
                else if (string.Compare(_text, i, open, 0, open.Length, StringComparison.OrdinalIgnoreCase) == 0 && Boundary(i + open.Length))
                    depth++;
            }
            return _text.Length;
        }

        /// <summary>La graffa che chiude quella d'apertura.</summary>
        private int MatchingBrace(int open)
        {
            // Counts every brace in the page text from the opening one, whatever surrounds it, and
            // returns -1 if the depth never comes back to zero.
            var depth = 0;
            for (var i = open; i < _text.Length; i++)
            {
                if (_text[i] == '{') { depth++; continue; }
                if (_text[i] == '}' && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Reports the opening line and the closing text the block was waiting for.
        /// </summary>
        private void Unclosed(Frame frame) => _page.Warnings.Add("language-rules", UiText.Say($"{_file.LogicalPath}:{frame.Line}: '{frame.Label}' non si chiude ('{frame.CloseLabel}')", $"{_file.LogicalPath}:{frame.Line}: '{frame.Label}' is never closed ('{frame.CloseLabel}')"));

        /// <summary>
        /// Conditions are joined outermost first, for example "a &amp;&amp; !(b)"; a stack with no
        /// conditions yields null.
        /// </summary>
        private static string? Current(List<Frame> stack)
        {
            var clauses = stack.Where(f => f.Condition is not null).Select(f => f.Condition!).ToList();
            return clauses.Count > 0 ? string.Join(" && ", clauses) : null;
        }

        /// <summary>La guardia in vigore a un offset: l'ultimo cambio prima di esso.</summary>
        private string? GuardAt(int offset)
        {
            // Finds the last change whose From is at or before the offset. The first entry starts
            // at 0, so the search always lands on something. With entries (0, null), (40, "x") and
            // (90, null), offset 60 yields "x".
            int lo = 0, hi = _guards.Count - 1;
            while (lo < hi)
            {
                var mid = (lo + hi + 1) / 2;
                if (_guards[mid].From <= offset) lo = mid; else hi = mid - 1;
            }
            return _guards[lo].Guard;
        }

        /// <summary>
        /// Increments the count for the word, starting at 1 the first time it is seen.
        /// </summary>
        private static void Count(Dictionary<string, int> map, string word) => map[word] = map.TryGetValue(word, out var n) ? n + 1 : 1;

        /// <summary>
        /// Un letterale con una parte calcolata non è una risorsa del sistema: portato
        /// com'è, punterebbe al file sbagliato e sembrerebbe certo.
        /// </summary>
        private bool HasDirective(string? s) => s is not null && Rule.Dynamic is not null && Rule.Dynamic.IsMatch(s);

        /// <summary>
        /// An unterminated comment runs to the end of the text. An offset counts only when strictly
        /// inside, so a match that begins exactly on "&lt;!--" is not in a comment. The ranges are
        /// in text order, which lets the loop stop at the first one starting after the offset.
        /// </summary>
        private bool InHtmlComment(int offset)
        {
            if (_htmlComments is null)
            {
                _htmlComments = [];
                var start = _text.IndexOf("<!--", StringComparison.Ordinal);
                while (start >= 0)
                {
                    var close = _text.IndexOf("-->", start + 4, StringComparison.Ordinal);
                    var end = close < 0 ? _text.Length : close + 3;
                    _htmlComments.Add((start, end));
                    start = end < _text.Length ? _text.IndexOf("<!--", end, StringComparison.Ordinal) : -1;
                }
            }
            foreach (var (start, end) in _htmlComments)
            {
                if (start > offset) break;
                if (offset > start && offset < end) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the text once, skipping HTML comments and reading a tag only where '&lt;' is
        /// followed by a letter, so close tags and "&lt;%" directives are passed over. The contents
        /// of script and style are jumped over so markup inside them is never read; style tags
        /// themselves are not returned.
        /// </summary>
        private List<(TemplatePageExtractor.Tag Tag, int ContentEnd)> ReadTags()
        {
            var result = new List<(TemplatePageExtractor.Tag, int)>();
            var i = 0;
            var end = _text.Length;
            while (i < end)
            {
                if (string.CompareOrdinal(_text, i, "<!--", 0, 4) == 0)
                {
                    var close = _text.IndexOf("-->", i + 4, StringComparison.Ordinal);
                    i = close < 0 ? end : close + 3;
                    continue;
                }
                if (_text[i] != '<' || i + 1 >= end || !char.IsLetter(_text[i + 1])) { i++; continue; }
                var tag = ReadTag(i);
                // A '<' that does not start a well-formed tag is stepped over by one character.
                if (tag is null) { i++; continue; }

                if (tag.Name == "script" || tag.Name == "style")
                {
                    var close = _text.IndexOf("</" + tag.Name, tag.End, StringComparison.OrdinalIgnoreCase);
                    var contentEnd = close < 0 ? end : close;
                    if (tag.Name == "script") result.Add((tag, contentEnd));
                    var gt = close < 0 ? -1 : _text.IndexOf('>', close);
                    i = gt < 0 ? end : gt + 1;
                    continue;
                }

                result.Add((tag, tag.End));
                i = tag.End;
            }
            return result;
        }

        /// <summary>
        /// Reads the name, lowercased, then attributes until '&gt;' or "/&gt;". It returns null
        /// when the text ends first, when another '&lt;' appears where an attribute name should
        /// start, or when a quoted value is never closed. A '&gt;' inside a quoted value does not
        /// end the tag.
        /// </summary>
        private TemplatePageExtractor.Tag? ReadTag(int start)
        {
            var limit = _text.Length;
            var i = start + 1;
            while (i < limit && (char.IsLetterOrDigit(_text[i]) || _text[i] == '-' || _text[i] == ':' || _text[i] == '_')) i++;
            var name = _text[(start + 1)..i].ToLowerInvariant();
            var attrs = new List<Attr>();

            for (; ; )
            {
                while (i < limit && char.IsWhiteSpace(_text[i])) i++;
                if (i >= limit) return null;
                if (_text[i] == '>') return new Tag(name, start, i + 1, attrs);
                if (_text[i] == '/' && i + 1 < limit && _text[i + 1] == '>') return new Tag(name, start, i + 2, attrs);
                if (_text[i] == '<') return null;

                var nameStart = i;
                while (i < limit && !char.IsWhiteSpace(_text[i]) && _text[i] is not ('<' or '=' or '>') && !(_text[i] == '/' && i + 1 < limit && _text[i + 1] == '>')) i++;
                // A character that cannot start an attribute name, such as a stray '=', is skipped
                // on its own.
                if (i == nameStart) { i++; continue; }
                var attrName = _text[nameStart..i];
                var j = i;
                while (j < limit && char.IsWhiteSpace(_text[j])) j++;
                // No '=' after the name makes it a bare attribute with no value.
                if (j >= limit || _text[j] != '=')
                {
                    attrs.Add(new Attr(attrName, null, -1));
                    continue;
                }
                j++;
                while (j < limit && char.IsWhiteSpace(_text[j])) j++;
                if (j >= limit) return null;

                if (_text[j] is '"' or '\'')
                {
                    var valueStart = j + 1;
                    // The value runs to the next identical quote; backslashes are not treated as
                    // escapes.
                    var valueEnd = _text.IndexOf(_text[j], valueStart);
                    if (valueEnd < 0) return null;
                    attrs.Add(new Attr(attrName, _text[valueStart..valueEnd], valueStart));
                    i = valueEnd + 1;
                    continue;
                }

                // Valore senza virgolette.
                var unquoteStart = j;
                while (j < limit && !char.IsWhiteSpace(_text[j]) && _text[j] != '>') j++;
                attrs.Add(new Attr(attrName, _text[unquoteStart..j], unquoteStart));
                i = j;
            }
        }

        /// <summary>
        /// A script with src becomes an import and is not scanned; a type that names neither
        /// JavaScript nor "module" is skipped. Both cases return a start of -1, which Read filters
        /// out.
        /// </summary>
        private (int Start, int End, List<InlineFunction> Functions) Script(TemplatePageExtractor.Tag tag, int contentEnd)
        {
            if (tag.Get("src") is { } src)
            {
                ImportScript(src.Trim(), tag.Start);
                return (-1, -1, null!);
            }

            var type = tag.Get("type");
            if (type is not null && !type.Contains("javascript", StringComparison.OrdinalIgnoreCase) && !string.Equals(type.Trim(), "module", StringComparison.OrdinalIgnoreCase))
                return (-1, -1, null!);

            // Functions are registered in _functions as well as returned, so calls from markup and
            // from other blocks can link to them.
            var functions = InlineFunctions(tag.End, contentEnd);
            _functions.AddRange(functions);
            return (tag.End, contentEnd, functions);
        }

        /// <summary>
        /// Finds declarations in the script content with FunctionDeclaration. The body starts at
        /// the first '{' after the match and ends at its matching brace, or at the end of the
        /// content if MatchBrace finds none.
        /// </summary>
        private List<InlineFunction> InlineFunctions(int start, int end)
        {
            var result = new List<InlineFunction>();
            var code = _text[start..end];
            foreach (System.Text.RegularExpressions.Match match in FunctionDeclaration.Matches(code))
            {
                var open = code.IndexOf('{', match.Index + match.Length);
                if (open < 0) continue;
                var close = MatchBrace(code, open);
                var name = match.Groups["name"].Value;
                var qualified = Qualify(name, LineOf(start + match.Index));
                var function = new InlineFunction
                {
                    Name = name,
                    Id = _owner.StableId("function", qualified),
                    Start = start + match.Index,
                    End = start + (close < 0 ? code.Length : close + 1),
                };
                result.Add(function);
                _script.Symbols.Add(new ScriptSymbol
                {
                    Id = function.Id,
                    Kind = "function",
                    Name = name,
                    QualifiedName = qualified,
                    LineStart = LineOf(function.Start),
                    LineEnd = LineOf(Math.Max(function.Start, function.End - 1)),
                    Signature = Collapse(code[match.Index..open]),
                    Visibility = "public",
                    ParentId = _moduleId,
                    Guard = GuardAt(function.Start),
                });
                // Every function is linked from the module, regardless of nesting.
                Edge(_moduleId, function.Id, "contains", "extracted", LineOf(function.Start));
                _page.Functions++;
            }
            return result;
        }

        // ---- Listato ------------------------------------------------------------------
        /// <summary>
        /// La chiamata è qui dove sta, tra il markup: <c>&lt;button onclick="...('x')"&gt;</c>
        /// o <c>href="javascript:..."</c>.
        /// </summary>
        private void Control(TemplatePageExtractor.Tag tag)
        {
            // A span is the value of each non-blank attribute whose name matches one of the
            // language's event patterns; call scanning later runs only inside these spans.
            var spans = tag.Attrs
                .Where(a => a.Value is not null && a.Value.Trim().Length > 0 && Rule.Events.Any(e => e.IsMatch(a.Name)))
                .Select(a => (From: a.ValueOffset, To: a.ValueOffset + a.Value!.Length))
                .ToList();

            // For href or action values starting with "javascript:", the span starts after the
            // prefix. With value "  javascript:go('a')", skip is 2 + 11 = 13 and the span begins
            // at "go".
            foreach (var attr in tag.Attrs.Where(a => a.Value is not null && (a.Name.ToLowerInvariant() is "href" or "action")))
            {
                var value = attr.Value!.TrimStart();
                if (!value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                var skip = attr.Value.Length - value.Length + "javascript:".Length;
                spans.Add((attr.ValueOffset + skip, attr.ValueOffset + attr.Value.Length));
            }

            if (spans.Count == 0)
            {
                // Un id è un contenitore dichiarato del linguaggio, dove esiste.
                if (Rule.Controls.Count > 0 && !string.IsNullOrWhiteSpace(tag.Get("id")) && Rule.Controls.All(c => tag.Get(c.Item1) is { } value && c.Item2.IsMatch(value.Trim())))
                    EnsureControl(tag);
                return;
            }

            // Every call in the tag's spans is attributed to the tag's control, and always is
            // passed as true.
            var id = EnsureControl(tag);
            foreach (var span in spans)
                JsCalls(span.From, span.To, _ => id, always: true);
        }

        /// <summary>
        /// Il contenitore è il tag che ha dichiarato qualcosa: il bottone, ma anche un
        /// campo con un id riconosciuto dal linguaggio.
        /// </summary>
        private string EnsureControl(TemplatePageExtractor.Tag tag)
        {
            // The name is the id, then the name attribute, then tag name and line, such as
            // "input@12". The guard at the tag's start is stored on the symbol and also counted in
            // GuardedControls.
            if (_controls.TryGetValue(tag.Start, out var cached)) return cached;
            var line = LineOf(tag.Start);
            var name = new[] { tag.Get("id"), tag.Get("name") }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? $"{tag.Name}@{line}";
            var qualified = Qualify(name, line);
            var control = _owner.StableId("control", qualified);
            var guard = GuardAt(tag.Start);
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = control,
                Kind = "control",
                Name = name,
                QualifiedName = qualified,
                LineStart = line,
                LineEnd = LineOf(tag.End - 1),
                Signature = Truncate(Collapse(_text[tag.Start..tag.End])),
                Visibility = "public",
                ParentId = _moduleId,
                Guard = guard,
            });
            Edge(_moduleId, control, "contains", "extracted", line);
            _page.Controls++;
            if (guard is not null) _page.GuardedControls++;
            _controls[tag.Start] = control;
            return control;
        }

        /// <summary>
        /// A recognized call belongs to the control of the tag that contains it, or to the module
        /// when it sits outside any tag; only the call sites actually added are counted.
        /// </summary>
        private void RecognizedCall(Event call)
        {
            var tag = _tags!.FirstOrDefault(t => t.Start <= call.Offset && call.Offset < t.End);
            var caller = tag is not null ? EnsureControl(tag) : _moduleId;
            var line = LineOf(call.Offset);

            var sites = _script.CallSites.Count;
            _calls.Add(caller, line, call.Callee!, null, call.Args, true, null, null);
            _page.CallSites += _script.CallSites.Count - sites;

            // Le funzioni della pagina con lo stesso nome ricevono la chiamata.
            foreach (var function in _functions.Where(f => f.Name == call.Callee && f.Id != caller))
                Edge(caller, function.Id, "calls", "extracted", line);
        }

        /// <summary>
        /// The first use of a name is qualified as path plus name, "p/a.aspx:save"; a later use
        /// gets the line appended, "p/a.aspx:save@30".
        /// </summary>
        private string Qualify(string name, int line)
        {
            // Lo stesso nome due volte nello stesso file: la seconda prende la riga.
            var qualified = _file.LogicalPath + ":" + name;
            if (_qualified.Add(qualified)) return qualified;
            qualified = qualified + "@" + line;
            _qualified.Add(qualified);
            return qualified;
        }

        /// <summary>
        /// Scans JavaScript text between two offsets for calls, skipping comments and strings.
        /// previous holds the last lone identifier, so "function foo(" and "new Foo(" are not taken
        /// as calls; whitespace keeps it, while any other character or a string clears it.
        /// </summary>
        private void JsCalls(int start, int end, Func<int, string> callerAt, bool always)
        {
            var i = start;
            string? previous = null;

            while (i < end)
            {
                var c = _text[i];
                if (c == '/' && i + 1 < end && _text[i + 1] == '/') { i = SkipTo(i, end, "\n"); continue; }
                if (c == '/' && i + 1 < end && _text[i + 1] == '*') { i = SkipTo(i + 2, end, "*/"); continue; }
                if (c is '"' or '\'' or '`') { i = SkipString(i, end); previous = null; continue; }
                if (!IsIdentStart(c)) { if (!char.IsWhiteSpace(c)) previous = null; i++; continue; }

                // Catena a punti: this.x.OnTempo.set resta intero, con l'ultimo segmento.
                var nameStart = i;
                var parts = new List<string>();
                for (; ; )
                {
                    var partStart = i;
                    while (i < end && IsIdentPart(_text[i])) i++;
                    parts.Add(_text[partStart..i]);
                    var j = i;
                    while (j < end && char.IsWhiteSpace(_text[j])) j++;
                    // The chain continues only when a dot is followed, after optional whitespace,
                    // by an identifier start, so "a . b (" gives parts a and b while "a.5" stops
                    // at a.
                    if (j >= end || _text[j] != '.' || j + 1 >= end) break;
                    var k = j + 1;
                    while (k < end && char.IsWhiteSpace(_text[k])) k++;
                    if (k >= end || !IsIdentStart(_text[k])) break;
                    i = k;
                }

                var j0 = i;
                while (j0 < end && char.IsWhiteSpace(_text[j0])) j0++;
                var callee = parts[^1];
                // The callee is the last part of the chain. For "this.x.OnTempo.set(1)", the
                // callee is "set" and the receiver is "this.x.OnTempo". Keywords that are followed
                // by '(' are excluded through NotCalls.
                if (j0 < end && _text[j0] == '(' && !NotCalls.Contains(callee) && previous is not ("function" or "new"))
                {
                    var args = Arguments(j0, end);
                    var caller = callerAt(nameStart);
                    var line = LineOf(nameStart);
                    string? receiver = parts.Count > 1 ? string.Join('.', parts.Take(parts.Count - 1)) : null;

                    var before = _script.CallSites.Count;
                    _calls.Add(caller, line, callee, receiver, args, always, null, null);
                    _page.CallSites += _script.CallSites.Count - before;

                    // Le funzioni dello stesso blocco si chiamano senza prefisso.
                    if (receiver is null)
                        foreach (var function in _functions.Where(f => f.Name == callee && f.Id != caller))
                            Edge(caller, function.Id, "calls", "extracted", LineOf(nameStart));

                    // Scanning resumes just after '(' rather than after the arguments, so calls
                    // nested inside the arguments are found too.
                    i = j0 + 1;
                    previous = null;
                }
                else
                {
                    // Only a lone identifier is remembered, so a keyword at the end of a dotted
                    // chain does not suppress the next call.
                    previous = parts.Count == 1 ? callee : null;
                }
            }
        }

        /// <summary>
        /// Splits on commas at nesting depth zero, skipping strings, and stops at the first
        /// unmatched closing bracket. "f('a', x, [1,2])" yields "a", null and null, since only
        /// plain literals keep a value.
        /// </summary>
        private List<string?> Arguments(int open, int end)
        {
            var args = new List<string?>();
            var depth = 0;
            var argStart = open + 1;
            var i = open + 1;

            while (i < end)
            {
                var c = _text[i];
                if (c is '"' or '\'' or '`') { i = SkipString(i, end); continue; }
                if (c is '(' or '[' or '{') { depth++; i++; continue; }
                if (c is ')' or ']' or '}')
                {
                    if (depth == 0)
                    {
                        // An empty call "()" yields no arguments, while "(a, )" still records a
                        // trailing null for the empty last slot.
                        if (c == ')' && (args.Count > 0 || _text[argStart..i].Trim().Length > 0))
                            args.Add(Literal(_text[argStart..i]));
                        return args;
                    }
                    depth--;
                    i++;
                    continue;
                }
                if (c == ',' && depth == 0) { args.Add(Literal(_text[argStart..i])); argStart = i + 1; }
                i++;
            }
            return args;
        }

        /// <summary>
        /// Il valore di un argomento letterale, senza virgolette; null se non è un
        /// letterale semplice o ha una parte calcolata.
        /// </summary>
        private string? Literal(string arg)
        {
            // Only a whole quoted literal survives. "'it\'s'" yields "it's"; "'a'+'b'" starts and
            // ends with a quote, but its inner text holds an unescaped quote and no escaped one,
            // so it yields null.
            var trimmed = arg.Trim();
            if (trimmed.Length < 2 || trimmed[0] is not ('"' or '\'' or '`') || trimmed[^1] != trimmed[0]) return null;
            var raw = trimmed[1..^1];
            if (raw.Contains(trimmed[0]) && !raw.Contains(@"\" + trimmed[0])) return null;
            // Il template letterale contiene espressioni: l'oggetto non è una risorsa
            // del sistema, ha una parte calcolata.
            if (trimmed[0] == '`' && raw.Contains("${")) return null;
            if (HasDirective(raw)) return null;
            return raw.Replace(@"\" + trimmed[0], trimmed[0].ToString());
        }

        /// <summary>
        /// A backslash skips the next character. A quote or apostrophe string that is never closed
        /// ends at the newline; a backtick string may span lines; the result never passes end.
        /// </summary>
        private int SkipString(int i, int end)
        {
            var quote = _text[i++];
            while (i < end)
            {
                if (_text[i] == '\\') { i += 2; continue; }
                if (_text[i] == quote) return i + 1;
                if (_text[i] == '\n' && quote != '`') return i + 1; // le stringhe JS non vanno a capo
                i++;
            }
            return end;
        }

        /// <summary>
        /// The returned position is just past the marker, or end if the marker is not found within
        /// the range.
        /// </summary>
        private int SkipTo(int i, int end, string marker)
        {
            var found = _text.IndexOf(marker, i, end - i, StringComparison.Ordinal);
            return found < 0 ? end : found + marker.Length;
        }

        /// <summary>
        /// Like MatchingBrace but on the script content, skipping line and block comments and
        /// string contents; an unterminated comment returns -1.
        /// </summary>
        private static int MatchBrace(string code, int open)
        {
            var depth = 0;
            for (var i = open; i < code.Length; i++)
            {
                var c = code[i];
                if (c == '/' && i + 1 < code.Length && code[i + 1] == '/') { var nl = code.IndexOf('\n', i); if (nl < 0) return -1; i = nl; continue; }
                if (c == '/' && i + 1 < code.Length && code[i + 1] == '*') { var e = code.IndexOf("*/", i + 2, StringComparison.Ordinal); if (e < 0) return -1; i = e + 1; continue; }
                if (c is '"' or '\'' or '`') { var q = c; i++; for (; i < code.Length && code[i] != q; i++) if (code[i] == '\\') i++; continue; }
                if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return i;
            }
            return -1;
        }

        private static bool IsIdentStart(char c) => char.IsLetter(c) || c is '$' or '_';

        private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c is '$' or '_';

        // ---- Inclusioni e script -------------------------------------------------------
        private void Include(int offset, string? arg)
        {
            _page.Includes++;
            var line = LineOf(offset);
            if (string.IsNullOrWhiteSpace(arg) || HasDirective(arg)) { _page.DynamicIncludes++; return; }
            // Surrounding quotes are removed after trimming, so "\"inc/head.ascx\"" resolves as
            // inc/head.ascx.
            var target = arg.Trim().Trim('"', '\'');
            var guard = GuardAt(offset);
            var hits = _index.Resolve(target, _file.LogicalPath);
            if (hits.Count == 0)
            {
                _page.UnresolvedIncludes.Add(target);
                Edge(_moduleId, External("page", target), "includes", "extracted", line, guard);
                return;
            }
            _page.IncludesResolved++;
            if (hits.Count > 5)
            {
                // Troppi candidati plausibili: il collegamento resta esterno e ambiguo.
                Edge(_moduleId, External("page", "?." + target), "includes", "ambiguous", line, guard);
                return;
            }
            foreach (var hit in hits)
                Edge(_moduleId, _owner.StableId("module", hit), "includes", hits.Count == 1 ? "extracted" : "ambiguous", line, guard);
        }

        /// <summary>
        /// Strips query and fragment, so "js/app.js?v=3#x" becomes "js/app.js". Only relative paths
        /// are tried against the project: URLs, protocol-relative paths and rooted paths always
        /// become external file imports.
        /// </summary>
        private void ImportScript(string src, int offset)
        {
            var line = LineOf(offset);
            if (src.Length == 0 || HasDirective(src)) return;
            // La query e il frammento servono al browser, non rinominano il file.
            var relative = src.Split('?', '#')[0].Replace('\\', '/');

            // Un file relativo del progetto, letto da un estrattore del suo linguaggio,
            // diventa il suo modulo; il resto resta esterno.
            string? resolvedTarget = null;
            string? written = null;
            if (!relative.Contains("://") && !relative.StartsWith("//") && !relative.StartsWith('/'))
            {
                var dir = Path.GetDirectoryName(_file.LogicalPath)?.Replace('\\', '/') ?? string.Empty;
                var logical = PageIndex.Normalize(dir.Length > 0 ? dir + "/" + relative : relative);
                var absolute = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_file.AbsolutePath) ?? string.Empty, relative));
                var language = logical is null ? null : CodeLanguages.ForFile(logical);
                // A script becomes a module link only when its language is read by a TreeSitter
                // extractor and the request reports that the file exists; the id is built from the
                // logical path without its extension, the way that language names its modules.
                if (language is { ExtractorKind: CodeExtractorKind.TreeSitter } && _request.Exists(new CodeSourceFile(absolute, logical)))
                {
                    var extension = language.Extensions.FirstOrDefault(e => logical!.EndsWith(e, StringComparison.OrdinalIgnoreCase));
                    var declared = extension is not null ? logical![..^extension.Length] : logical!;
                    resolvedTarget = CodeFileScope.FileId(logical!, RoslynCSharpExtractor.StableId(language.Id, "module", declared));
                    written = CodeCrossLinker.Written("file", logical!, null);
                }
            }
            Edge(_moduleId, resolvedTarget ?? External("file", relative), "imports", "extracted", line, null, written);
        }

        /// <summary>
        /// The external symbol is created the first time an id is used, so many edges to the same
        /// target share one symbol.
        /// </summary>
        private string External(string what, string name)
        {
            var id = _owner.StableId("external", what + ":" + name);
            if (_externals.Add(id)) _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = name });
            return id;
        }

        /// <summary>
        /// Self-edges and null ends are dropped. A repeated edge keeps its first line and
        /// confidence and only merges its guard: "a" then "b" gives "(a) || (b)", and any unguarded
        /// occurrence makes the edge unguarded.
        /// </summary>
        private void Edge(string? source, string? target, string relation, string confidence, int line, string? guard = null, string? written = null)
        {
            if (source is null || target is null || source == target) return;
            var key = $"{source}|{target}|{relation}";
            if (_edges.TryGetValue(key, out var prev))
            {
                // Lo stesso arco sotto guardie diverse vale sotto l'una o l'altra; se una
                // delle due manca, vale sempre.
                prev.Guard = prev.Guard is null || guard is null ? null : prev.Guard == guard ? guard : $"({prev.Guard}) || ({guard})";
                return;
            }
            var edge = new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line, Guard = guard, Written = written };
            _edges[key] = edge;
            _script.Edges.Add(edge);
        }

        private int LineOf(int offset)
        {
            int lo = 0, hi = _lineStarts.Count - 1;
            while (lo < hi)
            {
                var mid = (lo + hi + 1) / 2;
                if (_lineStarts[mid] <= offset) lo = mid; else hi = mid - 1;
            }
            return lo + 1;
        }

        /// <summary>
        /// Trims the text and collapses every run of whitespace to one space, for signatures stored
        /// on a single line.
        /// </summary>
        private static string Collapse(string s) => System.Text.RegularExpressions.Regex.Replace(s.Trim(), "\\s+", " ");

        /// <summary>
        /// Signatures longer than 200 characters are cut to 200 and end with an ellipsis.
        /// </summary>
        private static string Truncate(string s) => s.Length > MaxSignatureLength ? s[..MaxSignatureLength] + "…" : s;

        /// <summary>
        /// Words that are followed by '(' in JavaScript without being calls, such as "if (" or
        /// "typeof (".
        /// </summary>
        private static readonly HashSet<string> NotCalls = new(StringComparer.Ordinal)
        {
            "if", "for", "while", "switch", "catch", "function", "return", "typeof", "with", "do",
            "else", "new", "delete", "void", "in", "of", "instanceof",
        };

        /// <summary>
        /// Elements that never have a closing tag, so ElementEnd ends them at their own '&gt;'.
        /// </summary>
        private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
        {
            "area", "base", "br", "col", "embed", "hr", "img", "input", "link",
            "meta", "source", "track", "wbr",
        };

        /// <summary>
        /// Matches both "function name(" and assignments or properties of the form "name =
        /// function(" or "name: function other(", capturing the name being declared in either case.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FunctionDeclaration = new(
            @"\bfunction\s+(?<name>[A-Za-z_$][\w$]*)\s*\(" +
            @"|(?<name>[A-Za-z_$][\w$]*)\s*[:=]\s*function\b\s*[\w$]*\s*\(",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    }
}
