namespace MdExplorer.Features.Services.CodeGraph;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

/// <summary>
/// Which strings does a C# expression stand for? Every operator that takes strings in
/// and puts one string out works it out from the values underneath, down to the
/// literals: string + string, an interpolated "$"...", a conditional or a coalesce,
/// Trim(), ToUpper() and ToLower(), a local or a parameter (the values written into it,
/// followed back through the control flow), a field (its initializer and its
/// assignments), a method that gives back a composed path (Path.Combine(),
/// Server.MapPath(), Path.GetFullPath()). What it cannot work out it names: the value
/// returned by another method, a property, an object that is not a string.
///
/// A path part that ends in a separator (Path.Combine(root, "data/", name)) keeps the
/// file names it ends in when the part it is joined to is not known.
///
/// A parameter read before anything is written into it is recorded by its position.
/// </summary>
public sealed class RoslynStringFlow
{
    private const int MaxDepth = 32;
    private const int MaxChain = 16;
    private readonly Func<SyntaxTree, SemanticModel> _modelOf;
    private readonly IReadOnlyList<SyntaxTree> _trees;
    /// <summary>
    /// Keyed by the identity of the root operation. Null stands for a body whose graph cannot be
    /// built.
    /// </summary>
    private readonly Dictionary<IOperation, ControlFlowGraph?> _graphs = new(ReferenceEqualityComparer.Instance);
    private Dictionary<string, List<SyntaxToken>>? _identifiers;
    /// <summary>
    /// Keyed by the read's syntax node for variables, and by a "field:" string for fields.
    /// </summary>
    private readonly Dictionary<object, StringValues> _done = new();

    public RoslynStringFlow(Func<SyntaxTree, SemanticModel> modelOf, IReadOnlyList<SyntaxTree> trees)
    {
        _modelOf = modelOf;
        _trees = trees ?? Array.Empty<SyntaxTree>();
    }

    public SemanticModel ModelOf(SyntaxTree tree) => _modelOf(tree);

    public StringValues Of(SyntaxNode node, SemanticModel model)
    {
        var operation = node is null ? null : model.GetOperation(node);
        return operation is null ? StringValues.Dynamic("not an expression") : Of(operation);
    }

    public StringValues Of(IOperation op) => Of(op, new HashSet<object>(), 0);

