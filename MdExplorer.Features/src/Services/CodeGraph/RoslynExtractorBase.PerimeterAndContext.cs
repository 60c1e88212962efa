/*
 * Maps Roslyn symbols onto graph ids and records, per file, the symbols, attribute annotations and
 * reference edges of a CodeScript. PerimeterIndex is built once over a set of compilations. It
 * indexes which in-source types implement each interface and which in-source methods override each
 * method, and it maps symbols loaded from referenced assemblies back to the compilation that holds
 * their source. FileContext wraps one semantic model around that shared index; IdOf, Declare,
 * Annotate, Edge and Reference all write into the same Script. Its own sets keep an external
 * symbol or an edge from being added twice.
 */
using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

public abstract partial class RoslynExtractorBase
{
    protected readonly partial struct AttributeArgumentShape
    {
        /// <summary>
        /// When set, Annotate keeps the argument even if its value is not name-like, and records
        /// the type it names.
        /// </summary>
        public SyntaxNode? TypeNode { get; init; }
    }

    /// <summary>
    /// One attribute as Annotate reads it: NameNode is bound through the semantic model to find the
    /// attribute's type, and Arguments are walked in their written order.
    /// </summary>
    protected readonly struct AttributeShape
    {
        public SyntaxNode NameNode { get; init; }
        public IReadOnlyList<AttributeArgumentShape> Arguments { get; init; }
    }

    /// <summary>
    /// Holds one project with its syntax trees; Compilation, Image and the image fields are
    /// settable, so they can be filled after the group exists.
    /// </summary>
    private sealed class ProjectGroup
    {
        public required DotNetProject Project { get; init; }
        public Compilation? Compilation { get; set; }
        public List<SyntaxTree> Trees { get; } = new();

        public RoslynExtractorBase? Foreign { get; init; }

        public string? SourceOfAssembly { get; init; }

        public MetadataReference? Image { get; set; }
        public string? ImageProblem { get; set; }
        public bool ImageTried { get; set; }
    }
    protected readonly struct AssignmentShape
    {
        public string? Name { get; init; }
        public string? Receiver { get; init; }
        public SyntaxNode? Target { get; init; }
        public SyntaxNode? Value { get; init; }
    }
    protected readonly struct StringPart
    {
        public string? Text { get; init; }
        public SyntaxNode? Hole { get; init; }
    }

    private sealed class ProcedureParameter
    {
        public string? Name;
        public HashSet<(int Line, int Character)> Pairs = new();
    }
    private sealed record LibraryChoice(SyntaxNode? Argument, bool ByShape, string? Unknown);

    private sealed class ProcedureSite
    {
        public SyntaxNode At = null!;
        public IReadOnlyList<SyntaxNode> Args = null!;
        public int Type = -1;
        public IMethodSymbol? Callee;
        public SyntaxNode? Name;
    }
    private sealed class PerimeterIndex
    {
        /// <summary>
        /// Keyed by graph id, each entry holds the declaring language and an ordinal-sorted set of
        /// file paths; when the map is null, NoteForeign records nothing.
        /// </summary>
        public Dictionary<string, (string Language, SortedSet<string> Files)>? Foreign { get; init; }

        /// <summary>
        /// The first call for a key fixes its language and later calls only add files, so a key
        /// reached from many files still collects every declaring path; declarations whose tree has
        /// no file path add nothing.
        /// </summary>
        public void NoteForeign(string key, string language, ISymbol source)
        {
            if (Foreign == null) return;
            if (!Foreign.TryGetValue(key, out var at))
                Foreign[key] = at = (language, new SortedSet<string>(StringComparer.Ordinal));
            foreach (var reference in source.DeclaringSyntaxReferences)
                if (!string.IsNullOrEmpty(reference.SyntaxTree.FilePath)) at.Files.Add(reference.SyntaxTree.FilePath!);
        }

