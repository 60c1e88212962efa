using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using TreeSitter;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Left 2 of per-project pluggable languages: the first extractors that are NOT
/// Roslyn-backed. JavaScript and TypeScript are parsed with a tree-sitter
/// grammar loaded at run time (left 1) and travel in the same
/// <c>__source/code/*.mdfea.json</c> contract (left 5/6): a project can now be a
/// TypeScript portal or an automation script without editing MdExplorer.
/// </summary>
/// <remarks>
/// The emitted graph is deliberately the same KIND of truth the C# extractor
/// produces: symbols, edges with an <see cref="ScriptEdge.Confidence"/>
/// (<c>extracted</c> / <c>inferred</c> / <c>ambiguous</c>), declared parameters
/// and real call sites. Names are resolved with a PERIMETER (what one file can
/// see): same-file definitions and relative-path imports resolve to a known id,
/// everything else becomes an identified boundary node carrying the reference
/// name (§3 of the plan: bounded and honest about what is not known).
/// </remarks>
public abstract class TreeSitterEcmaScriptExtractor : ICodeExtractor
{
    /// <summary>Left 6: same upper bound the C# resolver uses for ambiguity fan-out.</summary>
    public const int MaxAmbiguousCandidates = 5;

    private readonly GrammarStore _store;
    private readonly ILogger? _logger;

    protected TreeSitterEcmaScriptExtractor(GrammarStore store, ILogger? logger)
    {
        _store = store;
        _logger = logger;
    }

    public abstract string LanguageId { get; }
    public abstract string ExtractorName { get; }
    /// <summary>Extensions of the artifacts this extractor owns (first match wins
    /// in <see cref="ModuleName"/>); a grammar can serve several of them.</summary>
    protected abstract string[] CodeExtensions { get; }

    public string ExtractorVersion => "8";

    /// <summary>Left 1 (audit MED #6): present-or-downloadable, never a live path.</summary>
    public string Availability
    {
        get
        {
            var info = GrammarCatalog.ForLanguage(LanguageId);
            // Example: ApproxSizeKb 1536 gives "1.5 MB". The decimal separator follows the current
            // culture.
            return _store.IsInstalled(info)
                ? "ready"
                : $"grammatica da scaricare ({info.ApproxSizeKb / 1024.0:0.#} MB)";
        }
    }

    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        // Returning here means a missing grammar raises nothing when there is nothing to emit.
        if (request.FilesToEmit.Count == 0) return result;

        var grammar = GrammarCatalog.ForLanguage(LanguageId);
        if (!_store.IsInstalled(grammar))
            // UiText, not a literal: this message reaches the Dev-environment
            // window and the scan banner.
            throw new InvalidOperationException(UiText.Say(
                $"Grammatica '{grammar.Id}' non installata in {_store.Folder}: scaricala dalla finestra «Ambiente di sviluppo».",
                $"Grammar '{grammar.Id}' is not installed in {_store.Folder}: download it from the «Development environment» window."));

        using var language = new TreeSitter.Language(_store.PathOf(grammar), grammar.Symbol);
        using var parser = new TreeSitter.Parser(language);

        // PASS 1 — parse everything we can SEE and index its definitions (the
        // perimeter). A definition in one file must be linkable from another.
        var parsed = new List<ParsedFile>();
        var i1 = 0;
        foreach (var file in request.AllFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Pass 1 reports progress against every file, pass 2 against the changed files only.
            request.Report("read", ++i1, request.AllFiles.Count);
            string text;
            // An unreadable file is skipped in both passes. Its symbols never enter the perimeter,
            // and references to them from other files become external nodes.
            try { text = request.ReadText(file); }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: non leggibile ({ex.Message})", $"{file.LogicalPath}: cannot be read ({ex.Message})"));
                continue;
            }

            // A file with no tree is likewise absent from the perimeter.
            var tree = parser.Parse(text);
            if (tree is null)
            {
                result.Warnings.Add("file-unreadable", UiText.Say($"{file.LogicalPath}: tree-sitter non ha prodotto un albero", $"{file.LogicalPath}: tree-sitter produced no tree"));
                continue;
            }
            // A tree with syntax errors is still indexed and emitted; only a warning is added.
            if (TreeSitterParseErrors.Describe(tree.RootNode, text, file.LogicalPath, grammar.DisplayName) is { } syntaxError)
                result.Warnings.Add("language-rules", syntaxError);