    private StringValues Of(IOperation op, HashSet<object> visiting, int depth)
    {
        if (op is null) return StringValues.Dynamic("no value");
        // This bounds the nesting of one expression, such as a very long chain of + operators.
        if (depth > MaxDepth) return StringValues.Dynamic("expression too deep");

        // Folded to a value: the literal itself, the concatenation of the literals.
        if (op.ConstantValue.HasValue)
            return op.ConstantValue.Value is string s ? StringValues.Of(s) : (op.ConstantValue.Value is null ? new StringValues() : StringValues.Dynamic("not a string"));

        switch (op)
        {
            case IConversionOperation conv:
                return Of(conv.Operand, visiting, depth + 1);

            case IParenthesizedOperation paren:
                return Of(paren.Operand, visiting, depth + 1);

            case IBinaryOperation bin when bin.OperatorKind is BinaryOperatorKind.Add or BinaryOperatorKind.Concatenate:
                return Join(Of(bin.LeftOperand, visiting, depth + 1), Of(bin.RightOperand, visiting, depth + 1));

            case IInterpolatedStringOperation interpolated:
                // Starts from the empty string so each text part and hole is joined on in order. A
                // hole with an alignment or a format, as in {n,10} or {n:D2}, is unknown.
                var joined = StringValues.Of(string.Empty);
                foreach (var part in interpolated.Parts)
                    joined = Join(joined, part switch
                    {
                        IInterpolatedStringTextOperation text => Of(text.Text, visiting, depth + 1),
                        IInterpolationOperation { Alignment: null, FormatString: null } piece => Of(piece.Expression, visiting, depth + 1),
                        _ => StringValues.Dynamic("formatted interpolation"),
                    });
                return joined;

            // Without a false branch this is a statement, not a value, and it falls through to the
            // default case.
            case IConditionalOperation iff when iff.WhenFalse is not null:
                var branch = Of(iff.WhenTrue, visiting, depth + 1);
                // Either branch can be the result, so the values of both are kept.
                branch.Add(Of(iff.WhenFalse, visiting, depth + 1));
                return branch;

            case ICoalesceOperation coalesce:
                var first = Of(coalesce.Value, visiting, depth + 1);
                // Either side can be the result: the value when it is not null, the fallback when
                // it is.
                first.Add(Of(coalesce.WhenNull, visiting, depth + 1));
                return first;

            // s.Trim(), s.ToUpper(), s.ToLower(): each known value is changed the same way.
            case IInvocationOperation call when call.Instance is not null && call.Arguments.Length == 0 &&
                call.TargetMethod.ContainingType?.SpecialType == SpecialType.System_String &&
                call.TargetMethod.Name is "Trim" or "ToUpper" or "ToUpperInvariant" or "ToLower" or "ToLowerInvariant":
                var inner = Of(call.Instance, visiting, depth + 1);
                var changed = inner.Copy();
                changed.Known.Clear();
                foreach (var one in inner.Known)
                {
                    var fixedOne = call.TargetMethod.Name switch
                    {
                        "Trim" => one.Trim(),
                        "ToUpper" or "ToUpperInvariant" => one.ToUpperInvariant(),
                        _ => one.ToLowerInvariant(),
                    };
                    // Values that become equal, as " a" and "a " after Trim, are kept once.
                    if (!changed.Known.Contains(fixedOne, StringComparer.Ordinal)) changed.Known.Add(fixedOne);
                }
                return changed;
        }

        // Path.Combine, Server.MapPath, Path.GetFullPath: the result ends in the one argument
        // or the last of them, not all of them added together.
        if (op is IInvocationOperation kept && KeepsFileName(kept) is { } whatIsKept)
        {
            var of = Of(whatIsKept, visiting, depth + 1);
            // The argument's Via is kept, so the result still names the variable or field it came
            // through.
            var kept0 = new StringValues { Via = of.Via };
            var names = of.FileNames();
            if (names is null || names.Count == 0)
                kept0.MarkUnknown($"returned by {kept.TargetMethod.Name}()");
            else
            {
                // Only the file name is known: the folder it is combined with is not.
                kept0.MarkUnknownEndingWith($"returned by {kept.TargetMethod.Name}(): the path is not known, the file name is", names);
            }
            return kept0;
        }

        switch (op)
        {
            case IParameterReferenceOperation param:
                return Reaching(param, param.Parameter, visiting);

            case ILocalReferenceOperation local:
                return Reaching(local, local.Local, visiting);

            case IFieldReferenceOperation field:
                return Field(field.Field, visiting);

            case IInvocationOperation other:
                return StringValues.Dynamic($"returned by {other.TargetMethod.Name}()");

            case IPropertyReferenceOperation property:
                return StringValues.Dynamic($"read from the property {property.Property.Name}");

            default:
                return StringValues.Dynamic("computed at run time");
        }
    }

    /// <summary>The argument the result of MapPath(), Path.GetFullPath() or Path.Combine()
    /// ends in; null for any other call.</summary>
    private static IOperation? KeepsFileName(IInvocationOperation call)
    {
        var method = call.TargetMethod;
        var filePath = method.ContainingType?.ToDisplayString() == "System.IO.Path";

        // MapPath is matched by its name and a single argument on any type, not only on
        // System.IO.Path.
        if (method.Name == "MapPath" && call.Arguments.Length == 1) return call.Arguments[0].Value;
        if (filePath && method.Name == "GetFullPath" && call.Arguments.Length == 1) return call.Arguments[0].Value;
        if (filePath && method.Name == "Combine" && call.Arguments.Length >= 1)
        {
            // The last argument; for the params array form, the last element of the array.
            var end = call.Arguments[call.Arguments.Length - 1].Value;
            // Past four parts, Combine takes a params array, seen here as an array creation. An
            // empty array is returned as it is and ends up unknown.
            if (end is IArrayCreationOperation { Initializer.ElementValues: { Length: > 0 } separate })
                return separate[^1];
            return end;
        }

        return null;
    }

