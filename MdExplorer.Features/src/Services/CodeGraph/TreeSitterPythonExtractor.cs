using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Services.CodeGraph.Grammars;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Estrattore tree-sitter per Python: produce script v3 (schema 3) con
/// moduli, classi con ereditarietà, funzioni, metodi, field e parametri.
///
/// I field vengono dagli assegnamenti: `x: Tipo = ...` in classe e
/// `self.x = ...` nei metodi; le variabili di modulo dagli assegnamenti a
/// livello di file. Le chiamate sono risolte per nome nel perimetro del
/// progetto con tre livelli di fiducia:
///   • extracted — ciò che il testo afferma (import, contenimento,
///     `self.metodo(...)` verso un metodo della stessa classe);
///   • inferred — un solo candidato nel perimetro;
///   • ambiguous — più candidati, o nessuno.
/// I simboli esterni (moduli stdlib, tipi non definiti nel progetto) diventano
/// `kind=external`, così il grafo li distingue dai nodi propri.
/// </summary>
public sealed class TreeSitterPythonExtractor : ICodeExtractor
{
    /// <summary>
    /// Candidati oltre i quali una chiamata per nome non si risolve nel
    /// perimetro: con più di cinque omonimi il nome resta un simbolo esterno.
    /// </summary>
    public const int MaxAmbiguousCandidates = 5;

    private readonly GrammarStore _store;
    private readonly Microsoft.Extensions.Logging.ILogger<TreeSitterPythonExtractor> _logger;

    /// <summary>Lingua gestita dall'estrattore e nome della grammatica scaricata.</summary>
    public string LanguageId => "python";

    /// <inheritdoc />
    public string ExtractorName => "tree-sitter-python";

    // ---------------------------------------------------------------- entry point

    public TreeSitterPythonExtractor(
        GrammarStore store,
        Microsoft.Extensions.Logging.ILogger<TreeSitterPythonExtractor> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <inheritdoc />
    public string ExtractorVersion => "2";

    /// <inheritdoc />
    public string Availability
    {
        get
        {
            // Example: an approximate size of 2048 KB is shown as "2 MB".
            var info = GrammarCatalog.ForLanguage(LanguageId);
            return _store.IsInstalled(info)
                ? "ready"
                : $"grammatica da scaricare ({info.ApproxSizeKb / 1024.0:0.#} MB)";
        }
    }

    /// <inheritdoc />
    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        // This returns before the grammar check, so a request with nothing to emit succeeds even
        // when the grammar is not installed.
        if (request.FilesToEmit.Count == 0) return result;

        var grammar = GrammarCatalog.ForLanguage(LanguageId);
        if (!_store.IsInstalled(grammar))
            throw new InvalidOperationException(
                UiText.Say(
                    $"Grammatica '{grammar.Id}' non installata in {_store.Folder}: scaricala dalla finestra «Ambiente di sviluppo».",
                    $"Grammar '{grammar.Id}' is not installed in {_store.Folder}: download it from the «Development environment» window."));

        // The language and parser are disposed when this method returns, after every tree has been
        // parsed and walked.
        using var language = new global::TreeSitter.Language(_store.PathOf(grammar), grammar.Symbol);
        using var parser = new global::TreeSitter.Parser(language);

        // 1. Parsa TUTTO il perimetro: il contesto inter-file serve a risolvere le chiamate.
        var parsed = new List<ParsedFile>();
        var read = 0;
        foreach (var file in request.AllFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Progress counts every file in the perimeter, including the ones later skipped as
            // unreadable.
            request.Report("read", ++read, request.AllFiles.Count);
            string text;
            try
            {
                text = request.ReadText(file);
            }
            catch (Exception ex)
            {
                // An unreadable file is left out of the index too, so calls to its classes and
                // functions from other files resolve as externals.
                result.Warnings.Add("file-unreadable", UiText.Say(
                    $"{file.LogicalPath}: non leggibile ({ex.Message})",
                    $"{file.LogicalPath}: cannot be read ({ex.Message})"));
                continue;
            }
            var tree = parser.Parse(text);
            if (tree is null)
            {
                result.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: tree-sitter non ha prodotto un albero", $"{file.LogicalPath}: tree-sitter produced no tree"));
                continue;
            }
            // Grammar disagreements only produce a warning. The partial tree is still indexed and
            // emitted.
            var disagreement = TreeSitterParseErrors.Describe(
                tree.RootNode, text, file.LogicalPath, grammar.DisplayName);
            if (disagreement is not null)
                result.Warnings.Add("language-rules", disagreement);
            parsed.Add(new ParsedFile(file, text, tree));
        }

        // 2. Indice del perimetro.
        var index = new PerimeterIndex();
        // The whole index must be complete before any file is emitted, because calls are resolved
        // against names defined in any file.
        foreach (var pf in parsed) index.Collect(pf);

        // 3. Emette gli script solo per i file da emettere.
        var toEmit = new HashSet<string>(
            request.FilesToEmit.Select(f => f.LogicalPath), StringComparer.Ordinal);
        var emitted = 0;
        foreach (var pf in parsed)
        {
            ct.ThrowIfCancellationRequested();
            // A file to emit that failed to read or parse is never reached, so `emitted` can end
            // below `toEmit.Count`.
            if (!toEmit.Contains(pf.File.LogicalPath)) continue;
            request.Report("emit", ++emitted, toEmit.Count);
            try
            {
                // A new emitter per file keeps the deduplication of symbols, externals and edges
                // scoped to one script.
                var emitter = new FileEmitter(this, pf, index);
                result.Scripts.Add((pf.File, emitter.Emit()));
            }
            catch (Exception ex) // un file storto non ferma il lavoro del progetto
            {
                result.Warnings.Add("file-unreadable", $"{pf.File.LogicalPath}: estrazione fallita ({ex.GetType().Name}: {ex.Message})");
                _logger?.LogWarning(ex, "[CodeGraph/tree-sitter] estrazione fallita per {File}", pf.File.LogicalPath);
            }
        }

        // Trees are disposed only after emission, because the index and the emitters read nodes
        // from them until then.
        foreach (var pf in parsed) pf.Tree.Dispose();
        return result;
    }

