using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using TreeSitter;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Estrattore Java basato su tree-sitter: la grammatica viene caricata da <c>GrammarStore</c> e il contratto
/// dello script è lo stesso dell'estrattore C#. Emette imports, extends/implements, annotazioni, chiamate,
/// <c>new</c> e firme con il testo reale del sorgente.
/// <para>
/// Il type system è PARZIALE DI PROPOSITO. Risolto sintatticamente: campi, parametri e variabili LOCALI
/// (anche <c>var</c> da costruttore), tipi degli import, catene `a().b()` fino a MaxChainDepth, ereditarietà
/// risolta contro i tipi del PROGETTO. Ciò che il parser non può decidere resta per nome con confidenza
/// <c>ambiguous</c>: nessun tipo inventato.
/// </para>
/// <para>
/// Due passate: la PRIMA raccoglie l'indice di TUTTO il progetto (ogni file, anche quelli che non si
/// emettono), la SECONDA emette gli script dei soli file richiesti, risolvendo contro l'indice completo.
/// </para>
/// </summary>
public sealed partial class TreeSitterJavaExtractor : ICodeExtractor
{
    // ────────────────────────────────────────────────────────────────────
    // Nomi stabili
    // ────────────────────────────────────────────────────────────────────
    //
    // IDENTICO a RoslynCSharpExtractor.StableId: l'id NON conosce il linguaggio, è un attributo del simbolo.

    /// <summary>Numero massimo di bersagli per una chiamata ambigua: oltre, la chiamata resta per nome senza archi verso i candidati.</summary>
    public const int MaxAmbiguousCandidates = 5;

    private readonly GrammarStore _store;
    private readonly ILogger<TreeSitterJavaExtractor> _logger;
    public string LanguageId => "java";
    public string ExtractorName => "tree-sitter-java";
    public string ExtractorVersion => "11";

    public TreeSitterJavaExtractor(GrammarStore store, ILogger<TreeSitterJavaExtractor> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>«pronto» se la grammatica Java è installata, altrimenti COSA manca (in MB): si mostra nella finestra.</summary>
    public string Availability
    {
        get
        {
            var info = GrammarCatalog.ForLanguage(LanguageId);
            // The size is shown in MB with one optional decimal: 2560 KB shows as "2.5 MB".
            return _store.IsInstalled(info) ? "ready"
                : $"grammatica da scaricare ({info.ApproxSizeKb / 1024.0:0.#} MB)";
        }
    }

    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        // With nothing to emit, the method returns before checking the grammar or parsing
        // anything.
        if (request.FilesToEmit.Count == 0) return result;

        var grammar = GrammarCatalog.ForLanguage(LanguageId);
        if (!_store.IsInstalled(grammar))
            throw new InvalidOperationException(UiText.Say(
                $"Grammatica '{grammar.Id}' non installata in {_store.Folder}: scaricala dalla finestra «Ambiente di sviluppo».",
                $"Grammar '{grammar.Id}' is not installed in {_store.Folder}: download it from the «Development environment» window."));

        // The language and the parser live until the end of Extract, because the trees they
        // produced are used in the second pass.
        using var language = new Language(_store.PathOf(grammar), grammar.Symbol);
        using var parser = new Parser(language);

        // ── Prima passata: parse + indice di TUTTO il progetto (un parse per file)
        var pfs = new List<ParsedFile>();
        var letti = 0;
        foreach (var file in request.AllFiles)
        {
            ct.ThrowIfCancellationRequested();
            request.Report("read", ++letti, request.AllFiles.Count);
            string text;
            try { text = request.ReadText(file); }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: non leggibile ({ex.Message})", $"{file.LogicalPath}: cannot be read ({ex.Message})"));
                continue;
            }
            var tree = parser.Parse(text);
            if (tree == null)
            {
                result.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: tree-sitter non ha prodotto un albero", $"{file.LogicalPath}: tree-sitter produced no tree"));
                continue;
            }
            // Errori di parse: i simboli si emettono lo stesso e l'avviso lo dice.
            var avviso = TreeSitterParseErrors.Describe(tree.RootNode, text, file.LogicalPath, grammar.DisplayName);
            if (avviso != null) result.Warnings.Add("language-rules", avviso);
            // Every file is parsed, including the ones not emitted, because the index needs all of
            // them.
            pfs.Add(new ParsedFile(file, text, tree, PackageOf(tree.RootNode)));
        }

        var index = new PerimeterIndex();
        foreach (var pf in pfs) index.Collect(pf);
        // Link may only run once every file has been collected, because supertypes are resolved
        // across files.
        index.Link();