    private static StringValues Join(StringValues a, StringValues b)
    {
        // When both sides have several values, the result is every pairing: 2 values on the left
        // and 3 on the right give 6 joined strings.
        var result = new StringValues { Via = a.Via ?? b.Via, Combined = a.Combined || b.Combined || (a.Known.Count > 1 && b.Known.Count > 1) };

        if (!a.IsComplete || !b.IsComplete)
        {
            // When neither piece carries a reason, the missing part is taken to be a parameter's
            // value.
            var reason = a.Reason ?? b.Reason ?? "a piece comes from a parameter";
            // When the second piece is known and holds a separator, the file names it ends
            // in are kept, with the folder the part that is not known.
            if (b.Parameters.Count == 0 && b.Known.Count > 0 &&
                b.Known.All(StringValues.HasSeparator))
            {
                // A second piece that is itself unknown and keeps no file names gives no ending to
                // keep.
                if (!b.Unknown || b.UnknownFileNames is not null)
                    result.MarkUnknownEndingWith(reason, b.Known.Select(StringValues.FileNameOf).Concat(b.UnknownFileNames ?? Enumerable.Empty<string>()));
                else
                    result.MarkUnknown(reason);
            }
            else if (b.Parameters.Count == 0 && b.Known.Count == 0 && b.UnknownFileNames is not null)
                result.MarkUnknownEndingWith(reason, b.UnknownFileNames);
            else result.MarkUnknown(reason);
            return result;
        }

        // Every pair gives one value: 20 known values on each side give 400, which is over the
        // cap, so the result is marked unknown. The long multiply cannot overflow.
        if ((long)a.Known.Count * b.Known.Count > 256) { result.MarkUnknown("more than 256 possible values"); return result; }

        foreach (var one in a.Known)
            foreach (var other in b.Known)
                if (!result.Known.Contains(one + other, StringComparer.Ordinal))
                    result.Known.Add(one + other);
        return result;
    }

    /// <summary>A local or a parameter read: it can take each value that is written
    /// into it and that can still be what is read there. A parameter read before any
    /// write is recorded by its position.</summary>
    private StringValues Reaching(IOperation reference, ISymbol variable, HashSet<object> visiting)
    {
        var reader = reference.Syntax;

        // A read already worked out at the top level is given again as it was.
        if (_done.TryGetValue(reader, out var already)) return already.Copy();

        var result = new StringValues { Via = variable.Name };
        // A read met again while it is still being worked out is a cycle, as in a = b; b = a;. At
        // most 16 reads or fields are followed at once.
        if (visiting.Count >= MaxChain || !visiting.Add(reader))
        {
            result.MarkUnknown("the value goes round a loop of variables");
            return result;
        }

        try
        {
            var graph = GraphOf(reference);
            var reachingIn = graph is null ? null : DefinitionsAt(graph, variable, reference.Syntax);
            if (reachingIn is null) { result.MarkUnknown("the control flow of the body cannot be read"); return result; }

            foreach (var definition in reachingIn)
            {
                if (definition.Entry)
                {
                    // The value the variable has on entry: for a parameter, the caller's.
                    if (variable is IParameterSymbol it) result.Parameters.Add(it.Ordinal);
                    continue;
                }

                if (definition.Unknown is not null) { result.MarkUnknown(definition.Unknown); continue; }

                var value = ValueOf(definition.Syntax!);
                if (value is null) result.MarkUnknown("a write that cannot be read");
                else result.Add(Of(value, visiting, 0));
            }

            result.Via = variable.Name;
            // Only what was worked out while nothing else was in the way is kept: a read
            // that comes back while another one is still being worked out may be partial.
            if (visiting.Count == 1) _done[reader] = result.Copy();
            return result;
        }
        finally { visiting.Remove(reader); }
    }

    /// <summary>The control flow graph the body operation belongs to, or null when the
    /// body cannot be rebuilt in isolation.</summary>
    private ControlFlowGraph? GraphOf(IOperation op)
    {
        // The graph is built for the whole body, found by walking up to the root operation, and
        // cached by that root.
        var body = op; while (body.Parent is not null) body = body.Parent;
        if (_graphs.TryGetValue(body, out var cached)) return cached;
        try
        {
            return _graphs[body] = body switch
            {
                IMethodBodyOperation method => ControlFlowGraph.Create(method),
                IConstructorBodyOperation ctor => ControlFlowGraph.Create(ctor),
                IBlockOperation block => ControlFlowGraph.Create(block),
                IFieldInitializerOperation field => ControlFlowGraph.Create(field),
                IPropertyInitializerOperation property => ControlFlowGraph.Create(property),
                IParameterInitializerOperation parameter => ControlFlowGraph.Create(parameter),
                _ => null,
            };
        }
        catch (ArgumentException) { return _graphs[body] = null; }
    }