    /// <summary>
    /// The record owns its tree until the disposal loop at the end of Extract.
    /// </summary>
    private sealed record ParsedFile(CodeSourceFile File, string Text, global::TreeSitter.Tree Tree)
    {
        /// <summary>Nome del modulo derivato dal path del file.</summary>
        public string Module => ModuleName(File.LogicalPath);
    }

    /// <summary>
    /// Il modulo Python si identifica con il path del file senza estensione:
    /// `foo/bar.py` → `foo/bar`, `foo/__init__.py` → `foo`. Il **path** e non il
    /// nome di file, perché il nome non dice nulla di dove è nel pacchetto.
    /// </summary>
    public static string ModuleName(string projectRelativePath)
    {
        var m = projectRelativePath;
        // Example: `pkg/Mod.PY` becomes `pkg/Mod`. The suffix check ignores case, but the
        // `__init__` checks below do not.
        if (m.EndsWith(".py", StringComparison.OrdinalIgnoreCase)) m = m[..^3];
        if (m.EndsWith("/__init__", StringComparison.Ordinal)) m = m[..^"/__init__".Length];
        else if (m == "__init__") m = string.Empty;
        return m;
    }

    /// <summary>
    /// Id stabile via lo stesso derivamento dell'estrattore C# (Roslyn): i due
    /// estrattori danno a uno stesso tipo di simbolo e nome qualificato uno
    /// stesso identificativo, nello spazio della lingua `python`.
    /// </summary>
    public static string StableId(string kind, string qualifiedName)
        => RoslynCSharpExtractor.StableId("python", kind, qualifiedName);

    private static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        // This gives 64 lowercase hex characters of the UTF-8 text.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    // ------------------------------------------------------------------ albero

    /// <summary>Visita in preordine di tutti i nodi nominati del sottalbero.</summary>
    private static IEnumerable<TreeSitter.Node> Walk(TreeSitter.Node root)
    {
        var stack = new Stack<TreeSitter.Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            var children = node.NamedChildren;
            // Children are pushed in reverse so the first child is popped first, which keeps
            // source order in the preorder.
            for (var i = children.Count - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
    }

    /// <summary>Da `decorated_definition` alla definizione che avvolge; ogni altro nodo resta com'è.</summary>
    private static TreeSitter.Node Unwrap(TreeSitter.Node node)
    {
        if (node.Type != "decorated_definition") return node;
        // If no definition is found, the decorated node itself comes back, and callers that switch
        // on the type ignore it.
        return node.NamedChildren.LastOrDefault(c => c.Type is "function_definition" or "class_definition") ?? node;
    }

    /// <summary>Nomi dei decoratori: `@x` → `x`, `@x(...)` → `x`, `@a.b` → `b`.</summary>
    private static IEnumerable<string> Decorators(TreeSitter.Node maybeDecorated)
    {
        if (maybeDecorated.Type != "decorated_definition") return Enumerable.Empty<string>();
        return maybeDecorated.NamedChildren
            .Where(c => c.Type == "decorator")
            .Select(d =>
            {
                var expr = d.NamedChildren.FirstOrDefault();
                if (expr is null) return d.Text.TrimStart('@');
                // `@app.route("/")` is a call, so its callee `app.route` is examined and yields
                // `route`.
                if (expr.Type == "call") expr = expr.NamedChildren.FirstOrDefault() ?? expr;
                return expr.Type == "attribute"
                    ? expr.NamedChildren.LastOrDefault()?.Text ?? expr.Text
                    : expr.Text;
            });
    }

    private static string? NameOf(TreeSitter.Node decl)
        => decl.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text;

    /// <summary>`__init__` → constructor, `@property` / `@x.setter` → property, altrimenti method.</summary>
    private static string MethodKind(TreeSitter.Node maybeDecorated, string name)
    {
        if (name == "__init__") return "constructor";
        var decorators = Decorators(maybeDecorated).ToList();
        return decorators.Contains("property")
            || decorators.Any(d => d == "setter" || d.EndsWith(".setter", StringComparison.Ordinal))
            ? "property"
            : "method";
    }

    private static int Line(TreeSitter.Node n) => n.StartPosition.Row + 1;

    private static int EndLine(TreeSitter.Node n) => n.EndPosition.Row + 1;

    /// <summary>Intestazione della dichiarazione fino al corpo, su una riga e senza i due punti finali.</summary>
    private static string Signature(TreeSitter.Node decl)
    {
        var block = decl.NamedChildren.FirstOrDefault(c => c.Type == "block");
        var head = block is null
            ? decl.Text
            : decl.Text.Substring(0, Math.Max(0, block.StartIndex - decl.StartIndex));
        // Example: "def f(\n    a,\n    b) -> int:" becomes "def f( a, b) -> int". Math.Max guards
        // against a block that starts before the declaration.
        return string.Join(" ", head.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()))
            .Trim().TrimEnd(':').Trim();
    }