        /// <summary>
        /// A symbol from a mapped assembly counts as inside when its source counterpart, found by
        /// SourceOf, has a location in source.
        /// </summary>
        public bool IsInPerimeter(ISymbol s) => SourceOf(s).Locations.Any(l => l.IsInSource);
        /// <summary>
        /// Interface key to the non-interface types that list it among AllInterfaces, directly or
        /// inherited.
        /// </summary>
        private readonly Dictionary<string, List<INamedTypeSymbol>> _implementers = new(StringComparer.Ordinal);
        /// <summary>
        /// Overridden-method key to every in-perimeter override beneath it, at any depth of the
        /// chain.
        /// </summary>
        private readonly Dictionary<string, List<IMethodSymbol>> _overriders = new(StringComparer.Ordinal);
        /// <summary>
        /// Assembly name to the compilation that holds that assembly's source; an assembly without
        /// a name is stored under the empty string.
        /// </summary>
        private readonly Dictionary<string, Compilation> _byImage = new(StringComparer.Ordinal);
        /// <summary>
        /// Memo for SourceOf, which also remembers misses so a failed lookup is not retried.
        /// </summary>
        private readonly Dictionary<ISymbol, ISymbol> _sources = new(SymbolEqualityComparer.Default);

        /// <summary>
        /// The assembly map must be filled before the walk, because the walk calls IsInPerimeter,
        /// which depends on SourceOf and so on that map. When both inputs name the same assembly,
        /// sourcesOfLibraries is applied second and wins.
        /// </summary>
        public PerimeterIndex(IEnumerable<Compilation> compilations, IEnumerable<Compilation>? referencedByImage = null, IReadOnlyDictionary<string, Compilation>? sourcesOfLibraries = null)
        {
            // The copy an image bundles is addressed by assembly rather than by the crafted intermediate's version or key the image does not share, and a different version than the one bundled is simply not the copy.
            foreach (var c in referencedByImage ?? Enumerable.Empty<Compilation>())
                _byImage[c.AssemblyName ?? string.Empty] = c;
            // A copy the image does not bundle resolves to the artifact the assembly's project built: the same construction, but as the program's own source, so its callers are program callers rather than pinned releases.
            foreach (var (assembly, compilation) in sourcesOfLibraries ?? new Dictionary<string, Compilation>())
                _byImage[assembly] = compilation;
            foreach (var compilation in compilations)
            {
                // An explicit stack visits every namespace and every nested type without
                // recursion.
                var pending = new Stack<INamespaceOrTypeSymbol>();
                pending.Push(compilation.Assembly.GlobalNamespace);
                while (pending.Count > 0)
                {
                    foreach (var m in pending.Pop().GetMembers())
                    {
                        if (m is INamespaceSymbol nested)
                            pending.Push(nested);
                        else if (m is INamedTypeSymbol viaType)
                        {
                            pending.Push(viaType);
                            // Interfaces are still pushed so their nested types get visited, but
                            // they record no overrides or implementations of their own.
                            if (viaType.TypeKind == TypeKind.Interface) continue;
                            // Each override is filed under every method it overrides up the chain:
                            // if C.M overrides B.M, which overrides A.M, then C.M lands under both
                            // B.M and A.M, so OverridesOf(A.M) finds it.
                            foreach (var method in viaType.GetMembers().OfType<IMethodSymbol>().Where(x => x.IsOverride && IsInPerimeter(x)))
                                for (var root = method.OverriddenMethod; root != null; root = root.OverriddenMethod)
                                {
                                    if (!_overriders.TryGetValue(Key(root), out var bucket)) _overriders[Key(root)] = bucket = new();
                                    // The Contains check keeps a method from being listed twice
                                    // when it reaches the same key more than once.
                                    if (!bucket.Contains(method)) bucket.Add(method);
                                }
                            // Distinct over keys taken from original definitions means a type
                            // implementing both I<int> and I<string> is filed once under I.
                            foreach (var key in viaType.AllInterfaces.Select(Key).Distinct(StringComparer.Ordinal))
                            {
                                if (!_implementers.TryGetValue(key, out var types)) _implementers[key] = types = new();
                                types.Add(viaType);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keys come from original definitions, so constructed generics and their definitions share
        /// one entry.
        /// </summary>
        private static string Key(ISymbol symbol) => Qualified(symbol.OriginalDefinition);

        /// <summary>The overrides of a virtual method that are written inside the perimeter.</summary>
        public IEnumerable<IMethodSymbol> OverridesOf(IMethodSymbol method) =>
            (method.IsVirtual || method.IsAbstract || method.IsOverride) && !method.IsSealed && _overriders.TryGetValue(Key(method), out var found)
                ? found.Where(o => Key(o) != Key(method))
                : Enumerable.Empty<IMethodSymbol>();

        /// <summary>The perimeter-written member a call through an interface may reach, found by looking in each type that implements the interface for the member it stands in for.</summary>
        public IEnumerable<ISymbol> ImplementationsOf(ISymbol interfaceMember)
        {
            // Implementations are recorded under the interface's original definition, the key a constructed member reached carries.
            var interfaceKey = Key(interfaceMember.ContainingType);
            // The member is matched by key rather than by name alone, which tells apart overloads
            // that share a name.
            var memberKey = Key(interfaceMember);
            // An interface with no in-perimeter implementer yields nothing.
            if (!_implementers.TryGetValue(interfaceKey, out var types)) yield break;
            foreach (var type in types)
            {
                // A type contributes its own declaration of an interface it lists, or its inherited one, so the member's place is found under whichever declaration of that interface the type reaches it by.
                foreach (var declaration in type.AllInterfaces.Where(i => Key(i) == interfaceKey))
                {
                    // The slot is taken from the type's own constructed view of the interface,
                    // because FindImplementationForInterfaceMember expects a member of an
                    // interface the type actually implements.
                    var slot = declaration.GetMembers(interfaceMember.Name).FirstOrDefault(m => Key(m) == memberKey);
                    var implementation = slot == null ? null : type.FindImplementationForInterfaceMember(slot);
                    // At most one implementation is yielded per type; break stops after the first
                    // declaration that resolves.
                    if (implementation != null && IsInPerimeter(implementation)) { yield return implementation; break; }
                }
            }
        }
        /// <summary>
        /// Returns the symbol unchanged when there is no assembly map, when it is already in
        /// source, or when its assembly is not mapped.
        /// </summary>
        public ISymbol SourceOf(ISymbol? symbol)
        {
            if (symbol == null || _byImage.Count == 0 || symbol.Locations.Any(l => l.IsInSource)) return symbol!;
            if (symbol.ContainingAssembly?.Name is not { } assembly || !_byImage.TryGetValue(assembly, out var program)) return symbol;
            // Only symbols that reach the map lookup are memoised; the earlier returns stay cheap
            // and unrecorded.
            if (_sources.TryGetValue(symbol, out var memoised)) return memoised;
            // The documentation comment id names the declaration independently of compilation, so
            // it finds the same member in the program's compilation; when nothing resolves, the
            // symbol itself is stored and returned.
            var byDeclaration = symbol.GetDocumentationCommentId() is { } id ? DocumentationCommentId.GetFirstSymbolForDeclarationId(id, program) : null;
            return _sources[symbol] = byDeclaration ?? symbol;
        }
    }

    /// <summary>Roslyn's graph for one file, in the graph's own vocabulary.</summary>
    private sealed partial class FileContext
    {
        private readonly RoslynExtractorBase _x;
        public CodeScript Script { get; }
        private readonly SemanticModel _model;
        private readonly PerimeterIndex _perimeter;
        private readonly CodeCallSites _callSites;
        private readonly RoslynStringFlow _flow;
        private readonly IReadOnlyDictionary<string, ProcedureParameter> _procedureParameters;
        /// <summary>
        /// Ids of external symbols already added to Script, so each external appears once per file
        /// however often it is referenced.
        /// </summary>
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        /// <summary>
        /// Edge keys already written, joined as source|target|relation|line.
        /// </summary>
        private readonly HashSet<string> _edges = new(StringComparer.Ordinal);

        public FileContext(RoslynExtractorBase extractor, CodeScript script, SemanticModel model, PerimeterIndex perimeter,
            RoslynStringFlow flow, IReadOnlyDictionary<string, ProcedureParameter> procedureParameters)
        {
            _x = extractor;
            Script = script;
            _model = model;
            _perimeter = perimeter;
            _flow = flow;
            _procedureParameters = procedureParameters;
            _callSites = new CodeCallSites(script);
        }

        /// <summary>The id a symbol is known by: its own, when it is declared inside the perimeter, and an external stand-in otherwise.</summary>
        public string IdOf(ISymbol symbol)
        {
            // Working from the original definition makes List<int> and List<string> resolve to one
            // id, and SourceOf turns an assembly symbol into its source declaration before the
            // perimeter checks.
            symbol = _perimeter.SourceOf(symbol.OriginalDefinition ?? symbol);
            var kind = symbol switch
            {
                INamedTypeSymbol type when _perimeter.IsInPerimeter(type) => RoslynExtractorBase.KindOf(type),
                IMethodSymbol method when _perimeter.IsInPerimeter(method) => RoslynExtractorBase.IsPlainMethod(method) ? "method" : "constructor",
                IPropertySymbol property when _perimeter.IsInPerimeter(symbol) => RoslynExtractorBase.PropertyKind(property),
                IFieldSymbol when _perimeter.IsInPerimeter(symbol) => "field",
                IEventSymbol when _perimeter.IsInPerimeter(symbol) => "field",
                _ => "external",
            };
            var name = Qualified(symbol);
            // Symbols outside the perimeter all get the kind "external", whatever they really are;
            // their id comes from ExternalId, which uses this extractor's language rather than the
            // symbol's.
            var id = kind == "external" ? ExternalId(name) : RoslynCSharpExtractor.StableId(RoslynExtractorBase.LanguageIdOf(symbol), kind, name);
            // Collected wherever an id resolves rather than where the declaration is seen, so a foreign symbol is attributed to the program that declared it whichever file references it.
            if (kind != "external" && RoslynExtractorBase.LanguageIdOf(symbol) != _x.LanguageId) _perimeter.NoteForeign(id, RoslynExtractorBase.LanguageIdOf(symbol), symbol);
            // The first sighting of an external in this file adds its symbol record; HashSet.Add
            // returning false skips repeats.
            if (kind == "external" && _externals.Add(id))
                Script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = symbol.Name, QualifiedName = name });
            return id;
        }

        /// <summary>External symbols with the same name in different namespaces must not fuse into one node, and case is insignificant only where the language says so.</summary>
        private string ExternalId(string name) =>
            RoslynCSharpExtractor.StableId(_x.LanguageId, "external", _x.IgnoresCase ? name.ToUpperInvariant() : name);
        /// <summary>
        /// Records a declared symbol and returns its id, built from the given kind and the
        /// qualified name; this id is not routed through IdOf.
        /// </summary>
        public string Declare(ISymbol symbol, SyntaxNode decl, string kind, string signature, string returnType, string? parentId = null)
        {
            // Roslyn line positions are zero-based; the +1 below makes them one-based, so a
            // declaration on the first line stores 1.
            var span = decl.GetLocation().GetLineSpan();
            var symbolId = RoslynCSharpExtractor.StableId(_x.LanguageId, kind, Qualified(symbol));
            // Visibility is the accessibility enum name lowercased, for example Public becomes
            // public; ParentId falls back to IdOf of the containing type, which may itself add an
            // external record; ReturnTypeName is set only for non-void plain methods.
            Script.Symbols.Add(new ScriptSymbol
            {
                Id = symbolId,
                Kind = kind,
                Name = symbol.Name,
                QualifiedName = Qualified(symbol),
                LineStart = span.StartLinePosition.Line + 1,
                LineEnd = span.EndLinePosition.Line + 1,
                Signature = signature,
                ReturnType = returnType,
                Visibility = symbol.DeclaredAccessibility.ToString().ToLowerInvariant(),
                IsStatic = symbol.IsStatic || symbol is INamedTypeSymbol { TypeKind: TypeKind.Module },
                IsAsync = symbol is IMethodSymbol { IsAsync: true },
                ParentId = parentId ?? (symbol.ContainingType != null ? IdOf(symbol.ContainingType) : null),
                ReturnTypeName = symbol is IMethodSymbol { ReturnsVoid: false } method && IsPlainMethod(method) ? GraphTypeName(method.ReturnType) : null,
            });
            return symbolId;
        }

        /// <summary>The qualified name of a named type in the graph's format, or null for special and error types.</summary>
        private static string? GraphTypeName(ITypeSymbol type) => type is INamedTypeSymbol named &&
            type.SpecialType == SpecialType.None && type.TypeKind != TypeKind.Error
                ? named.OriginalDefinition.ToDisplayString(QualifiedFormat)
                : null;
        /// <summary>Attribute annotations are data relations to what the name is, rather than code references.</summary>
        public void Annotate(string symbolId, SyntaxNode declaration)
        {
            // Ordinal counts only the attributes that are kept, since silent ones skip the
            // increment.
            var ordinal = 0;
            foreach (var attribute in _x.AttributesOf(declaration))
            {
                var raw = attribute.NameNode.ToString();
                // The qualifier and the Attribute suffix are dropped: System.ObsoleteAttribute
                // becomes ObsoleteAttribute and then Obsolete, while a bare Attribute stays as it
                // is because of the length check.
                var name = raw[(raw.LastIndexOf('.') + 1)..];
                if (name.EndsWith("Attribute", StringComparison.Ordinal) && name.Length > "Attribute".Length)
                    name = name[..^"Attribute".Length];
                if (RoslynExtractorBase.SilentAttributes.Contains(name)) continue;
                // An attribute name usually binds to its constructor, whose containing type is the
                // attribute; when binding gives no method, the name's type info is tried instead.
                var declared = _model.GetSymbolInfo(attribute.NameNode).Symbol is IMethodSymbol constructor ? constructor.ContainingType : null;
                declared ??= _model.GetTypeInfo(attribute.NameNode).Type as INamedTypeSymbol;
                var annotation = new ScriptAnnotation
                {
                    SymbolId = symbolId,
                    Ordinal = ordinal++,
                    Name = name,
                    Line = RoslynExtractorBase.Line(attribute.NameNode),
                    TypeName = declared != null ? GraphTypeName(declared) : null,
                };
                // Index counts only kept arguments, so positions skipped for carrying neither a
                // name-like value nor a type leave no gaps.
                var index = 0;
                foreach (var argument in attribute.Arguments)
                {
                    var value = CodeCallSites.IsNameLike(argument.Value) ? argument.Value : null;
                    var naming = argument.TypeNode != null ? TypeArgument(argument.TypeNode, 0) : null;
                    if (value == null && naming == null) continue;
                    // An unnamed argument's element name comes from its position: position 0
                    // becomes value and position 2 becomes arg2.
                    annotation.Arguments.Add(new ScriptAnnotationArgument
                    {
                        Element = argument.Element ?? (argument.Position == 0 ? "value" : "arg" + argument.Position),
                        Index = index++,
                        Value = value,
                        TypeName = naming?.TypeName,
                    });
                }
                Script.Annotations.Add(annotation);
            }
        }
        public void Edge(string source, string target, string relation, string confidence, int? line, string? guard = null)
        {
            // Self-loops are dropped, so a member that refers to itself yields no edge.
            if (source == null || target == null || source == target) return;
            // Confidence and guard are not part of the key: a second edge with the same source,
            // target, relation and line is ignored even if its confidence differs, so the first
            // one written wins.
            if (!_edges.Add($"{source}|{target}|{relation}|{line}")) return;
            Script.Edges.Add(new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line, Guard = guard });
        }
        public void Reference(string from, ITypeSymbol type, int line)
        {
            // Special types such as int or string and type parameters produce no edges.
            if (type == null || type.SpecialType != SpecialType.None || type.TypeKind == TypeKind.TypeParameter) return;
            // Arrays reference their element type; a Foo[][] unwraps twice, down to Foo.
            if (type is IArrayTypeSymbol array) { Reference(from, array.ElementType, line); return; }
            if (type is not INamedTypeSymbol named) return;
            // A delegate names its own synthesized declaring type, whose signature carries the real types: those are the references.
            if (named.IsImplicitlyDeclared)
            {
                // Only the invoke method's parameter types are followed; its return type is not.
                foreach (var parameter in named.DelegateInvokeMethod?.Parameters ?? System.Collections.Immutable.ImmutableArray<IParameterSymbol>.Empty)
                    Reference(from, parameter.Type, line);
                return;
            }
            // The named type is referenced, then each of its type arguments: Dictionary<string,
            // Foo> yields edges to Dictionary and Foo, while string is skipped as a special type.
            Edge(from, IdOf(named), "references", "extracted", line);
            foreach (var argument in named.TypeArguments) Reference(from, argument, line);
        }
    }
}