    /// <summary>The definitions of a variable that reach a statement. Per block the last
    /// write before the statement, or else what comes in from the predecessors,
    /// propagated across the blocks and the arcs until nothing changes; a block without
    /// predecessors takes the entry value and every write.</summary>
    private static List<Definition>? DefinitionsAt(ControlFlowGraph graph, ISymbol variable, SyntaxNode use)
    {
        var blocks = graph.Blocks;
        var lastOf = new Definition?[blocks.Length];
        var allOf = new List<Definition>();
        (int At, Definition? Within)? first = null;

        for (int i = 0; i < blocks.Length; i++)
        {
            Definition? last = null;
            var statements = blocks[i].Operations.ToList();
            // The branch value, a condition or a returned value, is not among Operations. Without
            // it, a read there would not be found.
            if (blocks[i].BranchValue is not null) statements.Add(blocks[i].BranchValue!);
            foreach (var statement in statements)
            {
                // The read is placed before the writes of its own statement are counted, so in s =
                // s + ".txt" it sees the value s had before that statement, not the one being
                // written.
                if (first is null && statement.DescendantsAndSelf().Any(d => d.Syntax == use && IsReferenceTo(d, variable)))
                    first = (i, last);

                foreach (var write in Writes(statement, variable)) { last = write; allOf.Add(write); }
            }
            lastOf[i] = last;
        }

        // The read is in no block of this graph, so the caller marks it unknown.
        if (first is null) return null;

        var entry = new Definition { Entry = true };
        var above = new HashSet<Definition>[blocks.Length];
        var below = new HashSet<Definition>[blocks.Length];
        for (int i = 0; i < blocks.Length; i++)
        {
            above[i] = new HashSet<Definition>();
            below[i] = new HashSet<Definition>();
        }

        // One pass is not enough: a loop's back arc comes from a later block, so passes repeat
        // until a whole pass changes no block.
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int i = 0; i < blocks.Length; i++)
            {
                var into = new HashSet<Definition>();
                // The entry block takes only the value on entry.
                if (blocks[i].Kind is BasicBlockKind.Entry)
                {
                    into.Add(entry);
                }
                else
                {
                    // A block that nothing leads into gets the entry value and every write in the
                    // body, so nothing that could reach it is left out.
                    if (blocks[i].Predecessors.Length == 0) { into.Add(entry); into.UnionWith(allOf); }
                    foreach (var arc in blocks[i].Predecessors) into.UnionWith(below[arc.Source.Ordinal]);
                }

                // A block that writes the variable passes on only its last write. One that does
                // not write it passes on what came in, unchanged.
                var outOf = lastOf[i] is null ? into : new HashSet<Definition> { lastOf[i]! };
                if (!into.SetEquals(above[i]) || !outOf.SetEquals(below[i]))
                {
                    above[i] = into;
                    below[i] = outOf;
                    changed = true;
                }
            }
        }

        var (at, within) = first.Value;
        // A write earlier in the same block hides everything that comes in, and only that write
        // reaches the read. Otherwise every definition that enters the block does.
        return within is null ? above[at].ToList() : new List<Definition> { within };
    }

    /// <summary>
    /// Compared by reference: each write is its own object, so the sets in DefinitionsAt hold each
    /// write once, however many paths bring it.
    /// </summary>
    private sealed class Definition
    {
        public SyntaxNode? Syntax;
        public string? Unknown;
        public bool Entry;
    }

    /// <summary>The operations in a statement that write the variable: an assignment to it,
    /// a compound assignment (&amp;=, +=), an increment or decrement, passing it on as a
    /// ByRef argument, or a deconstruction. Only a plain assignment gives a value that can
    /// be read; every other write is reported as unknown.</summary>
    private static IEnumerable<Definition> Writes(IOperation statement, ISymbol variable)
    {
        foreach (var op in statement.DescendantsAndSelf())
        {
            switch (op)
            {
                case ISimpleAssignmentOperation assign when IsReferenceTo(assign.Target, variable):
                    yield return new Definition { Syntax = assign.Syntax };
                    break;

                case ICompoundAssignmentOperation compound when IsReferenceTo(compound.Target, variable):
                    yield return new Definition { Unknown = "the value is built up step by step (&=, +=)" };
                    break;

                case IIncrementOrDecrementOperation again when IsReferenceTo(again.Target, variable):
                    // An increment or a decrement gives a number, never a string.
                    yield return new Definition { Unknown = "not a string" };
                    break;

                case IArgumentOperation { Parameter.RefKind: not RefKind.None } byRef
                    when byRef.Value.DescendantsAndSelf().Any(v => IsReferenceTo(v, variable)):
                    yield return new Definition { Unknown = $"written by {(byRef.Parent as IInvocationOperation)?.TargetMethod.Name ?? "a call"}() (ByRef)" };
                    break;

                case IDeconstructionAssignmentOperation deconstruct
                    when deconstruct.Target.DescendantsAndSelf().Any(t => IsReferenceTo(t, variable)):
                    yield return new Definition { Unknown = "written by a deconstruction" };
                    break;

                case IDeclarationPatternOperation pattern
                    when SymbolEqualityComparer.Default.Equals(pattern.DeclaredSymbol, variable):
                    yield return new Definition { Unknown = "written by a type pattern" };
                    break;
            }
        }
    }

    private static bool IsReferenceTo(IOperation op, ISymbol variable)
        => op is ILocalReferenceOperation local ? SymbolEqualityComparer.Default.Equals(local.Local, variable)
         : op is IParameterReferenceOperation parameter ? SymbolEqualityComparer.Default.Equals(parameter.Parameter, variable)
         : false;

    /// <summary>The assignment or declaration a write is, read back with the semantic
    /// model of the file the write is in.</summary>
    private IOperation? ValueOf(SyntaxNode assignment)
    {
        var model = ModelOf(assignment.SyntaxTree);
        if (model is null) return null;
        for (SyntaxNode? at = assignment; at is not null; at = at.Parent)
        {
            switch (model.GetOperation(at))
            {
                case ISimpleAssignmentOperation assign: return assign.Value;
                case IExpressionStatementOperation { Operation: ISimpleAssignmentOperation inStatement }: return inStatement.Value;
                // A declarator without its own initializer falls back to the one on its
                // declaration.
                case IVariableDeclaratorOperation declarator: return declarator.Initializer?.Value ?? (declarator.Parent as IVariableDeclarationOperation)?.Initializer?.Value;
                // Only a declaration of one variable, so the initializer cannot belong to another
                // name.
                case IVariableDeclarationOperation declaration when declaration.Declarators.Length == 1: return declaration.Initializer?.Value ?? declaration.Declarators[0].Initializer?.Value;
                case IForEachLoopOperation: return null; // each element is what gets written
                // Any other operation found first means the write is not a plain assignment or
                // declaration, so no value is given.
                case not null: return null;
            }
            // Stop walking up once the parent is much larger than the node itself.
            if (at.Parent is not null && at.Parent.Span.Length > at.Span.Length * 4 + 200) break;
        }
        return null;
    }

    private static readonly SymbolDisplayFormat FieldKeyFormat = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeContainingType);

    /// <summary>The identifier tokens of every file, grouped by their text: the candidate
    /// writes and reads of a field are found through this instead of searching the whole
    /// body of every class.</summary>
    private Dictionary<string, List<SyntaxToken>> Identifiers()
    {
        if (_identifiers is not null) return _identifiers;

        // Names are grouped ignoring case. A token that differs only in case costs one semantic
        // lookup and is then dropped by Is().
        var grouped = new Dictionary<string, List<SyntaxToken>>(StringComparer.OrdinalIgnoreCase);
        foreach (var tree in _trees)
        {
            // Only tokens whose text starts like a name can refer to a field.
            foreach (var token in tree.GetRoot().DescendantTokens(descendIntoTrivia: false))
            {
                // ValueText drops the @ of a verbatim identifier, so @name is grouped under name.
                if (token.Parent is null || token.ValueText.Length == 0 ||
                    (!char.IsLetter(token.ValueText[0]) && token.ValueText[0] != '_')) continue;
                if (!grouped.TryGetValue(token.ValueText, out var list))
                    grouped[token.ValueText] = list = new List<SyntaxToken>();
                list.Add(token);
            }
        }
        return _identifiers = grouped;
    }

    private StringValues Field(IFieldSymbol field, HashSet<object> visiting)
    {
        // A field typed object is still followed, since a string can be stored in it.
        if (field.Type?.SpecialType is not (SpecialType.System_String or SpecialType.System_Object))
            return StringValues.Dynamic("not a string");

        // A field is found by its name in every file and compared by its definition, since
        // the symbol read from one file is not the same object as the one from another.
        string key, origin;
        // OriginalDefinition makes a field of a generic type, read through different type
        // arguments, map to one key.
        key = origin = "field:" + field.OriginalDefinition.ToDisplayString(FieldKeyFormat);
        if (_done.TryGetValue(key, out var known))
            return known.Copy();

        var result = new StringValues { Via = field.Name };
        if (visiting.Count >= MaxChain || !visiting.Add(key))
        {
            result.MarkUnknown("the value goes round a loop of fields");
            return result;
        }

        try
        {
            // A private field is in the files its type is declared in: a name sharing the
            // field's name elsewhere cannot be it.
            var ownFiles = field.DeclaredAccessibility == Accessibility.Private
                ? new HashSet<SyntaxTree>(field.ContainingType.DeclaringSyntaxReferences.Select(r => r.SyntaxTree))
                : null;
            // A private field whose type has no declaration in source is not in the analyzed code.
            if (ownFiles is not null && ownFiles.Count == 0)
            {
                result.MarkUnknown($"the field {field.Name} is not in the analyzed code");
                return result;
            }
            if (!field.DeclaringSyntaxReferences.Any())
            {
                result.MarkUnknown($"the field {field.Name} is in a library");
                return result;
            }

            _identifiers ??= Identifiers();
            _identifiers.TryGetValue(field.Name, out var mentioned);
            foreach (var token in mentioned ?? new List<SyntaxToken>())
            {
                var tree = token.SyntaxTree;
                if (ownFiles is not null && !ownFiles.Contains(tree)) continue;
                var model = ModelOf(tree);
                if (model is null) { result.MarkUnknown("a file cannot be read"); continue; }

                // the declaration: its initializer, if it has one.
                if (model.GetDeclaredSymbol(token.Parent!) is IFieldSymbol declared && Is(declared))
                {
                    var owner = (token.Parent!.Parent ?? token.Parent!);
                    // Several fields can share one declaration (string a = "x", b = "y";), so the
                    // initializer is picked by the field it sets.
                    var initializer = owner.DescendantNodesAndSelf().Select(n => model.GetOperation(n))
                        .OfType<IFieldInitializerOperation>()
                        .FirstOrDefault(i => i.InitializedFields.Any(Is));
                    if (initializer is not null) { result.Add(Of(initializer.Value, visiting, 0)); continue; }
                    // A declaration without an initializer adds no value. Only the writes found
                    // elsewhere do.
                    continue;
                }

                // a write: an assignment, a compound assignment or a ByRef argument
                foreach (var use in token.Parent!.AncestorsAndSelf().Take(6))
                {
                    var op = model.GetOperation(use);
                    if (op is IExpressionStatementOperation stat) op = stat.Operation;
                    if (op is ISimpleAssignmentOperation assign && assign.Target is IFieldReferenceOperation to && Is(to.Field))
                    {
                        result.Add(Of(assign.Value, visiting, 0));
                        break;
                    }
                    if (op is ICoalesceAssignmentOperation lazy && lazy.Target is IFieldReferenceOperation lazyTo && Is(lazyTo.Field))
                    {
                        result.Add(Of(lazy.Value, visiting, 0));
                        break;
                    }
                    if (op is ICompoundAssignmentOperation s && s.Target is IFieldReferenceOperation target && Is(target.Field))
                    {
                        result.MarkUnknown("the value is built up step by step (&=, +=)");
                        break;
                    }
                    // Only ref and out count here, while for a local any argument passed by
                    // reference counts.
                    if (op is IArgumentOperation { Parameter.RefKind: RefKind.Ref or RefKind.Out } by && by.Value is IFieldReferenceOperation passed && Is(passed.Field))
                    {
                        result.MarkUnknown("written by a call (ByRef)");
                        break;
                    }
                }
            }

            result.Via = field.Name;
            if (visiting.Count == 1) _done[key] = result.Copy();
            return result;

            bool Is(IFieldSymbol f) => f is not null && "field:" + f.OriginalDefinition.ToDisplayString(FieldKeyFormat) == origin;
        }
        finally { visiting.Remove(key); }
    }
}
