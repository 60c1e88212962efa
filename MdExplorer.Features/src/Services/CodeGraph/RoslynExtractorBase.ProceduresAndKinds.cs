/*
 * Works out, across a set of syntax trees, which methods receive a stored procedure's name through
 * one of their parameters, and supplies the display formats, kind labels and small helpers the
 * extractor shares. ProcedureParameters first scans the trees that mention CommandType and records
 * each parameter that flows into a procedure site's name. For sites whose name is not resolved, it
 * falls back to LibraryProcedureArgument. It then walks every tree in repeated rounds to carry
 * those parameters up to their callers, with TypeState following the command-type argument at each
 * step. RuntimeReferences builds the platform metadata references once under RefLock and returns
 * that same list to every later caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace MdExplorer.Features.Services.CodeGraph;

public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    /// <summary>
    /// Attribute short names held in a case-insensitive set, so Obsolete and OBSOLETE find the same
    /// entry.
    /// </summary>
    private static readonly HashSet<string> SilentAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Serializable", "NonSerialized", "Obsolete", "Flags", "CompilerGenerated", "GeneratedCode",
        "DesignerGenerated", "DebuggerStepThrough", "DebuggerNonUserCode", "DebuggerDisplay",
        "DebuggerBrowsable", "DebuggerHidden", "SuppressMessage", "MethodImpl", "StructLayout",
        "FieldOffset", "Extension", "ParamArray", "CLSCompliant", "ComVisible", "Conditional",
        "EditorBrowsable", "Browsable", "STAThread", "MTAThread", "ThreadStatic"
    };

    /// <summary>
    /// Static, so it is shared by every extractor instance; keys are compared without regard to
    /// case.
    /// </summary>
    private static readonly Dictionary<string, AssemblyName> AssemblyNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static and shared by every instance like AssemblyNames, with keys compared without regard to
    /// case.
    /// </summary>
    private static readonly Dictionary<string, MetadataReference> FileReferences = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fully qualified member text with namespaces, containing types, type parameters and parameter
    /// types but no return type or parameter names, e.g. N.Outer.Run(int, string).
    /// </summary>
    private static readonly SymbolDisplayFormat QualifiedFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeExplicitInterface
            | SymbolDisplayMemberOptions.IncludeParameters
            | SymbolDisplayMemberOptions.IncludeContainingType,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    /// <summary>
    /// Declaration-like text: accessibility, modifiers, return type, short type names, constraints,
    /// ref/out/params, parameter names, defaults and the nullable ? marker, e.g. public static int
    /// Parse(string text, int radix = 10).
    /// </summary>
    private static readonly SymbolDisplayFormat SignatureFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters
            | SymbolDisplayGenericsOptions.IncludeTypeConstraints,
        memberOptions: SymbolDisplayMemberOptions.IncludeType
            | SymbolDisplayMemberOptions.IncludeModifiers
            | SymbolDisplayMemberOptions.IncludeAccessibility
            | SymbolDisplayMemberOptions.IncludeParameters,
        parameterOptions: SymbolDisplayParameterOptions.IncludeParamsRefOut
            | SymbolDisplayParameterOptions.IncludeType
            | SymbolDisplayParameterOptions.IncludeName
            | SymbolDisplayParameterOptions.IncludeDefaultValue,
        kindOptions: SymbolDisplayKindOptions.IncludeTypeKeyword
            | SymbolDisplayKindOptions.IncludeMemberKeyword,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
            | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    /// <summary>
    /// Short type names with type parameters, keywords for built-in types and the nullable marker,
    /// e.g. List&lt;string&gt;?.
    /// </summary>
    private static readonly SymbolDisplayFormat TypeFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
            | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    /// <summary>
    /// One to three dot-separated identifiers whose later characters may include $ and #, so
    /// dbo.GetOrders passes but "SELECT * FROM T" fails on its spaces; a match running past one
    /// second throws a timeout exception.
    /// </summary>
    private static readonly Regex ProcedureName = new(
        "^[A-Za-z_][\\w$#]*(?:\\.[A-Za-z_][\\w$#]*){0,2}$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// The whole parameter name must match, ignoring case, so CommandText matches but sqlText does
    /// not.
    /// </summary>
    private static readonly Regex ProcedureParameterName = new(
        "^(command|commandText|cmdText|text|testo|sql|storedProcedure|storedProcedureName|procedure|procedureName|procName|spName|sp|procedura|nomeProcedura|nomeProc|nomeSp|comando|testoComando)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Guards the one-time build of the runtime reference list.
    /// </summary>
    private static readonly object RefLock = new();

    /// <summary>
    /// The name a created object is stored under: the declared variable, or the target of a
    /// plain assignment; null when the creation is used any other way.
    /// </summary>
    private static string? AssignedTo(SyntaxNode creation, SemanticModel model)
    {
        // Starts at the parent of the creation's own operation; when the model gives no operation,
        // the loop never runs and the result is null.
        for (IOperation? operation = model.GetOperation(creation)?.Parent; operation != null; operation = operation.Parent)
        {
            switch (operation)
            {
                // Skips implicit conversions and initializer wrappers, so that both object x = new
                // Foo() and var x = new Foo() reach the declarator.
                case IConversionOperation or IVariableInitializerOperation:
                    continue;
                case IVariableDeclaratorOperation declarator:
                    return declarator.Symbol.Name;
                // Only a declaration with exactly one declarator names a variable; one with
                // several declarators falls to the default and yields null.
                case IVariableDeclarationOperation { Declarators.Length: 1 } declaration:
                    return declaration.Declarators[0].Symbol.Name;
                case ISimpleAssignmentOperation assignment:
                    // Returns the target's source text as written, so this.cmd = new Foo() gives
                    // "this.cmd".
                    return assignment.Target.Syntax.ToString();
                // Any other use, such as an argument or a return value, means the object is not
                // stored under a name.
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Picks the argument of a library call that carries the procedure name: by the called
    /// method's string parameter names when the call resolves, otherwise by the shape of the
    /// constant strings passed. When no single argument qualifies, the detail says why.
    /// </summary>
    private static LibraryChoice LibraryProcedureArgument(ProcedureSite site, SemanticModel model, RoslynStringFlow flow)
    {
        IOperation? operation = model.GetOperation(site.At);
        ImmutableArray<IArgumentOperation> arguments = operation switch
        {
            IInvocationOperation invocation => invocation.Arguments,
            IObjectCreationOperation creation => creation.Arguments,
            _ => default,
        };
        IMethodSymbol? method = operation switch
        {
            IInvocationOperation invocation => invocation.TargetMethod,
            IObjectCreationOperation creation => creation.Constructor,
            _ => null,
        };
        // Resolved path: the call binds to a symbol, so the choice rests on parameter names alone.
        if (!arguments.IsDefault && method != null)
        {
            List<IArgumentOperation> named = arguments
                .Where(a => a.Parameter?.Type?.SpecialType == SpecialType.System_String
                    && ProcedureParameterName.IsMatch(a.Parameter.Name))
                .ToList();
            // Exactly one qualifying string parameter is the answer; zero or several produce an
            // explanation instead, e.g. Run(string sql, string text) reports "more than one …
            // (sql, text)".
            if (named.Count == 1)
            {
                return new LibraryChoice(named[0].Value.Syntax, false, null);
            }
            List<string> stringParameters = method.Parameters
                .Where(p => p.Type?.SpecialType == SpecialType.System_String)
                .Select(p => p.Name)
                .ToList();
            return new LibraryChoice(null, false, named.Count == 0
                ? method.Name + ": none of its string parameters (" + string.Join(", ", stringParameters) + ") is named like a procedure name"
                : method.Name + ": more than one string parameter is named like a procedure name (" + string.Join(", ", named.Select(a => a.Parameter!.Name)) + ")");
        }

        // Unresolved path: judge each argument by the constant strings that flow into it.
        var candidates = new List<SyntaxNode>();
        foreach (SyntaxNode? argument in site.Args)
        {
            // Null slots and any argument IsStoredProcedure accepts, which is the command-type
            // marker and not a name, are skipped.
            if (argument == null || IsStoredProcedure(model.GetOperation(argument)))
            {
                continue;
            }
            // A known type other than object or string rules an argument out; error types and
            // missing types stay in, because an unresolved library can leave types unknown.
            ITypeSymbol? type = model.GetTypeInfo(argument).Type;
            if (type != null && type.TypeKind != TypeKind.Error
                && type.SpecialType is not (SpecialType.System_Object or SpecialType.System_String))
            {
                continue;
            }
            StringValues values = flow.Of(argument, model);
            // Every value must be a fully known constant, with no unknown part, no parameter
            // source and no concatenation, and each trimmed value must look like a procedure name.
            if (values.Known.Count > 0 && !values.Unknown && values.Parameters.Count == 0 && !values.Combined
                && values.Known.All(k => ProcedureName.IsMatch(k.Trim())))
            {
                candidates.Add(argument);
            }
        }
        string callee = site.At != null ? CalleeText(site.At) : "the method";
        // A lone shape match is returned with ByShape set to true; ProcedureParameters ignores
        // such choices when it records parameters.
        if (candidates.Count == 1)
        {
            return new LibraryChoice(candidates[0], true, null);
        }
        return new LibraryChoice(null, false, candidates.Count == 0
            ? callee + " is not resolved (its library is not among the references): which argument is the procedure name is not known"
            : $"{callee} is not resolved (its library is not among the references) and {candidates.Count} arguments look like a procedure name");
    }

    /// <summary>The called expression of a call or creation, without its arguments, cut to 80 characters.</summary>
    private static string CalleeText(SyntaxNode call)
    {
        string text = call.ToString();
        int open = text.IndexOf('(');
        // Cuts the text at the first parenthesis; when there is none, or when it is at index 0,
        // the whole text is kept.
        string callee = (open > 0 ? text.Substring(0, open) : text).Trim();
        // Drops a leading creation keyword, so new Command("x", conn) gives Command.
        if (callee.StartsWith("New ", StringComparison.OrdinalIgnoreCase) || callee.StartsWith("new ", StringComparison.Ordinal))
        {
            callee = callee.Substring(4).Trim();
        }
        if (callee.Length <= 80)
        {
            return callee;
        }
        // Longer text keeps its first 80 characters and gains an ellipsis, giving 81 characters in
        // all.
        return callee.Substring(0, 80) + "…";
    }

    /// <summary>
    /// Methods whose parameters end up as a stored procedure's name, keyed by method: found at
    /// the procedure calls first, then carried up through callers that pass their own
    /// parameters on, for at most 32 rounds.
    /// </summary>
    private Dictionary<string, ProcedureParameter> ProcedureParameters(
        IReadOnlyList<SyntaxTree> trees,
        Func<SyntaxTree, SemanticModel> modelOf,
        RoslynStringFlow flow,
        CancellationToken ct)
    {
        var result = new Dictionary<string, ProcedureParameter>(StringComparer.Ordinal);
        // A cheap text filter: only trees containing CommandType in any case are searched for
        // procedure sites, while the propagation rounds below walk every tree.
        List<SyntaxTree> withCommands = trees
            .Where(t => t.GetText().ToString().IndexOf("CommandType", StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();
        // Sites without a resolved name are put aside until every direct site has been recorded,
        // so that the check below sees all known callees.
        var unresolved = new List<(IMethodSymbol Method, ProcedureSite Site, SemanticModel Model)>();
        foreach (SyntaxTree tree in withCommands)
        {
            ct.ThrowIfCancellationRequested();
            SemanticModel model = modelOf(tree);
            foreach ((IMethodSymbol method, SyntaxNode body) in MethodBodies(tree, model))
            {
                foreach (ProcedureSite site in ProcedureSites(body, model, flow))
                {
                    if (site.Name == null)
                    {
                        unresolved.Add((method, site, model));
                    }
                    else
                    {
                        // Each of the method's parameters that flows into the site's name is
                        // recorded together with the site's command-type state.
                        foreach (int parameter in flow.Of(site.Name, model).Parameters)
                        {
                            Add(method, parameter, site.Type);
                        }
                    }
                }
            }
        }

        foreach ((IMethodSymbol method, ProcedureSite site, SemanticModel model) in unresolved)
        {
            // A callee that already has an entry is skipped, since the rounds below carry its
            // parameters up through this call.
            if (site.Callee != null && result.ContainsKey(MethodKey(site.Callee)))
            {
                continue;
            }
            LibraryChoice? choice = LibraryProcedureArgument(site, model, flow);
            // Only choices made by parameter name count; they are recorded with -1, which
            // TypeState treats as a stored procedure.
            if (choice?.Argument is { } argument && !choice.ByShape)
            {
                foreach (int parameter in flow.Of(argument, model).Parameters)
                {
                    Add(method, parameter, -1);
                }
            }
        }

        // At most 32 rounds, stopping early when nothing was found or a round adds no new pair;
        // names are rebuilt each round so that methods found in one round are searched for in the
        // next.
        for (int round = 0; round < 32 && result.Count > 0; round++)
        {
            var names = new HashSet<string>(result.Values.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            foreach (SyntaxTree tree in trees)
            {
                ct.ThrowIfCancellationRequested();
                SemanticModel model = modelOf(tree);
                // Every token is checked; only tokens whose text equals a known method name,
                // ignoring case, go on to semantic lookup.
                foreach (SyntaxToken token in tree.GetRoot().DescendantTokens())
                {
                    if (!names.Contains(token.ValueText))
                    {
                        continue;
                    }
                    // Looks at the token's parent and up to three ancestors for the first
                    // invocation, e.g. Run, then the identifier name, the member access and the
                    // invocation in a.Run(x).
                    IInvocationOperation? call = token.Parent?
                        .AncestorsAndSelf()
                        .Take(4)
                        .Select(n => model.GetOperation(n))
                        .OfType<IInvocationOperation>()
                        .FirstOrDefault();
                    // A matching name is not enough; the bound target must have its own entry
                    // under MethodKey, which filters out other methods that share the name.
                    if (call == null || !result.TryGetValue(MethodKey(call.TargetMethod), out ProcedureParameter? callee))
                    {
                        continue;
                    }
                    // Calls outside a method, such as in field initializers, have no caller to
                    // credit and are skipped.
                    if (model.GetEnclosingSymbol(token.SpanStart) is not IMethodSymbol caller)
                    {
                        continue;
                    }
                    // Iterates over a copy, because Add can extend this same set when a method
                    // calls itself.
                    foreach ((int name, int type) in callee.Pairs.ToList())
                    {
                        IArgumentOperation? argument = call.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == name);
                        if (argument == null)
                        {
                            continue;
                        }
                        // A null state means some other constant command type, so the pair is
                        // dropped for this call.
                        int? state = TypeState(call, type);
                        if (state.HasValue)
                        {
                            foreach (int parameter in flow.Of(argument.Value).Parameters)
                            {
                                changed |= Add(caller, parameter, state.Value);
                            }
                        }
                    }
                }
            }
            if (!changed)
            {
                break;
            }
        }
        return result;

        // Creates the entry on first use, under the method's short name, and returns whether the
        // pair was new; that result drives the changed flag.
        bool Add(IMethodSymbol method, int name, int type)
        {
            string key = MethodKey(method);
            if (!result.TryGetValue(key, out ProcedureParameter? info))
            {
                result[key] = info = new ProcedureParameter { Name = method.Name };
            }
            return info.Pairs.Add((name, type));
        }
    }

    /// <summary>
    /// What the command-type argument at ordinal <paramref name="type"/> becomes at this call:
    /// -1 for a stored procedure, -2 when absent or not constant, the caller's parameter ordinal
    /// when passed straight through, and null for any other constant.
    /// </summary>
    private static int? TypeState(IInvocationOperation call, int type)
    {
        // -1 and -2 are already final states rather than ordinals, so they pass through unchanged.
        if (type == -1 || type == -2)
        {
            return type;
        }
        // Otherwise the value is the callee's parameter ordinal for the command type, e.g. ordinal
        // 1: an argument IsStoredProcedure accepts gives -1, the caller's own parameter 2 gives 2,
        // another constant gives null, and a local variable gives -2.
        IArgumentOperation? argument = call.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == type);
        if (argument == null)
        {
            return -2;
        }
        if (IsStoredProcedure(argument.Value))
        {
            return -1;
        }
        if (ParameterOrdinal(argument.Value) is int ordinal)
        {
            return ordinal;
        }
        IOperation value = argument.Value;
        // Strips conversions, so a cast constant still counts as a constant.
        while (value is IConversionOperation conversion)
        {
            value = conversion.Operand;
        }
        if (!value.ConstantValue.HasValue)
        {
            return -2;
        }
        return null;
    }

    /// <summary>
    /// Record classes and record structs are both reported as "record"; delegates and any other
    /// kind are reported as "class".
    /// </summary>
    private static string KindOf(INamedTypeSymbol t) => t.TypeKind switch
    {
        TypeKind.Interface => "interface",
        TypeKind.Struct => t.IsRecord ? "record" : "struct",
        TypeKind.Enum => "enum",
        TypeKind.Class => t.IsRecord ? "record" : "class",
        TypeKind.Delegate => "class",
        _ => "class",
    };

    /// <summary>
    /// Accepts ordinary methods, explicit interface implementations and Visual Basic Declare
    /// methods; constructors, accessors and operators are excluded.
    /// </summary>
    private static bool IsPlainMethod(IMethodSymbol m) =>
        m.MethodKind is MethodKind.ExplicitInterfaceImplementation or MethodKind.Ordinary or MethodKind.DeclareMethod;

    /// <summary>
    /// Visual Basic WithEvents variables appear to Roslyn as properties, so they are labelled as
    /// fields here.
    /// </summary>
    private static string PropertyKind(IPropertySymbol p) => p.IsWithEvents ? "field" : "property";

    private static string Direction(IParameterSymbol p)
    {
        // params and the extension-method this parameter are checked first, so they take
        // precedence over the ref kind.
        if (p.IsParams)
        {
            return "params";
        }
        if (p.IsThis)
        {
            return "this";
        }
        // ref readonly parameters are reported as "ref", and plain by-value parameters share the
        // "in" label with real in parameters.
        return p.RefKind switch
        {
            RefKind.Out => "out",
            RefKind.Ref => "ref",
            RefKind.In => "in",
            RefKind.RefReadOnlyParameter => "ref",
            _ => "in",
        };
    }

    /// <summary>
    /// Roslyn line numbers start at 0, so 1 is added to give the 1-based number people read.
    /// </summary>
    private static int Line(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

    private static string Sha256(string content)
    {
        using SHA256 sha = SHA256.Create();
        // Gives 64 lowercase hex characters computed from the UTF-8 bytes of the content.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// Metadata references for the running platform's assemblies, loaded once: the trusted
    /// platform list when the host offers it, otherwise every library beside the core library.
    /// </summary>
    private static IReadOnlyList<MetadataReference> RuntimeReferences()
    {
        // Fast path without the lock; the second check inside the lock stops two threads from both
        // building the list.
        if (_runtimeReferences != null)
        {
            return _runtimeReferences;
        }
        lock (RefLock)
        {
            if (_runtimeReferences != null)
            {
                return _runtimeReferences;
            }
            var references = new List<MetadataReference>();
            string? trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
            // The host's trusted assembly list is split on the platform path separator; when that
            // list is absent or empty, every DLL beside the core library is used instead.
            string[] paths = string.IsNullOrEmpty(trusted)
                ? Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "*.dll")
                : trusted.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string path in paths)
            {
                // A file that cannot be loaded as metadata is dropped, and the remaining files are
                // still added.
                try
                {
                    references.Add(MetadataReference.CreateFromFile(path));
                }
                catch
                {
                }
            }
            // The list is cached even when it is empty, so later calls never scan again.
            _runtimeReferences = references;
            return references;
        }
    }

    /// <summary>
    /// An init-only value carrying a call's text pieces alongside their syntax nodes; any member
    /// left unset in the initializer holds its default, which is null for the reference members.
    /// </summary>
    protected readonly struct InvocationShape
    {
        public string Text { get; init; }

        public string Callee { get; init; }

        public string Receiver { get; init; }

        public List<string> Arguments { get; init; }

        public IReadOnlyList<SyntaxNode> ArgumentNodes { get; init; }

        public IReadOnlyList<SyntaxNode> TypeNodes { get; init; }

        public IReadOnlyList<SyntaxNode> GenericNodes { get; init; }

        public SyntaxNode ReceiverNode { get; init; }
    }

    protected readonly partial struct AttributeArgumentShape
    {
        public string Element { get; init; }

        public int Position { get; init; }

        public string Value { get; init; }
    }
}
