using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Emits CodeScript for the two Roslyn-based languages — <c>csharp</c> and
/// <c>vbnet</c> — which share everything except the parser and the surface syntax: the
/// graph of a type hierarchy, of members and their parameters, of type references and of
/// the stored-procedure sites that can be resolved semantically.</summary>
public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    // ---------------------------------------------------------------------------------- file
    private CodeScript ExtractFile(SyntaxTree tree, SemanticModel model, PerimeterIndex perimeter, string content,
        RoslynStringFlow flow, IReadOnlyDictionary<string, ProcedureParameter> procedureParameters)
    {
        // The hash is taken over the content passed in, and the timestamp is UTC in round-trip
        // format.
        var script = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = tree.FilePath,
                Language = LanguageId,
                SourceHash = Sha256(content),
                Extractor = ExtractorName,
                ExtractorVersion = ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o"),
            },
        };
        var context = new FileContext(this, script, model, perimeter, flow, procedureParameters);
        var root = tree.GetRoot();

        foreach (var decl in TypeDeclarations(root))
        {
            var symbol = TypeSymbol(model, decl);
            if (symbol is null) continue;

            // The type is declared before any edge, so its id exists for the contains and
            // inheritance edges below.
            var typeId = context.Declare(symbol, decl, KindOf(symbol),
                symbol.ToDisplayString(SignatureFormat), null);
            context.Annotate(typeId, decl);

            // A nested type is contained by its enclosing type.
            if (symbol.ContainingType is not null)
            {
                context.Edge(context.IdOf(symbol.ContainingType), typeId, "contains",
                    "extracted", Line(decl));
            }

            // Object, Enum and ValueType bases are implied by the type's kind and get no edge.
            if (symbol.BaseType is { SpecialType: not (SpecialType.System_Object or SpecialType.System_Enum or SpecialType.System_ValueType) } baseType)
                context.Edge(typeId, context.IdOf(baseType),
                    symbol.TypeKind == TypeKind.Interface ? "inherits" : "inherits",
                    "extracted", Line(decl));
            // Interfaces lists only the interfaces declared on this type, not inherited ones. An
            // interface "inherits" its base interfaces.
            foreach (var @interface in symbol.Interfaces)
                context.Edge(typeId, context.IdOf(@interface),
                    symbol.TypeKind == TypeKind.Interface ? "inherits" : "implements",
                    "extracted", Line(decl));

            // A delegate declaration has no body; its signature belongs to the type.
            if (symbol.DelegateInvokeMethod is { } invoke)
            {
                foreach (var parameter in invoke.Parameters) context.Reference(typeId, parameter.Type, Line(decl));
                if (!invoke.ReturnsVoid) context.Reference(typeId, invoke.ReturnType, Line(decl));
            }

            foreach (var member in symbol.GetMembers())
            {
                if (member.IsImplicitlyDeclared) continue;
                // In a partial type, only members declared in this tree are emitted, so each file
                // of the type contributes just its own members.
                var syntax = member.DeclaringSyntaxReferences.FirstOrDefault(r => r.SyntaxTree == tree)?.GetSyntax();
                if (syntax is null) continue;
                var node = Whole(syntax);

                switch (member)
                {
                    // Operators, conversions, destructors and accessors fall through and get no
                    // node here. Accessor bodies are covered by their property's walk.
                    case IMethodSymbol method when method.MethodKind is MethodKind.Constructor
                        or MethodKind.ExplicitInterfaceImplementation or MethodKind.Ordinary
                        or MethodKind.StaticConstructor or MethodKind.DeclareMethod:
                    {
                        var methodId = context.Declare(method, node,
                            IsPlainMethod(method) ? "method" : "constructor",
                            method.ToDisplayString(SignatureFormat),
                            IsPlainMethod(method) ? method.ReturnType.ToDisplayString(TypeFormat) : null,
                            typeId);
                        context.Edge(typeId, methodId, "contains", "extracted", Line(node));
                        context.Annotate(methodId, node);
                        // A method handling an event of its own control links to that control;
                        // otherwise a receiver that is the type itself is recorded.
                        foreach (var (handler, ownControl) in HandledEvents(node))
                        {
                            context.Handler(handler, methodId, Line(handler), certain: true);
                            if (ownControl is not null)
                                context.ControlHandler(ownControl, methodId, Line(handler));
                            else if (OwnEventReceiver(handler) is { } receiver)
                                context.OwnEventHandler(methodId, receiver, handler.ToString(), Line(handler));
                        }
                        // The library-invoked callback: a method passed where a non-delegate
                        // parameter expects one (`AddValueChanged(this, OnShow)`) hands its
                        // declaration to foreign code, so it answers for that code.
                        if (IsPlainMethod(method))
                            foreach (var callback in context.LibraryCallbacks(method))
                                context.LibraryCallback(methodId, callback, Line(node));
                        // The declared return type is the method's signature.
                        if (IsPlainMethod(method)) context.Reference(methodId, method.ReturnType, Line(node));
                        // Positions are zero-based, in declaration order.
                        var parameterPosition = 0;
                        foreach (var parameter in method.Parameters)
                        {
                            context.Script.Parameters.Add(new ScriptParameter
                            {
                                SymbolId = methodId,
                                Position = parameterPosition++,
                                Name = parameter.Name,
                                ParameterType = parameter.Type.ToDisplayString(TypeFormat),
                                Direction = Direction(parameter),
                                IsNullable = parameter.NullableAnnotation == NullableAnnotation.Annotated ||
                                             parameter.Type.NullableAnnotation == NullableAnnotation.Annotated,
                                DefaultValue = parameter.HasExplicitDefaultValue
                                    ? parameter.ExplicitDefaultValue?.ToString() ?? "null"
                                    : null,
                            });
                            context.Reference(methodId, parameter.Type, Line(node));
                        }
                        context.WalkBody(node, methodId);
                        break;
                    }
                    case IPropertySymbol property:
                    {
                        var id = context.Declare(property, node, PropertyKind(property),
                            property.ToDisplayString(SignatureFormat),
                            property.Type.ToDisplayString(TypeFormat),
                            typeId);
                        context.Edge(typeId, id, "contains", "extracted", Line(node));
                        context.Annotate(id, node);
                        context.Reference(id, property.Type, Line(node));
                        context.WalkBody(node, id);
                        break;
                    }
                    case IEventSymbol @event:
                    {
                        // Events are recorded with the "field" kind.
                        var id = context.Declare(@event, node, "field",
                            @event.ToDisplayString(SignatureFormat), @event.Type.ToDisplayString(TypeFormat), typeId);
                        context.Edge(typeId, id, "contains", "extracted", Line(node));
                        context.Reference(id, @event.Type, Line(node));
                        break;
                    }
                    case IFieldSymbol field when !field.IsImplicitlyDeclared:
                    {
                        var id = context.Declare(field, node, "field",
                            field.ToDisplayString(SignatureFormat), field.Type.ToDisplayString(TypeFormat), typeId);
                        context.Edge(typeId, id, "contains", "extracted", Line(node));
                        // Enum members get neither annotations nor a type reference.
                        if (symbol.TypeKind != TypeKind.Enum) context.Annotate(id, node);
                        if (symbol.TypeKind != TypeKind.Enum) context.Reference(id, field.Type, Line(node));
                        context.WalkBody(node, id);
                        break;
                    }
                }
            }
        }
        return script;
    }

    /// <summary>A method's key for the call-graph map: the qualified form of its original
    /// definition.</summary>
    private static string MethodKey(IMethodSymbol m) => Qualified(m.OriginalDefinition);

    /// <summary>The qualified name of a symbol. A static constructor keys as its type plus
    /// <c>..cctor()</c>, an event as its type plus the event name.</summary>
    private static string Qualified(ISymbol symbol) => symbol switch
    {
        IMethodSymbol { MethodKind: MethodKind.StaticConstructor } m when m.ContainingType is { } type
            => type.ToDisplayString(QualifiedFormat) + "..cctor()",
        IEventSymbol { ContainingType: { } type } @event
            => type.ToDisplayString(QualifiedFormat) + "." + @event.Name,
        _ => symbol.ToDisplayString(QualifiedFormat),
    };

    // ----------------------------------------------------------------- call resolution
    /// <summary>Every explicitly declared method of the file's types that has its
    /// declaration in this tree, with its whole declaration node.</summary>
    private IEnumerable<(IMethodSymbol Symbol, SyntaxNode Body)> MethodBodies(SyntaxTree tree, SemanticModel model)
    {
        // Same selection as ExtractFile: types without a symbol, implicit members and members
        // declared in other trees are left out.
        foreach (var decl in TypeDeclarations(tree.GetRoot()))
        {
            var symbol = TypeSymbol(model, decl);
            if (symbol is null) continue;
            foreach (var method in symbol.GetMembers().OfType<IMethodSymbol>())
            {
                if (method.IsImplicitlyDeclared) continue;
                var syntax = method.DeclaringSyntaxReferences.FirstOrDefault(r => r.SyntaxTree == tree)?.GetSyntax();
                if (syntax is { } s) yield return (method, Whole(s));
            }
        }
    }

    // ------------------------------------------------------------------- stored procedures
    /// <summary>A command-type expression that names a stored procedure, through
    /// conversions: either the written <c>CommandType.StoredProcedure</c> or a constant
    /// <c>CommandType</c> value of 4.</summary>
    private static bool IsStoredProcedure(IOperation? op)
    {
        while (op is IConversionOperation c) op = c.Operand;
        if (op is null) return false;
        // Spaces are removed so that `CommandType . StoredProcedure` still matches. The suffix
        // test also accepts qualified forms such as `System.Data.CommandType.StoredProcedure`.
        if (op.Syntax.ToString().Replace(" ", "")
            .EndsWith("CommandType.StoredProcedure", StringComparison.OrdinalIgnoreCase))
            return true;
        // Fallback for a value with no such text: a constant of a type named CommandType whose
        // value is 4.
        return op.Type?.Name == "CommandType" && op.ConstantValue.HasValue
            && Convert.ToInt32(op.ConstantValue.Value) == 4;
    }

    /// <summary>The ordinal of the enclosing method's parameter a value operand
    /// references, through conversions.</summary>
    private static int? ParameterOrdinal(IOperation? op)
    {
        while (op is IConversionOperation c) op = c.Operand;
        // Only a direct parameter reference, after conversions, gives an ordinal; any other
        // expression gives null.
        return op is IParameterReferenceOperation { Parameter: { } parameter } ? parameter.Ordinal : null;
    }

    /// <summary>Every stored-procedure site in a declaration: calls and object creations
    /// that take <c>CommandType.StoredProcedure</c> as an argument, and command objects
    /// whose <c>CommandType</c> is set to a stored procedure (or to a parameter of the
    /// declaration) paired with their <c>CommandText</c>.</summary>
    private List<ProcedureSite> ProcedureSites(SyntaxNode decl, SemanticModel model,
        RoslynStringFlow flow)
    {
        var sites = new List<ProcedureSite>();

        // (1) A call or object creation that takes `CommandType.StoredProcedure` among
        //     its arguments.
        foreach (var token in decl.DescendantTokens())
        {
            // A cheap token pass first: the three tokens CommandType, '.' and StoredProcedure must
            // be adjacent. The case-insensitive test matches Visual Basic spelling.
            if (!string.Equals(token.ValueText, "StoredProcedure", StringComparison.OrdinalIgnoreCase)) continue;
            var dot = token.GetPreviousToken();
            if (dot.ValueText != ".") continue;
            var commandType = dot.GetPreviousToken();
            if (!string.Equals(commandType.ValueText, "CommandType", StringComparison.OrdinalIgnoreCase)) continue;

            // The climb stops at the declaration. The first invocation or creation whose argument
            // list covers the token wins, and each token gives at most one site.
            for (var ancestor = token.Parent; ancestor is not null && ancestor != decl; ancestor = ancestor.Parent)
            {
                IReadOnlyList<SyntaxNode>? arguments = null;
                if (IsInvocation(ancestor, model, out var invocation)) arguments = invocation.ArgumentNodes;
                else if (IsCreation(ancestor, out _, out var creation)) arguments = creation;
                // Argument lists can hold null entries, which are skipped.
                if (arguments is not null && arguments.Any(n => n is not null && n.Span.Contains(token.Span)))
                {
                    var owner = model.GetOperation(ancestor) switch
                    {
                        IInvocationOperation i => i.TargetMethod,
                        IObjectCreationOperation c => c.Constructor,
                        _ => null,
                    };
                    sites.Add(new ProcedureSite { At = ancestor, Args = arguments, Callee = owner });
                    break;
                }
                // Assigned as a value, the constant belongs to the property sites below.
                if (IsAssignment(ancestor, out var valueAssignment) && valueAssignment.Value is not null &&
                    valueAssignment.Value.Span.Contains(token.Span))
                    break;
            }
        }

        // (2) command-type property sites: `CommandType = StoredProcedure`, or a
        // parameter of the declaration. Collected as (command object, ordinals), where -1
        // stands for the constant.
        var commandTypes = new Dictionary<string, SortedSet<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in decl.DescendantNodes())
        {
            if (!IsAssignment(node, out var assignment)) continue;
            if (!string.Equals(assignment.Name, "CommandType", StringComparison.OrdinalIgnoreCase)) continue;
            if (assignment.Value is null) continue;
            var value = model.GetOperation(assignment.Value);
            // The source text is checked too, so the constant is still recognised when no
            // operation binds. A value that is neither that constant nor a parameter is skipped.
            int? scalar = IsStoredProcedure(value) || assignment.Value.ToString().Replace(" ", "")
                .EndsWith("CommandType.StoredProcedure", StringComparison.OrdinalIgnoreCase)
                ? -1
                : ParameterOrdinal(value);
            if (scalar is null) continue;
            // The command object comes from the written receiver, then from the enclosing With
            // block, then from the target of an object initializer.
            var key = CommandObject(assignment.Receiver ?? WithObject(node) ?? InitializedObject(node, model));
            // The set removes duplicates and keeps ordinals sorted. A command whose type is set
            // both to the constant and to a parameter keeps both, and each gives its own site.
            if (!commandTypes.TryGetValue(key, out var ordinals)) commandTypes[key] = ordinals = [];
            ordinals.Add(scalar.Value);
        }
        // With no command-type site, no CommandText can pair, so step (3) is skipped.
        if (commandTypes.Count == 0) return sites;

        // (3) The command's own CommandText, by assignment or by constructor argument.
        foreach (var node in decl.DescendantNodes())
        {
            SyntaxNode? name = null;
            string? cmd = null;
            if (IsAssignment(node, out var commandText) &&
                string.Equals(commandText.Name, "CommandText", StringComparison.OrdinalIgnoreCase))
            {
                name = commandText.Value;
                cmd = commandText.Receiver ?? WithObject(node) ?? InitializedObject(node, model);
            }
            else if (IsCreation(node, out var typeName, out var commandArguments) && commandArguments.Count > 0)
            {
                // The operation tree is exact: the constructor parameter the command text
                // binds. Otherwise the first written argument applies, but only when the
                // created type reads as a command (`Command` in the name).
                if (model.GetOperation(node) is IObjectCreationOperation creation && creation.Constructor is not null)
                {
                    var ordinal = CommandTextParameter(creation.Constructor, model, flow, 0);
                    // Default-value arguments are skipped: an omitted argument has no written text
                    // to name the procedure.
                    name = ordinal is null ? null : creation.Arguments
                        .FirstOrDefault(x => x.Parameter?.Ordinal == ordinal && x.ArgumentKind != ArgumentKind.DefaultValue)?.Value.Syntax;
                }
                else
                {
                    var createdName = typeName ?? (model.GetTypeInfo(node).Type as INamedTypeSymbol)?.Name;
                    if (createdName?.EndsWith("Command", StringComparison.OrdinalIgnoreCase) == true)
                        name = commandArguments[0];
                }
                // The key is the variable the creation is assigned to, or for a With expression
                // the expression text itself.
                cmd = AssignedTo(node, model) ?? (IsWithExpression(node) ? node.ToString() : null);
            }
            // Pairing goes by the normalised command-object key, and each recorded ordinal gives
            // one site for the same text.
            if (name is null || !commandTypes.TryGetValue(CommandObject(cmd), out var commandOrdinals)) continue;
            foreach (var scalar in commandOrdinals)
                sites.Add(new ProcedureSite { At = node, Name = name, Type = scalar });
        }
        return sites;
    }

    /// <summary>The constructor parameter that ends up as a command's <c>CommandText</c>.
    /// With the declaration in source, its body is walked: a <c>CommandText</c> assignment
    /// whose value flows from exactly one parameter, or a chained constructor call whose
    /// command-text argument is one of this constructor's parameters. Without source, the
    /// single String parameter whose name matches <see cref="ProcedureParameterName"/>;
    /// none or several match nothing.</summary>
    private int? CommandTextParameter(IMethodSymbol ctor, SemanticModel model, RoslynStringFlow flow, int depth)
    {
        // The depth cap stops the walk through chained constructor calls after eight hops, so a
        // cycle that passes through more than one constructor still ends; past that, no parameter
        // is found.
        if (ctor is null || depth > 8) return null;
        var declaring = ctor.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        if (declaring is null)
        {
            // Without source, a match needs exactly one String parameter with a matching name;
            // none or several give null.
            var framework = ctor.Parameters.Where(p => p.Type?.SpecialType == SpecialType.System_String
                && ProcedureParameterName.IsMatch(p.Name)).ToList();
            return framework.Count == 1 ? framework[0].Ordinal : null;
        }
        // The caller's model is reused for the same tree; a declaration in another tree needs the
        // flow's model, and none there means no answer.
        var sourceModel = declaring.SyntaxTree == model.SyntaxTree ? model : flow.ModelOf(declaring.SyntaxTree);
        if (sourceModel is null) return null;
        foreach (var node in Whole(declaring).DescendantNodesAndSelf())
        {
            if (IsAssignment(node, out var assignment) &&
                string.Equals(assignment.Name, "CommandText", StringComparison.OrdinalIgnoreCase) &&
                assignment.Value is not null)
            {
                var value = flow.Of(assignment.Value, sourceModel);
                // Only a pure pass-through counts: the text must flow from exactly one parameter,
                // with no known literal parts and nothing unknown. Min of a one-element set is
                // that ordinal.
                if (value?.Parameters is { Count: 1 } && value.Known.Count == 0 && !value.Unknown)
                    return value.Parameters.Min;
            }
            // A chained constructor is resolved first, then the argument bound to its command-text
            // parameter must be a plain reference to one of this constructor's parameters. next !=
            // ctor keeps a constructor from recursing into itself.
            if (sourceModel.GetOperation(node) is IInvocationOperation { TargetMethod: { MethodKind: MethodKind.Constructor } next } call
                && next != ctor && CommandTextParameter(next, sourceModel, flow, depth + 1) is { } nested
                && call.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == nested) is { } forwarded
                && ParameterOrdinal(forwarded.Value) is { } own)
                return own;
        }
        return null;
    }

    /// <summary>The command-object key for cross-pairing: spaces removed and a leading
    /// `Me.` / `this.` / `MyBase.` / `base.` dropped, case-insensitively.</summary>
    private static string CommandObject(string? receiver)
    {
        // A missing receiver maps to the empty key, so a CommandType and a CommandText written
        // without one pair with each other.
        if (string.IsNullOrWhiteSpace(receiver)) return string.Empty;
        var key = receiver.Replace(" ", "");
        // Each prefix is stripped at most once, in this order. `this . cmd` becomes `this.cmd`,
        // then `cmd`.
        foreach (var prefix in new[] { "Me.", "this.", "MyBase.", "base." })
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) key = key[prefix.Length..];
        return key;
    }

    /// <summary>The command object a `CommandType` assignment's object-creation
    /// initializer assigns to (`Dim sqlCommand = New SqlClient.SqlCommand With {
    /// .CommandType = ... }`). Bounded by the declaration width, so a receiver never
    /// rides an unrelated enclosing assignment.</summary>
    private static string? InitializedObject(SyntaxNode assignment, SemanticModel model)
    {
        // Ancestors are searched only while they stay under 2000 characters wider than the
        // assignment. A 30-character assignment looks at most at a 2029-character ancestor.
        for (var node = assignment.Parent;
             node is not null && node.Span.Length < assignment.Span.Length + 2000;
             node = node.Parent)
        {
            if (model.GetOperation(node) is IObjectCreationOperation)
                return AssignedTo(node, model);
        }
        return null;
    }
}