    /// <summary>I dunder sono pubblici, un nome con `_` iniziale è privato.</summary>
    private static string Visibility(string name)
    {
        // `__x` (leading only) falls through to private. Only names that both start and end with
        // `__` are public.
        if (name.StartsWith("__", StringComparison.Ordinal) && name.EndsWith("__", StringComparison.Ordinal))
            return "public";
        return name.StartsWith("_", StringComparison.Ordinal) ? "private" : "public";
    }

    /// <summary>Nomi di tipo citati in un'annotazione (`Optional[Foo]` → `Optional`, `Foo`).</summary>
    private static IEnumerable<string> TypeNames(TreeSitter.Node? typeNode)
    {
        if (typeNode is null) return Enumerable.Empty<string>();
        // Every identifier counts. `dict[str, Foo]` yields `dict`, `str` and `Foo`, and each one
        // becomes its own reference edge.
        return Walk(typeNode)
            .Where(n => n.Type == "identifier")
            .Select(n => n.Text)
            .Distinct(StringComparer.Ordinal);
    }

    // ------------------------------------------------------------- indice perimetro

    /// <summary>
    /// Tutto ciò che il perimetro di progetto espone, raccolto da TUTTI i file
    /// prima di emettere, perché una classe o una funzione sono spesso definite
    /// in un file diverso da quello che le usa.
    /// </summary>
    private sealed class PerimeterIndex
    {
        /// <summary>Path del modulo → id.</summary>
        public readonly Dictionary<string, string> Modules = new(StringComparer.Ordinal);
        /// <summary>Nome di classe → id. Il nome è quello con cui si usa nel codice; una omonimia è rara ma possibile, e allora la chiamata è ambigua.</summary>
        public readonly Dictionary<string, List<string>> ClassesByName = new(StringComparer.Ordinal);
        /// <summary>Nome di funzione di modulo → id, perché in Python la chiamata è `f()` senza prefisso.</summary>
        public readonly Dictionary<string, List<string>> FunctionsByName = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> MethodsByName = new(StringComparer.Ordinal);

        public void Collect(ParsedFile pf)
        {
            // `pkg.py` and `pkg/__init__.py` both map to `pkg` and give the same id, so the second
            // write changes nothing.
            Modules[pf.Module] = StableId("module", pf.Module);
            foreach (var node in pf.Tree.RootNode.NamedChildren)
                CollectTop(pf, Unwrap(node), null);
        }

        private void CollectTop(ParsedFile pf, TreeSitter.Node node, string? owner)
        {
            if (node.Type == "class_definition")
            {
                var name = NameOf(node);
                if (name is null) return;
                // Example: class Inner inside Outer in `pkg/a.py` gets the qualified name
                // `pkg/a:Outer.Inner`.
                var qn = pf.Module + ":" + (owner is null ? name : owner + "." + name);
                Add(ClassesByName, name, StableId("class", qn));
                var block = node.NamedChildren.FirstOrDefault(c => c.Type == "block");
                if (block is null) return;
                foreach (var child in block.NamedChildren)
                {
                    var inner = Unwrap(child);
                    if (inner.Type == "function_definition")
                    {
                        var method = NameOf(inner);
                        // The kind and qualified name here must match the ones EmitFunction passes
                        // to Declare, or the ids resolved from this index would point at symbols
                        // no script declares.
                        if (method is not null && method != "__init__")
                            Add(MethodsByName, method, StableId(MethodKind(child, method), qn + "." + method));
                    }
                    else if (inner.Type == "class_definition")
                    {
                        // A nested class passes its dotted owner path down, so its methods get
                        // `Outer.Inner.m`.
                        CollectTop(pf, inner, owner is null ? name : owner + "." + name);
                    }
                }
            }
            else if (node.Type == "function_definition" && owner is null)
            {
                var name = NameOf(node);
                if (name is not null)
                    Add(FunctionsByName, name, StableId("function", pf.Module + ":" + name));
            }
        }