        // ── Seconda passata: emit dei soli file richiesti, contro l'indice completo
        var emetti = new HashSet<string>(request.FilesToEmit.Select(f => f.LogicalPath), StringComparer.Ordinal);
        var emessi = 0;
        foreach (var pf in pfs)
        {
            ct.ThrowIfCancellationRequested();
            // Only the requested files are emitted, against the full index.
            if (!emetti.Contains(pf.File.LogicalPath)) continue;
            request.Report("emit", ++emessi, emetti.Count);
            // A failure while emitting one file becomes a warning, and the remaining files are
            // still emitted.
            try { result.Scripts.Add((pf.File, new FileEmitter(this, pf, index).Emit())); }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", $"{pf.File.LogicalPath}: estrazione fallita ({ex.GetType().Name}: {ex.Message})");
                _logger?.LogWarning(ex, "[CodeGraph/tree-sitter] estrazione fallita per {File}", pf.File.LogicalPath);
            }
        }

        // The trees are disposed only after both passes, because the nodes are read during emit.
        foreach (var pf in pfs) pf.Tree.Dispose();
        return result;
    }

    public static string StableId(string kind, string qualifiedName) =>
        RoslynCSharpExtractor.StableId("java", kind, qualifiedName);

    // ────────────────────────────────────────────────────────────────────
    // File e gerarchie di nodi
    // ────────────────────────────────────────────────────────────────────

    /// <summary>Un file parsato: testo, albero e package dichiarato.</summary>
    private sealed record ParsedFile(CodeSourceFile File, string Text, Tree Tree, string Package);

    private static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        // The hash is the lowercase hexadecimal SHA-256 of the UTF-8 text.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>Nome del package come appare nel sorgente, senza la parola chiave: base di ogni risoluzione di tipi.</summary>
    private static string PackageOf(Node root)
    {
        var pkg = root.NamedChildren.FirstOrDefault(c => c.Type == "package_declaration");
        // A file without a package declaration gives the empty string, so fqns become bare names.
        return pkg?.NamedChildren.FirstOrDefault(c => c.Type is "scoped_identifier" or "identifier")?.Text ?? string.Empty;
    }

    /// <summary>Tipi della piattaforma Java (JDK e Jakarta).</summary>
    private static bool IsPlatform(string fqn) =>
        fqn.StartsWith("java.", StringComparison.Ordinal) ||
        fqn.StartsWith("javax.", StringComparison.Ordinal) ||
        fqn.StartsWith("jakarta.", StringComparison.Ordinal);

    /// <summary>
    /// Forma di un metodo: numero dei parametri e se l'ultimo è varargs (`String... xs`). Serve a scegliere
    /// gli overload per numero di argomenti.
    /// </summary>
    private static (int Arity, bool Varargs) Arity(Node decl)
    {
        var pl = decl.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters");
        if (pl == null) return (0, false);
        var ps = pl.NamedChildren.Where(p => p.Type is "formal_parameter" or "spread_parameter").ToList();
        return (ps.Count, ps.Any(p => p.Type == "spread_parameter"));
    }

    private static IEnumerable<Node> Walk(Node root)
    {
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            var children = n.NamedChildren;
            // Children are pushed in reverse so they come off the stack in source order.
            for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }

    /// <summary>
    /// Forma banale di un corpo di metodo: `empty` (corpo senza istruzioni), `constant` (ritorna un letterale
    /// o una costante/enum), `getter` (solo `return x;`/`return this.x;`), `setter` (solo `x = y;`/`this.x = y;`).
    /// Assegnamenti composti e altre espressioni NON sono banali.
    /// </summary>
    internal static string? TrivialShape(Node block, out string? of)
    {
        of = null;
        // Comments are not statements; a body holding only comments is `empty`.
        var stmts = block.NamedChildren.Where(c => c.Type is not ("line_comment" or "block_comment")).ToList();
        if (stmts.Count == 0) return "empty";
        // Two or more statements are never trivial.
        if (stmts.Count != 1) return null;

        var s = stmts[0];
        if (s.Type == "return_statement")
        {
            var value = s.NamedChildren.FirstOrDefault(c => c.Type is not ("line_comment" or "block_comment"));
            if (value == null) return null;
            if (value.Type == "identifier")
            {
                of = value.Text;
                return "getter";
            }
            if (value.Type == "field_access")
            {
                // `this.x` è getter.
                var obj = value.NamedChildren.FirstOrDefault();
                var fieldName = value.NamedChildren.LastOrDefault(c => c.Type == "identifier");
                // `this.x` is a getter. A dotted chain of identifiers whose last name starts with
                // an uppercase letter, such as `Color.RED`, is a constant. Any other field access
                // is not trivial.
                if (obj?.Type == "this" && fieldName != null) { of = fieldName.Text; return "getter"; }
                // `E.A.B` catena di identificatori con ultimo nome maiuscolo = costante o enum.
                if (obj != null && obj.Type is "identifier" or "field_access" && IsNameChain(obj) && char.IsUpper(LastName(obj)[0]))
                { of = value.Text; return "constant"; }
                return null;
            }
            if (value.Type is "decimal_integer_literal" or "hex_integer_literal" or "octal_integer_literal" or "binary_integer_literal"
                or "decimal_floating_point_literal" or "hex_floating_point_literal" or "string_literal" or "character_literal"
                or "true" or "false" or "null_literal")
            { of = value.Text; return "constant"; }
            return null;
        }
        if (s.Type == "expression_statement")
        {
            var assign = s.NamedChildren.FirstOrDefault();
            // Only a plain assignment with exactly two named operands can be a setter.
            if (assign?.Type != "assignment_expression" || assign.NamedChildren.Count() != 2) return null;
            var left = assign.NamedChildren.First();
            var right = assign.NamedChildren.Last();
            // `+=` & c. non sono setter.
            if (assign.Text[left.Text.Length..^right.Text.Length].Trim() != "=") return null;
            if (right.Type != "identifier") return null;
            if (left.Type == "identifier") { of = left.Text; return "setter"; }
            if (left.Type == "field_access" && left.NamedChildren.FirstOrDefault()?.Type == "this")
            { of = left.NamedChildren.Last().Text; return "setter"; }
            return null;
        }
        return null;
    }

    /// <summary>`E` o `E.A.B`: solo identificatori separati da punto.</summary>
    private static bool IsNameChain(Node n) => n.Type == "identifier" ||
        (n.Type == "field_access" && n.NamedChildren.All(IsNameChain));
    private static string LastName(Node n) => n.Type == "identifier" ? n.Text : n.NamedChildren.Last().Text;

    private static string? NameOf(Node decl) => decl.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text;

    /// <summary>Tipi impliciti di java.lang: disponibili senza import.</summary>
    private static readonly HashSet<string> JavaLang = new(StringComparer.Ordinal)
    {
        "String", "Object", "Integer", "Long", "Double", "Float", "Boolean", "Character", "Byte", "Short", "Void", "Number",
        "Math", "System", "Exception", "RuntimeException", "Throwable", "Error", "IllegalArgumentException", "IllegalStateException",
        "NullPointerException", "UnsupportedOperationException", "Runnable", "Thread", "Iterable", "Comparable", "CharSequence",
        "StringBuilder", "StringBuffer", "Class", "Enum", "Record", "Override", "Deprecated", "SuppressWarnings",
        "FunctionalInterface", "SafeVarargs", "AutoCloseable", "Cloneable", "Runtime", "Process", "ProcessBuilder", "ClassLoader",
        "StrictMath", "ThreadLocal", "InheritableThreadLocal", "ThreadGroup", "Appendable", "Readable", "Package", "Module",
        "ModuleLayer", "StackTraceElement", "StackWalker", "SecurityManager", "ScopedValue", "InterruptedException",
        "CloneNotSupportedException", "ArithmeticException", "ArrayIndexOutOfBoundsException", "IndexOutOfBoundsException",
        "StringIndexOutOfBoundsException", "ClassCastException", "NumberFormatException", "SecurityException",
        "ClassNotFoundException", "NoSuchFieldException", "NoSuchMethodException", "IllegalAccessException",
        "InstantiationException", "ReflectiveOperationException", "NegativeArraySizeException", "ArrayStoreException",
        "IllegalMonitorStateException", "EnumConstantNotPresentException", "TypeNotPresentException", "StackOverflowError",
        "OutOfMemoryError", "AssertionError", "LinkageError", "VirtualMachineError", "InternalError", "NoClassDefFoundError",
        "ExceptionInInitializerError", "UnsatisfiedLinkError", "IncompatibleClassChangeError",
    };

    private static readonly string[] TypeDeclarations =
        ["class_declaration", "interface_declaration", "enum_declaration", "record_declaration", "annotation_type_declaration"];

    /// <summary>Corpo di un tipo, di un metodo o di un costruttore.</summary>
    private static Node? BodyOf(Node decl) => decl.NamedChildren.FirstOrDefault(c =>
        c.Type is "class_body" or "interface_body" or "enum_body" or "annotation_type_body" or "block" or "constructor_body");

    private static IEnumerable<string> Annotations(Node decl)
    {
        var mods = decl.NamedChildren.FirstOrDefault(c => c.Type == "modifiers");
        return mods?.NamedChildren.Where(c => c.Type is "marker_annotation" or "annotation")
                .Select(a => a.NamedChildren.FirstOrDefault(c => c.Type is "identifier" or "scoped_identifier")
                    ?.Text.Split('.').Last())
                .Where(a => a != null)!
            ?? Enumerable.Empty<string>();
    }

    private static string KindOf(Node decl)
    {
        // La forma del tipo decide per interfacce, enum e record; per le classi decide il ruolo dichiarato
        // dalla prima annotazione riconosciuta, altrimenti `class`.
        switch (decl.Type)
        {
            case "interface_declaration" or "annotation_type_declaration": return "interface";
            case "enum_declaration": return "enum";
            case "record_declaration": return "record";
        }
        foreach (var a in Annotations(decl))
            switch (a)
            {
                case "Service" or "Repository": return "service";
                case "Component" or "Controller" or "RestController": return "component";
            }
        return "class";
    }

    private static string Visibility(Node decl)
    {
        var mods = decl.NamedChildren.FirstOrDefault(c => c.Type == "modifiers")?.Text ?? string.Empty;
        var toks = mods.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (toks.Contains("public")) return "public";
        if (toks.Contains("private")) return "private";
        if (toks.Contains("protected")) return "protected";
        // Interface members without an access modifier are reported as `public`, whatever they
        // are.
        if (decl.Parent?.Type == "interface_body") return "public";   // costume Java: campi/metodi di interfaccia sono public
        return "package";
    }

    private static bool HasModifier(Node decl, string modifier)
    {
        var mods = decl.NamedChildren.FirstOrDefault(c => c.Type == "modifiers")?.Text ?? string.Empty;
        var toks = mods.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        return toks.Contains(modifier);
    }

    private static int Line(Node n) => n.StartPosition.Row + 1;     // tree-sitter: 0-based → 1-based

    /// <summary>Valore letterale di un nodo se è una STRINGA SEMPLICE (`"abc"`); mai le stringhe a blocchi.</summary>
    private static string? StringValue(Node n) =>
        n.Type == "string_literal" && n.Text.Length >= 2 && !n.Text.StartsWith("\"\"\"", StringComparison.Ordinal)
            ? n.Text[1..^1] : null;
    private static int EndLine(Node n) => n.EndPosition.Row + 1;

    private static string Signature(Node decl)
    {
        var body = BodyOf(decl);
        // The signature is the text before the body, joined onto one line, with a trailing `{` or
        // `;` removed. Example: `public int f(int a) {` gives "public int f(int a)". Math.Max
        // guards against a negative length.
        var head = body == null ? decl.Text : decl.Text[..Math.Max(0, body.StartIndex - decl.StartIndex)];
        return string.Join(" ", head.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim())).Trim().TrimEnd('{', ';').Trim();
    }

    /// <summary>Nodo-tipo, anche generico o array: <c>List&lt;Stato&gt;</c>, <c>int[]</c>, <c>Map.Entry</c>.</summary>
    private static bool IsTypeNode(Node n) => n.Type is
        "type_identifier" or "generic_type" or "boolean_type" or "integral_type" or "floating_point_type"
        or "void_type" or "array_type" or "scoped_type_identifier";

    /// <summary>Tipo di RITORNO del metodo: il nodo-tipo prima del nome (i costruttori non ne hanno).</summary>
    private static Node? ReturnTypeOf(Node method)
    {
        // Parameter types come after the name, so the first type node before the name is the
        // return type.
        var name = method.NamedChildren.FirstOrDefault(c => c.Type == "identifier");
        // i tipi dei PARAMETRI vengono dopo il nome: il primo nodo-tipo prima è il ritorno.
        return method.NamedChildren.FirstOrDefault(c => IsTypeNode(c) && (name == null || c.StartIndex < name.StartIndex));
    }

    /// <summary>
    /// Firma COMPLETA per l'id: `(String, int)` invece del solo arity, così due metodi omonimi con tipi
    /// diversi (`find(Long)` e `find(String)`) restano distinti.
    /// </summary>
    private static string ParameterTypeList(Node decl)
    {
        var pl = decl.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters");
        if (pl == null) return "()";
        var csv = string.Join(", ", pl.NamedChildren.Where(p => p.Type is "formal_parameter" or "spread_parameter")
            .Select(p => (p.NamedChildren.FirstOrDefault(IsTypeNode)?.Text ?? "?") + (p.Type == "spread_parameter" ? "..." : "")));
        return "(" + csv + ")";
    }

    /// <summary>Parametri di tipo dichiarati (`class A&lt;T, U&gt;`, `&lt;T&gt; T a()`), nell'ordine di scrittura.</summary>
    private static IEnumerable<string> TypeParamsOf(Node decl)
    {
        var tps = decl.NamedChildren.FirstOrDefault(c => c.Type == "type_parameters");
        return tps?.NamedChildren.Where(c => c.Type == "type_parameter")
                .Select(c => c.NamedChildren.FirstOrDefault(x => x.Type is "type_identifier" or "identifier")?.Text)
                .Where(n => n != null)!
            ?? Enumerable.Empty<string>();
    }

    /// <summary>Nomi semplici di tutti i tipi citati in un nodo-tipo (anche dentro i generici), senza ripetizioni.</summary>
    private static IEnumerable<string> TypeNames(Node? typeNode) =>
        typeNode == null
            ? Enumerable.Empty<string>()
            : Walk(typeNode).Where(n => n.Type == "type_identifier").Select(n => n.Text).Distinct(StringComparer.Ordinal);

    // ────────────────────────────────────────────────────────────────────
    // Contesto di un file + numeri generici di un tipo
    // ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Contesto di un file: il package, i tipi dichiarati e le dichiarazioni `import` in forma utilizzabile
    /// per i resolver — i non-statici per nome semplice, gli statici SINGOLI per membro, gli statici-wildcard
    /// per tipo — più gli archi di import con la loro riga.
    /// </summary>
    private sealed class FileContext
    {
        public string Package = string.Empty;
        public readonly Dictionary<string, string> FileTypes = new(StringComparer.Ordinal);   // tipi DICHIARATI nel file: simple → fqn (anche annidati)
        public readonly Dictionary<string, string> Imports = new(StringComparer.Ordinal);     // simple → fqn
        public readonly List<string> WildcardPackages = [];
        public readonly Dictionary<string, string> StaticImports = new(StringComparer.Ordinal);  // membro → tipo
        public readonly List<string> StaticWildcards = [];                                       // tipi con `import static X.*`
        public readonly List<(string Target, int Line)> ImportEdges = [];

        public static FileContext Of(Node root, string package)
        {
            var ctx = new FileContext { Package = package };
            foreach (var imp in root.NamedChildren.Where(c => c.Type == "import_declaration"))
            {
                var path = imp.NamedChildren.FirstOrDefault(c => c.Type is "scoped_identifier" or "identifier")?.Text;
                if (path == null) continue;
                var wildcard = imp.NamedChildren.Any(c => c.Type == "asterisk");
                if (imp.Text.StartsWith("import static", StringComparison.Ordinal))
                {
                    if (wildcard)
                    {
                        ctx.StaticWildcards.Add(path);
                        ctx.ImportEdges.Add((path, Line(imp)));
                    }
                    else
                    {
                        var lastDot = path.LastIndexOf('.');
                        // A static import without a dot is ignored.
                        if (lastDot > 0)
                        {
                            // `import static a.b.C.m;` maps `m` to `a.b.C`, and the import edge
                            // points at `a.b.C`.
                            ctx.StaticImports[path[(lastDot + 1)..]] = path[..lastDot];
                            ctx.ImportEdges.Add((path[..lastDot], Line(imp)));   // il file usa il tipo dell'import statico
                        }
                    }
                }
                else if (wildcard) ctx.WildcardPackages.Add(path);
                else
                {
                    // A later import with the same simple name replaces an earlier one. A
                    // non-static wildcard records only its package and adds no import edge.
                    ctx.Imports[path.Split('.').Last()] = path;
                    ctx.ImportEdges.Add((path, Line(imp)));
                }
            }
            // Tipi DICHIARATI nel file: `new Inner()` senza import è un tipo definito qui, annidati compresi (`A.Inner`).
            foreach (var t in root.NamedChildren.Where(c => TypeDeclarations.Contains(c.Type)))
                ctx.CollectFileTypes(t, null);
            return ctx;
        }

        private void CollectFileTypes(Node decl, string? outerFqn)
        {
            var name = NameOf(decl);
            if (name == null) return;
            var fqn = outerFqn != null ? outerFqn + "." + name : Package.Length == 0 ? name : Package + "." + name;
            FileTypes[name] = fqn;
            var body = BodyOf(decl);
            if (body != null) foreach (var c in body.NamedChildren.Where(c => TypeDeclarations.Contains(c.Type))) CollectFileTypes(c, fqn);
        }
    }

    /// <summary>
    /// Tipo di un punto del sorgente: PROJECT ha gli fqn del progetto, EXTERNAL è una libreria risolta per
    /// nome, PLATFORM è JDK/linguaggio (nessun arco nel grafo), UNKNOWN non si sa dire: la chiamata resta per nome.
    /// </summary>
    private sealed record TypeRef(TypeRefKind Kind, IReadOnlyList<string> Fqns, string Confidence, IReadOnlyList<string>? Args = null, FileContext? ArgsCtx = null, bool IsArray = false)
    {
        public static readonly TypeRef Unknown = new(TypeRefKind.Unknown, [], "ambiguous");
        public static readonly TypeRef Platform = new(TypeRefKind.Platform, [], "extracted");
        public static readonly TypeRef LibraryValue = new(TypeRefKind.External, ["?"], "inferred");

        /// <summary>Nome del tipo di piattaforma (senza generici): ciò che decide le chiamate.</summary>
        public string? PlatformName => Kind == TypeRefKind.Platform && Fqns.Count > 0 ? Fqns[0] : null;
    }

    private enum TypeRefKind
    {
        Project = 0,
        External = 1,
        Platform = 2,
        Unknown = 3,
    }

    /// <summary>Metodo o costruttore di un tipo-progetto con la SUA forma.</summary>
    private sealed record MethodEntry(string Id, int Arity, bool Varargs, string? ReturnText = null, string? OwnerFqn = null, IReadOnlyCollection<string>? TypeParams = null);

    /// <summary>Tipo di progetto con i suoi generici: `Box&lt;Cane&gt; extends Contenitore&lt;Cane&gt;`.</summary>
    private sealed class TypeInfo
    {
        public string Fqn = null!, Id = null!;
        public bool IsInterface;
        public FileContext Ctx = null!;
        public readonly List<string> SuperTexts = [];                 // testi dei tipi super (non risolti), generici compresi
        public List<TypeRef> Supers = [];                             // risolti in Link
        public List<string> TypeParams = [];                          // `class A<T, U>` → ["T","U"], posizionali
        public readonly Dictionary<string, string> FieldTypes = new(StringComparer.Ordinal);  // campi, enum constant e parametri del record → testo del tipo
    }

    /// <summary>
    /// Tutto il progetto raccolto PRIMA dell'emit: dopo Collect+Link il resolver conosce tipi, metodi,
    /// costruttori e gerarchie di TUTTI i file, non solo di quelli che emette.
    /// </summary>
    private sealed class PerimeterIndex
    {
        /// <summary>Antenato segnaposto: la ricerca ha lasciato il progetto verso un supertipo di piattaforma.</summary>
        public const string PlatformAncestor = "<piattaforma>";
        private readonly Dictionary<ParsedFile, FileContext> _contexts = new();
        public FileContext ContextOf(ParsedFile pf) => _contexts[pf];
        public readonly Dictionary<string, string> TypesByFqn = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<(string Id, string Fqn)>> TypesByName = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> MethodsByName = new(StringComparer.Ordinal);           // union, per i nomi ignoti
        public readonly Dictionary<string, Dictionary<string, List<MethodEntry>>> MethodsByOwner = new(StringComparer.Ordinal);  // owner → nome → overload
        public readonly Dictionary<string, List<MethodEntry>> CtorsByOwner = new(StringComparer.Ordinal);   // owner → costruttori
        public readonly Dictionary<string, TypeInfo> Types = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> Implementors = new(StringComparer.Ordinal);  // base/interfaccia → sottotipi

        public void Collect(ParsedFile pf)
        {
            var ctx = FileContext.Of(pf.Tree.RootNode, pf.Package);
            _contexts[pf] = ctx;
            foreach (var type in pf.Tree.RootNode.NamedChildren)
                if (TypeDeclarations.Contains(type.Type)) CollectType(pf, ctx, type, null);
        }

        private void CollectType(ParsedFile pf, FileContext ctx, Node decl, string? outerFqn)
        {
            var name = NameOf(decl);
            if (name == null) return;
            // Example: package `a.b`, class `Outer` with nested `Inner` gives `a.b.Outer.Inner`.
            // With no package declaration, the bare name is used.
            var fqn = outerFqn != null ? outerFqn + "." + name : pf.Package.Length == 0 ? name : pf.Package + "." + name;
            var kind = KindOf(decl);
            var id = StableId(kind, fqn);
            TypesByFqn[fqn] = id;
            // The same simple name in several packages collects several entries; Resolve later
            // reports such a name as ambiguous.
            if (!TypesByName.TryGetValue(name, out var all)) TypesByName[name] = all = [];
            all.Add((id, fqn));
            var info = new TypeInfo { Fqn = fqn, Id = id, IsInterface = kind == "interface", Ctx = ctx };
            info.TypeParams = TypeParamsOf(decl).ToList();
            // Nested types also see the generics of their enclosing type. The outer TypeInfo is
            // stored in Types before its members are walked, so this lookup finds it. The nested
            // type's own parameters come first, and duplicates are skipped.
            if (outerFqn != null && Types.TryGetValue(outerFqn, out var outerInfo))
                info.TypeParams.AddRange(outerInfo.TypeParams.Where(t => !info.TypeParams.Contains(t)));   // classi annidate nei generici di chi le tiene
            Types[fqn] = info;

            // `extends`/`implements` portano i GENERICI (`extends Contenitore<Cane>`): testo = testo del sorgente.
            var superclass = decl.NamedChildren.FirstOrDefault(c => c.Type == "superclass")
                ?.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
            if (superclass != null) info.SuperTexts.Add(superclass);
            foreach (var iface in decl.NamedChildren.Where(c => c.Type is "super_interfaces" or "extends_interfaces"))
                foreach (var t in (iface.NamedChildren.FirstOrDefault(c => c.Type == "type_list") ?? iface).NamedChildren.Where(IsTypeNode))
                    info.SuperTexts.Add(t.Text);

            // parametri canonici del record: sono anche i suoi campi
            if (decl.Type == "record_declaration")
                foreach (var p in decl.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters")
                         ?.NamedChildren.Where(c => c.Type == "formal_parameter") ?? [])
                {
                    var pname = NameOf(p);
                    var ptype = p.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                    if (pname != null && ptype != null) info.FieldTypes[pname] = ptype;
                }

            var body = BodyOf(decl);
            if (body == null) return;
            foreach (var member in body.NamedChildren.SelectMany(c => c.Type == "enum_body_declarations" ? c.NamedChildren : [c]))
            {
                if (member.Type == "enum_constant")
                {
                    var en = NameOf(member);
                    // The stored text is the enum's simple name. It is resolved later in this
                    // file's context, where FileTypes contains it.
                    if (en != null) info.FieldTypes[en] = name;   // la costante ha il tipo dell'enum
                    continue;
                }
                if (member.Type == "method_declaration")
                {
                    var mn = NameOf(member);
                    if (mn == null) continue;
                    // The id includes the parameter type list, e.g. `a.b.Repo.find(Long)`, so
                    // overloads get separate ids. MethodsByName gathers every overload of a name
                    // across all project types.
                    var mid = StableId("method", fqn + "." + mn + ParameterTypeList(member));
                    if (!MethodsByName.TryGetValue(mn, out var gathered)) MethodsByName[mn] = gathered = [];
                    gathered.Add(mid);
                    if (!MethodsByOwner.TryGetValue(fqn, out var byName)) MethodsByOwner[fqn] = byName = new(StringComparer.Ordinal);
                    if (!byName.TryGetValue(mn, out var overloads)) byName[mn] = overloads = [];
                    var (arity, varargs) = Arity(member);
                    // The return text is the declared return, or the single concrete type that
                    // every `return new X()` creates. Type and method generics are kept together
                    // so ReturnOf can recognise parameters.
                    overloads.Add(new MethodEntry(mid, arity, varargs,
                        FileEmitter.Concrete(ReturnTypeOf(member)?.Text, FileEmitter.CreatedByEveryReturn(member)), fqn,
                        info.TypeParams.Concat(TypeParamsOf(member)).ToHashSet(StringComparer.Ordinal)));   // generici del tipo + del metodo
                    continue;
                }
                if (member.Type == "constructor_declaration")
                {
                    var cn = NameOf(member);
                    if (cn == null) continue;
                    if (!CtorsByOwner.TryGetValue(fqn, out var ctors)) CtorsByOwner[fqn] = ctors = [];
                    var (ca, cv) = Arity(member);
                    ctors.Add(new MethodEntry(StableId("constructor", fqn + "." + cn + ParameterTypeList(member)), ca, cv, null, fqn));   // ogni overload ha il SUO id e la sua arity
                    continue;
                }
                if (member.Type is "field_declaration" or "constant_declaration")
                {
                    var fType = member.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                    if (fType != null)
                        foreach (var v in member.NamedChildren.Where(c => c.Type == "variable_declarator"))
                        {
                            // Each declarator stores the declared type, replaced by the type its
                            // own initializer creates when that differs (see Concrete), plus `[]`
                            // for the C-style `Foo a[]`.
                            var fName = NameOf(v);
                            // forma concreta del valore iniziale (`private State state = new Draft()`), vedi Concrete
                            if (fName != null) info.FieldTypes[fName] = FileEmitter.Concrete(fType, v.NamedChildren.FirstOrDefault(c => c.Type == "object_creation_expression")?.NamedChildren.FirstOrDefault(IsTypeNode)?.Text) + (v.NamedChildren.Any(c => c.Type == "dimensions") ? "[]" : "");   // `Foo a[]` è un array
                        }
                    continue;
                }
                if (TypeDeclarations.Contains(member.Type)) CollectType(pf, ctx, member, fqn);
            }
        }

        /// <summary>Passata 2: risolve le catene `extends`/`implements` e costruisce l'indice dei sottotipi.</summary>
        public void Link()
        {
            foreach (var info in Types.Values)
            {
                // Supertypes that resolve to Unknown, such as a type parameter, are dropped here,
                // so hierarchy searches never see them.
                info.Supers = info.SuperTexts.Select(t => ResolveText(info.Ctx, t, info.TypeParams))
                    .Where(r => r.Kind != TypeRefKind.Unknown).ToList();
                foreach (var sup in info.Supers.Where(r => r.Kind == TypeRefKind.Project))
                    foreach (var fqn in sup.Fqns)   // un nome ambiguo allarga su tutti i candidati
                    {
                        // A supertype name with several candidates registers this type as a
                        // subtype of every candidate.
                        if (!Implementors.TryGetValue(fqn, out var subs)) Implementors[fqn] = subs = [];
                        subs.Add(info.Fqn);
                    }
            }
        }

        // ── Resolver: simple + FileContext → tipi

        public TypeRef Resolve(FileContext ctx, string simple)
        {
            if (string.IsNullOrEmpty(simple)) return TypeRef.Unknown;
            // The lookup order is: types declared in this file, single-type imports, same package,
            // implicit java.lang, project types under wildcard imports, any project type with that
            // simple name, then library guesses. The same package is tried before java.lang, so a
            // project type named like a java.lang type in the same package wins.
            if (ctx.FileTypes.TryGetValue(simple, out var fileLocal)) return Project(fileLocal, "extracted");   // stesso file, nessun import
            if (ctx.Imports.TryGetValue(simple, out var imported))
            {
                if (TypesByFqn.ContainsKey(imported)) return Project(imported, "extracted");
                // An import that is not a project type is a library type, unless its package
                // starts with java, javax or jakarta.
                if (!IsPlatform(imported)) return new TypeRef(TypeRefKind.External, [imported], "extracted");
                return TypeRef.Platform;
            }
            var samePackage = ctx.Package.Length == 0 ? simple : ctx.Package + "." + simple;
            if (TypesByFqn.ContainsKey(samePackage)) return Project(samePackage, "extracted");
            if (JavaLang.Contains(simple)) return TypeRef.Platform;                                     // java.lang implicito
            var hitP = ctx.WildcardPackages.Select(p => p + "." + simple).Where(TypesByFqn.ContainsKey).ToList();
            // A name found under more than one wildcard package is kept with every candidate and
            // marked ambiguous.
            if (hitP.Count > 0) return new TypeRef(TypeRefKind.Project, hitP, hitP.Count == 1 ? "extracted" : "ambiguous");
            // A project type found only by its simple name, with no import, is `inferred` when
            // there is a single candidate and `ambiguous` otherwise.
            if (TypesByName.TryGetValue(simple, out var any))
                return new TypeRef(TypeRefKind.Project, any.Select(x => x.Fqn).ToList(), any.Count == 1 ? "inferred" : "ambiguous");
            // When no project type matches, a non-platform wildcard package is where the name most
            // likely lives.
            var hitN = ctx.WildcardPackages.Where(p => !IsPlatform(p)).ToList();   // import * presenti ma nessun match nel progetto: tipo di libreria
            // When every wildcard import is a platform package, the name is treated as a JDK type.
            if (hitN.Count == 0 && ctx.WildcardPackages.Count > 0) return TypeRef.Platform;             // import * di java.* : tipo JDK
            if (hitN.Count == 1) return new TypeRef(TypeRefKind.External, [hitN[0] + "." + simple], "inferred");
            // With several library wildcards the package cannot be chosen, so the fqn becomes
            // `?.Name`. Callers test for this `?.` prefix.
            if (hitN.Count > 1) return new TypeRef(TypeRefKind.External, ["?." + simple], "ambiguous");
            // When no import explains the name, it is taken as a library type in the same package,
            // e.g. `a.b.Helper`.
            return new TypeRef(TypeRefKind.External, [samePackage], "inferred");                         // default: libreria nello stesso package
        }

        private static TypeRef Project(string fqn, string confidence) => new(TypeRefKind.Project, [fqn], confidence);

        /// <summary>
        /// Risolve il testo di un tipo, generici compresi: gli argomenti restano come testo insieme al contesto
        /// del file che li ha scritti, così `List&lt;Stato&gt;` risolve `Stato` nel file giusto.
        /// </summary>
        public TypeRef ResolveText(FileContext ctx, string? text, IEnumerable<string>? typeParams = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return TypeRef.Unknown;
            var t = text.Trim();
            var isArray = false;
            // Every array suffix is stripped: `int[][]` becomes `int` with IsArray set.
            while (t.EndsWith("[]", StringComparison.Ordinal)) { t = t[..^2].TrimEnd(); isArray = true; }
            if (t.EndsWith("...", StringComparison.Ordinal)) { t = t[..^3].TrimEnd(); isArray = true; }       // `String... xs` in un parametro è un array
            var lt = t.IndexOf('<');
            var head = (lt < 0 ? t : t[..lt]).Trim();
            var args = lt < 0 ? (IReadOnlyList<string>)[] : SplitTypeArgs(t[lt..]);
            // The text may carry modifiers or annotations before the type; only its last word is
            // kept.
            head = head.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? head;   // `public List<X>` → basta `List`
            // A type parameter has no known type, so the result is Unknown.
            if (typeParams != null && typeParams.Contains(head)) return TypeRef.Unknown;   // parametro di tipo (`T`, `E`): niente tipo noto
            if (head is "var" or "void") return TypeRef.Unknown;
            // A lowercase head without dots is treated as a primitive such as `int` or `boolean`.
            if (head.Length > 0 && char.IsLower(head[0]) && !head.Contains('.')) return new TypeRef(TypeRefKind.Platform, [head], "extracted", IsArray: isArray);   // un tipo minuscolo è primitivo: piattaforma
            TypeRef resolved;
            if (head.Contains('.'))
            {
                if (TypesByFqn.ContainsKey(head)) resolved = Project(head, "extracted");
                else
                {
                    // For a qualified head such as `Outer.Inner`, the first segment is resolved
                    // and the rest is appended. With `Outer` in project package `a.b`, this gives
                    // `a.b.Outer.Inner`, which is kept only if it is indexed.
                    var first = head[..head.IndexOf('.')];
                    var root = Resolve(ctx, first);
                    var prefixed = root.Kind == TypeRefKind.Project
                        ? root.Fqns.Select(f => f + head[first.Length..]).Where(TypesByFqn.ContainsKey).ToList() : null;
                    resolved = prefixed is { Count: > 0 } ? new TypeRef(TypeRefKind.Project, prefixed, root.Confidence)
                        : root.Kind == TypeRefKind.Platform || IsPlatform(head) ? new TypeRef(TypeRefKind.Platform, [head], "extracted")
                        : root.Kind == TypeRefKind.External ? new TypeRef(TypeRefKind.External, [root.Fqns[0] + head[first.Length..]], root.Confidence)
                        : TypeRef.Unknown;
                }
            }
            else
            {
                resolved = Resolve(ctx, head);
                // A platform result keeps the written head (e.g. `HashMap`) so that PlatformName
                // can drive PlatformResult.
                if (resolved.Kind == TypeRefKind.Platform) resolved = new TypeRef(TypeRefKind.Platform, [head], "extracted");
            }
            // Type arguments stay as text together with the resolving file's context; they are
            // resolved only when a call needs them.
            return resolved with { Args = args, ArgsCtx = ctx, IsArray = isArray };
        }

        /// <summary>
        /// Gli argomenti di un `&lt;...&gt;` COMPLETO (`Map&lt;K, List&lt;Stato&gt;&gt;` → `K`, `List&lt;Stato&gt;`): i generici annidati restano interi.
        /// </summary>
        private static IReadOnlyList<string> SplitTypeArgs(string angle)   // angle comincia al primo '<'
        {
            var parts = new List<string>();
            var depth = 0;
            var start = 1;
            for (var i = 0; i < angle.Length; i++)
                switch (angle[i])
                {
                    case '<': depth++; break;
                    // The bracket that closes the outer `<` adds the last argument and ends the
                    // scan by moving `i` past the end. `start` begins at 1 to skip the opening
                    // `<`. Example: `<K, List<Stato>>` gives "K" and " List<Stato>", trimmed
                    // below.
                    case '>': if (--depth == 0) { parts.Add(angle[start..i]); i = angle.Length; } break;
                    case ',' when depth == 1: parts.Add(angle[start..i]); start = i + 1; break;
                }
            return parts.Select(a =>
            {
                a = a.Trim();
                // Only `? extends X` keeps its bound. A bare `?` and `? super X` both become
                // `Object`. The offset 8 is the length of "extends ".
                if (!a.StartsWith("?", StringComparison.Ordinal)) return a;   // `? extends Cane` → `Cane`
                var ex = a.IndexOf("extends ", StringComparison.Ordinal);
                return ex < 0 ? "Object" : a[(ex + 8)..].Trim();
            }).ToList();
        }

        // ── Ricerca con ereditarietà

        /// <summary>
        /// Cerca `name` partendo dal tipo e risalendo i supertipi del progetto; si ferma al PRIMO tipo che lo
        /// dichiara. Se nessuno lo dichiara, <c>externalAncestor</c> dice se la gerarchia esce dal progetto
        /// (supertipo di libreria, o <see cref="PlatformAncestor"/> per la piattaforma).
        /// </summary>
        public List<MethodEntry>? FindMethod(string fqn, string name, int argc, out string? externalAncestor, bool skipSelf = false)
        {
            externalAncestor = null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            // With skipSelf, the type is marked as seen up front, so even a cycle cannot bring it
            // back.
            if (skipSelf)   // `super.`: solo i supertipi, mai il tipo stesso
            {
                seen.Add(fqn);
                foreach (var s in SupersOf(fqn, ref externalAncestor)) queue.Enqueue(s);
            }
            else queue.Enqueue(fqn);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                // Cyclic hierarchies end here instead of looping.
                if (!seen.Add(t)) continue;   // già visitato: niente cicli
                if (MethodsByOwner.TryGetValue(t, out var byName) && byName.TryGetValue(name, out var ms) && ms.Count > 0)
                    return ByArity(ms, argc);
                foreach (var s in SupersOf(t, ref externalAncestor)) queue.Enqueue(s);
            }
            return null;
        }

        /// <summary>I supertipi del progetto di un tipo; annota il primo antenato esterno o di piattaforma.</summary>
        private IEnumerable<string> SupersOf(string fqn, ref string? externalAncestor)
        {
            if (!Types.TryGetValue(fqn, out var info)) return [];
            var ext = info.Supers.FirstOrDefault(r => r.Kind == TypeRefKind.External);
            // Only the first ancestor found is kept. On the same type, a library supertype takes
            // precedence over a platform one.
            if (externalAncestor == null && ext != null) externalAncestor = ext.Fqns[0];
            if (externalAncestor == null && info.Supers.Any(r => r.Kind == TypeRefKind.Platform)) externalAncestor = PlatformAncestor;
            return info.Supers.Where(r => r.Kind == TypeRefKind.Project).SelectMany(r => r.Fqns);
        }

        /// <summary>
        /// Tra gli overload tiene quelli compatibili con il numero di argomenti del sito (varargs compresi);
        /// se nessuno lo è, o il numero non è noto, li tiene tutti.
        /// </summary>
        public static List<MethodEntry> ByArity(List<MethodEntry> ms, int argc)
        {
            // argc is -1 when the site has no argument list (method references), and then every
            // overload stays.
            if (argc < 0) return ms;
            // A varargs overload also accepts one argument fewer than its declared count, because
            // the varargs slot may be empty. Example: `f(String, int...)` has arity 2 and matches
            // calls with 1, 2 or more arguments.
            var hits = ms.Where(m => m.Arity == argc || (m.Varargs && argc >= m.Arity - 1)).ToList();
            return hits.Count > 0 ? hits : ms;
        }

        /// <summary>
        /// Gli argomenti generici con cui <c>from</c> estende (anche indirettamente) <c>target</c>:
        /// `class A extends J&lt;Cane&gt;` → `Cane` per i parametri di J, con il contesto per risolverli.
        /// </summary>
        public (IReadOnlyList<string> Args, FileContext Ctx, IReadOnlyCollection<string> TypeParams)? ArgsFor(string from, string target) =>
            ArgsFor(from, target, new HashSet<string>(StringComparer.Ordinal));

        private (IReadOnlyList<string> Args, FileContext Ctx, IReadOnlyCollection<string> TypeParams)? ArgsFor(string from, string target, HashSet<string> seen)
        {
            // A type is never its own ancestor here, a type already visited or outside the index gives null.
            if (from == target || !seen.Add(from) || !Types.TryGetValue(from, out var info)) return null;
            foreach (var sup in info.Supers.Where(r => r.Kind == TypeRefKind.Project))
                foreach (var fqn in sup.Fqns)
                {
                    // When the target is a direct supertype written without type arguments, the
                    // result is null; the search does not go on to other supertypes.
                    if (fqn == target)
                        return sup.Args is { Count: > 0 } ? (sup.Args, sup.ArgsCtx!, info.TypeParams) : null;
                    if (ArgsFor(fqn, target, seen) is not { } chain || !Types.TryGetValue(fqn, out var mid)) continue;
                    // i parametri del tipo intermedio si sostituiscono con gli argomenti scritti qui
                    var mapped = chain.Args.Select(a =>
                    {
                        var i = mid.TypeParams.IndexOf(a.Trim());
                        return i < 0 || sup.Args == null || i >= sup.Args.Count ? a : sup.Args[i];
                    }).ToList();
                    // Example: with `class A extends B<Cane>` and `class B<X> extends J<X>`, the
                    // recursive call returns ["X"] written in B. X is B's parameter 0, so it
                    // becomes "Cane" with A's context. When nothing was substituted, the inner
                    // result is returned as is, keeping the context that wrote it.
                    return mapped.SequenceEqual(chain.Args) ? chain : (mapped, sup.ArgsCtx!, info.TypeParams);
                }
            return null;
        }

        /// <summary>Tipo di un campo, cercando anche nei supertipi (campo di progetto o enum constant).</summary>
        public TypeRef? FieldType(string fqn, string field)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>([fqn]);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (!seen.Add(t)) continue;   // niente cicli
                if (!Types.TryGetValue(t, out var info)) continue;
                if (info.FieldTypes.TryGetValue(field, out var ft)) return ResolveText(info.Ctx, ft, info.TypeParams);
                foreach (var s in info.Supers.Where(r => r.Kind == TypeRefKind.Project).SelectMany(r => r.Fqns)) queue.Enqueue(s);
            }
            return null;
        }
    }

    /// <summary>Estrazione di UN file contro l'indice completo del progetto: i receiver si risolvono su tutti i tipi conosciuti, non solo su quelli del file emesso.</summary>
    private sealed partial class FileEmitter
    {
        /// <summary>Metodi di java.lang.Object e di Enum: non si cercano mai per nome nel progetto.</summary>
        private static readonly HashSet<string> ObjectMethods = new(StringComparer.Ordinal)
        {
            "toString", "equals", "hashCode", "getClass", "notify", "notifyAll", "wait", "clone", "finalize",
            "name", "ordinal", "values", "valueOf", "compareTo",
        };
        // Mappe note della piattaforma: il secondo argomento generico è il valore.
        private static readonly HashSet<string> MapLike = new(StringComparer.Ordinal)
        {
            "Map", "HashMap", "TreeMap", "LinkedHashMap", "ConcurrentHashMap", "ConcurrentMap", "SortedMap",
            "NavigableMap", "EnumMap", "WeakHashMap", "IdentityHashMap", "Hashtable",
        };
        // Metodi che restituiscono un elemento del primo argomento generico.
        private static readonly HashSet<string> ElementOfFirst = new(StringComparer.Ordinal)
        {
            "get", "getFirst", "getLast", "next", "previous", "peek", "peekFirst", "peekLast", "poll", "pollFirst",
            "pollLast", "pop", "element", "first", "last", "orElse", "orElseThrow", "orElseGet", "take", "join", "getNow", "firstElement", "lastElement", "elementAt",
            "floor", "ceiling", "higher", "lower", "removeFirst", "removeLast",
        };
        // Metodi che restituiscono una vista con gli stessi argomenti generici.
        private static readonly HashSet<string> KeepsArgs = new(StringComparer.Ordinal)
        {
            "iterator", "listIterator", "descendingIterator", "subList", "headSet", "tailSet", "subSet",
            "unmodifiableList", "reversed",
        };

        private readonly TreeSitterJavaExtractor _owner;
        private readonly ParsedFile _pf;
        private readonly PerimeterIndex _index;
        private readonly FileContext _ctx;
        private readonly CodeCallSites _callSites;
        private const int MaxChainDepth = 100;

        private readonly CodeScript _script = new();
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);
        // I generici del tipo/metodo in cui ci si trova (`class Box<T>`, `<T> T a()`), per non scambiarli per tipi.
        private IReadOnlyCollection<string> _typeParams = [];

        public FileEmitter(TreeSitterJavaExtractor owner, ParsedFile pf, PerimeterIndex index)
        {
            _owner = owner;
            _pf = pf;
            _index = index;
            _ctx = index.ContextOf(pf);
            _callSites = new CodeCallSites(_script);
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

            foreach (var type in _pf.Tree.RootNode.NamedChildren.Where(c => TypeDeclarations.Contains(c.Type)))
                EmitType(type, null, null);
            return _script;
        }

        private void EmitMember(Node m, string typeId, string fqn, string typeName)
        {
            switch (m.Type)
            {
                case "method_declaration":
                    EmitMethod(m, typeId, fqn, "method"); break;
                case "constructor_declaration":
                    EmitMethod(m, typeId, fqn, "constructor"); break;
                case "field_declaration" or "constant_declaration":
                    EmitField(m, typeId, fqn); break;
                case "record_declaration" or "class_declaration" or "interface_declaration"
                        or "enum_declaration" or "annotation_type_declaration":
                    EmitType(m, typeId, fqn); break;
                case "static_initializer" or "block":
                    // Calls in initializer blocks are attributed to the enclosing type.
                    WalkBody(m, typeId, fqn, Locals(m)); break;
            }
        }

        private void EmitField(Node field, string typeId, string fqn)
        {
            var fType = field.NamedChildren.FirstOrDefault(IsTypeNode);
            foreach (var v in field.NamedChildren.Where(c => c.Type == "variable_declarator"))
            {
                var name = NameOf(v);
                if (name == null) continue;
                var id = Declare(v, "field", name, fqn + "." + name, Signature(field), fType?.Text,
                    Visibility(field), typeId, HasModifier(field, "static"));
                RecordAnnotations(field, id, TypeParamsFor(fqn, null));
                Edge(typeId, id, "contains", "extracted", Line(v));
                foreach (var target in TypeNames(fType)) Reference(id, target, Line(field));
                // Calls in a field initializer are attributed to the field symbol.
                WalkBody(v, id, fqn, Locals(v));
            }
        }

        private void EmitMethod(Node m, string typeId, string fqn, string kind)
        {
            var name = NameOf(m);
            if (name == null) return;
            var retType = kind == "constructor" ? null : ReturnTypeOf(m);
            var qualifiedName = fqn + "." + name + ParameterTypeList(m);   // firma nella chiave: `find(Long)`/`find(String)` distinte
            var id = Declare(m, kind, name, qualifiedName, Signature(m), retType?.Text,
                Visibility(m), typeId, HasModifier(m, "static"));
            var typeParams = TypeParamsFor(fqn, m);
            if (retType != null)
            {
                var typeName = ResolvedTypeName(retType, typeParams, out var rNature);
                // Platform return types are not recorded as ReturnTypeName.
                if (typeName != null && rNature != "platform")
                { var an = _script.Symbols; an[^1].ReturnTypeName = typeName; }
            }
            RecordAnnotations(m, id, typeParams);
            Edge(typeId, id, "contains", "extracted", Line(m));
            foreach (var target in TypeNames(retType)) Reference(id, target, Line(m));
            EmitParameters(m, id);
            foreach (var target in TypeNames(m.NamedChildren.FirstOrDefault(c => c.Type == "throws")))
                Reference(id, target, Line(m));
            // forma BANALE del metodo (setter/getter/costante/vuoto), registrata sul simbolo.
            var body = BodyOf(m);
            if (kind == "method" && body?.Type == "block")
            {
                var shape = TrivialShape(body, out var of);
                // The symbol is found by id because Reference and EmitParameters may already have
                // appended external symbols after it.
                if (shape != null) { var s = _script.Symbols.Last(x => x.Id == id); s.Trivial = shape; s.TrivialOf = of; }
            }
            // Il metodo astratto/di interfaccia non ha corpo.
            if (body != null) WalkBody(body, id, fqn, Locals(m), m);
        }

        private void EmitParameters(Node decl, string ownerId)
        {
            var paramList = decl.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters");
            if (paramList == null) return;
            var pos = 0;
            foreach (var p in paramList.NamedChildren)
            {
                if (p.Type is not ("formal_parameter" or "spread_parameter")) continue;
                var pType = p.NamedChildren.FirstOrDefault(IsTypeNode);
                // varargs: il nome sta in `spread_parameter > variable_declarator > identifier`
                var pName = p.Type == "spread_parameter"
                    ? p.NamedChildren.FirstOrDefault(c => c.Type == "variable_declarator")?.NamedChildren.FirstOrDefault(c => c.Type == "identifier")
                    : p.NamedChildren.FirstOrDefault(c => c.Type == "identifier");
                _script.Parameters.Add(new ScriptParameter
                {
                    SymbolId = ownerId,
                    Position = pos++,
                    Name = pName?.Text ?? p.Text,
                    ParameterType = pType == null ? null : pType.Text + (p.Type == "spread_parameter" ? "..." : ""),
                    Direction = p.Type == "spread_parameter" ? "params" : "in",
                    IsNullable = false,
                });
                foreach (var target in TypeNames(pType)) Reference(ownerId, target, Line(p));
            }
        }

        /// <summary>
        /// Il tipo DICHIARATO oppure quello con cui il valore è REALMENTE COSTRUITO: `List&lt;X&gt; x = new ArrayList&lt;X&gt;()`
        /// → `ArrayList&lt;X&gt;`. Con il diamond (`new ArrayList&lt;&gt;()`), senza creazione o con la stessa testa
        /// resta il tipo dichiarato.
        /// </summary>
        internal static string? Concrete(string? declared, string? created) =>
            declared == null || string.IsNullOrWhiteSpace(created) || created.Contains("<>") ? declared
            : Head(created) == Head(declared) ? declared
            : created.Trim();

        private static string Head(string t) { var i = t.IndexOf('<'); return (i < 0 ? t : t[..i]).Trim(); }

        /// <summary>
        /// L'UNICA forma concreta che un metodo-fabbrica CREA: ogni `return` deve essere una
        /// `object_creation_expression` senza corpo anonimo, tutte dello stesso tipo. Altrimenti null.
        /// </summary>
        internal static string? CreatedByEveryReturn(Node method)
        {
            var body = method.NamedChildren.FirstOrDefault(c => c.Type == "block");
            if (body == null) return null;
            string? created = null;
            foreach (var r in Walk(body).Where(n => n.Type == "return_statement"))
            {
                var v = r.NamedChildren.FirstOrDefault();
                // An anonymous class body disqualifies the method, and so does any return that is
                // not a `new`.
                if (v?.Type != "object_creation_expression" || v.NamedChildren.Any(c => c.Type == "class_body")) return null;
                var t = v.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                // All returns must create the same written type; `new A()` and `new B()` give
                // null.
                if (t == null || (created != null && t != created)) return null;
                created = t;
            }
            return created;
        }

        /// <summary>
        /// I local di UN metodo: parametri formali e varargs, dichiarazioni locali, for-each, resource, catch.
        /// Ogni local ha uno scope (il nodo che lo contiene) e la posizione della dichiarazione.
        /// </summary>
        private static LocalScope Locals(Node scope)
        {
            static string Dims(Node n) => n.NamedChildren.Any(c => c.Type == "dimensions") ? "[]" : "";   // `String args[]` (C-style)
            static string? Created(Node k) => k.NamedChildren.FirstOrDefault(c => c.Type == "object_creation_expression")   // forma concreta del valore
                ?.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
            var locals = new LocalScope();
            foreach (var n in Walk(scope))
                switch (n.Type)
                {
                    case "formal_parameter":
                        // The scope is the declaration that holds the parameter list, and the
                        // declaration point is the list itself, so a parameter is visible in the
                        // whole body.
                        locals.Add(NameOf(n), n.NamedChildren.FirstOrDefault(IsTypeNode)?.Text + Dims(n), n.Parent?.Parent, n.Parent);
                        break;
                    case "spread_parameter":   // varargs: il nome sta nel variable_declarator, il tipo è un array
                        locals.Add(n.NamedChildren.FirstOrDefault(c => c.Type == "variable_declarator")?.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text,
                            n.NamedChildren.FirstOrDefault(IsTypeNode)?.Text + "[]", n.Parent?.Parent, n.Parent);
                        break;
                    case "local_variable_declaration":
                        var vt = n.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                        foreach (var v in n.NamedChildren.Where(c => c.Type == "variable_declarator"))
                            locals.Add(NameOf(v), vt == "var" ? Created(v) : vt == null ? null : Concrete(vt, Created(v)) + Dims(v), n.Parent, n);   // `var ps = new HashMap<...>()`: tipo della creazione
                        break;
                    case "enhanced_for_statement":   // scope = l'istruzione
                        var et = n.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                        // A `var` loop variable is not recorded, because its element type is not
                        // known here.
                        if (et != "var") locals.Add(n.NamedChildren.FirstOrDefault(i => i.Type == "identifier")?.Text, et, n, n);
                        break;
                    case "resource":
                        var rt = n.NamedChildren.FirstOrDefault(IsTypeNode)?.Text;
                        // A resource's scope is the statement that holds the resource list, so the
                        // resource is visible in the try body.
                        locals.Add(n.NamedChildren.FirstOrDefault(i => i.Type == "identifier")?.Text, rt == "var" ? Created(n) : rt,
                            n.Parent?.Parent, n);
                        break;
                    case "catch_formal_parameter":   // scope: il catch che lo racchiude
                        // For multi-catch `A | B`, only the first type name is kept.
                        locals.Add(n.NamedChildren.FirstOrDefault(i => i.Type == "identifier")?.Text,
                            TypeNames(n.NamedChildren.FirstOrDefault(c => c.Type == "catch_type")).FirstOrDefault(), n.Parent, n);
                        break;
                }
            return locals;
        }

        /// <summary>Parametri di tipo del tipo che contiene il membro più quelli che il membro dichiara.</summary>
        private IReadOnlyCollection<string> TypeParamsFor(string? ownerFqn, Node? member) =>
            (ownerFqn != null && _index.Types.TryGetValue(ownerFqn, out var owner) ? owner.TypeParams : [])
            .Concat(member == null ? [] : TypeParamsOf(member)).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Chiamate, costruzioni e riferimenti a metodo dentro un corpo.
        /// <param name="member">Il `method_declaration` cui appartiene il corpo (null a livello di tipo):
        /// decide quali generici sono in vista.</param>
        /// </summary>
        private void WalkBody(Node body, string? ownerId, string? ownerFqn, LocalScope locals, Node? member = null)
        {
            // _typeParams is replaced on every body walk, so it always reflects the member whose
            // body is being walked.
            _typeParams = TypeParamsFor(ownerFqn, member);
            // The map is local to one body, so chains are linked only within the same body.
            var sitesHere = new Dictionary<(int, int), ScriptCallSite>();   // invocazione → il suo sito, per `ReceiverLine` (catena)
            var chained = new List<(ScriptCallSite Site, Node Receiver)>(); // siti con receiver esplicito

            foreach (var n in Walk(body))
                if (n.Type == "method_invocation")
                {
                    // The method name is the last identifier, so explicit type arguments before it
                    // are not taken for the name.
                    var name = n.NamedChildren.LastOrDefault(c => c.Type == "identifier");   // l'ultimo: evita i type_arguments (`<String>configuration(...)`)
                    if (name == null) continue;
                    var obj = n.NamedChildren.FirstOrDefault();
                    var args = n.NamedChildren.FirstOrDefault(c => c.Type == "argument_list");
                    // argc counts the named children of the argument list. It is -1 when there is
                    // no list, and ByArity then keeps every overload.
                    var argc = args?.NamedChildren.Count ?? -1;
                    // When the first named child is the name itself, the call has no receiver.
                    ResolveCall(ownerId, ownerFqn, obj == name ? null : obj, name.Text, argc, locals, Line(n), n);
                    // sito di chiamata con gli argomenti letterali e di tipo
                    if (args != null)
                    {
                        // Comments inside the argument list are left out of the site's arguments,
                        // so positions match the written arguments.
                        var argNodes = args.NamedChildren.Where(c => c.Type is not ("line_comment" or "block_comment")).ToList();
                        var site = _callSites.Add(ownerId, Line(n), name.Text,
                            obj == name ? null : obj.Text,
                            argNodes.Select(StringValue).ToList(), false, argNodes.Select((a, i) => TypeArgumentOf(a, i, _typeParams)).ToList());
                        if (site != null)
                        {
                            // Sites are keyed by the invocation's start and end offsets, which is
                            // how LinkReceiver finds the inner invocation later.
                            sitesHere[(n.StartIndex, n.EndIndex)] = site;
                            // Only sites with an explicit receiver take part in chain linking.
                            if (obj != null && obj != name) chained.Add((site, obj));
                        }
                    }
                }
                else if (n.Type == "explicit_constructor_invocation")
                {
                    // `this(...)`/`super(...)` nel corpo di un costruttore: il costruttore delega.
                    var recv = n.NamedChildren.FirstOrDefault();
                    var argc = n.NamedChildren.FirstOrDefault(c => c.Type == "argument_list")?.NamedChildren.Count ?? -1;
                    if (ownerFqn != null && recv != null)
                    {
                        // `this(...)` targets this type's own constructors. `super(...)` targets
                        // only the first project supertype that is not an interface, and none when
                        // the superclass is not in the project.
                        string[] targets = recv.Type == "this" ? [ownerFqn] :
                            _index.Types.TryGetValue(ownerFqn, out var oi)
                                ? oi.Supers.Where(r => r.Kind == TypeRefKind.Project && !_index.Types[r.Fqns[0]].IsInterface).SelectMany(r => r.Fqns).Take(1).ToArray()   // super(): solo la classe, mai un'interfaccia
                                : [];
                        foreach (var t in targets)
                            if (_index.CtorsByOwner.TryGetValue(t, out var ctors))
                            {
                                var picked = PerimeterIndex.ByArity(ctors, argc);   // solo gli overload compatibili con il sito
                                // A single compatible constructor is `extracted`; several are each
                                // `inferred`.
                                foreach (var c in picked) Edge(ownerId, c.Id, "calls", picked.Count == 1 ? "extracted" : "inferred", Line(n));
                            }
                    }
                }
                else if (n.Type == "object_creation_expression")
                {
                    // Only the first type name counts, so `new Box<Cane>()` instantiates Box, not
                    // Cane.
                    var tname = TypeNames(n.NamedChildren.FirstOrDefault(IsTypeNode)).FirstOrDefault();
                    if (tname != null) TypeEdges(ownerId, tname, "instantiates", Line(n));
                }
                else if (n.Type == "method_reference")
                {
                    var recv = n.NamedChildren.FirstOrDefault();
                    if (recv == null) continue;
                    // `Type::new` creates the type and is never resolved as a call.
                    if (n.Text.TrimEnd().EndsWith("::new", StringComparison.Ordinal))
                    {
                        // `Costruttore::new`: il tipo è INSTANZIATO, non una chiamata di metodo per nome.
                        var tn = TypeNames(recv).FirstOrDefault() ?? recv.Text;
                        if (tn != null) TypeEdges(ownerId, tn, "instantiates", Line(n));
                        continue;
                    }
                    var mn = n.NamedChildren.LastOrDefault(c => c.Type == "identifier" && c != recv)?.Text;
                    if (mn == null) continue;
                    // Expression receivers resolve like an ordinary call with an unknown argument
                    // count; `this::m` is treated as a call without a receiver.
                    if (recv.Type is "identifier" or "field_access" or "this" or "super" or "method_invocation" or "parenthesized_expression")
                        ResolveCall(ownerId, ownerFqn, recv.Type == "this" ? null : recv, mn, -1, locals, Line(n), n);
                    else
                    {
                        // riferimento a metodo su un TIPO (`Tipo::metodo`): si risolve sul tipo.
                        var tn = TypeNames(recv).FirstOrDefault();
                        // For `Type::method` the receiver is resolved as a type name, with an
                        // unknown argument count.
                        if (tn != null) CallOnType(ownerId, _index.Resolve(_ctx, tn), mn, -1, Line(n));
                    }
                }

            // Seconda passata: ogni sito di una catena punta al sito del suo receiver (`ReceiverLine`).
            foreach (var (site, receiver) in chained) LinkReceiver(site, receiver, sitesHere);
        }

        /// <summary>
        /// Collega il sito di `a().b()` al sito dell'invocazione interna `a()` che fa da receiver,
        /// attraversando parentesi e anelli intermedi della catena.
        /// </summary>
        private static void LinkReceiver(ScriptCallSite site, Node receiver, Dictionary<(int, int), ScriptCallSite> sitesHere)
        {
            var node = receiver;
            while (node != null)
            {
                // Parentheses are unwrapped, so `(a()).b()` still links to `a()`.
                if (node.Type == "parenthesized_expression") { node = node.NamedChildren.FirstOrDefault(); continue; }   // `(a()).b()`
                // Any other receiver, such as `new X()` or a field, ends the chain without a link.
                if (node.Type != "method_invocation") return;                       // `new X().b()`, `campo.b()` non chiudono un metodo
                if (sitesHere.TryGetValue((node.StartIndex, node.EndIndex), out var inner))
                {
                    site.ReceiverLine = inner.Line;
                    site.ReceiverOrdinal = inner.Ordinal;
                    return;
                }
                // Invocazione senza sito registrato: scendi sul suo receiver.
                var innerName = node.NamedChildren.LastOrDefault(c => c.Type == "identifier");
                var innerObj = node.NamedChildren.FirstOrDefault();
                // An invocation without its own site is crossed to its receiver; a call with no
                // receiver has nothing below and ends the search.
                if (innerObj == null || innerObj == innerName) return;
                node = innerObj;
            }
        }

        /// <summary>Tipo di un argomento classe (`Utenti.class`), risolto come nome di tipo; null per ogni altro argomento.</summary>
        private ScriptTypeArgument? TypeArgumentOf(Node? arg, int position, IReadOnlyCollection<string> typeParams)
        {
            if (arg?.Type != "class_literal") return null;
            var tn = arg.NamedChildren.FirstOrDefault(IsTypeNode);
            if (tn == null) return null;
            var typeName = ResolvedTypeName(tn, typeParams, out var nature);
            return typeName == null ? null : new ScriptTypeArgument { Position = position, TypeName = typeName, Confidence = nature };
        }

        /// <summary>
        /// Il nome FQN di un tipo DICHIARATO, risolto contro il progetto; `confidence` è la confidenza
        /// (`extracted`/`inferred`) oppure `platform`; null = non risolto.
        /// </summary>
        private string? ResolvedTypeName(Node typeNode, IReadOnlyCollection<string> typeParams, out string? confidence)
        {
            confidence = null;
            var r = _index.ResolveText(_ctx, typeNode.Text, typeParams);
            switch (r.Kind)
            {
                case TypeRefKind.Project when r.Fqns.Count == 1: confidence = r.Confidence; return r.Fqns[0];
                // An ambiguous library guess (`?.Name`) gives no type name.
                case TypeRefKind.External when r.Fqns.Count == 1 && !r.Fqns[0].StartsWith("?", StringComparison.Ordinal):
                    confidence = r.Confidence; return r.Fqns[0];
                case TypeRefKind.Platform:
                    confidence = "platform";
                    // For platform types the written head is preferred, then the first simple type
                    // name, then the raw text.
                    return r.PlatformName ?? TypeNames(typeNode).FirstOrDefault() ?? typeNode.Text;
                default: return null;
            }
        }

        // ── Annotazioni

        /// <summary>Annotazioni solo-di-compilatore che non si registrano.</summary>
        private static readonly HashSet<string> SilentAnnotations = new(StringComparer.Ordinal)
        {
            "Override", "Deprecated", "SuppressWarnings", "SafeVarargs", "FunctionalInterface",
        };

        private void RecordAnnotations(Node decl, string symbolId, IReadOnlyCollection<string> typeParams)
        {
            var mods = decl.NamedChildren.FirstOrDefault(c => c.Type == "modifiers");
            if (mods == null) return;
            var ord = 0;
            foreach (var a in mods.NamedChildren.Where(c => c.Type is "marker_annotation" or "annotation"))
            {
                var nameNode = a.NamedChildren.FirstOrDefault(c => c.Type is "identifier" or "scoped_identifier");
                if (nameNode == null || SilentAnnotations.Contains(nameNode.Text.Split('.').Last())) continue;
                // The ordinal counts only the annotations that are recorded, so skipped compiler
                // annotations leave no gaps.
                var ann = new ScriptAnnotation { SymbolId = symbolId, Ordinal = ord++, Name = nameNode.Text, Line = Line(a), TypeName = AnnotationTypeName(nameNode.Text) };
                var argList = a.NamedChildren.FirstOrDefault(c => c.Type == "annotation_argument_list");
                var ai = 0;
                foreach (var arg in (argList?.NamedChildren.Where(c => c.Type is not ("line_comment" or "block_comment")) ?? Enumerable.Empty<Node>()))
                {
                    // `name = value` porta il nome dell'elemento; altrimenti è `value`.
                    var element = "value";
                    var valNode = arg;
                    if (arg.Type == "element_value_pair")
                    {
                        element = arg.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text ?? "value";
                        valNode = arg.NamedChildren.LastOrDefault();
                    }
                    // An array value `{A.class, B.class}` contributes one argument per element.
                    var members = valNode?.Type == "element_value_array_initializer" ? valNode.NamedChildren.ToList() : [valNode];
                    foreach (var v in members.Where(v => v != null))
                    {
                        var s = StringValue(v!);
                        string? sv = s != null && CodeCallSites.IsNameLike(s) ? s : null;   // `@ApplicationPath("api")`
                        var cv = TypeArgumentOf(v, 0, typeParams);                           // `@Mapper(uses = Utenti.class)`
                        if (sv != null || cv != null)                                        // niente numeri/espressioni
                            ann.Arguments.Add(new ScriptAnnotationArgument { Element = element, Index = ai++, Value = sv, TypeName = cv?.TypeName });
                    }
                }
                _script.Annotations.Add(ann);
            }
        }

        /// <summary>
        /// Nome del TIPO di un'annotazione: quello scritto se già qualificato, altrimenti l'FQN solo quando la
        /// risoluzione è univoca ed `extracted`; null altrimenti.
        /// </summary>
        private string? AnnotationTypeName(string written)
        {
            if (written.Contains('.')) return written;      // già qualificato
            var r = _index.Resolve(_ctx, written);          // semplice: import/package/annidato
            // Only a single `extracted` resolution gives a type name; guesses give null.
            return r.Kind is TypeRefKind.Project or TypeRefKind.External
                && r.Fqns.Count == 1 && r.Confidence == "extracted" ? r.Fqns[0] : null;
        }

        // ── Risoluzione delle chiamate

        private void ResolveCall(string? ownerId, string? ownerFqn, Node? obj, string name, int argc,
            LocalScope locals, int line, Node at)
        {
            if (obj == null || obj.Type == "this")
            {
                // Chiamata senza receiver o su `this`: classe anonima, tipo che la contiene, import statici.
                var targets = ImplicitTargets(ownerFqn, obj, name, argc, out var holderType, out var inheritedFrom, at);
                if (targets != null) { MethodEdges(ownerId, targets, "extracted", line); return; }
                if (holderType != null) { CallOnType(ownerId, holderType, name, argc, line); return; }
                // Methods inherited from the platform, and Object or Enum methods, produce no
                // edge.
                if (inheritedFrom == PerimeterIndex.PlatformAncestor || ObjectMethods.Contains(name)) return;   // metodi di piattaforma: nessun arco
                // The edge goes to the library ancestor's method, named `ancestor.name`.
                if (inheritedFrom != null) { ExternalCall(ownerId, inheritedFrom + "." + name, name, argc, "inferred", line); return; }   // ereditato da un supertipo di libreria
                // This is the last resort: the call stays by name.
                CallByName(ownerId, name, line); return;
            }
            if (obj.Type == "super")
            {
                string? ext = null;
                if (ownerFqn != null)
                {
                    // `super.` searches only the supertypes, never the type itself.
                    var sup = _index.FindMethod(ownerFqn, name, argc, out ext, skipSelf: true);
                    if (sup != null) { MethodEdges(ownerId, sup, "extracted", line); return; }
                }
                // `super.` verso un supertipo di libreria; verso la piattaforma nessun arco.
                if (ext != null && ext != PerimeterIndex.PlatformAncestor) ExternalCall(ownerId, ext + "." + name, name, argc, "inferred", line);
                return;
            }
            // This path is taken for explicit receivers other than `this` and `super`.
            var type = ReceiverType(obj, ownerFqn, locals, 0);
            // Receiver non risolto: resta per nome.
            if (type == null) { CallByName(ownerId, name, line); return; }
            CallOnType(ownerId, type, name, argc, line);
        }

        /// <summary>
        /// I metodi che una chiamata senza receiver (o su `this`) invoca: prima la classe anonima che la
        /// racchiude e il suo supertipo, poi il tipo che contiene il sito e i suoi tipi esterni, infine gli
        /// import statici. <c>holder</c> è il tipo su cui proseguire la ricerca quando il nome non sta nel
        /// progetto; <c>inheritedFrom</c> l'antenato esterno in cui la ricerca si è fermata.
        /// </summary>
        private List<MethodEntry>? ImplicitTargets(string? ownerFqn, Node? obj, string name, int argc,
            out TypeRef? holder, out string? inheritedFrom, Node? at = null)
        {
            holder = null;
            inheritedFrom = null;
            // The walk goes up from the call site. It stops at the first named type declaration,
            // or at a method that is not inside an anonymous class. Only a class body that belongs
            // to a `new X() {...}` expression is examined.
            for (var n = at?.Parent; n != null; n = n.Parent)
            {
                if (TypeDeclarations.Contains(n.Type)) break;
                // Un metodo che non appartiene a una classe anonima chiude la ricerca.
                if (n.Type == "method_declaration" && n.Parent?.Parent?.Type != "object_creation_expression") break;
                if (n.Type != "class_body" || n.Parent?.Type != "object_creation_expression") continue;
                // La classe anonima dichiara essa stessa il metodo: non si risolve oltre.
                if (n.NamedChildren.Any(c => c.Type == "method_declaration" && NameOf(c) == name)) { holder = TypeRef.Platform; return null; }
                // The anonymous class's supertype is the type written after `new`. When it cannot
                // be decided, the search moves on to the enclosing type.
                var superType = Known(_index.ResolveText(_ctx, n.Parent!.NamedChildren.FirstOrDefault(IsTypeNode)?.Text, _typeParams));
                if (superType == null) break;   // supertipo indecidibile
                // For a project supertype, the first candidate that declares the name wins. A
                // library or platform ancestor stops the search and is reported through
                // inheritedFrom.
                if (superType.Kind == TypeRefKind.Project)
                {
                    foreach (var fqn in superType.Fqns)
                    {
                        var tgt = _index.FindMethod(fqn, name, argc, out var ext, skipSelf: false);
                        if (tgt != null) return tgt;
                        if (ext != null) { inheritedFrom = ext; return null; }
                    }
                }
                else if (obj != null) { holder = superType; return null; }
                // A call without a receiver goes on to the type that contains the anonymous class.
                // `this.` refers to the anonymous class itself, so the search ends here.
                if (obj == null) break;
                return null;
            }

            // The search covers the site's own type, then each enclosing type. OuterOf never
            // climbs into a package.
            for (var c = ownerFqn; c != null; c = OuterOf(c))   // il tipo che contiene il sito, poi i tipi esterni
            {
                var hit = _index.FindMethod(c, name, argc, out var ext, skipSelf: false);
                if (hit != null) return hit;
                // Only the ancestor of the innermost type is kept; outer types do not overwrite
                // it.
                inheritedFrom ??= ext;   // conta l'antenato del tipo più interno
                // `this.` never reaches enclosing types.
                if (obj != null) break;
            }
            if (obj != null) return null;

            // A single static import decides by member name. A project holder is searched; any
            // other holder is returned so the call goes to that type.
            if (_ctx.StaticImports.TryGetValue(name, out var holderFqn))   // `import static A.B.metodo;`
            {
                var imported = Holder(holderFqn);
                // Even when the project holder does not declare the name, the holder is still
                // returned and the call resolves on it.
                if (imported.Kind == TypeRefKind.Project && _index.FindMethod(imported.Fqns[0], name, argc, out _) is { } found) return found;
                holder = imported;
                return null;
            }
            // Wildcard static imports of project types count only when the type actually declares
            // the name.
            foreach (var t in _ctx.StaticWildcards)   // `import static A.B.*`: solo tipi del progetto che dichiarano il nome
                if (_index.TypesByFqn.ContainsKey(t) && _index.FindMethod(t, name, argc, out _) is { } tgt) return tgt;
            // Without an inherited ancestor, a single unknown static wildcard becomes the holder.
            // Several unknown wildcards give a platform holder only when all of them are platform
            // types; otherwise there is no holder and the call stays by name.
            if (inheritedFrom == null)
            {
                var unknownTypeStaticWildcards = _ctx.StaticWildcards.Where(w => !_index.TypesByFqn.ContainsKey(w)).ToList();
                if (unknownTypeStaticWildcards.Count == 1) holder = Holder(unknownTypeStaticWildcards[0]);
                else if (unknownTypeStaticWildcards.Count > 1 && unknownTypeStaticWildcards.All(IsPlatform)) holder = TypeRef.Platform;   // più import statici, tutti di piattaforma
            }
            return null;
        }
        /// <summary>Un <c>TypeRef</c> per il tipo che tiene un membro importato staticamente.</summary>
        private TypeRef Holder(string fqn)
        {
            // A platform holder keeps only its last segment, e.g. `java.util.Objects` becomes
            // `Objects`, so it matches the names PlatformResult checks.
            if (!_index.TypesByFqn.ContainsKey(fqn))
                return IsPlatform(fqn) ? new TypeRef(TypeRefKind.Platform, [fqn.Split('.')[^1]], "extracted")
                    : new TypeRef(TypeRefKind.External, [fqn], "extracted");
            return new TypeRef(TypeRefKind.Project, [fqn], "extracted");
        }
        /// <summary>
        /// Il tipo di un receiver, o null = non sappiamo (la chiamata resta per nome).
        /// </summary>
        private TypeRef? ReceiverType(Node obj, string? ownerFqn, LocalScope locals, int depth)
        {
            // depth bounds the recursion over long chains and nested parentheses. Past
            // MaxChainDepth the receiver is unknown.
            if (obj == null || depth > MaxChainDepth) return null;
            switch (obj.Type)
            {
                case "this": return ownerFqn == null ? null : new TypeRef(TypeRefKind.Project, [ownerFqn], "extracted");
                case "identifier":
                    // The search order is: locals, then fields of the enclosing type and its outer
                    // types, then static imports, then uppercase names as types.
                    if (locals.TryGet(obj.Text, obj, out var localType)) return Known(_index.ResolveText(_ctx, localType, _typeParams));
                    for (var c = ownerFqn; c != null; c = OuterOf(c))
                        if (_index.FieldType(c, obj.Text) is { } ft) return Known(ft);
                    if (_ctx.StaticImports.TryGetValue(obj.Text, out var holderFqn))   // costante importata `import static E.F.LIMIT;`
                    {
                        var holder = Holder(holderFqn);
                        if (holder.Kind == TypeRefKind.Project) return Known(_index.FieldType(holder.Fqns[0], obj.Text));
                        // A constant imported from outside the project has a known kind but no
                        // known type.
                        return holder.Kind == TypeRefKind.Platform ? TypeRef.Platform : TypeRef.LibraryValue;   // un VALORE di piattaforma o di libreria
                    }
                    // Un nome maiuscolo è un tipo usato come receiver statico (`Math.max`, `Utenti.trova`).
                    if (char.IsUpper(obj.Text[0]))
                    {
                        // An uppercase identifier that no local, field or static import explains
                        // is read as a type used for a static call.
                        var t = _index.Resolve(_ctx, obj.Text);
                        if (t.Kind == TypeRefKind.Platform) return new TypeRef(TypeRefKind.Platform, [obj.Text], "extracted");
                        // An ambiguous library guess (`?.Name`) is no better than unknown; null
                        // keeps the call by name.
                        return t.Kind == TypeRefKind.External && t.Fqns[0].StartsWith("?.", StringComparison.Ordinal) ? null : t;
                    }
                    return null;
                case "field_access":
                {
                    var recv = obj.NamedChildren.FirstOrDefault();
                    var field = obj.NamedChildren.LastOrDefault(c => c.Type == "identifier")?.Text;
                    if (field == null || recv == null) return null;
                    // In `a.b`, when `a` has a type, `b` is read as its field. Otherwise the whole
                    // text, with spaces removed, is tried as a qualified type name.
                    if (ReceiverType(recv, ownerFqn, locals, depth + 1) is { } owner) return FieldOf(owner, field);
                    var path = obj.Text.Replace(" ", "");   // nome qualificato di un tipo (`a.b.Tipo`)
                    if (_index.TypesByFqn.ContainsKey(path)) return new TypeRef(TypeRefKind.Project, [path], "extracted");
                    return IsPlatform(path) ? new TypeRef(TypeRefKind.Platform, [path.Split('.')[^1]], "extracted") : null;
                }
                case "method_invocation":
                    return TypeOfInvocation(obj, ownerFqn, locals, depth + 1);
                case "object_creation_expression":
                    return Known(_index.ResolveText(_ctx, obj.NamedChildren.FirstOrDefault(IsTypeNode)?.Text, _typeParams));
                case "array_creation_expression": return TypeRef.Platform;   // `new String[]{...}`: array di piattaforma
                case "cast_expression":
                    return Known(_index.ResolveText(_ctx, obj.NamedChildren.FirstOrDefault(IsTypeNode)?.Text, _typeParams));
                case "parenthesized_expression":
                    return ReceiverType(obj.NamedChildren.FirstOrDefault(), ownerFqn, locals, depth + 1);
                case "array_access":   // `campi[i].metodo()`: il tipo dell'elemento, se l'array è risolto
                {
                    var av = ReceiverType(obj.NamedChildren.FirstOrDefault(), ownerFqn, locals, depth + 1);
                    // Only an array value yields its element type; indexing anything else stays
                    // unknown.
                    return av is { IsArray: true } ? av with { IsArray = false } : null;
                }
                case "text_block" or "character_literal" or "string_literal" or "class_literal":
                    return TypeRef.Platform;   // letterali: il tipo è di piattaforma
                default:
                    return null;
            }
        }

        /// <summary>Un <c>TypeRef</c> utile, oppure null se assente o Unknown.</summary>
        private static TypeRef? Known(TypeRef? r) => r is null or { Kind: TypeRefKind.Unknown } ? null : r;

        /// <summary>
        /// Il tipo di `field` letto su un receiver di tipo `owner`: `length` degli array, valori di piattaforma
        /// o di libreria, campi e tipi annidati del progetto.
        /// </summary>
        private TypeRef? FieldOf(TypeRef owner, string field)
        {
            // On arrays only `length` is known, as a platform value.
            if (owner.IsArray) return field == "length" ? TypeRef.Platform : null;
            switch (owner.Kind)
            {
                case TypeRefKind.Platform: return TypeRef.Platform;
                case TypeRefKind.External: return TypeRef.LibraryValue;   // campo di libreria: il valore esiste, il tipo non si conosce
                case TypeRefKind.Project:
                    foreach (var fqn in owner.Fqns)
                        if (_index.FieldType(fqn, field) is { } info) return Known(info);
                    // A name that is no field may be a nested type, as in `Outer.Inner.m()`.
                    foreach (var fqn in owner.Fqns)
                        if (_index.TypesByFqn.ContainsKey(fqn + "." + field)) return new TypeRef(TypeRefKind.Project, [fqn + "." + field], owner.Confidence);
                    return null;
                default: return null;   // Unknown: resta per nome
            }
        }

        private TypeRef? TypeOfInvocation(Node inv, string? ownerFqn, LocalScope locals, int depth)
        {
            var name = inv.NamedChildren.LastOrDefault(c => c.Type == "identifier");
            if (name == null) return null;
            var method = name.Text;
            var recvNode = inv.NamedChildren.FirstOrDefault();
            if (recvNode == name) recvNode = null;   // senza receiver
            var argc = inv.NamedChildren.FirstOrDefault(c => c.Type == "argument_list")?.NamedChildren.Count ?? -1;

            List<MethodEntry>? targets;
            TypeRef? receiverType = null;
            if (recvNode == null || recvNode.Type == "this")
            {
                targets = ImplicitTargets(ownerFqn, recvNode, method, argc, out var h, out var ext);
                if (targets == null)
                {
                    // When a holder is found, a platform holder gives a platform value, a library
                    // holder gives a value of unknown type, and a project holder gives null.
                    if (h != null) return h.Kind == TypeRefKind.Platform ? TypeRef.Platform
                        : h.Kind == TypeRefKind.External ? TypeRef.LibraryValue : null;
                    // metodi di Object/JDK ereditati: il ritorno è un valore di piattaforma
                    if (ext == PerimeterIndex.PlatformAncestor || ObjectMethods.Contains(method)) return TypeRef.Platform;
                    // A method inherited from a library supertype gives a value of unknown type;
                    // no ancestor at all gives null.
                    return ext != null ? TypeRef.LibraryValue : null;   // metodo di un supertipo di libreria: il valore esiste, il tipo no
                }
            }
            else if (recvNode.Type == "super")
            {
                string? ext = null;
                targets = ownerFqn == null ? null : _index.FindMethod(ownerFqn, method, argc, out ext, skipSelf: true);
                if (targets == null)
                {
                    if (ext == PerimeterIndex.PlatformAncestor || ObjectMethods.Contains(method)) return TypeRef.Platform;
                    return ext != null ? TypeRef.LibraryValue : null;
                }
            }
            else
            {
                receiverType = ReceiverType(recvNode, ownerFqn, locals, depth + 1);
                if (receiverType == null) return null;
                switch (receiverType.Kind)
                {
                    case TypeRefKind.Platform: return PlatformResult(receiverType, method);
                    case TypeRefKind.External: return TypeRef.LibraryValue;   // metodo di libreria: valore, tipo ignoto
                    case TypeRefKind.Unknown: return null;
                    default:
                        // On a project array, `clone()` returns the same array type, and every
                        // other member gives a platform value.
                        if (receiverType.IsArray) return method == "clone" ? receiverType : TypeRef.Platform;
                        targets = new List<MethodEntry>();
                        var libraryHit = false;
                        foreach (var fqn in receiverType.Fqns)
                        {
                            var found = _index.FindMethod(fqn, method, argc, out var ext, skipSelf: false);
                            if (found != null) { targets.AddRange(found); continue; }
                            // As soon as one candidate inherits the name from the platform, the
                            // whole result is platform, even if other candidates matched.
                            if (ext == PerimeterIndex.PlatformAncestor || ObjectMethods.Contains(method)) return TypeRef.Platform;
                            if (ext != null) libraryHit = true;
                        }
                        // When no candidate matched but a library ancestor was seen, the result is
                        // a value of unknown type.
                        if (targets.Count == 0) return libraryHit ? TypeRef.LibraryValue : null;
                        break;
                }
            }

            // Tipo di ritorno: tutti gli overload candidati devono concordare, altrimenti non si sa.
            TypeRef? result = null;
            // Any overload whose return cannot be resolved makes the whole result unknown, as does
            // any disagreement in kind or fqn list between candidates.
            foreach (var t in targets)
            {
                // Substitution starts from the receiver's first candidate type, or from the
                // enclosing type when the call has no receiver.
                var r = ReturnOf(t, receiverType, receiverType?.Fqns.FirstOrDefault() ?? ownerFqn);
                if (r == null) return null;
                if (result == null) result = r;
                else if (result.Kind != r.Kind || !result.Fqns.SequenceEqual(r.Fqns)) return null;
            }
            // The confidence is the weaker of the return's and the receiver's. A call with no
            // receiver counts as `extracted` on that side.
            return result == null ? null : result with { Confidence = Weaker(result.Confidence, receiverType?.Confidence ?? "extracted") };
        }

        /// <summary>
        /// Il tipo di RITORNO di un overload, risolto nel file che l'ha dichiarato; un parametro di tipo si
        /// sostituisce con gli argomenti del receiver (`Box&lt;X&gt;.get()` è `X`) o della catena di ereditarietà
        /// (`class A extends J&lt;Cane&gt;`: `T → Cane`).
        /// </summary>
        private TypeRef? ReturnOf(MethodEntry m, TypeRef? receiver, string? fromFqn)
        {
            if (m.ReturnText == null || m.OwnerFqn == null || !_index.Types.TryGetValue(m.OwnerFqn, out var owner)) return null;
            var rt = m.ReturnText.Trim();
            var head = rt.Split('<', '[')[0].Trim();
            // Only the owner type's own parameters are substituted. A method-level parameter (`<T>
            // T a()`) is in m.TypeParams, so ResolveText returns Unknown and Known turns it into
            // null.
            var p = owner.TypeParams.IndexOf(head);
            if (p < 0)   // tipo concreto: si risolve nel file del metodo
                return Known(_index.ResolveText(owner.Ctx, rt, m.TypeParams));
            // A single trailing `[]` is carried over to the substituted argument: `T[]` with `T →
            // Cane` becomes `Cane[]`.
            var suffix = rt.EndsWith("[]", StringComparison.Ordinal) ? "[]" : "";
            // Here the receiver is exactly the owner type, so its written arguments map by
            // position. Example: `class Box<T> { T get() }` called on a `Box<Cane>` gives p = 0 →
            // `Cane`, resolved in the file that wrote `Box<Cane>`.
            if (fromFqn == m.OwnerFqn)   // l'argomento è del RECEIVER
                return receiver?.Args is { } rargs && p < rargs.Count && receiver.ArgsCtx is { } rctx
                    ? Known(_index.ResolveText(rctx, rargs[p] + suffix, _typeParams)) : null;
            // Here the receiver or caller is a subtype of the owner, so the arguments come from
            // its inheritance chain (see ArgsFor).
            if (fromFqn != null && _index.ArgsFor(fromFqn, m.OwnerFqn) is { } chain
                && p < chain.Args.Count) return Known(_index.ResolveText(chain.Ctx, chain.Args[p] + suffix, chain.TypeParams));
            return null;
        }

        /// <summary>
        /// Il ritorno dei metodi di PIATTAFORMA più comuni, dedotto dagli argomenti generici del receiver:
        /// valori e chiavi delle mappe, elementi delle collezioni, viste e iteratori. Tutto il resto è un valore
        /// di piattaforma.
        /// </summary>
        private TypeRef? PlatformResult(TypeRef receiver, string name)
        {
            var p = receiver.PlatformName ?? string.Empty;
            var args = receiver.Args ?? (IReadOnlyList<string>)[];
            TypeRef? Arg(int i) => i < args.Count && receiver.ArgsCtx is { } ctx ? Known(_index.ResolveText(ctx, args[i], _typeParams)) : null;
            if (receiver.IsArray) return TypeRef.Platform;
            // The rules run in this order. Map types, listed or named "...Map" with exactly two
            // arguments, give the value for the listed names (e.g. `Map<String, Cane>.get(k)` →
            // `Cane`), `Collection<V>` for values(), `Set<K>` for keySet() and the key for the key
            // lookups. Entries give their key or value. A generic receiver gives its first
            // argument for element-returning names (e.g. `Optional<Cane>.orElse(x)` → `Cane`).
            // Views keep the receiver's arguments and switch to `Iterator` for iterator names
            // (e.g. `List<Cane>.listIterator()` → `Iterator<Cane>`).
            if (MapLike.Contains(p) || (p.EndsWith("Map", StringComparison.Ordinal) && args.Count == 2))
                switch (name)
                {
                    case "get" or "put" or "getOrDefault" or "remove" or "putIfAbsent"
                            or "computeIfAbsent" or "computeIfPresent" or "compute" or "replace" or "merge": return Arg(1);   // il VALORE
                    // With fewer than two written arguments the map gives no value type, so the
                    // result is a plain platform value.
                    case "values": return args.Count == 2 ? new TypeRef(TypeRefKind.Platform, ["Collection"], "extracted", [args[1]], receiver.ArgsCtx) : TypeRef.Platform;
                    case "keySet" or "navigableKeySet": return args.Count < 1 ? TypeRef.Platform : new TypeRef(TypeRefKind.Platform, ["Set"], "extracted", [args[0]], receiver.ArgsCtx);
                    case "lastKey" or "firstKey" or "floorKey" or "lowerKey" or "ceilingKey" or "higherKey": return Arg(0);
                }
            else if (p == "Map.Entry" || p == "Entry")
                return name == "getKey" ? Arg(0) : name == "getValue" ? Arg(1) : TypeRef.Platform;
            else if (args.Count >= 1 && ElementOfFirst.Contains(name)) return Arg(0);   // `get`/`next`/`first` danno l'elemento
            else if (args.Count >= 1 && KeepsArgs.Contains(name))
                return receiver with { Fqns = [name.Contains("terator") ? "Iterator" : p] };   // viste e iteratori conservano gli argomenti
            return TypeRef.Platform;
        }

        private void CallOnType(string? ownerId, TypeRef type, string name, int argc, int line)
        {
            switch (type.Kind)
            {
                case TypeRefKind.Platform: return;   // piattaforma: nessun arco
                case TypeRefKind.Unknown: CallByName(ownerId, name, line); return;
                // A library receiver gets an edge to `fqn.name`, together with the site's argument
                // count.
                case TypeRefKind.External: ExternalCall(ownerId, type.Fqns[0] + "." + name, name, argc, type.Confidence, line); return;
            }
            // Methods called on a project array are platform methods and get no edge.
            if (type.IsArray) return;   // metodi degli array: piattaforma
            var hit = false;
            foreach (var fqn in type.Fqns)
            {
                var ms = _index.FindMethod(fqn, name, argc, out var ext, skipSelf: false);
                if (ms != null)
                {
                    hit = true;
                    // A single overload keeps the receiver's confidence; several are capped at
                    // `inferred`.
                    MethodEdges(ownerId, ms, Weaker(type.Confidence, ms.Count == 1 ? "extracted" : "inferred"), line);
                    // chiamata su un contratto: archi anche verso le implementazioni, se non sono troppe
                    var contratos = ImplementorsOf(fqn).SelectMany(impl => _index.MethodsByOwner.TryGetValue(impl, out var ownerMethods) && ownerMethods.TryGetValue(name, out var implMethods)
                        ? PerimeterIndex.ByArity(implMethods, argc) : Enumerable.Empty<MethodEntry>()).ToList();
                    // The implementors' overloads are counted across all subtypes. Above
                    // MaxAmbiguousCandidates none of them are linked, while the edge to the
                    // contract stays.
                    if (contratos.Count <= MaxAmbiguousCandidates)
                        foreach (var impl in contratos) ImplementationEdge(ownerId, impl.Id, fqn + "." + name, line);
                    continue;
                }
                // A name inherited from outside the project counts as resolved. A platform
                // ancestor adds no edge, and this still prevents the by-name fallback below.
                if (ext != null) { hit = true; if (ext != PerimeterIndex.PlatformAncestor) ExternalCall(ownerId, ext + "." + name, name, argc, "inferred", line); }   // ereditato da un supertipo di libreria
            }
            // Object and Enum methods never fall back to a by-name search of the project.
            if (!hit && !ObjectMethods.Contains(name)) CallByName(ownerId, name, line);
        }

        /// <summary>Tutti i sottotipi del progetto, diretti e indiretti, che estendono/implementano <c>fqn</c>.</summary>
        private IEnumerable<string> ImplementorsOf(string fqn)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>([fqn]);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                if (!_index.Implementors.TryGetValue(t, out var subs)) continue;
                foreach (var sub in subs)
                    if (seen.Add(sub))
                    {
                        yield return sub;
                        queue.Enqueue(sub);
                    }
            }
        }

        /// <summary>Archi `calls` verso i metodi risolti; con più candidati la confidenza scende a `inferred`.</summary>
        private void MethodEdges(string? ownerId, List<MethodEntry> methods, string confidence, int line)
        {
            foreach (var m in methods)
            {
                var e = Edge(ownerId, m.Id, "calls", methods.Count == 1 ? confidence : Weaker(confidence, "inferred"), line);
                if (e?.Written is { } cross && cross.StartsWith("impl:", StringComparison.Ordinal)) e.Written = null;   // la chiamata diretta prevale sull'arco di implementazione
            }
        }

        /// <summary>Arco `calls` verso un'implementazione del contratto chiamato, marcato `impl:` con il contratto; non sostituisce un arco già presente.</summary>
        private void ImplementationEdge(string? ownerId, string? implId, string contract, int line)
        {
            if (ownerId == null || implId == null || ownerId == implId || _edges.ContainsKey(ownerId + "|" + implId + "|calls")) return;
            var e = Edge(ownerId, implId, "calls", "inferred", line);
            if (e != null) e.Written = "impl:" + contract;
        }

        /// <summary>
        /// On equal rank, `a` is returned.
        /// </summary>
        private static string Weaker(string a, string b) => ConfidenceRank(a) <= ConfidenceRank(b) ? a : b;

        /// <summary>Il tipo che contiene un tipo annidato: `B.C` → `B`, mai un package.</summary>
        private string? OuterOf(string fqn)
        {
            // Example: `a.b.Outer.Inner` gives `a.b.Outer` when that is an indexed type, while
            // `a.b.Outer` gives null because `a.b` is a package.
            var cut = fqn.LastIndexOf('.');
            if (cut <= 0) return null;
            var parent = fqn[..cut];
            return _index.Types.ContainsKey(parent) ? parent : null;
        }

        /// <summary>Chiamata per nome: archi verso i metodi omonimi del progetto se sono pochi, altrimenti verso un nodo esterno ambiguo.</summary>
        private void CallByName(string? ownerId, string name, int line)
        {
            // Up to MaxAmbiguousCandidates same-named project methods each get an edge: `inferred`
            // for one, `ambiguous` for more. A name with more methods, or with none, gets a single
            // edge to the external `?.name` node.
            if (_index.MethodsByName.TryGetValue(name, out var hits) && hits.Count <= MaxAmbiguousCandidates)
            {
                var confidence = hits.Count == 1 ? "inferred" : "ambiguous";
                foreach (var id in hits) Edge(ownerId, id, "calls", confidence, line);
            }
            else Edge(ownerId, External("method", "?." + name, name), "calls", "ambiguous", line);
        }

        private void TypeEdges(string? sourceId, string simple, string relation, int line)
        {
            var r = _index.Resolve(_ctx, simple);
            switch (r.Kind)
            {
                case TypeRefKind.Project:
                    foreach (var fqn in r.Fqns) Edge(sourceId, _index.TypesByFqn[fqn], relation, r.Confidence, line);
                    return;
                case TypeRefKind.External:
                    Edge(sourceId, External("type", r.Fqns[0], simple), relation, r.Confidence, line);
                    return;
            }
        }

        private string? ResolveImported(string fqn)
        {
            if (_index.TypesByFqn.TryGetValue(fqn, out var id)) return id;
            return IsPlatform(fqn) ? null : External("type", fqn, fqn.Split('.').Last());
        }

        private void Reference(string? sourceId, string simpleType, int line) => TypeEdges(sourceId, simpleType, "references", line);

        private void ExternalCall(string? ownerId, string qualifiedName, string name, int argc, string confidence, int line)
        {
            var e = Edge(ownerId, External("method", qualifiedName, name), "calls", confidence, line);
            if (e != null) e.Written = CodeCrossLinker.WithArity(e.Written, qualifiedName, argc, line);
        }

        /// <summary>Nodo per un simbolo che NON è nel sorgente (libreria): id stabile per nome qualificato, un nodo per simbolo.</summary>
        private string External(string what, string qualifiedName, string name)
        {
            // The id comes from the kind and the qualified name (e.g. "method:?.save"), and each
            // id is added as a symbol only once per script.
            var id = StableId("external", what + ":" + qualifiedName);
            if (_externals.Add(id)) _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qualifiedName });
            return id;
        }

        private string Declare(Node node, string kind, string name, string qualifiedName, string signature,
            string? returnType, string visibility, string? parentId, bool isStatic = false)
        {
            var id = StableId(kind, qualifiedName);
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = id, Kind = kind, Name = name, QualifiedName = qualifiedName,
                LineStart = Line(node), LineEnd = EndLine(node),
                Signature = signature, ReturnType = returnType, Visibility = visibility,
                IsStatic = isStatic, ParentId = parentId,
            });
            return id;
        }

        private ScriptEdge? Edge(string? source, string? target, string relation, string confidence, int? line)
        {
            // Self-edges are dropped, so a directly recursive call produces no `calls` edge.
            if (source == null || target == null || source == target) return null;
            var key = $"{source}|{target}|{relation}";
            if (_edges.TryGetValue(key, out var existing))
            {
                // A repeated edge keeps the highest confidence seen, together with the line where
                // that confidence was found. An equal or lower rank leaves the existing edge
                // unchanged.
                if (ConfidenceRank(confidence) > ConfidenceRank(existing.Confidence)) { existing.Confidence = confidence; existing.Line = line; }
                return existing;
            }
            var e = new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line };
            _edges[key] = e;
            _script.Edges.Add(e);
            return e;
        }

        /// <summary>
        /// Any value other than `extracted` or `inferred`, such as `ambiguous`, ranks lowest.
        /// </summary>
        private static int ConfidenceRank(string confidence) =>
            confidence == "extracted" ? 2 : confidence == "inferred" ? 1 : 0;

        /// <summary>Variabili locali visibili in un punto: per nome, lo scope che le contiene e la posizione della dichiarazione.</summary>
        private sealed class LocalScope
        {
            /// <summary>
            /// Each name keeps every declaration, because the same name can be declared again in
            /// sibling or nested scopes.
            /// </summary>
            private readonly Dictionary<string, List<(int Start, int End, int DeclaredAt, string Type)>> _byName = new(StringComparer.Ordinal);

            public IEnumerable<string> Names => _byName.Keys;

            public void Add(string? name, string? type, Node? scope, Node? decl)
            {
                // Entries without a name, a type or a scope are ignored, so such locals fall
                // through to fields and types.
                if (name == null || string.IsNullOrWhiteSpace(type) || scope == null) return;
                if (!_byName.TryGetValue(name, out var entries)) _byName[name] = entries = [];
                // Offsets are recorded instead of nodes, and TryGet compares them with the use
                // site.
                entries.Add((scope.StartIndex, scope.EndIndex, decl!.StartIndex, type));
            }

            /// <summary>Il tipo della dichiarazione più interna (e più recente) che copre la posizione di `at`.</summary>
            public bool TryGet(string name, Node at, out string? type)
            {
                type = null;
                if (!_byName.TryGetValue(name, out var entries)) return false;
                var pos = at.StartIndex;
                // Only declarations whose scope covers the position and that are declared at or
                // before it count. The innermost scope wins (latest start), then the latest
                // declaration. With no match, FirstOrDefault yields a default tuple whose Type is
                // null, so the method returns false.
                type = entries.Where(d => d.Start <= pos && pos <= d.End && d.DeclaredAt <= pos)
                    .OrderByDescending(d => d.Start).ThenByDescending(d => d.DeclaredAt)
                    .FirstOrDefault().Type;
                return type != null;
            }
        }
    }
}
