/*
 * Turns PowerShell sources into one CodeScript per file, holding symbols, parameters and relation
 * edges, using the official PowerShell parser and no loaded modules. Extract parses every project
 * file first and fills a PerimeterIndex with module, function, class and method ids looked up by
 * name. It then runs one FileEmitter per file in the emit set. Each emitter declares that file's
 * symbols and walks its commands and member calls, resolving targets against the index. Ids come
 * from StableId with the same kinds and qualified names on both sides, so the index must be
 * complete before any emitter runs. Unreadable files and emitter exceptions become warnings rather
 * than aborting the run.
 */
using System.Security.Cryptography;
using System.Text;
using System.Management.Automation.Language;
using Microsoft.PowerShell.Commands;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Estrattore IR5: analizza i <c>.ps1/.psm1/.psd1</c> con il parser ufficiale
/// (<c>System.Management.Automation.Language.Parser</c>) e trasforma l'AST in un CodeScript
/// by-value. Deterministico: la semantica sta in questo codice, l'AI interviene solo nella
/// futura fase SEMANTICS.
/// </summary>
public sealed class PowerShellExtractor : ICodeExtractor
{
    /// <summary>
    /// These values are copied into every emitted header as its Language, Extractor and
    /// ExtractorVersion.
    /// </summary>
    public string LanguageId => "powershell";
    public string ExtractorName => "powershell-parser";
    public string ExtractorVersion => "2";
    public string Availability => "ready";

    /// <summary>Oltre questa soglia un nome resolve a poco: confidence ambiguous, niente edge inventati.</summary>
    public const int MaxAmbiguousCandidates = 5;

    /// <summary>
    /// Used only to log per-file emission failures; that call site uses a null-conditional call, so
    /// a null logger is tolerated there.
    /// </summary>
    private readonly ILogger<PowerShellExtractor> _logger;

    public PowerShellExtractor(ILogger<PowerShellExtractor> logger)
    {
        _logger = logger;
    }

    /// <summary>Id stabile di un simbolo, delegato a RoslynCSharpExtractor con il prefisso del linguaggio.</summary>
    public static string StableId(string kind, string qualifiedName)
        => RoslynCSharpExtractor.StableId("powershell", kind, qualifiedName);

    /// <summary>
    /// Estrae gli script del perimetro by-value: <b>mai</b> path del filesystem nel risultato.
    /// </summary>
    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        // An empty emit set returns an empty result before any file is read, even when AllFiles is
        // not empty.
        var result = new CodeExtractionResult();
        if (request.FilesToEmit.Count == 0) return result;