        private static void Add<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<T>();
            list.Add(value);
        }
    }

    // ------------------------------------------------------------------ per file

    /// <summary>Costruisce lo script di un file: una visita dell'albero.</summary>
    private sealed class FileEmitter
    {
        private readonly TreeSitterPythonExtractor _owner;
        private readonly ParsedFile _pf;
        private readonly PerimeterIndex _index;
        private readonly string _moduleId;
        private readonly CodeScript _script = new();
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);
        /// <summary>
        /// This set is shared by Declare and by the field and variable checks, so an id seen once
        /// is never declared again in this script.
        /// </summary>
        private readonly HashSet<string> _declared = new(StringComparer.Ordinal); // stessa dichiarazione non due volte

        public FileEmitter(TreeSitterPythonExtractor owner, ParsedFile pf, PerimeterIndex index)
        {
            _owner = owner;
            _pf = pf;
            _index = index;
            _moduleId = StableId("module", pf.Module);
        }

        public CodeScript Emit()
        {
            _script.Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = _pf.File.LogicalPath,
                Language = _owner.LanguageId,
                SourceHash = Sha256(_pf.Text),
                Extractor = _owner.ExtractorName,
                ExtractorVersion = _owner.ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o"),
            };

            var root = _pf.Tree.RootNode;
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = _moduleId,
                Kind = "module",
                Name = string.IsNullOrEmpty(_pf.Module) ? "__init__" : Path.GetFileName(_pf.Module),
                QualifiedName = _pf.Module,
                LineStart = 1,
                LineEnd = EndLine(root),
                Signature = _pf.File.LogicalPath,
                Visibility = "public",
            });
            // The module id is registered before any Declare call, so nothing else can declare it
            // a second time.
            _declared.Add(_moduleId);

            // Only top-level statements are visited. Imports and assignments inside `if`, `try` or
            // function bodies produce no import edge or module variable.
            foreach (var child in root.NamedChildren)
            {
                switch (child.Type)
                {
                    case "import_statement":
                    case "import_from_statement":
                        EmitImport(child);
                        break;
                    case "class_definition":
                    case "function_definition":
                    case "decorated_definition":
                        EmitDefinition(child, _moduleId, null, null);
                        break;
                    case "expression_statement":
                        // Variabili di modulo: ogni assegnamento a un nome semplice.
                        foreach (var a in child.NamedChildren.Where(c => c.Type == "assignment"))
                            EmitModuleVariable(a);
                        break;
                    case "assignment":
                        EmitModuleVariable(child);
                        break;
                }
            }
            return _script;
        }

        /// <summary>
        /// Import: `import x.y` → `MODULE x.y` (la chiamata è `x.y.f()`,
        /// dove il ricevitore è il modulo); `from x.y import a, b` →
        /// `MODULE x.y` solo: i nomi importati valgono chiamate del modulo, e
        /// registrarli come riferimenti sarebbe moltiplicare le risoluzioni.
        /// </summary>
        private void EmitImport(TreeSitter.Node import)
        {
            var line = Line(import);
            if (import.Type == "import_statement")
            {
                foreach (var c in import.NamedChildren)
                {
                    // In `import a.b as c` the alias is ignored and the edge targets `a.b`.
                    var dotted = c.Type == "aliased_import"
                        ? c.NamedChildren.FirstOrDefault(x => x.Type == "dotted_name")
                        : c;
                    if (dotted?.Type == "dotted_name")
                        Edge(_moduleId, ResolveModule(dotted.Text, 0), "imports", "extracted", line);
                }
                return;
            }

            var src = import.NamedChildren.FirstOrDefault();
            if (src is null) return;
            var dots = 0;
            string? dotted_;
            if (src.Type == "relative_import")
            {
                // The prefix length is the number of dots: `from ..x import y` gives 2. A missing
                // prefix is treated as one dot.
                dots = src.NamedChildren.FirstOrDefault(c => c.Type == "import_prefix")?.Text.Length ?? 1;
                // `from . import y` has no dotted name, so it resolves to the package of this
                // file.
                dotted_ = src.NamedChildren.FirstOrDefault(c => c.Type == "dotted_name")?.Text ?? string.Empty;
            }
            else dotted_ = src.Text;
            Edge(_moduleId, ResolveModule(dotted_, dots), "imports", "extracted", line);
        }

        /// <summary>
        /// Un import punta a codice che vive nel progetto o al di fuori di
        /// esso. Nel perimetro diventa un nodo `kind=module` reale, così un
        /// `from foo import bar` collega due file del progetto anche quando
        /// nessuno dei due usa ancora il nome; fuori diventa un
        /// `kind=external` che il grafo distingue da quelli propri.
        ///
        /// La risoluzione è per path e non per nome: `util` e `pkg.util` sono
        /// moduli diversi anche se hanno la stessa coda, e quest'ultima non
        /// risolve nulla se nel perimetro c'è anche `pkg2.util`.
        /// </summary>
        private string? ResolveModule(string dotted, int relativeDots)
        {
            string candidate;
            if (relativeDots > 0)
            {
                // `.` = il pacchetto di questo stesso file, ogni `.` in più risale.
                var dir = Path.GetDirectoryName(_pf.File.LogicalPath)?.Replace('\\', '/') ?? string.Empty;
                var parts = dir.Length == 0 ? new List<string>() : dir.Split('/').ToList();
                // The first dot keeps the directory. Dots beyond the root stop at the root instead
                // of failing.
                for (var i = 1; i < relativeDots && parts.Count > 0; i++)
                    parts.RemoveAt(parts.Count - 1);
                if (dotted.Length > 0) parts.AddRange(dotted.Split('.'));
                candidate = string.Join("/", parts);
            }
            else
            {
                candidate = dotted.Replace('.', '/');
            }

            if (_index.Modules.TryGetValue(candidate, out var exact)) return exact;

            // Imports assoluti: il path del candidato può mancare del prefisso
            // del pacchetto (il modulo `myapp.core` vive in `src/myapp/core.py`).
            // Solo il suffisso unico conta: ambiguo → fuori perimetro.
            var bySuffix = _index.Modules.Keys
                .Where(k => k.EndsWith("/" + candidate, StringComparison.Ordinal)).ToList();
            if (bySuffix.Count == 1) return _index.Modules[bySuffix[0]];

            // Fuori dal progetto: stdlib o dipendenza. È un external, non un
            // file mancante — sopprimerlo sarebbe perdere quello che è.
            return External("module", dotted.Length == 0 ? candidate : dotted,
                dotted.Length == 0 ? Path.GetFileName(candidate) : dotted.Split('.').Last());
        }

        /// <summary>
        /// Una definizione che può stare direttamente in un modulo o in una classe:
        /// il tipo di simbolo e il padre del contenimento dipendono dal contesto.
        ///
        /// In `decorated_definition` i decoratori stanno <i>fuori</i> dalla
        /// definizione: il nodo va srotolato e i decoratori si leggono dal nodo esterno.
        /// </summary>
        private void EmitDefinition(TreeSitter.Node node, string parentId, string? ownerQn, string? ownerClass)
        {
            var inner = Unwrap(node);
            if (inner.Type == "class_definition") EmitClass(node, inner, parentId, ownerQn);
            else if (inner.Type == "function_definition") EmitFunction(node, inner, parentId, ownerQn, ownerClass);
        }

        /// <summary>Classe: ereditarietà dagli argomenti, field dagli assegnamenti.</summary>
        private void EmitClass(TreeSitter.Node wrapper, TreeSitter.Node decl, string parentId, string? ownerQn)
        {
            var name = NameOf(decl);
            if (name is null) return;
            var qn = _pf.Module + ":" + (ownerQn is null ? name : ownerQn + "." + name);
            // If the same class name is defined twice in one module, both bodies emit members
            // under the first declaration's id and lines.
            var classId = Declare(decl, "class", name, qn, Signature(decl), null, Visibility(name), parentId: parentId);
            Edge(parentId, classId, "contains", "extracted", Line(decl));

            var argList = decl.NamedChildren.FirstOrDefault(c => c.Type == "argument_list");
            if (argList is not null)
            {
                foreach (var arg in argList.NamedChildren)
                {
                    // Keyword arguments are never bases, so they produce no inherits edge.
                    if (arg.Type == "keyword_argument") continue; // metaclass=..., namespace=...
                    // `abc.ABC` yields `ABC`. Subscripts such as `Generic[T]` and calls yield null
                    // and get no edge.
                    var name2 = arg.Type == "attribute" ? arg.NamedChildren.LastOrDefault()?.Text
                        : arg.Type == "identifier" ? arg.Text
                        : null;
                    if (name2 is null) continue;
                    // With several homonymous classes, ResolveClass takes the first one and the
                    // edge is marked ambiguous.
                    Edge(classId, ResolveClass(name2), "inherits", ConfidenceOfClass(name2), Line(arg));
                }
            }

            // Corpo: i metodi sono `function_definition` direttamente dentro
            // `block`, i field sono assegnamenti.
            var block = decl.NamedChildren.FirstOrDefault(c => c.Type == "block");
            if (block is null) return;
            // classQn has no module prefix. EmitFunction and WalkBody add `module:` back, which
            // must give the same qn as `qn` here.
            var classQn = ownerQn is null ? name : ownerQn + "." + name;
            foreach (var child in block.NamedChildren)
            {
                switch (child.Type)
                {
                    case "decorated_definition":
                    case "function_definition":
                    case "class_definition":
                        // Passing `name` as ownerClass is what makes nested definitions methods
                        // instead of functions.
                        EmitDefinition(child, classId, classQn, name);
                        break;
                    case "expression_statement":
                        // `CONTATORE: ClassVar[int] = 0` è un expression_statement
                        // sotto classe: un field dichiarato in classe.
                        foreach (var a in child.NamedChildren.Where(c => c.Type == "assignment"))
                            EmitField(a, classId, qn);
                        break;
                    case "assignment":
                        EmitField(child, classId, qn);
                        break;
                }
            }
        }

        /// <summary>
        /// Field. Python dichiara i campi in tre modi: `self.x = ...` nei
        /// metodi, `x: Tipo = ...` in classe, `x: Tipo` senza valore. Tutti
        /// e tre sono `assignment` nella grammatica.
        /// </summary>
        private void EmitField(TreeSitter.Node assignment, string classId, string classQn)
        {
            var left = assignment.NamedChildren.FirstOrDefault();
            if (left is null) return;
            string? name;
            // `x = ...` and `self.x = ...` both give field `x`. Other targets, such as `a.b`,
            // tuples or subscripts, are not fields.
            if (left.Type == "identifier") name = left.Text;
            else if (left.Type == "attribute"
                && left.NamedChildren.FirstOrDefault()?.Text == "self")
                name = left.NamedChildren.LastOrDefault()?.Text;
            else return;
            if (name is null) return;

            var typeNode = assignment.NamedChildren.FirstOrDefault(c => c.Type == "type");
            var qn = classQn + "." + name;
            var id = StableId("field", qn);
            // The check comes before Declare so the contains and reference edges are not repeated.
            // Whichever declaration of `x` is visited first supplies the lines and type.
            if (_declared.Contains(id)) return; // `self.x` ripetuto in due metodi
            Declare(assignment, "field", name, qn, Signature(assignment), typeNode?.Text, Visibility(name), classId);
            Edge(classId, id, "contains", "extracted", Line(assignment));
            foreach (var t in TypeNames(typeNode)) Edge(id, ResolveClass(t), "references", ConfidenceOfClass(t), Line(assignment));
        }

        /// <summary>
        /// Variabile di modulo: ogni assegnamento a un nome semplice a livello
        /// di file, una sola volta per nome.
        /// </summary>
        private void EmitModuleVariable(TreeSitter.Node assignment)
        {
            var left = assignment.NamedChildren.FirstOrDefault();
            if (left?.Type != "identifier") return;
            var typeNode = assignment.NamedChildren.FirstOrDefault(c => c.Type == "type");
            // A module variable `pkg/a:X` cannot collide with a class field, whose qn always
            // contains the class, as in `pkg/a:C.x`.
            var qn = _pf.Module + ":" + left.Text;
            var id = StableId("field", qn);
            // A later assignment to the same name is skipped whole, including the calls in its
            // value.
            if (_declared.Contains(id)) return;
            Declare(assignment, "field", left.Text, qn, Signature(assignment), typeNode?.Text,
                Visibility(left.Text), _moduleId);
            Edge(_moduleId, id, "contains", "extracted", Line(assignment));
            // Le chiamate nel valore appartengono alla variabile.
            WalkBody(assignment, id, null, null);
        }

        /// <summary>
        /// Funzione o metodo. In Python "metodo" non è una dichiarazione
        /// diversa da "funzione": è una funzione dentro una classe, e il tipo
        /// di simbolo va attribuito dal contesto e dai decoratori:
        ///   `__init__` → constructor                 `@property` / `@x.setter` → property
        ///   qualunque altra dentro una classe → method
        ///   fuori da una classe → function
        /// `operator` non si deriva qui: i dunder (`__add__`, `__eq__`) sono
        /// nomi di metodo come gli altri in Python, e restano `method`.
        /// </summary>
        private void EmitFunction(TreeSitter.Node wrapper, TreeSitter.Node decl,
            string parentId, string? ownerQn, string? ownerClass)
        {
            var name = NameOf(decl);
            if (name is null) return;
            var inClass = ownerClass is not null;
            var decorators = Decorators(wrapper).ToList();
            var kind = inClass ? MethodKind(wrapper, name) : "function";
            var qn = _pf.Module + ":" + (ownerQn is null ? name : ownerQn + "." + name);

            var returnType = decl.NamedChildren.FirstOrDefault(c => c.Type == "type");
            // decl is the unwrapped definition, so its text starts with `async` even when
            // decorators precede it.
            var isAsync = decl.Text.StartsWith("async", StringComparison.Ordinal); // `async def`
            // Class methods are flagged static as well, though their first parameter `cls` is
            // still skipped.
            var isStatic = decorators.Contains("staticmethod") || decorators.Contains("classmethod");

            // Constructors get no return type even when `__init__` is annotated `-> None`.
            var id = Declare(decl, kind, name, qn, Signature(decl),
                kind == "constructor" ? null : returnType?.Text, Visibility(name),
                parentId, isAsync, isStatic);
            Edge(parentId, id, "contains", "extracted", Line(decl));
            foreach (var t in TypeNames(returnType)) Edge(id, ResolveClass(t), "references", ConfidenceOfClass(t), Line(decl));

            // Only staticmethod keeps its first parameter. A plain method skips `self` and a
            // classmethod skips `cls`.
            EmitParameters(decl, id, skipSelf: inClass && !decorators.Contains("staticmethod"));

            var block = decl.NamedChildren.FirstOrDefault(c => c.Type == "block");
            if (block is null) return;

            // Field dichiarati nei metodi: `self.x = ...` vale quanto le
            // annotazioni di classe.
            if (inClass)
                foreach (var a in TreeSitterPythonExtractor.Walk(block).Where(n => n.Type == "assignment"))
                {
                    var left = a.NamedChildren.FirstOrDefault();
                    if (left?.Type == "attribute"
                        && left.NamedChildren.FirstOrDefault()?.Text == "self")
                        EmitField(a, parentId, _pf.Module + ":" + ownerQn);
                }

            WalkBody(block, id, ownerQn, ownerClass);
        }

        /// <summary>
        /// Parametri. `x: int = 0` ha tutto: nome, tipo, default. `self`/`cls`
        /// in prima posizione si saltano nei metodi non statici; i tipi annotati
        /// diventano riferimenti del simbolo.
        /// </summary>
        private void EmitParameters(TreeSitter.Node decl, string ownerId, bool skipSelf)
        {
            var list = decl.NamedChildren.FirstOrDefault(c => c.Type == "parameters");
            if (list is null) return;
            var position = 0;
            // `first` tracks the first real parameter, since separators were skipped above.
            // Position advances only for emitted parameters, so the first one after `self` is 0.
            var first = true;
            foreach (var p in list.NamedChildren)
            {
                var t = p.Type;
                // `/` e `*` sono separatori, non parametri.
                if (t == "keyword_separator" || t == "positional_separator") continue;
                var firstParam = first;
                first = false;
                string? name = null, type = null, def = null, direction = "in";
                TreeSitter.Node? typeNode = null;
                switch (p.Type)
                {
                    case "identifier":
                        name = p.Text;
                        break;
                    case "typed_parameter":
                        name = p.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text
                            ?? p.NamedChildren.FirstOrDefault()?.Text; // *args / **kwargs con tipo
                        typeNode = p.NamedChildren.FirstOrDefault(c => c.Type == "type");
                        type = typeNode?.Text;
                        break;
                    case "default_parameter":
                        name = p.NamedChildren.FirstOrDefault()?.Text;
                        // The last named child is the default value expression, for example `0` in
                        // `x=0`.
                        def = p.NamedChildren.LastOrDefault()?.Text;
                        break;
                    case "typed_default_parameter":
                        name = p.NamedChildren.FirstOrDefault()?.Text;
                        typeNode = p.NamedChildren.FirstOrDefault(c => c.Type == "type");
                        type = typeNode?.Text;
                        def = p.NamedChildren.LastOrDefault()?.Text;
                        break;
                    case "list_splat_pattern": // *args
                        name = "*" + (NameOf(p) ?? p.Text.TrimStart('*'));
                        direction = "params";
                        break;
                    case "dictionary_splat_pattern": // **kwargs
                        name = "**" + (NameOf(p) ?? p.Text.TrimStart('*'));
                        direction = "params";
                        break;
                    default:
                        name = p.Text;
                        break;
                }
                if (name is null) continue;
                // `self` and `cls` are dropped only in first position. A later parameter with that
                // name is kept.
                if (firstParam && skipSelf && name is "self" or "cls") continue;

                _script.Parameters.Add(new ScriptParameter
                {
                    SymbolId = ownerId,
                    Position = position++,
                    Name = name,
                    ParameterType = type,
                    Direction = direction,
                    DefaultValue = def,
                    IsNullable = def == "None" || type is not null && type.StartsWith("Optional", StringComparison.Ordinal),
                });
                foreach (var n in TreeSitterPythonExtractor.TypeNames(typeNode)) Edge(ownerId, ResolveClass(n), "references", ConfidenceOfClass(n), Line(p));
            }
        }

        /// <summary>
        /// Chiamate nel corpo, per tutto il sottalbero (le closure
        /// annidate appartengono al simbolo esterno).
        /// </summary>
        private void WalkBody(TreeSitter.Node body, string ownerId, string? ownerQn, string? ownerClass)
        {
            foreach (var n in TreeSitterPythonExtractor.Walk(body))
            {
                // Every call in the subtree counts, including those in nested functions and
                // lambdas, and all are attributed to ownerId.
                if (n.Type != "call") continue;
                var callee = n.NamedChildren.FirstOrDefault();
                if (callee is null) continue;
                var line = Line(n);

                // `Classe(...)` è un'istanziazione se il nome è una classe del
                // perimetro; altrimenti è una chiamata a funzione di modulo.
                if (callee.Type == "identifier")
                {
                    var name = callee.Text;
                    // A class name wins over a module function with the same name, and class
                    // candidates have no cap.
                    if (_index.ClassesByName.TryGetValue(name, out var candidates))
                    {
                        // Un solo candidato: inferred; più candidati: ambiguous.
                        var conf = candidates.Count == 1 ? "inferred" : "ambiguous";
                        foreach (var to in candidates) Edge(ownerId, to, "instantiates", conf, line);
                    }
                    else if (_index.FunctionsByName.TryGetValue(name, out var funcs) && funcs.Count <= TreeSitterPythonExtractor.MaxAmbiguousCandidates)
                    {
                        var conf = funcs.Count == 1 ? "inferred" : "ambiguous";
                        foreach (var to in funcs) Edge(ownerId, to, "calls", conf, line);
                    }
                    else
                    {
                        // Example: an unknown `foo` gives an external named `foo`. Six or more
                        // `foo` functions give `?.foo`, a separate external.
                        Edge(ownerId, External("function", funcs is null ? name : "?." + name, name), "calls", "ambiguous", line);
                    }
                }
                else if (callee.Type == "attribute")
                {
                    var obj = callee.NamedChildren.FirstOrDefault();
                    var member = callee.NamedChildren.LastOrDefault(c => c.Type == "identifier")?.Text;
                    if (member is null || obj is null) continue;

                    // `self.metodo(...)` con `metodo` di questa classe → `calls` extracted; altrimenti si risolve per nome.
                    if (obj.Type == "identifier"
                        && obj.Text is "self" or "cls" && ownerQn is not null)
                    {
                        var own = StableId("method", _pf.Module + ":" + ownerQn + "." + member);
                        var ownProp = StableId("property", _pf.Module + ":" + ownerQn + "." + member);
                        if (_index.MethodsByName.TryGetValue(member, out var own2)
                            && (own2.Contains(own) || own2.Contains(ownProp)))
                        {
                            // If both a method and a property have this name, the method id is
                            // chosen.
                            Edge(ownerId, own2.Contains(own) ? own : ownProp, "calls", "extracted", line);
                            continue;
                        }
                    }
                    // `Classe.metodo(...)`: ricevitore classe unica del perimetro →
                    // `calls` verso i metodi con quel nome, senza tetto di candidati.
                    if (obj.Type == "identifier" && _index.ClassesByName.TryGetValue(obj.Text, out var owners)
                        && owners.Count == 1)
                    {
                        _index.MethodsByName.TryGetValue(member, out var onClass);
                        if (onClass is not null && onClass.Count >= 1)
                        {
                            foreach (var t in onClass)
                                Edge(ownerId, t, "calls", onClass.Count == 1 ? "inferred" : "ambiguous", line);
                            continue;
                        }
                    }
                    if (_index.MethodsByName.TryGetValue(member, out var methods) && methods.Count <= TreeSitterPythonExtractor.MaxAmbiguousCandidates)
                    {
                        var conf = methods.Count == 1 ? "inferred" : "ambiguous";
                        foreach (var t in methods) Edge(ownerId, t, "calls", conf, line);
                    }
                    else
                    {
                        // The external is named after the full callee text, such as
                        // `os.path.join`, when no method has the name, and `?.member` when there
                        // are too many candidates.
                        Edge(ownerId, External("method", methods is null ? callee.Text : "?." + member, member), "calls", "ambiguous", line);
                    }
                }
            }
        }

        /// <summary>
        /// Risolve `Nome` su una classe: il primo candidato del perimetro, altrimenti
        /// un simbolo esterno per il tipo non definito nel progetto.
        /// </summary>
        private string ResolveClass(string name)
        {
            // The first candidate is taken even when there are several. ConfidenceOfClass then
            // marks the edge ambiguous.
            if (_index.ClassesByName.TryGetValue(name, out var c) && c.Count >= 1) return c[0];
            return External("type", name, name);
        }

        /// <summary>
        /// Zero perimeter candidates give extracted, one gives inferred, more give ambiguous.
        /// </summary>
        private string ConfidenceOfClass(string name)
            => !_index.ClassesByName.TryGetValue(name, out var c) ? "extracted"
                : c.Count == 1 ? "inferred" : "ambiguous";

        /// <summary>
        /// Simbolo esterno, dichiarato una sola volta per script. `what` entra
        /// nella chiave dell'id, così un modulo e un tipo omonimi restano distinti.
        /// </summary>
        private string External(string what, string qualifiedName, string name)
        {
            // Example: module `json` and type `json` get different ids because `what` differs.
            var id = StableId("external", what + ":" + qualifiedName);
            if (_externals.Add(id))
                _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qualifiedName });
            return id;
        }

        /// <summary>Una dichiarazione, una sola volta per script.</summary>
        private string Declare(TreeSitter.Node node, string kind, string name, string qualifiedName,
            string? signature, string? returnType, string visibility,
            string? parentId, bool isAsync = false, bool isStatic = false)
        {
            var id = StableId(kind, qualifiedName);
            // A repeated declaration returns the existing id, so the first occurrence's lines and
            // signature stay.
            if (!_declared.Add(id)) return id;
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = id,
                Kind = kind,
                Name = name,
                QualifiedName = qualifiedName,
                LineStart = Line(node),
                LineEnd = EndLine(node),
                Signature = signature,
                ReturnType = returnType,
                Visibility = visibility,
                IsAsync = isAsync,
                IsStatic = isStatic,
                ParentId = parentId,
            });
            return id;
        }

        /// <summary>
        /// Arco con deduplica per sorgente+bersaglio+relazione: tiene la
        /// fiducia più alta (`extracted`, poi `inferred`, poi `ambiguous`).
        /// </summary>
        private void Edge(string? source, string? target, string relation, string confidence, int? line)
        {
            // Self-edges are dropped, so direct recursion or a class naming itself leaves no edge.
            // A null target also leaves none.
            if (source is null || target is null || source == target) return;
            var key = source + "|" + target + "|" + relation;
            if (_edges.TryGetValue(key, out var existing))
            {
                // Only a strictly higher confidence replaces the existing one, and it brings its
                // line along. On a tie the first line stays.
                if (ConfidenceRank(confidence) > ConfidenceRank(existing.Confidence))
                {
                    existing.Confidence = confidence;
                    existing.Line = line;
                }
                return;
            }
            var e = new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line };
            _edges[key] = e;
            _script.Edges.Add(e);
        }

        private static int ConfidenceRank(string confidence) => confidence switch
        {
            "extracted" => 2,
            "inferred" => 1,
            _ => 0
        };

    }
}