            parsed.Add(new ParsedFile(file, text, tree, ModuleName(file.LogicalPath)));
        }

        // The index is filled from every parsed file before any emission, so a link can resolve to
        // a file later in AllFiles as well as an earlier one.
        var index = new PerimeterIndex(this);
        foreach (var pf in parsed) index.Collect(pf);

        // PASS 2 — emit. Only CHANGED files are emitted (like the Roslyn path):
        // the links of a changed file towards unchanged symbols still resolve,
        // because the target id is computed from its perimeter, not from being
        // emitted in this same call — and left 1's id hash is stable by design
        // (stableId(0.x) stays valid here, PLAN-CodeGraph-language-agnostic §3).
        var toEmit = new HashSet<string>(request.FilesToEmit.Select(f => f.LogicalPath), StringComparer.Ordinal);
        var i2 = 0;
        foreach (var pf in parsed)
        {
            ct.ThrowIfCancellationRequested();
            // Unchanged files are parsed and indexed but not emitted.
            if (!toEmit.Contains(pf.File.LogicalPath)) continue;
            request.Report("emit", ++i2, toEmit.Count);
            // A failure in one file becomes a warning and leaves no script for that file; the
            // remaining files still emit.
            try
            {
                var emitter = new FileEmitter(this, pf, index);
                result.Scripts.Add((pf.File, emitter.Emit()));
            }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", $"{pf.File.LogicalPath}: estrazione fallita ({ex.GetType().Name}: {ex.Message})");
                _logger?.LogWarning(ex, "[CodeGraph/tree-sitter] estrazione fallita per {File}", pf.File.LogicalPath);
            }
        }
        // Trees are disposed only after every emitter has run, because emitters read the nodes of
        // their own tree.
        foreach (var pf in parsed) pf.Tree.Dispose();
        return result;
    }

    /// <summary>
    /// First match wins. When one listed extension is a suffix of another (".ts" and ".d.ts"), the
    /// longer must come first, or "x.d.ts" becomes "x.d". A path with no listed extension is
    /// returned unchanged.
    /// </summary>
    public string ModuleName(string projectRelativePath)
    {
        foreach (var ext in CodeExtensions)
            if (projectRelativePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return projectRelativePath[..^ext.Length];
        return projectRelativePath;
    }

    /// <summary>Same scheme as the C# extractor, language-prefixed.</summary>
    public string StableId(string kind, string qualifiedName)
        => RoslynCSharpExtractor.StableId(LanguageId, kind, qualifiedName);

    // --- helpers over the tree-sitter tree ---------------------------------

    private static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        // Yields 64 lowercase hex characters over the UTF-8 bytes of the text.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>Pre-order walk over named nodes, iterative so deep trees do not
    /// exhaust the stack.</summary>
    private static IEnumerable<Node> Walk(Node root)
    {
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            var children = node.NamedChildren;
            // Children are pushed last-to-first so they pop in source order, which keeps the walk
            // pre-order.
            for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }

    /// <summary>
    /// Returns null when no identifier-like child exists, and every caller then skips the
    /// declaration.
    /// </summary>
    private static string? NameOf(Node decl)
        => decl.NamedChildren.FirstOrDefault(c => c.Type is "identifier" or "type_identifier" or "property_identifier" or "private_property_identifier")?.Text;

    /// <summary>The declarators of a variable declaration whose value is a function.</summary>
    private static IEnumerable<(string Name, Node Function)> ArrowFunctions(Node declaration)
    {
        foreach (var declarator in declaration.NamedChildren.Where(c => c.Type == "variable_declarator"))
        {
            var name = declarator.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text;
            // The function is the last child, after the name and any type annotation. A declarator
            // whose value is not a function yields nothing.
            var fn = declarator.NamedChildren.LastOrDefault(c => c.Type is "arrow_function" or "function_expression" or "function");
            if (name is not null && fn is not null) yield return (name, fn);
        }
    }

    private static bool IsAccessor(Node method)
    {
        var nameNode = method.NamedChildren.FirstOrDefault(c => c.Type == "property_identifier");
        if (nameNode is null) return false;
        // The tokens before the name decide. `static get size()` has prefix "static get " and is
        // an accessor; a plain method named `get` has an empty prefix and is not.
        return method.Text[..Math.Max(0, nameNode.StartIndex - method.StartIndex)]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(t => t is "get" or "set");
    }

    private static string KindOfType(Node decl) => decl.Type switch
    {
        "interface_declaration" => "interface",
        "enum_declaration" => "enum",
        "type_alias_declaration" => "type",
        _ => AngularKind(decl) ?? "class",
    };

    /// <summary>
    /// The kind of Angular artifact a class decorator names (<c>@Component</c>,
    /// <c>@Injectable</c>, <c>@Directive</c>, <c>@Pipe</c> or
    /// <c>@NgModule</c>). Decorators are looked up on the class itself and,
    /// for an exported class, also on the enclosing <c>export_statement</c>.
    /// </summary>
    private static string? AngularKind(Node classDecl)
    {
        var decorators = classDecl.NamedChildren.Where(c => c.Type == "decorator");
        if (classDecl.Parent is not null && classDecl.Parent.Type == "export_statement")
            decorators = decorators.Concat(classDecl.Parent.NamedChildren.Where(c => c.Type == "decorator"));
        foreach (var decorator in decorators)
        {
            // `@Component({...})` names its callee inside a call_expression, while a bare
            // `@Injectable` is an identifier directly. The first decorator naming an Angular kind
            // wins.
            var callee = decorator.NamedChildren.FirstOrDefault(c => c.Type == "call_expression")
                ?.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text
                ?? decorator.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text;
            switch (callee)
            {
                case "Component": return "component";
                case "Injectable": return "service";
                case "Directive": return "directive";
                case "Pipe": return "pipe";
                case "NgModule": return "ngmodule";
            }
        }
        return null;
    }

    /// <summary>The object literal passed to the first Angular decorator of the
    /// class — the part that names the selector, the templates and the listed
    /// types — or null when there is none.</summary>
    private static Node? AngularMetadata(Node classDecl)
    {
        var decorators = classDecl.NamedChildren.Where(c => c.Type == "decorator");
        if (classDecl.Parent is not null && classDecl.Parent.Type == "export_statement")
            decorators = decorators.Concat(classDecl.Parent.NamedChildren.Where(c => c.Type == "decorator"));
        foreach (var decorator in decorators)
        {
            var call = decorator.NamedChildren.FirstOrDefault(c => c.Type == "call_expression");
            var callee = call?.NamedChildren.FirstOrDefault(c => c.Type == "identifier")?.Text;
            // Only the call form can carry metadata, so a bare decorator is passed over.
            if (callee is not ("Component" or "Injectable" or "Directive" or "Pipe" or "NgModule")) continue;
            var arguments = call?.NamedChildren.FirstOrDefault(c => c.Type == "arguments");
            // The first Angular decorator ends the search even when its argument is not an object
            // literal; the result is then null.
            return arguments?.NamedChildren.FirstOrDefault(c => c.Type == "object");
        }
        return null;
    }

    /// <summary>The key/value pairs of an object literal.</summary>
    private static IEnumerable<(string Key, Node Value)> Pairs(Node obj)
    {
        foreach (var pair in obj.NamedChildren.Where(c => c.Type == "pair"))
        {
            // Quotes are trimmed so `selector`, `'selector'` and `"selector"` match the same key.
            var key = pair.NamedChildren.FirstOrDefault()?.Text?.Trim('\'', '"');
            // The value is the last named child. A pair with fewer than two named children is
            // skipped.
            var value = pair.NamedChildren.Count > 1 ? pair.NamedChildren[^1] : null;
            if (key is not null && value is not null) yield return (key, value);
        }
    }

    /// <summary>Identifiers listed in an array literal; for a call or member
    /// expression the leading identifier is taken.</summary>
    private static IEnumerable<string> ListedTypes(Node value)
    {
        if (value.Type != "array") yield break;
        foreach (var item in value.NamedChildren)
        {
            // Descend through the first child of calls and member expressions;
            // only a bare identifier is a type to resolve.
            var node = item;
            // Example: `RouterModule.forRoot(routes)` descends call, then member_expression, then
            // identifier, and yields "RouterModule". An item ending on anything but an identifier,
            // such as a spread, yields nothing.
            while (node is not null && node.Type is "call_expression" or "member_expression")
                node = node.NamedChildren.FirstOrDefault();
            if (node?.Type == "identifier") yield return node.Text;
        }
    }

    /// <summary>
    /// Tree-sitter rows are 0-based; lines here are 1-based.
    /// </summary>
    private static int Line(Node n) => n.StartPosition.Row + 1;

    private static int EndLine(Node n) => n.EndPosition.Row + 1;

    /// <summary>The declaration head: its text up to the body, on one line.</summary>
    private static string Signature(Node decl)
    {
        var body = decl.NamedChildren.FirstOrDefault(c => c.Type is "statement_block" or "class_body" or "interface_body" or "enum_body" or "object_type");
        // With no direct body child, the whole node text is used. A head written as "class A\n
        // extends B {" becomes "class A extends B".
        var head = body is null ? decl.Text : decl.Text[..Math.Max(0, body.StartIndex - decl.StartIndex)];
        return string.Join(" ", head.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()))
            .Trim().TrimEnd('{').Trim();
    }

    private static string Visibility(Node member)
        => member.NamedChildren.FirstOrDefault(c => c.Type == "accessibility_modifier")?.Text ?? "public";

    private static IEnumerable<string> TypeNames(Node? typeAnnotationOrType)
    {
        if (typeAnnotationOrType is null) return Enumerable.Empty<string>();
        // Every type_identifier in the subtree counts, once each: `Promise<User[]>` yields
        // "Promise" and "User".
        return Walk(typeAnnotationOrType)
            .Where(n => n.Type == "type_identifier")
            .Select(n => n.Text)
            .Distinct(StringComparer.Ordinal);
    }

    private sealed record ParsedFile(CodeSourceFile File, string Text, Tree Tree, string Module);

    /// <summary>Visible-by-default perimeter (left 5 §5.2.4): the modules and the
    /// top-level symbols of every parsed file. Unexported top-level code is still
    /// indexed — in JS/TS everything in the module is visible to it.</summary>
    private sealed class PerimeterIndex
    {
        private readonly TreeSitterEcmaScriptExtractor _owner;
        public readonly Dictionary<string, string> Modules = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<(string Id, string Kind)>> TypesByName = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> FunctionsByName = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string>> MethodsByName = new(StringComparer.Ordinal);

        public PerimeterIndex(TreeSitterEcmaScriptExtractor owner) => _owner = owner;

        private string StableId(string kind, string qualifiedName) => _owner.StableId(kind, qualifiedName);

        public void Collect(ParsedFile pf)
        {
            // Two files mapping to the same module name write the same id, since the id is
            // computed from the name.
            Modules[pf.Module] = StableId("module", pf.Module);
            foreach (var node in Walk(pf.Tree.RootNode))
            {
                var parent = node.Parent;
                // Only declarations directly under program, or under a top-level export, enter the
                // index. Nested classes and functions never resolve through it.
                if (parent is not null && parent.Type == "export_statement") parent = parent.Parent;
                if (parent is null || parent.Type != "program") continue;

                switch (node.Type)
                {
                    case "class_declaration":
                    case "abstract_class_declaration":
                    case "interface_declaration":
                    case "enum_declaration":
                    case "type_alias_declaration":
                    {
                        var name = NameOf(node);
                        if (name is null) break;
                        var kind = KindOfType(node);
                        // Same kind and qualified name as the emitter's Declare, so the indexed id
                        // equals the emitted one. A name declared in several files collects one
                        // entry per declaration.
                        Add(TypesByName, name, (StableId(kind, pf.Module + ":" + name), kind));
                        if (node.Type is "class_declaration" or "abstract_class_declaration")
                        {
                            var body = node.NamedChildren.FirstOrDefault(c => c.Type == "class_body");
                            if (body is null) break;
                            foreach (var child in body.NamedChildren)
                            {
                                if (child.Type is not ("method_definition" or "abstract_method_signature" or "method_signature")) continue;
                                var mname = NameOf(child);
                                // Constructors are left out of the index. The kind chosen here
                                // must match EmitMethod's choice, or the indexed and emitted ids
                                // differ.
                                if (mname is null || mname == "constructor") continue;
                                var mkind = IsAccessor(child) ? "property" : "method";
                                Add(MethodsByName, mname, StableId(mkind, pf.Module + ":" + name + "." + mname));
                            }
                        }
                        break;
                    }
                    case "function_declaration":
                    {
                        var name = NameOf(node);
                        if (name is not null) Add(FunctionsByName, name, StableId("function", pf.Module + ":" + name));
                        break;
                    }
                    case "variable_declaration":
                    case "lexical_declaration":
                        foreach (var (name, _) in ArrowFunctions(node))
                            Add(FunctionsByName, name, StableId("function", pf.Module + ":" + name));
                        break;
                }
            }
        }

        private static void Add<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<T>();
            list.Add(value);
        }
    }

    private sealed class FileEmitter
    {
        private readonly TreeSitterEcmaScriptExtractor _owner;
        private readonly ParsedFile _pf;
        private readonly PerimeterIndex _index;
        /// <summary>
        /// One emitter per file; its symbol, edge and external sets are never shared between files.
        /// </summary>
        private readonly string _moduleId;
        private readonly CodeCallSites _callSites;
        private readonly CodeScript _script = new();
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);

        /// Dedupe per (source, target, relation). The relation is part of the key
        /// ON PURPOSE: one file may both define a symbol and consume it, and a
        /// consumer importing the same peer from two places must keep both edges.
        /// Confidence is upgraded in place when a better one is found.
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);

        public FileEmitter(TreeSitterEcmaScriptExtractor owner, ParsedFile pf, PerimeterIndex index)
        {
            _owner = owner;
            _pf = pf;
            _index = index;
            _callSites = new CodeCallSites(_script);
            _moduleId = StableId("module", pf.Module);
        }

        private string StableId(string kind, string qualifiedName) => _owner.StableId(kind, qualifiedName);

        public CodeScript Emit()
        {
            // GeneratedAt changes on every run even for unchanged text. SourceHash is the field
            // that tracks content.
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
            // The module is itself a symbol: it anchors the imports/contains edges
            // of the whole file, which is what lets a consumer's `uses` survive
            // even when the peer symbol lives in another file.
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = _moduleId,
                Kind = "module",
                Name = Path.GetFileName(_pf.Module),
                QualifiedName = _pf.Module,
                LineStart = 1,
                LineEnd = EndLine(root),
                Signature = _pf.File.LogicalPath,
                Visibility = "public",
            });

            foreach (var child in root.NamedChildren)
                EmitTopLevel(child, exported: false);

            // Must run after every declaration is emitted, because overloads and merged
            // declarations each call Declare with the same id.
            MergeRepeatedSymbols();
            return _script;
        }

        /// <summary>
        /// A symbol declared more than once in the same file (overload signatures,
        /// a declaration plus its declaration-merged counterpart) must end up as
        /// ONE node: duplicate ids would double the fan-in of every link and make
        /// the id useless as a reconciliation key. The line range is widened to
        /// cover every declaration and repeated parameters are dropped.
        /// </summary>
        private void MergeRepeatedSymbols()
        {
            var byId = new Dictionary<string, ScriptSymbol>(StringComparer.Ordinal);
            var merged = new List<ScriptSymbol>();
            foreach (var symbol in _script.Symbols)
            {
                if (!byId.TryGetValue(symbol.Id, out var first))
                {
                    byId[symbol.Id] = symbol;
                    merged.Add(symbol);
                    continue;
                }
                // A missing line counts as unbounded, so it never narrows the range. Every other
                // field stays as the first declaration wrote it.
                first.LineStart = Math.Min(first.LineStart ?? int.MaxValue, symbol.LineStart ?? int.MaxValue);
                first.LineEnd = Math.Max(first.LineEnd ?? 0, symbol.LineEnd ?? 0);
            }
            // With no repeated id there is nothing to rebuild, and the parameter list is left as
            // emitted.
            if (merged.Count == _script.Symbols.Count) return;
            _script.Symbols.Clear();
            _script.Symbols.AddRange(merged);

            var seen = new HashSet<(string, int)>();
            // Keeps the first parameter seen at each (symbol, position). With overload signatures
            // `f(a)` then `f(a, b)`, position 0 comes from the first and position 1 from the
            // second.
            var parameters = _script.Parameters.Where(p => seen.Add((p.SymbolId, p.Position))).ToList();
            _script.Parameters.Clear();
            _script.Parameters.AddRange(parameters);
        }

        private void EmitTopLevel(Node node, bool exported)
        {
            switch (node.Type)
            {
                case "export_statement":
                    foreach (var child in node.NamedChildren) EmitTopLevel(child, exported: true);
                    break;

                case "import_statement":
                    EmitImport(node);
                    break;

                case "class_declaration":
                case "abstract_class_declaration":
                    EmitClass(node, exported);
                    break;

                case "enum_declaration": case "interface_declaration": case "type_alias_declaration":
                    EmitTypeLike(node, exported);
                    break;

                case "function_declaration":
                    EmitFunction(node, exported);
                    break;

                case "variable_declaration":
                case "lexical_declaration":
                    foreach (var (name, fn) in ArrowFunctions(node))
                        EmitArrowFunction(name, fn, node, exported);
                    break;
            }
        }

        private void EmitImport(Node import)
        {
            var source = import.NamedChildren.FirstOrDefault(c => c.Type == "string")
                ?.NamedChildren.FirstOrDefault(c => c.Type == "string_fragment")?.Text;
            // An import with no string source, or an empty one, adds no edge.
            if (string.IsNullOrEmpty(source)) return;

            string targetId;
            // Only a specifier starting with '.' is treated as a path; anything else is taken as a
            // package name.
            if (source.StartsWith('.'))
            {
                // Relative specifier: resolved against THIS file, which is what a
                // perimeter means — the consumer reaches exactly what it imports.
                var dir = Path.GetDirectoryName(_pf.Module)?.Replace('\\', '/') ?? string.Empty;
                // Example: module "src/app/main" importing "../shared/util.ts" gives
                // "src/shared/util.ts", and ModuleName strips that to "src/shared/util". A folder
                // import also tries "<path>/index".
                var rel = _owner.ModuleName(NormalizeRelative(dir.Length == 0 ? source : dir + "/" + source));
                // An unresolved relative import becomes an external keyed by the normalized path,
                // so two importers of the same missing module share one id.
                targetId = _index.Modules.TryGetValue(rel, out var id)
                        || _index.Modules.TryGetValue(rel + "/index", out id)
                    ? id
                    : External("module", rel, Path.GetFileName(rel));
            }
            else
            {
                // Left 6 futureproofing: an npm specifier stays a stable external
                // id. `@scope/pkg/deep/path` is one package, not path segments.
                targetId = External("module", source, source);
            }
            Edge(_moduleId, targetId, "imports", "extracted", Line(import));
        }

        private static string NormalizeRelative(string path)
        {
            var parts = new List<string>();
            foreach (var segment in path.Split('/'))
            {
                if (segment is "" or ".") continue;
                // A ".." with nothing left to pop is dropped, so "a/../../b" becomes "b".
                if (segment == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
                parts.Add(segment);
            }
            return string.Join("/", parts);
        }

        // --- declarations ---

        private void EmitClass(Node decl, bool exported)
        {
            var name = NameOf(decl);
            if (name is null) return;
            // The kind is the Angular artifact kind when a decorator names one,
            // otherwise a plain class.
            var kind = KindOfType(decl);
            var qualifiedName = _pf.Module + ":" + name;
            // A class carrying Angular metadata is an Angular artifact: its
            // metadata extends the signature and adds the edges of the types it
            // lists. The decorator is still emitted as what it is — a call —
            // further below.
            var ngMetadata = AngularMetadata(decl);
            var classId = Declare(decl, kind, name, qualifiedName,
                Signature(decl) + AngularSignature(ngMetadata), returnType: null, exported ? "public" : "internal", _moduleId);
            Edge(_moduleId, classId, "contains", "extracted", Line(decl));
            if (ngMetadata is not null) EmitAngularMetadata(ngMetadata, classId);
            // A component's templates and selector are recorded as call sites,
            // so the pages it renders can be linked to it.
            if (ngMetadata is not null && kind == "component")
                RecordAngularView(ngMetadata, classId, Line(decl));

            // class_heritage: the extended base and the implemented contracts.
            var heritage = decl.NamedChildren.FirstOrDefault(c => c.Type == "class_heritage");
            if (heritage is not null)
            {
                // In the JavaScript grammar the base sits directly in class_heritage. A
                // member_expression base such as `React.Component` is resolved by its last name,
                // "Component".
                foreach (var baseName in heritage.NamedChildren
                    .Where(c => c.Type is "identifier" or "member_expression")
                    .Select(c => c.Type == "identifier" ? c.Text : c.NamedChildren.LastOrDefault()?.Text ?? c.Text))
                    Edge(classId, ResolveType(baseName), "inherits", ConfidenceOfType(baseName), Line(heritage));
                // TS: `class A extends B implements C` lives in extends_clause / implements_clause.
                foreach (var clause in heritage.NamedChildren.Where(c => c.Type == "extends_clause"))
                    foreach (var baseName in TypeNames(clause).Concat(clause.NamedChildren.Where(c => c.Type == "identifier").Select(c => c.Text)).Distinct())
                        Edge(classId, ResolveType(baseName), "inherits", ConfidenceOfType(baseName), Line(clause));
                foreach (var clause in heritage.NamedChildren.Where(c => c.Type == "implements_clause"))
                    foreach (var contractName in TypeNames(clause))
                        Edge(classId, ResolveType(contractName), "implements", ConfidenceOfType(contractName), Line(clause));
            }

            var body = decl.NamedChildren.FirstOrDefault(c => c.Type == "class_body");
            if (body is null) return;
            foreach (var member in body.NamedChildren)
            {
                switch (member.Type)
                {
                    // Overload and abstract signatures take the same path. Their repeated ids are
                    // merged at the end of Emit.
                    case "method_definition": case "abstract_method_signature": case "method_signature":
                        EmitMethod(member, classId, name);
                        break;
                    case "public_field_definition": case "field_definition": case "property_signature":
                    {
                        var fieldName = NameOf(member);
                        if (fieldName is null) break;
                        var fieldType = member.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
                        var fieldId = Declare(member, "field", fieldName, qualifiedName + "." + fieldName,
                            Signature(member), fieldType?.Text.TrimStart(':').Trim(), visibility: Visibility(member), parentId: classId);
                        Edge(classId, fieldId, "contains", "extracted", Line(member));
                        foreach (var t in TypeNames(fieldType))
                            Edge(fieldId, ResolveType(t), "references", ConfidenceOfType(t), Line(member));
                        // Calls in a field initializer are attributed to the field, not to the
                        // class.
                        WalkBody(member, fieldId, className: name); // initializer may contain calls/new
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The parts of the Angular metadata that a search wants in the
        /// signature: selector, templateUrl, name and standalone.
        /// </summary>
        private static string AngularSignature(Node? metadata)
        {
            if (metadata is null) return string.Empty;
            var parts = new List<string>();
            foreach (var (key, value) in Pairs(metadata))
            {
                if (key is not ("selector" or "templateUrl" or "name" or "standalone")) continue;
                // A string literal keeps its quotes in the node: the value is its content.
                var text = value.Type == "string"
                    ? value.NamedChildren.FirstOrDefault(c => c.Type == "string_fragment")?.Text ?? value.Text.Trim('\'', '"')
                    : value.Text;
                parts.Add(key + ": " + text);
            }
            // Example: selector 'app-root' and standalone true give " · selector: app-root ·
            // standalone: true". With none of the listed keys the result is empty, and non-string
            // values keep their source text.
            return parts.Count == 0 ? string.Empty : " · " + string.Join(" · ", parts);
        }

        /// <summary>
        /// The types the metadata lists: <c>declarations</c> become contains
        /// edges, <c>imports</c> imports edges, and <c>providers</c>,
        /// <c>exports</c>, <c>bootstrap</c> and <c>viewProviders</c> references.
        /// </summary>
        private void EmitAngularMetadata(Node metadata, string classId)
        {
            foreach (var (key, value) in Pairs(metadata))
            {
                var relation = key switch
                {
                    "declarations" => "contains",
                    "imports" => "imports",
                    "providers" or "exports" or "bootstrap" or "viewProviders" => "references",
                    _ => null,
                };
                // Keys outside the mapping above add no edges.
                if (relation is null) continue;
                foreach (var typeName in ListedTypes(value))
                    Edge(classId, ResolveType(typeName), relation, ConfidenceOfType(typeName), Line(value));
            }
        }

        /// <summary>
        /// Records what a component renders as call sites: an inline
        /// <c>template</c>, a <c>templateUrl</c> resolved against the
        /// component's file, and its <c>selector</c>.
        /// </summary>
        private void RecordAngularView(Node metadata, string classId, int line)
        {
            foreach (var (key, value) in Pairs(metadata))
            {
                // Any string or template literal counts here; its text is not read.
                if (key == "template" && value.Type is "string" or "template_string")
                {
                    // An inline template has no page of its own: it is recorded
                    // under the inline-page path of the component's file.
                    _callSites.Add(classId, Line(value), "templateUrl", null,
                        new[] { CodeInlinePages.PathOf(_pf.File.LogicalPath) }, true, null, null);
                    continue;
                }
                if (key is not ("templateUrl" or "selector")) continue;
                // Only a plain string is read, so a template literal for templateUrl or selector
                // is skipped.
                if (value.Type != "string") continue;
                var text = value.NamedChildren.FirstOrDefault(c => c.Type == "string_fragment")?.Text;
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (key == "templateUrl")
                {
                    // Relative to the component's file.
                    var dir = Path.GetDirectoryName(_pf.File.LogicalPath)?.Replace('\\', '/') ?? string.Empty;
                    // Resolved against the file path, not the module name. Example:
                    // "src/app/home/home.component.ts" with "./home.component.html" gives
                    // "src/app/home/home.component.html".
                    text = NormalizeLogical(dir.Length == 0 ? text : dir + "/" + text);
                    if (text is null) continue;
                }
                _callSites.Add(classId, Line(value), key, null, new[] { text }, true, null, null);
            }
        }

        private static string? NormalizeLogical(string path)
        {
            var stack = new List<string>();
            foreach (var part in path.Split('/'))
                switch (part)
                {
                    case "" or ".": break;
                    // Unlike NormalizeRelative, climbing above the root yields null, and the
                    // caller skips the entry.
                    case "..": if (stack.Count == 0) return null; stack.RemoveAt(stack.Count - 1); break;
                    default: stack.Add(part); break;
                }
            return string.Join('/', stack);
        }

        private void EmitMethod(Node m, string classId, string className)
        {
            var name = NameOf(m);
            if (name is null) return;
            var isCtor = name == "constructor";
            var kind = isCtor ? "constructor" : IsAccessor(m) ? "property" : "method";
            var qualified = _pf.Module + ":" + className + "." + name;
            var returnType = m.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
            // Constructors never carry a return type. Async is detected in the text before the
            // name, so `private async load()` is async; with no property_identifier the prefix is
            // empty and the method is not async.
            var id = Declare(m, kind, name, qualified, Signature(m), isCtor ? null : returnType?.Text.TrimStart(':').Trim(),
                visibility: Visibility(m), parentId: classId,
                isAsync: m.Text[..Math.Max(0, (m.NamedChildren.FirstOrDefault(c => c.Type == "property_identifier")?.StartIndex ?? m.StartIndex) - m.StartIndex)].Contains("async"),
                isStatic: m.Text[..Math.Max(0, (m.NamedChildren.FirstOrDefault(c => c.Type is "property_identifier" or "private_property_identifier")?.StartIndex ?? m.StartIndex) - m.StartIndex)]
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Contains("static"));
            Edge(classId, id, "contains", "extracted", Line(m));

            foreach (var t in TypeNames(returnType))
                Edge(id, ResolveType(t), "references", ConfidenceOfType(t), Line(m));
            EmitParameters(m, id);
            WalkBody(m, id, className);
        }

        private void EmitFunction(Node fn, bool exported)
        {
            var name = NameOf(fn);
            if (name is null) return;
            var qualified = _pf.Module + ":" + name;
            var returnType = fn.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
            var id = Declare(fn, "function", name, qualified, Signature(fn), returnType?.Text.TrimStart(':').Trim(),
                exported ? "public" : "internal", parentId: _moduleId, isAsync: fn.Text.StartsWith("async ", StringComparison.Ordinal));
            Edge(_moduleId, id, "contains", "extracted", Line(fn));
            foreach (var t in TypeNames(returnType)) Edge(id, ResolveType(t), "references", ConfidenceOfType(t), Line(fn));
            EmitParameters(fn, id);
            WalkBody(fn, id, className: null);
        }

        private void EmitArrowFunction(string name, Node fn, Node declaration, bool exported)
        {
            var qualified = _pf.Module + ":" + name;
            var returnType = fn.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
            // Lines come from the whole declaration statement, while parameters and return type
            // come from the function itself. The kind and module-qualified name match what the
            // index records for the same declarator.
            var id = Declare(declaration, "function", name, qualified, Signature(declaration), returnType?.Text.TrimStart(':').Trim(),
                exported ? "public" : "internal", parentId: _moduleId, isAsync: fn.Text.StartsWith("async", StringComparison.Ordinal));
            Edge(_moduleId, id, "contains", "extracted", Line(declaration));
            foreach (var t in TypeNames(returnType)) Edge(id, ResolveType(t), "references", ConfidenceOfType(t), Line(fn));
            EmitParameters(fn, id);
            WalkBody(fn, id, className: null);
        }

        private void EmitTypeLike(Node decl, bool exported)
        {
            var name = NameOf(decl);
            if (name is null) return;
            var kind = KindOfType(decl);
            var qualified = _pf.Module + ":" + name;
            var id = Declare(decl, kind, name, qualified, Signature(decl), null, exported ? "public" : "internal", _moduleId);
            Edge(_moduleId, id, "contains", "extracted", Line(decl));

            // Only interfaces have members or bases here; enums and type aliases emit the symbol
            // alone.
            if (decl.Type == "interface_declaration")
            {
                foreach (var ext in decl.NamedChildren.Where(c => c.Type == "extends_type_clause"))
                    foreach (var t in TypeNames(ext)) Edge(id, ResolveType(t), "inherits", ConfidenceOfType(t), Line(ext));

                var body = decl.NamedChildren.FirstOrDefault(c => c.Type is "interface_body" or "object_type");
                if (body is null) return;
                foreach (var member in body.NamedChildren)
                {
                    var mName = NameOf(member);
                    if (mName is null) continue;
                    if (member.Type == "method_signature")
                    {
                        var mid = Declare(member, "method", mName, qualified + "." + mName, Signature(member),
                            member.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation")?.Text.TrimStart(':').Trim(),
                            visibility: "public", parentId: id);
                        Edge(id, mid, "contains", "extracted", Line(member));
                        EmitParameters(member, mid);
                    }
                    else if (member.Type == "property_signature")
                    {
                        var pType = member.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
                        var pid = Declare(member, "property", mName, qualified + "." + mName, Signature(member),
                            pType?.Text.TrimStart(':').Trim(), visibility: "public", parentId: id);
                        Edge(id, pid, "contains", "extracted", Line(member));
                        foreach (var t in TypeNames(pType)) Edge(pid, ResolveType(t), "references", ConfidenceOfType(t), Line(member));
                    }
                }
            }
        }

        private void EmitParameters(Node decl, string ownerId)
        {
            var parameters = decl.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters");
            if (parameters is null)
            {
                // Single-identifier arrow param: `x => x` has no formal_parameters.
                var single = decl.Type == "arrow_function"
                    ? decl.NamedChildren.FirstOrDefault(c => c.Type == "identifier")
                    : null;
                if (single is not null)
                    _script.Parameters.Add(new ScriptParameter { SymbolId = ownerId, Position = 0, Name = single.Text });
                return;
            }

            // Position advances only for the parameter kinds handled below, so it is the index
            // among those kinds.
            var position = 0;
            foreach (var p in parameters.NamedChildren)
            {
                switch (p.Type)
                {
                    case "required_parameter": case "optional_parameter":
                    {
                        var rest = p.NamedChildren.FirstOrDefault(c => c.Type == "rest_pattern");
                        var ident = (rest ?? p).NamedChildren.FirstOrDefault(c => c.Type == "identifier");
                        var type = p.NamedChildren.FirstOrDefault(c => c.Type == "type_annotation");
                        // The default is the last child that is not part of the
                        // declaration head; keeping it lets a search answer "what
                        // does timeoutMs default to" without reading the source.
                        var value = p.NamedChildren.LastOrDefault(c => c.Type is not (
                            "identifier" or "type_annotation" or "accessibility_modifier" or "rest_pattern"
                            or "decorator" or "override_modifier" or "readonly"));
                        _script.Parameters.Add(new ScriptParameter
                        {
                            SymbolId = ownerId,
                            Position = position++,
                            Name = ident?.Text ?? p.Text,
                            ParameterType = type?.Text.TrimStart(':').Trim(),
                            Direction = rest is not null ? "params" : "in",
                            IsNullable = p.Type == "optional_parameter",
                            DefaultValue = value is not null && value.EndIndex > (type?.EndIndex ?? ident?.EndIndex ?? 0) ? value.Text : null,
                        });
                        foreach (var t in TypeNames(type)) Edge(ownerId, ResolveType(t), "references", ConfidenceOfType(t), Line(p));
                        break;
                    }
                    case "identifier": // JS: no annotations.
                        _script.Parameters.Add(new ScriptParameter { SymbolId = ownerId, Position = position++, Name = p.Text });
                        break;
                    case "assignment_pattern": // `x = 5` (JS default)
                    {
                        _script.Parameters.Add(new ScriptParameter
                        {
                            SymbolId = ownerId, Position = position++,
                            Name = p.NamedChildren.FirstOrDefault()?.Text ?? p.Text,
                            DefaultValue = p.NamedChildren.LastOrDefault()?.Text,
                            IsNullable = p.NamedChildren.LastOrDefault()?.Type is "undefined" or "null",
                        });
                        break;
                    }
                    case "rest_pattern":
                        _script.Parameters.Add(new ScriptParameter { SymbolId = ownerId, Position = position++, Name = NameOf(p) ?? p.Text, Direction = "params" });
                        break;
                    case "object_pattern": case "array_pattern":
                        // A destructured parameter has no single name. Its text, cut at 40
                        // characters plus an ellipsis, stands in as the name.
                        _script.Parameters.Add(new ScriptParameter { SymbolId = ownerId, Position = position++, Name = p.Text.Length > 40 ? p.Text[..40] + "…" : p.Text });
                        break;
                }
            }
        }

        /// <summary>
        /// Walk a body for call sites and `new X`. Calls to function declarations
        /// nested in the body are not linked (they have no node of their own);
        /// arrow callbacks are walked too — a
        /// `setInterval(() => this.tick(), 30_000)` still calls `tick`.
        /// </summary>
        private void WalkBody(Node decl, string ownerId, string? className)
        {
            // Names of every function declaration nested anywhere below decl. Decl itself is
            // excluded by matching its start offset.
            var localFunctions = new HashSet<string>(
                Walk(decl).Where(x => x.Type == "function_declaration" && x.StartIndex != decl.StartIndex)
                    .Select(NameOf).Where(x => x is not null)!, StringComparer.Ordinal);

            // Walk descends into nested functions and callbacks, so their calls and instantiations
            // are attributed to ownerId.
            foreach (var node in Walk(decl))
            {
                if (node.Type == "call_expression")
                {
                    var callee = node.NamedChildren.FirstOrDefault();
                    if (callee is null) continue;
                    var line = Line(node);
                    // The call site is recorded before the nested-function check, so calls to
                    // local functions still appear as call sites even though they get no edge.
                    RecordCallSite(node, callee, ownerId, line);

                    if (callee.Type == "identifier" && localFunctions.Contains(callee.Text)) continue; // nested: no node of its own

                    if (callee.Type == "identifier")
                    {
                        var name = callee.Text;
                        // One candidate gives an inferred edge; two up to MaxAmbiguousCandidates
                        // give an ambiguous edge to each. More candidates than that, or none at
                        // all, collapse to a single external node.
                        if (_index.FunctionsByName.TryGetValue(name, out var fns) && fns.Count <= MaxAmbiguousCandidates)
                        {
                            var confidence = fns.Count == 1 ? "inferred" : "ambiguous"; // candidates are syntactic, not resolved
                            foreach (var target in fns) Edge(ownerId, target, "calls", confidence, Line(node));
                        }
                        else
                        {
                            // The two external cases never share an id: an unknown `foo` becomes
                            // `function:foo`, while a name with too many candidates becomes
                            // `function:?.foo`.
                            Edge(ownerId, External("function", fns is null ? name : "?." + name, name), "calls", "ambiguous", Line(node));
                        }
                    }
                    else if (callee.Type == "member_expression")
                    {
                        var obj = callee.NamedChildren.FirstOrDefault();
                        var prop = callee.NamedChildren.LastOrDefault(c => c.Type == "property_identifier")?.Text;
                        if (prop is null) continue;
                        // `this.method()` inside its own class resolves to that
                        // class's method; otherwise the name-based candidates apply.
                        if (obj?.Type == "this" && className is not null
                            && StableId("method", _pf.Module + ":" + className + "." + prop) is { } own
                            && _index.MethodsByName.TryGetValue(prop, out var siblings) && siblings.Contains(own))
                        {
                            Edge(ownerId, own, "calls", "extracted", Line(node));
                        }
                        else if (_index.MethodsByName.TryGetValue(prop, out var methods) && methods.Count <= MaxAmbiguousCandidates)
                        {
                            var confidence = methods.Count == 1 ? "inferred" : "ambiguous";
                            foreach (var target in methods) Edge(ownerId, target, "calls", confidence, Line(node));
                        }
                        else
                        {
                            // An unknown member call keeps the whole callee text, so `console.log`
                            // becomes `method:console.log`. Too many candidates give
                            // `method:?.log` instead.
                            Edge(ownerId, External("method", methods is null ? callee.Text : "?." + prop, prop), "calls", "ambiguous", Line(node));
                        }
                    }
                }
                else if (node.Type == "new_expression")
                {
                    var ctor = node.NamedChildren.FirstOrDefault(c => c.Type is "identifier" or "member_expression");
                    // `new ns.Foo()` resolves by its last name, "Foo". A constructor of any other
                    // shape adds no edge.
                    var name = ctor is null ? null : ctor.Type == "identifier" ? ctor.Text : ctor.NamedChildren.LastOrDefault()?.Text ?? ctor.Text;
                    if (name is not null) Edge(ownerId, ResolveType(name), "instantiates", ConfidenceOfType(name), Line(node));
                }
            }
        }

        // --- resolution (perimeter-bounded, never invented) ---------------------

        /// <summary>Records a call that has an argument list, with its callee
        /// name, its receiver and its static string arguments.</summary>
        private void RecordCallSite(Node call, Node callee, string ownerId, int line)
        {
            var arguments = call.NamedChildren.FirstOrDefault(c => c.Type == "arguments");
            // Only calls with an argument list are recorded. Every non-comment argument keeps its
            // position, with a non-string one stored as null.
            if (arguments is null) return;
            string? name;
            string? receiver = null;
            if (callee.Type == "identifier") name = callee.Text;
            else if (callee.Type == "member_expression")
            {
                name = callee.NamedChildren.LastOrDefault(c => c.Type == "property_identifier")?.Text;
                receiver = callee.NamedChildren.FirstOrDefault()?.Text;
            }
            else return;
            _callSites.Add(ownerId, line, name, receiver,
                arguments.NamedChildren.Where(c => c.Type != "comment").Select(StringValue).ToList(), false, null, null);
        }

        /// <summary>Only a STATIC value is recorded: an argument passed as a
        /// variable is not legible in the page and must not read as one.</summary>
        private static string? StringValue(Node n)
            => n.Type == "string" && n.Text.Length >= 2 ? n.Text[1..^1] : null;

        private string ResolveType(string name)
        {
            // A type declared in the perimeter is a real edge; otherwise it is the
            // boundary and we keep only its name (no invented target path).
            if (_index.TypesByName.TryGetValue(name, out var types) && types.Count >= 1)
                return types[0].Id;
            return External("type", name, name);
        }

        private string ConfidenceOfType(string name)
            => !_index.TypesByName.TryGetValue(name, out var types) ? "extracted" // external type: still a real reference, just out-of-graph
             : types.Count == 1 ? "inferred"
             : "ambiguous";

        private string External(string what, string qualifiedName, string name)
        {
            // The id depends only on what and qualifiedName, so every file's reference to the same
            // boundary name lands on one id. Within a file the symbol is emitted once.
            var id = StableId("external", what + ":" + qualifiedName);
            if (_externals.Add(id))
                _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qualifiedName });
            return id;
        }

        // --- emit primitives ----------------------------------------------------

        private string Declare(Node node, string kind, string name, string qualifiedName, string signature,
            string? returnType, string visibility, string? parentId, bool isAsync = false, bool isStatic = false)
        {
            var id = StableId(kind, qualifiedName);
            // A symbol is added on every call; repeated ids are left for MergeRepeatedSymbols.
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

        private void Edge(string source, string target, string relation, string confidence, int? line)
        {
            // Self-edges are dropped. A recursive call, or a `this.x()` inside `x` itself, leaves
            // no edge.
            if (source is null || target is null || source == target) return;
            var key = source + "|" + target + "|" + relation; // relation inside the key — see _edges
            if (_edges.TryGetValue(key, out var existing))
            {
                // Only a strictly higher rank replaces the stored confidence. The edge object is
                // already in the script's list, so the upgrade mutates it in place and the edge
                // keeps its first-seen position. On a tie, the first line is kept.
                if (ConfidenceRank(confidence) > ConfidenceRank(existing.Confidence))
                {
                    existing.Confidence = confidence;
                    existing.Line = line; // the line of the WINNING resolution
                }
                return;
            }
            var edge = new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line };
            _edges[key] = edge;
            _script.Edges.Add(edge);
        }

        /// <summary>
        /// Any value other than extracted or inferred ranks 0, the same as ambiguous.
        /// </summary>
        private static int ConfidenceRank(string confidence) => confidence switch { "extracted" => 2, "inferred" => 1, _ => 0 };
    }
}