        // 1) Passo 1 — parse di TUTTI i file del progetto: il parser legge il testo e l'AST resta in memoria.
        var parsed = new List<ParsedFile>();
        // Progress counter: Report receives the 1-based position against the total of AllFiles.
        var read = 0;
        foreach (var file in request.AllFiles)
        {
            // Cancellation is checked outside the try, so it propagates instead of turning into a
            // warning.
            ct.ThrowIfCancellationRequested();
            request.Report("read", ++read, request.AllFiles.Count);
            string text;
            try
            {
                // A read failure skips the file entirely: it is absent from the index too, so
                // calls to its functions from other files resolve as externals.
                text = request.ReadText(file);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", UiText.Say(
                    $"{file.LogicalPath}: non leggibile ({ex.Message})",
                    $"{file.LogicalPath}: cannot be read ({ex.Message})"));
                continue;
            }

            // Parser ufficiale di PowerShell: sui sorgenti rotti restituisce un AST parziale più gli errori.
            var ast = Parser.ParseInput(text, file.AbsolutePath, out _, out var errors);
            parsed.Add(new ParsedFile(file, text, ast, errors));
        }

        // 2) Indice del perimetro.
        var index = new PerimeterIndex();
        // The index covers all parsed files, not only the emitted ones, so a call can resolve to a
        // function defined outside the perimeter.
        foreach (var pf in parsed) index.Collect(pf);

        // 3) Passo 2 — un CodeScript per ogni file del PERIMETRO (FilesToEmit).
        var emitSet = new HashSet<string>(request.FilesToEmit.Select(f => f.LogicalPath), StringComparer.Ordinal);
        var emitted = 0;
        foreach (var pf in parsed)
        {
            ct.ThrowIfCancellationRequested();
            if (!emitSet.Contains(pf.File.LogicalPath)) continue;

            request.Report("emit", ++emitted, emitSet.Count);
            // Syntax errors do not block emission: a single warning gives the error count plus the
            // line and message of the first one.
            if (pf.Errors.Length > 0)
            {
                var first = pf.Errors[0];
                result.Warnings.Add("language-rules", UiText.Say(
                    $"{pf.File.LogicalPath}: {pf.Errors.Length} errori di sintassi PowerShell " +
                    $"(riga {first.Extent.StartLineNumber}: {first.Message}); emesso con l'albero parziale",
                    $"{pf.File.LogicalPath}: {pf.Errors.Length} PowerShell syntax errors " +
                    $"(line {first.Extent.StartLineNumber}: {first.Message}); emitted with the partial tree"));
            }

            // An exception in one file's emitter only drops that file's script; the loop goes on
            // with the next file.
            try
            {
                var script = new FileEmitter(this, pf, index).Emit();
                result.Scripts.Add((pf.File, script));
            }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", $"{pf.File.LogicalPath}: estrazione fallita ({ex.GetType().Name}: {ex.Message})");
                _logger?.LogWarning(ex, "[CodeGraph/powershell] estrazione fallita per {File}", pf.File.LogicalPath);
            }
        }

        return result;
    }

    /// <summary>
    /// Identità del modulo di un file: il path logico senza estensione. È il namespace di qualifiedName
    /// (<c>lib/D2-Managers/Find-PathSegmentCI</c>) e la chiave del link di un <c>import_module</c>
    /// statico, che arriva sempre senza estensione.
    /// </summary>
    public static string ModuleName(string projectRelativePath)
    {
        // Example: "lib/util/Find-X.psm1" has extension ".psm1" (5 chars), and the range cuts
        // those 5 to give "lib/util/Find-X". Only the last extension is removed, and a path
        // without one is returned unchanged.
        var extension = Path.GetExtension(projectRelativePath);
        return string.IsNullOrEmpty(extension)
            ? projectRelativePath
            : projectRelativePath[..^extension.Length];
    }

    /// <summary>SHA-256 del contenuto, in esadecimale minuscolo.</summary>
    private static string Sha256(string content)
    {
        // The hash covers the UTF-8 bytes of the text as read, giving 64 lower-case hex chars that
        // change with any edit to the source.
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// Case-insensitive set; a type name found here, by short or full name, never produces a
    /// reference edge, e.g. [string] or [System.Int32].
    /// </summary>
    private static readonly HashSet<string> TrivialTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Alias PowerShell e .NET.
        "string", "char", "bool", "boolean", "switch", "int", "int16", "int32", "int64", "long",
        "uint16", "uint32", "uint64", "byte", "sbyte", "short", "double", "float", "single", "decimal",
        "object", "void", "array", "hashtable", "ordered", "psobject", "pscustomobject",
        "scriptblock", "datetime", "timespan", "guid", "regex", "xml", "ref", "type",
        // Forme .NET complete degli stessi tipi: senza queste voci un `[System.Collections.Hashtable]`
        // lascerebbe un reference spurio.
        "System.String", "System.Object", "System.Int32", "System.Boolean", "System.Collections.Hashtable"
    };

    /// <summary>Tipi referenziati da un TypeName, annidati in array/generici; solo quelli significativi.</summary>
    private static IEnumerable<string> TypeNames(ITypeName type)
    {
        // Recurses through arrays and generics: [MyClass[]] yields "MyClass", [hashtable[]] yields
        // nothing, and a generic yields its own non-trivial name plus those of each argument. The
        // yielded value is Name, not FullName.
        if (type is null) yield break;
        switch (type)
        {
            case ArrayTypeName array:
                foreach (var element in TypeNames(array.ElementType)) yield return element;
                break;
            case GenericTypeName gen:
                foreach (var t in TypeNames(gen.TypeName)) yield return t;
                foreach (var arg in gen.GenericArguments) foreach (var t in TypeNames(arg)) yield return t;
                break;
            default:
                if (!TrivialTypes.Contains(type.Name) && !TrivialTypes.Contains(type.FullName))
                    yield return type.Name;
                break;
        }
    }

    /// <summary>Tipo di un parametro: l'ultimo vincolo di tipo, se presente.</summary>
    private static ITypeName ParameterType(ParameterAst p) =>
        p.Attributes.OfType<TypeConstraintAst>().LastOrDefault()?.TypeName;

    /// <summary>Testo di un parametro per le firme: <c>[Tipo]$Nome = default</c>.</summary>
    private static string ParameterText(ParameterAst p)
    {
        // ParameterType takes the last type constraint among the attributes. Example: [int]$Count
        // = 5 gives "[int]$Count = 5", and an untyped $Path gives "$Path".
        var type = ParameterType(p);
        var text = (type is null ? string.Empty : $"[{type.FullName}]") + "$" + p.Name.VariablePath.UserPath;
        return p.DefaultValue is null ? text : $"{text} = {p.DefaultValue.Extent.Text}";
    }

    /// <summary>
    /// Finds function definitions at any depth, excluding the ones whose parent is a class member;
    /// class methods are declared only through EmitType.
    /// </summary>
    private static IEnumerable<FunctionDefinitionAst> Functions(Ast root) =>
        root.FindAll(a => a is FunctionDefinitionAst && a.Parent is not FunctionMemberAst, searchNestedScriptBlocks: true).Cast<FunctionDefinitionAst>();

    /// <summary>
    /// Joins the names of enclosing functions outer-first with dots: function Outer { function
    /// Inner {} } gives "Outer.Inner". The index and the emitter both use it, so their function ids
    /// match.
    /// </summary>
    private static string LocalName(FunctionDefinitionAst fn)
    {
        var parts = new List<string> { fn.Name };
        for (Ast a = fn.Parent; a is not null; a = a.Parent)
            if (a is FunctionDefinitionAst outer && outer.Parent is not FunctionMemberAst) parts.Insert(0, outer.Name);
        return string.Join(".", parts);
    }

    /// <summary>Parametri di una funzione: quelli in linea o, in mancanza, quelli del blocco param.</summary>
    private static IReadOnlyList<ParameterAst> ParametersOf(FunctionDefinitionAst fn) =>
        fn.Parameters ?? fn.Body?.ParamBlock?.Parameters ?? (IReadOnlyList<ParameterAst>)Array.Empty<ParameterAst>();

    /// <summary>
    /// 1-based start line of the node's extent, used as the line of symbols and edges.
    /// </summary>
    private static int Line(Ast node) => node.Extent.StartLineNumber;

    private static int EndLine(Ast node) => node.Extent.EndLineNumber;

    /// <summary>
    /// Bundles each parsed file so the second pass reuses the AST without reparsing; Module is
    /// recomputed from LogicalPath on each access.
    /// </summary>
    private sealed record ParsedFile(CodeSourceFile File, string Text, ScriptBlockAst Ast, ParseError[] Errors)
    {
        public string Module => ModuleName(File.LogicalPath);
    }

    /// <summary>Indice del perimetro per risolvere i target delle relazioni.</summary>
    private sealed class PerimeterIndex
    {
        /// <summary>
        /// Keys compare case-insensitively, as PowerShell names do, and a name defined in several
        /// files maps to a list of ids; MethodsOfClass is keyed by class id instead.
        /// </summary>
        public readonly Dictionary<string, string> Modules = new(StringComparer.OrdinalIgnoreCase);                       // module qn -> id
        public readonly Dictionary<string, List<string>> ModulesByStem = new(StringComparer.OrdinalIgnoreCase);           // nome file -> module id(s)
        public readonly Dictionary<string, List<string>> FunctionsByName = new(StringComparer.OrdinalIgnoreCase);          // last name -> id(s)
        public readonly Dictionary<string, List<string>> ClassesByName = new(StringComparer.OrdinalIgnoreCase);            // class/enum name -> id(s)
        public readonly Dictionary<string, List<string>> MethodsByName = new(StringComparer.OrdinalIgnoreCase);            // last name -> id(s)
        public readonly Dictionary<string, Dictionary<string, string>> MethodsOfClass = new(StringComparer.Ordinal);       // class id -> (method -> id)

        public void Collect(ParsedFile pf)
        {
            // Files that differ only by extension (a.ps1, a.psm1 in one folder) share a module
            // name and therefore the same id, so the overwrite here changes nothing.
            var moduleId = StableId("module", pf.Module);
            Modules[pf.Module] = moduleId;
            // The stem key is the last segment of the module name, e.g. "lib/util" is stored under
            // "util".
            Add(ModulesByStem, Path.GetFileName(pf.Module), moduleId);

            foreach (var fn in Functions(pf.Ast))
                Add(FunctionsByName, fn.Name, StableId("function", $"{pf.Module}:{LocalName(fn)}"));

            // Classes and enums at any depth are qualified only by module and type name, matching
            // the qualified name EmitType computes.
            foreach (var type in pf.Ast.FindAll(a => a is TypeDefinitionAst, true).Cast<TypeDefinitionAst>())
            {
                var qn = $"{pf.Module}:{type.Name}";
                var classId = StableId(type.IsEnum ? "enum" : "class", qn);
                Add(ClassesByName, type.Name, classId);
                var methods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Constructors stay out of the method maps, so a ::new call is not resolved as a
                // method call. Overloads share one name and therefore one id.
                foreach (var m in type.Members.OfType<FunctionMemberAst>().Where(m => !m.IsConstructor))
                {
                    var mid = StableId("method", $"{qn}.{m.Name}");
                    methods[m.Name] = mid;
                    Add(MethodsByName, m.Name, mid);
                }
                MethodsOfClass[classId] = methods;
            }
        }

        /// <summary>
        /// Creates the list on first use and keeps one copy of each id; Contains is a linear scan,
        /// which stays cheap for the short lists these maps hold.
        /// </summary>
        public static void Add(Dictionary<string, List<string>> map, string key, string value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = [];
            if (!list.Contains(value)) list.Add(value);
        }
    }

    /// <summary>
    /// Emette il CodeScript di un singolo file; un'istanza per file.
    /// </summary>
    private sealed class FileEmitter
    {
        private readonly PowerShellExtractor _owner;
        private readonly ParsedFile _pf;
        private readonly PerimeterIndex _index;
        /// <summary>
        /// The script being built; every Declare, External and Edge call appends to it, and Emit
        /// returns it.
        /// </summary>
        private readonly CodeScript _script = new();
        /// <summary>
        /// Ids of external symbols already added to this script, so each external appears once per
        /// file.
        /// </summary>
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        private readonly string _moduleId;
        /// <summary>
        /// Directory of the logical path with forward slashes, empty for files at the project root;
        /// the base for resolving relative module paths.
        /// </summary>
        private readonly string _moduleDir;

        /// <summary>
        /// Associazione AST -> id del CodeScript: i nodi si ritrovano poi cercando fra gli antenati del
        /// nodo chiamante, senza confrontare nient'altro che riferimenti.
        /// </summary>
        private readonly Dictionary<Ast, string> _owners = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Maps type definition nodes to class ids so ClassOf can resolve $this calls to the
        /// enclosing class.
        /// </summary>
        private readonly Dictionary<Ast, string> _classes = new(ReferenceEqualityComparer.Instance);
        /// <summary>Chiave logica dell'edge (source|target|relation) -> edge: la confidence si aggiorna in posto.</summary>
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids already emitted as symbols: Declare returns the existing id instead of adding a
        /// second symbol, and the module id is seeded in Emit.
        /// </summary>
        private readonly HashSet<string> _declared = new(StringComparer.Ordinal);

        public FileEmitter(PowerShellExtractor owner, ParsedFile pf, PerimeterIndex index)
        {
            _owner = owner;
            _pf = pf;
            _index = index;
            _moduleId = StableId("module", pf.Module);
            // Backslashes are normalized so the segment splitting in ResolveModulePath works for
            // both separator styles.
            _moduleDir = Path.GetDirectoryName(pf.File.LogicalPath)?.Replace('\\', '/') ?? string.Empty;
        }

        public CodeScript Emit()
        {
            // GeneratedAt is the current UTC time in round-trip format, so two runs on identical
            // source differ here while SourceHash stays equal.
            _script.Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = _pf.File.LogicalPath,
                Language = _owner.LanguageId,
                SourceHash = Sha256(_pf.Text),
                Extractor = _owner.ExtractorName,
                ExtractorVersion = _owner.ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o")
            };

            var root = _pf.Ast;
            var endLine = PowerShellExtractor.EndLine(root);
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = _moduleId, Kind = "module", Name = Path.GetFileName(_pf.File.LogicalPath), QualifiedName = _pf.Module,
                LineStart = 1, LineEnd = endLine, Signature = _pf.File.LogicalPath, Visibility = "public"
            });
            _declared.Add(_moduleId);
            // A script-level param block belongs to the module symbol itself.
            if (root.ParamBlock is not null) EmitParameters(root.ParamBlock.Parameters, _moduleId);

            // Dipendenze dichiarate dal root script: #Requires e using module.
            EmitRequirements(root);
            foreach (var usingStatement in root.UsingStatements) EmitUsing(usingStatement);

            // Order matters: types first so their members are in _owners, then functions, which
            // FindAll returns outer before nested so EmitFunction can find the outer id, then
            // module variables. WalkBodies goes last, so OwnerOf sees every owner.
            foreach (var type in root.FindAll(a => a is TypeDefinitionAst, true).Cast<TypeDefinitionAst>())
                EmitType(type);

            // Null means there is no authoritative export list, so every top-level function is
            // public.
            var exported = ExportedFunctions(root);
            foreach (var fn in Functions(root))
                EmitFunction(fn, exported);

            EmitModuleVariables(root);

            WalkBodies(root);
            return _script;
        }

        // ------------------------------------------------------------------
        // Dichiarazioni del root script e direttive using
        // ------------------------------------------------------------------

        /// <summary>
        /// #Requires -Modules: dipendenze del root script come edge imports verso il modulo del perimetro
        /// con quel nome, altrimenti verso un external.
        /// </summary>
        private void EmitRequirements(ScriptBlockAst root)
        {
            var modules = root.ScriptRequirements?.RequiredModules;
            if (modules is null || modules.Count == 0) return;
            foreach (var module in modules)
                Edge(_moduleId, ResolveModuleByName(module.Name), "imports", "extracted", 1);
        }

        /// <summary>
        /// using module &lt;path o nome&gt;: dipendenza statica del root script, risolta come path se ne ha
        /// la forma, altrimenti per nome.
        /// </summary>
        private void EmitUsing(UsingStatementAst u)
        {
            // Only using module statements count; using namespace and using assembly are ignored.
            // For the hashtable form, the whole hashtable text is used as the name.
            if (u.UsingStatementKind != UsingStatementKind.Module) return;
            var raw = u.Name?.Value ?? u.ModuleSpecification?.Extent.Text;           // stringa o hashtable @{...}
            if (raw is null) return;

            // Path-shaped means it has a separator or a script extension: "./lib/util.psm1" is
            // resolved as a path, "PSReadLine" by name.
            var target = raw.Contains('/') || raw.Contains('\\')
                         || raw.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
                         || raw.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase)
                         || raw.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase)
                ? ResolveModulePath(raw)
                : ResolveModuleByName(raw);
            Edge(_moduleId, target, "imports", "extracted", u.Extent.StartLineNumber);
        }

        /// <summary>
        /// Export-ModuleMember -Function di un modulo: se presente, l'insieme è autoritativo (le funzioni
        /// non esportate sono private); in presenza di wildcard o di una forma non letterale la modellazione
        /// torna a "tutto public" (null).
        /// </summary>
        private HashSet<string> ExportedFunctions(ScriptBlockAst root)
        {
            // Only .psm1 files are considered; scripts and manifests return null, so their
            // top-level functions stay public.
            if (!_pf.File.LogicalPath.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase)) return null;
            // Collects every Export-ModuleMember call at any depth; their names are merged into
            // one set.
            var exports = root.FindAll(a => a is CommandAst c && c.GetCommandName() is { } n && string.Equals(n, "Export-ModuleMember", StringComparison.OrdinalIgnoreCase), true)
                .Cast<CommandAst>().ToList();
            if (exports.Count == 0) return null;

            // Calls add up: "-Function A" in one call and "-Function B" in another give {A, B}. If
            // no call names functions, the empty set makes every top-level function private.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var export in exports)
            {
                switch (Argument(export, "Function"))
                {
                    case StringConstantExpressionAst s:
                        if (!AddExportedNames(names, [s.Value])) return null;
                        break;
                    // An array is accepted only when every element is a literal string, e.g.
                    // -Function Get-A, Get-B.
                    case ArrayLiteralAst array when array.Elements.All(e => e is StringConstantExpressionAst):
                        if (!AddExportedNames(names, [.. array.Elements.Cast<StringConstantExpressionAst>().Select(e => e.Value)])) return null;
                        break;
                    case null:
                        break;                       // -Function omesso
                    // Anything else, such as a variable holding the names, cannot be read
                    // statically, so the whole export list is dropped.
                    default:
                        return null;                 // forma dinamica
                }
            }
            return names;
        }

        /// <summary>Aggiunge i nomi esportati; false se contengono una wildcard.</summary>
        private static bool AddExportedNames(HashSet<string> names, string[] values)
        {
            // A '*' in any name returns false, e.g. "Get-*", and ExportedFunctions then falls back
            // to all-public.
            if (values is null || values.Any(v => v.Contains('*'))) return false;
            names.UnionWith(values);
            return true;
        }

        /// <summary>
        /// Argomento di un parametro nominato di un comando (<c>-Nome valore</c> o <c>-Nome:valore</c>);
        /// in mancanza, il primo argomento posizionale.
        /// </summary>
        private static CommandElementAst Argument(CommandAst cmd, string parameter)
        {
            // Element 0 is the command name itself, so scanning starts at 1.
            var elements = cmd.CommandElements;
            for (var i = 1; i < elements.Count; i++)
            {
                // The colon form (-Name:x) stores the value in p.Argument; otherwise the value is
                // the next element, or null when the parameter is last.
                if (elements[i] is CommandParameterAst p && string.Equals(p.ParameterName, parameter, StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Argument is not null) return p.Argument;
                    return i + 1 < elements.Count ? elements[i + 1] : null;
                }
            }

            // Fallback to the first positional argument: after a parameter without a colon value,
            // the next element is skipped as that parameter's value. Example: Import-Module util
            // gives "util".
            for (var i = 1; i < elements.Count; i++)
            {
                if (elements[i] is CommandParameterAst p)
                {
                    if (p.Argument is null) i++;            // salta il valore del parametro
                }
                else
                {
                    return elements[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Tipi di output dichiarati: argomenti posizionali di ciascun attributo OutputType, come testo —
        /// tipi letterali ([string]), virgolettati ('string') o forme dinamiche. null se assente.
        /// Solo AST: niente modulo caricato.
        /// </summary>
        private static string OutputType(FunctionDefinitionAst fn)
        {
            // Reads only the param block's attributes. Example: [OutputType([string], 'int')]
            // gives "string | int"; a type literal contributes its FullName, a quoted string its
            // value.
            var paramBlock = fn.Body?.ParamBlock;
            if (paramBlock?.Attributes is not { } attributes) return null;
            var types = attributes
                .Where(a => string.Equals(((AttributeBaseAst)a).TypeName.Name, "OutputType", StringComparison.OrdinalIgnoreCase))
                .SelectMany(a => a.PositionalArguments)
                .Select(arg => arg switch
                {
                    TypeExpressionAst t => t.TypeName.FullName,
                    StringConstantExpressionAst s => s.Value,
                    _ => arg.Extent.Text
                })
                .ToList();
            return types.Count > 0 ? string.Join(" | ", types) : null;
        }

        /// <summary>
        /// Same path test as in EmitUsing; Import-Module uses it to choose between path and name
        /// resolution.
        /// </summary>
        private static bool LooksLikePath(string s) =>
            s.Contains('/') || s.Contains('\\')
            || s.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)
            || s.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase)
            || s.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Target di un modulo citato per nome: il modulo del perimetro con quel nome di file se unico,
        /// altrimenti un external.
        /// </summary>
        private string ResolveModuleByName(string name)
        {
            // Resolves only when exactly one perimeter file has that stem; two util.psm1 in
            // different folders make the reference external.
            if (_index.ModulesByStem.TryGetValue(name, out var byStem) && byStem.Count == 1) return byStem[0];
            return External("module", name, name);
        }

        /// <summary>
        /// Target di un modulo citato per path: relativo alla cartella del file ($PSScriptRoot compreso),
        /// poi per nome di file se unico, altrimenti un external.
        /// </summary>
        private string ResolveModulePath(string raw)
        {
            var path = raw.Trim().Trim('"', '\'').Replace('\\', '/');
            foreach (var scriptRoot in new[] { "$PSScriptRoot", "${PSScriptRoot}" })
                if (path.StartsWith(scriptRoot, StringComparison.OrdinalIgnoreCase))
                    path = "." + path[scriptRoot.Length..];

            // Example: from "scripts/run.ps1", "../lib/util.psm1" starts at [scripts], ".." pops
            // it, and adding segments gives "lib/util.psm1", looked up as module "lib/util". A
            // ".." at the root is ignored.
            if (!Path.IsPathRooted(path) && !path.Contains('$'))
            {
                var segments = new List<string>(_moduleDir.Length == 0 ? Array.Empty<string>() : _moduleDir.Split('/'));
                foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (segment == ".") continue;
                    if (segment == "..")
                    {
                        if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                    }
                    else
                    {
                        segments.Add(segment);
                    }
                }
                if (_index.Modules.TryGetValue(PowerShellExtractor.ModuleName(string.Join("/", segments)), out var moduleId))
                    return moduleId;
            }

            // Rooted paths and paths still holding variables fall back to the stem, e.g.
            // "$env:ROOT/util.psm1" resolves through "util" if that stem is unique.
            var stem = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrEmpty(stem) && _index.ModulesByStem.TryGetValue(stem, out var byStem) && byStem.Count == 1)
                return byStem[0];
            // The external is keyed on the raw text but shown with the stem when one exists.
            return External("module", raw, string.IsNullOrEmpty(stem) ? raw : stem);
        }

        /// <summary>
        /// Testo statico di un path: letterale, stringa espandibile o <c>(Join-Path ...)</c> con parti
        /// leggibili; null se non ricostruibile.
        /// </summary>
        private static string PathText(CommandElementAst element)
        {
            // Expandable strings give their text with variables left unexpanded. (Join-Path
            // $PSScriptRoot 'lib/x.psm1') gives "$PSScriptRoot/lib/x.psm1"; any unreadable part
            // makes the whole result null.
            switch (element)
            {
                case StringConstantExpressionAst s:
                    return s.Value;
                case ExpandableStringExpressionAst e:
                    return e.Value;
                case ParenExpressionAst paren when paren.Pipeline is PipelineAst pipeline
                                                   && pipeline.PipelineElements is { Count: 1 }
                                                   && pipeline.PipelineElements[0] is CommandAst join
                                                   && string.Equals(join.GetCommandName(), "Join-Path", StringComparison.OrdinalIgnoreCase):
                    var parts = join.CommandElements.Skip(1)
                        .Where(c => c is not CommandParameterAst)
                        .Select(c => c is VariableExpressionAst v ? "$" + v.VariablePath.UserPath : PathText(c))
                        .ToList();
                    return parts.Any(p => p is null) ? null : string.Join("/", parts);
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------
        // Dichiarazioni
        // ------------------------------------------------------------------

        private void EmitType(TypeDefinitionAst type)
        {
            // Built the same way as in PerimeterIndex.Collect, so the class id here equals the
            // indexed one.
            var qn = $"{_pf.Module}:{type.Name}";
            var kind = type.IsEnum ? "enum" : "class";
            var baseNames = type.BaseTypes.Select(b => b.TypeName.FullName).ToList();
            // Example signature: "class Dog : Animal, IComparable".
            var signature = (type.IsEnum ? "enum " : "class ") + type.Name
                            + (baseNames.Count > 0 ? " : " + string.Join(", ", baseNames) : string.Empty);
            // Every type, including one defined inside a function, is parented to the module.
            var classId = Declare(type, kind, type.Name, qn, signature, null, "public", _moduleId);
            _classes[type] = classId;
            Edge(_moduleId, classId, "contains", "extracted", PowerShellExtractor.Line(type));

            for (var i = 0; i < type.BaseTypes.Count; i++)
            {
                var baseType = type.BaseTypes[i];
                // Il primo tipo base di una classe è la superclasse, gli altri sono interfacce.
                var relation = i == 0 && !type.IsEnum ? "inherits" : "implements";
                foreach (var name in TypeNames(baseType.TypeName))
                    Edge(classId, ResolveType(name), relation, ConfidenceOfType(name), PowerShellExtractor.Line(baseType));
            }

            foreach (var member in type.Members)
            {
                switch (member)
                {
                    case FunctionMemberAst method:
                    {
                        // A constructor has no return type; a method without a declared type is
                        // recorded as returning "void".
                        var methodKind = method.IsConstructor ? "constructor" : "method";
                        var returnType = method.IsConstructor ? null : method.ReturnType?.TypeName.FullName ?? "void";
                        var modifiers = (method.IsStatic ? "static " : string.Empty) + (method.IsHidden ? "hidden " : string.Empty);
                        // Example: "static [int] Add([int]$a, [int]$b)".
                        var methodSignature = modifiers + (method.IsConstructor ? string.Empty : $"[{returnType}] ") + method.Name
                                              + "(" + string.Join(", ", method.Parameters.Select(ParameterText)) + ")";
                        // Overloads share the qualified name and so one id; Declare keeps the
                        // first overload's signature and lines.
                        var methodId = Declare(method, methodKind, method.Name, $"{qn}.{method.Name}", methodSignature, returnType,
                                               method.IsHidden ? "private" : "public", classId, method.IsStatic);
                        // Recording the member lets OwnerOf attribute calls in its body to it
                        // rather than to the module.
                        _owners[method] = methodId;
                        Edge(classId, methodId, "contains", "extracted", PowerShellExtractor.Line(method));
                        if (method.ReturnType is not null)
                            foreach (var name in TypeNames(method.ReturnType.TypeName))
                                Edge(methodId, ResolveType(name), "references", ConfidenceOfType(name), PowerShellExtractor.Line(method));
                        EmitParameters(method.Parameters, methodId);
                        break;
                    }
                    case PropertyMemberAst property:
                    {
                        // Enum members appear as property members; they become fields whose
                        // signature is the raw text, e.g. "Red = 1", typed as the enum.
                        var propertyKind = type.IsEnum ? "field" : "property";
                        var propertyType = property.PropertyType?.TypeName.FullName;
                        var modifiers = (property.IsStatic ? "static " : string.Empty) + (property.IsHidden ? "hidden " : string.Empty);
                        var propertySignature = type.IsEnum
                            ? property.Extent.Text
                            : modifiers + (propertyType is null ? string.Empty : $"[{propertyType}] ") + "$" + property.Name;
                        var propertyId = Declare(property, propertyKind, property.Name, $"{qn}.{property.Name}", propertySignature,
                                                 type.IsEnum ? type.Name : propertyType, property.IsHidden ? "private" : "public",
                                                 classId, property.IsStatic);
                        _owners[property] = propertyId;
                        Edge(classId, propertyId, "contains", "extracted", PowerShellExtractor.Line(property));
                        if (property.PropertyType is not null)
                            foreach (var name in TypeNames(property.PropertyType.TypeName))
                                Edge(propertyId, ResolveType(name), "references", ConfidenceOfType(name), PowerShellExtractor.Line(property));
                        break;
                    }
                }
            }
        }

        private void EmitFunction(FunctionDefinitionAst fn, HashSet<string> exported)
        {
            var localName = LocalName(fn);
            var parentId = _moduleId;
            // The parent is the nearest enclosing function already in _owners, which holds because
            // outer definitions are emitted first.
            for (var ancestor = fn.Parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                if (ancestor is FunctionDefinitionAst outer && _owners.TryGetValue(outer, out var outerId))
                {
                    parentId = outerId;
                    break;
                }
            }

            var parameters = ParametersOf(fn);
            var outputType = OutputType(fn);
            var signature = (fn.IsFilter ? "filter " : "function ") + fn.Name
                            + "(" + string.Join(", ", parameters.Select(ParameterText)) + ")";
            // Export-ModuleMember vale solo per le funzioni di primo livello.
            var visibility = parentId == _moduleId && exported is not null && !exported.Contains(fn.Name) ? "private" : "public";
            var id = Declare(fn, "function", fn.Name, $"{_pf.Module}:{localName}", signature, outputType, visibility, parentId);
            _owners[fn] = id;
            Edge(parentId, id, "contains", "extracted", PowerShellExtractor.Line(fn));

            // Only type-literal OutputType arguments create reference edges; a quoted 'MyClass'
            // appears in the signature's return type but links nothing.
            var outputTypes = fn.Body?.ParamBlock?.Attributes
                .Where(a => string.Equals(a.TypeName.Name, "OutputType", StringComparison.OrdinalIgnoreCase))
                .SelectMany(a => a.PositionalArguments)
                .OfType<TypeExpressionAst>() ?? Enumerable.Empty<TypeExpressionAst>();
            foreach (var typeExpression in outputTypes)
                foreach (var name in TypeNames(typeExpression.TypeName))
                    Edge(id, ResolveType(name), "references", ConfidenceOfType(name), PowerShellExtractor.Line(fn));

            EmitParameters(parameters, id);
        }

        /// <summary>
        /// Variabili assegnate al livello del modulo (senza scope, <c>$script:</c> o <c>$global:</c>) come field.
        /// </summary>
        private void EmitModuleVariables(ScriptBlockAst root)
        {
            // Looks only at top-level statements of the script body, not inside functions,
            // conditionals or begin/process blocks.
            if (root.EndBlock is null) return;
            foreach (var assignment in root.EndBlock.Statements.OfType<AssignmentStatementAst>())
            {
                var convert = assignment.Left as ConvertExpressionAst;
                // [int]$x = 5 unwraps the cast to find $x with type int; targets such as $a.b = 1
                // are skipped.
                if ((convert is not null ? convert.Child : assignment.Left) is not VariableExpressionAst variable) continue;

                var name = variable.VariablePath.UserPath;
                var colon = name.IndexOf(':');
                // $script:Count and $Count both become the field "Count"; other scopes such as
                // $env: or $local: are skipped.
                if (colon >= 0)
                {
                    var scope = name[..colon];
                    if (!scope.Equals("script", StringComparison.OrdinalIgnoreCase)
                        && !scope.Equals("global", StringComparison.OrdinalIgnoreCase)) continue;
                    name = name[(colon + 1)..];
                }

                var qn = $"{_pf.Module}:{name}";
                var id = StableId("field", qn);
                // A repeated assignment reuses the existing field, but still records itself so
                // that commands inside it are attributed to the field.
                if (_declared.Contains(id))
                {
                    _owners[assignment] = id;
                    continue;
                }

                var type = convert?.Type.TypeName.FullName;
                // Only the first line is kept, so a multi-line hashtable assignment gets a
                // one-line signature.
                var signature = assignment.Extent.Text.Split('\n')[0].Trim();
                Declare(assignment, "field", name, qn, signature, type, "public", _moduleId);
                _owners[assignment] = id;
                Edge(_moduleId, id, "contains", "extracted", PowerShellExtractor.Line(assignment));
            }
        }

        private void EmitParameters(IEnumerable<ParameterAst> parameters, string ownerId)
        {
            // Positions are 0-based and restart for each owner.
            var position = 0;
            foreach (var p in parameters)
            {
                var type = ParameterType(p);
                var attributes = p.Attributes.OfType<AttributeAst>().ToList();
                // [Parameter(ValueFromRemainingArguments)] or "= $true" gives direction "params";
                // an explicit $false does not.
                var remaining = attributes
                    .Where(a => string.Equals(a.TypeName.Name, "Parameter", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(a => a.NamedArguments)
                    .Any(n => string.Equals(n.ArgumentName, "ValueFromRemainingArguments", StringComparison.OrdinalIgnoreCase)
                              && (n.ExpressionOmitted || !string.Equals(n.Argument.Extent.Text, "$false", StringComparison.OrdinalIgnoreCase)));
                var direction = remaining
                    ? "params"
                    : type is not null && string.Equals(type.Name, "ref", StringComparison.OrdinalIgnoreCase) ? "ref" : "in";
                var defaultValue = p.DefaultValue?.Extent.Text;

                _script.Parameters.Add(new ScriptParameter
                {
                    SymbolId = ownerId,
                    Position = position++,
                    Name = p.Name.VariablePath.UserPath,
                    ParameterType = type?.FullName,
                    Direction = direction,
                    DefaultValue = defaultValue,
                    IsNullable = string.Equals(defaultValue, "$null", StringComparison.OrdinalIgnoreCase)
                                 || attributes.Any(a => a.TypeName.Name is "AllowNull" or "AllowNullAttribute")
                });

                // A typed parameter links its owner to each significant type it names.
                foreach (var name in TypeNames(type))
                    Edge(ownerId, ResolveType(name), "references", ConfidenceOfType(name), PowerShellExtractor.Line(p));
            }
        }

        // ------------------------------------------------------------------
        // Corpi: comandi e chiamate di metodo
        // ------------------------------------------------------------------

        /// <summary>Simbolo dichiarato più vicino fra gli antenati del nodo; il modulo se nessuno.</summary>
        private string OwnerOf(Ast node)
        {
            // Starts from the parent and returns the nearest recorded owner: a command in a nested
            // function belongs to the inner function, one in a top-level assignment to that field.
            for (var a = node.Parent; a is not null; a = a.Parent)
                if (_owners.TryGetValue(a, out var id)) return id;
            return _moduleId;
        }

        /// <summary>Classe che racchiude il nodo, se esiste.</summary>
        private string ClassOf(Ast node)
        {
            // Nearest enclosing class or enum, or null outside any type.
            for (var a = node.Parent; a is not null; a = a.Parent)
                if (_classes.TryGetValue(a, out var id)) return id;
            return null;
        }

        private void WalkBodies(ScriptBlockAst root)
        {
            // Every command and member call at any depth is visited. A command with no special
            // handling, such as Export-ModuleMember itself, goes through the call resolution in
            // EmitCommand.
            foreach (var node in root.FindAll(a => a is CommandAst || a is InvokeMemberExpressionAst, true))
            {
                var owner = OwnerOf(node);
                var line = PowerShellExtractor.Line(node);
                if (node is CommandAst cmd)
                    EmitCommand(cmd, owner, line);
                else
                    EmitMemberCall((InvokeMemberExpressionAst)node, owner, line);
            }
        }

        private void EmitCommand(CommandAst cmd, string owner, int line)
        {
            // Dot-source: il file incluso è una dipendenza del modulo.
            if (cmd.InvocationOperator == TokenKind.Dot)
            {
                // Example: . $PSScriptRoot/helpers.ps1 imports that file from the module, even
                // when written inside a function. An unreadable path becomes an ambiguous external
                // keyed by its text.
                var first = cmd.CommandElements[0];
                var path = PathText(first);
                Edge(_moduleId,
                     path is null ? External("module", first.Extent.Text, first.Extent.Text) : ResolveModulePath(path),
                     "imports", path is null ? "ambiguous" : "extracted", line);
                return;
            }

            // Invocazione diretta di uno script .ps1.
            var scriptPath = PathText(cmd.CommandElements[0]);
            if (scriptPath is not null && scriptPath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
            {
                Edge(owner, ResolveModulePath(scriptPath), "calls", "extracted", line);
                return;
            }

            // GetCommandName gives no name for calls such as & $scriptBlock; those produce no
            // edge.
            var name = cmd.GetCommandName();
            if (string.IsNullOrEmpty(name)) return;

            if (string.Equals(name, "Import-Module", StringComparison.OrdinalIgnoreCase))
            {
                // Uses -Name or the first positional argument; a target that is only a variable
                // gives no readable text and no edge.
                var argument = Argument(cmd, "Name");
                var target = argument is null ? null : PathText(argument);
                if (target is not null)
                    Edge(_moduleId, LooksLikePath(target) ? ResolveModulePath(target) : ResolveModuleByName(target), "imports", "extracted", line);
                return;
            }

            if (string.Equals(name, "New-Object", StringComparison.OrdinalIgnoreCase))
            {
                // Only a literal type name counts, e.g. New-Object System.Text.StringBuilder gives
                // an external type; TrivialTypes is not applied here.
                if (Argument(cmd, "TypeName") is StringConstantExpressionAst typeName)
                    Edge(owner, ResolveType(typeName.Value), "instantiates", ConfidenceOfType(typeName.Value), line);
                return;
            }

            // One matching function gives an inferred edge and two to five give one ambiguous edge
            // each. More than five gives an ambiguous external "?.name", and an unknown name such
            // as Get-ChildItem gives an extracted external command.
            if (_index.FunctionsByName.TryGetValue(name, out var candidates) && candidates.Count <= MaxAmbiguousCandidates)
            {
                var confidence = candidates.Count == 1 ? "inferred" : "ambiguous";
                foreach (var candidate in candidates)
                    Edge(owner, candidate, "calls", confidence, line);
            }
            else
            {
                Edge(owner, External("command", candidates is not null ? "?." + name : name, name),
                     "calls", candidates is not null ? "ambiguous" : "extracted", line);
            }
        }

        private void EmitMemberCall(InvokeMemberExpressionAst call, string owner, int line)
        {
            // Dynamic member names such as $obj.$name() are skipped.
            if (call.Member is not StringConstantExpressionAst member) return;
            var name = member.Value;

            if (call.Static && call.Expression is TypeExpressionAst typeExpression)
            {
                var typeName = typeExpression.TypeName.Name;
                // [MyClass]::new() is an instantiation, not a method call.
                if (string.Equals(name, "new", StringComparison.OrdinalIgnoreCase))
                {
                    Edge(owner, ResolveType(typeName), "instantiates", ConfidenceOfType(typeName), line);
                    return;
                }

                if (_index.ClassesByName.TryGetValue(typeName, out var classIds))
                {
                    // Looks for the method in every indexed class of that name: one hit gives
                    // inferred, several give ambiguous.
                    var targets = classIds
                        .Select(c => _index.MethodsOfClass.TryGetValue(c, out var methods) && methods.TryGetValue(name, out var mid) ? mid : null)
                        .Where(t => t is not null)
                        .ToList();
                    foreach (var target in targets)
                        Edge(owner, target, "calls", targets.Count == 1 ? "inferred" : "ambiguous", line);
                    if (targets.Count > 0) return;
                }

                // Example: [System.IO.Path]::Combine() gives the external
                // "System.IO.Path::Combine".
                Edge(owner, External("method", $"{typeExpression.TypeName.FullName}::{name}", name), "calls", "extracted", line);
                return;
            }

            if (call.Expression is VariableExpressionAst variable
                && string.Equals(variable.VariablePath.UserPath, "this", StringComparison.OrdinalIgnoreCase))
            {
                // $this.M() inside a class resolves directly against that class's methods as
                // extracted; a method not found there falls through to the name search.
                var classId = ClassOf(call);
                if (classId is not null && _index.MethodsOfClass.TryGetValue(classId, out var methods) && methods.TryGetValue(name, out var methodId))
                {
                    Edge(owner, methodId, "calls", "extracted", line);
                    return;
                }
            }

            // The receiver's type is unknown, so every indexed method of that name, up to five, is
            // linked as ambiguous; otherwise, e.g. $list.Add(1), the target is the external
            // ".Add()".
            if (_index.MethodsByName.TryGetValue(name, out var candidates) && candidates.Count <= MaxAmbiguousCandidates)
            {
                foreach (var candidate in candidates)
                    Edge(owner, candidate, "calls", "ambiguous", line);
            }
            else
            {
                Edge(owner, External("method", $".{name}()", name), "calls", "ambiguous", line);
            }
        }

        // ------------------------------------------------------------------
        // Risoluzione e registrazione
        // ------------------------------------------------------------------

        private string ResolveType(string name) =>
            _index.ClassesByName.TryGetValue(name, out var ids) && ids.Count >= 1 ? ids[0] : External("type", name, name);

        /// <summary>
        /// Pairs with ResolveType: a name absent from the index becomes an external at "extracted",
        /// one class gives "inferred", and several give "ambiguous".
        /// </summary>
        private string ConfidenceOfType(string name)
        {
            if (!_index.ClassesByName.TryGetValue(name, out var ids)) return "extracted";
            return ids.Count == 1 ? "inferred" : "ambiguous";
        }

        private string External(string what, string qualifiedName, string name)
        {
            // Ids depend only on kind and qualified name, so the same external gets the same id in
            // every file's script.
            var id = StableId("external", $"{what}:{qualifiedName}");
            if (_externals.Add(id)) _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qualifiedName });
            return id;
        }

        private string Declare(Ast node, string kind, string name, string qualifiedName, string signature,
                               string returnType, string visibility, string parentId, bool isStatic = false)
        {
            // The first declaration of an id wins; later calls return the same id without adding a
            // symbol.
            var id = StableId(kind, qualifiedName);
            if (!_declared.Add(id)) return id;
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = id, Kind = kind, Name = name, QualifiedName = qualifiedName,
                LineStart = PowerShellExtractor.Line(node), LineEnd = PowerShellExtractor.EndLine(node),
                Signature = signature, ReturnType = returnType, Visibility = visibility,
                IsStatic = isStatic, ParentId = parentId
            });
            return id;
        }

        /// <summary>
        /// Edge deduplicato per (source, target, relation): una ripetizione tiene la confidence più alta.
        /// </summary>
        private void Edge(string source, string target, string relation, string confidence, int? line)
        {
            // Null endpoints and self edges are dropped, so a recursive function has no call edge
            // to itself.
            if (source is null || target is null || source == target) return;
            var key = $"{source}|{target}|{relation}";
            if (_edges.TryGetValue(key, out var existing))
            {
                if (ConfidenceRank(confidence) > ConfidenceRank(existing.Confidence))
                {
                    existing.Confidence = confidence;             // in place: l'edge è in _script.Edges
                    existing.Line = line;
                }
                return;
            }
            var edge = new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line };
            _edges[key] = edge;
            _script.Edges.Add(edge);
        }

        /// <summary>
        /// Order used by Edge: extracted 2, inferred 1, ambiguous or anything else 0.
        /// </summary>
        private static int ConfidenceRank(string confidence) => confidence switch
        {
            "extracted" => 2,
            "inferred" => 1,
            _ => 0
        };
    }
}
