using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace MdExplorer.Features.Services.CodeGraph;

public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    sealed partial class FileContext
    {
        public void WalkBody(SyntaxNode decl, string ownerId)
        {
            var calls = new Dictionary<SyntaxNode, ScriptCallSite>();
            // DescendantNodes is pre-order, so an outer call such as a.B().C() is visited before
            // the inner call B() that is its receiver. Receiver links are therefore collected here
            // and resolved only after the walk, once every call site is captured.
            var right = new List<(ScriptCallSite, SyntaxNode)>();
            foreach (var node in decl.DescendantNodes())
            {
                // No continue here, so a string node is still tested by the checks below.
                if (_x.IsWholeString(node, out var sql))
                    Sql(ownerId, node, sql);

                if (_x.IsInvocation(node, _model, out var shape))
                {
                    var symbol = _model.GetSymbolInfo(node);
                    var line = Line(node);

                    // An event raised by invoking it: a call edge to the event.
                    if (_x.IsRaise(node, out var eventCallee) &&
                        _model.GetSymbolInfo(eventCallee).Symbol is IEventSymbol raised)
                        Edge(ownerId, IdOf(raised), "calls", "extracted", line);

                    // The call site carries the declaring type of the resolved method,
                    // when there is one.
                    var calleeType = symbol.Symbol is IMethodSymbol
                        ? (symbol.Symbol.ContainingType?.OriginalDefinition.ToDisplayString(QualifiedFormat))
                        : null;
                    if (shape.Callee != null)
                    {
                        var captured = AddCallSites(ownerId, line, shape.Callee, shape.Receiver,
                            shape.Arguments, shape.ArgumentNodes, TypesOf(shape), calleeType);
                        if (captured != null)
                        {
                            calls[node] = captured;
                            if (shape.ReceiverNode != null)
                                right.Add((captured, shape.ReceiverNode));
                        }
                    }

                    if (symbol.Symbol is IMethodSymbol target)
                    {
                        Call(ownerId, target, line,
                            _model.GetOperation(node) is IInvocationOperation invoke && invoke.IsVirtual);
                        ProceduresThrough(ownerId, node, target, line);
                        // A resolved call skips the candidate and external handling below.
                        continue;
                    }

                    // An ambiguous call drawn against every candidate; a call that
                    // resolved to nothing to one 'external' symbol named as written,
                    // once, however many times it appears.
                    if (symbol.CandidateSymbols.Length > 0)
                        foreach (var candidate in symbol.CandidateSymbols)
                            Edge(ownerId, IdOf(candidate), "calls", "ambiguous", line);
                    else if (symbol.Symbol == null)
                    {
                        var qualified = shape.Text;
                        var id = ExternalId(qualified);
                        // The external symbol is added once per id, while an edge is drawn for
                        // every occurrence.
                        if (_externals.Add(id))
                            Script.Symbols.Add(new ScriptSymbol
                            {
                                Id = id, Kind = "external", Name = qualified.Split('.').Last(), QualifiedName = qualified
                            });
                        Edge(ownerId, id, "calls", "ambiguous", line);
                    }
                    continue;
                }

                // A construction is not an invocation: it is recorded as a call site
                // under the created type's name, with its argument nodes.
                if (_x.IsCreation(node, out var written, out var writtenNodes))
                {
                    var created = _model.GetSymbolInfo(node);
                    var at = Line(node);
                    // When the creation syntax gives no name, the name of the type the model
                    // infers is used.
                    written ??= (_model.GetTypeInfo(node).Type as INamedTypeSymbol)?.Name;
                    if (written != null && writtenNodes.Count > 0)
                        AddCallSites(ownerId, at, written, null, null, writtenNodes, null);

                    if (created.Symbol is IMethodSymbol { ContainingType: { } type } ctor)
                    {
                        Edge(ownerId, IdOf(type), "instantiates", "extracted", at);
                        // An implicitly declared constructor, or one outside the perimeter, gets
                        // only the 'instantiates' edge.
                        if (!_perimeter.SourceOf(ctor.OriginalDefinition).IsImplicitlyDeclared && _perimeter.IsInPerimeter(ctor))
                            Edge(ownerId, IdOf(ctor.OriginalDefinition), "calls", "extracted", at);
                        CreatedObjectCallbacks(ownerId, type, at);
                    }
                    else if (_model.GetTypeInfo(node).Type is INamedTypeSymbol { TypeKind: not TypeKind.Error } direct)
                    {
                        Edge(ownerId, IdOf(direct), "instantiates", "extracted", at);
                        CreatedObjectCallbacks(ownerId, direct, at);
                    }
                    continue;
                }

                // An event raised outside an invocation: a call edge to the event.
                if (_x.IsRaise(node, out var raiseNode))
                {
                    if (_model.GetSymbolInfo(raiseNode).Symbol is IEventSymbol builtIn)
                        Edge(ownerId, IdOf(builtIn), "calls", "extracted", Line(node));
                    continue;
                }

                if (_x.IsSubscription(node, out var eventNode, out var handlerProcedureNode, out var addition))
                {
                    if (_model.GetSymbolInfo(handlerProcedureNode).Symbol is IMethodSymbol handler &&
                        handler.MethodKind == MethodKind.Ordinary)
                    {
                        // A handler attached by addition, or to an event that resolves, is
                        // certainly called. Otherwise only the event-to-handler link is drawn.
                        var certain = addition ||
                                      _model.GetSymbolInfo(eventNode).Symbol is IEventSymbol;
                        // An override of the handler is the same subscriber registered
                        // through the same member, so it is reached the same way.
                        foreach (var target in new[] { handler.OriginalDefinition }.Concat(
                                     Dispatched(handler.OriginalDefinition, true)))
                        {
                            // Passing the addition flag means an unresolved event becomes an
                            // external symbol only for additions.
                            Handler(eventNode, IdOf(target), Line(node), addition);
                            if (certain)
                                Edge(ownerId, IdOf(target), "calls", "inferred",
                                    Line(node), "runs when the event it is registered to here fires");
                            // The handler of a control on a form runs when the user (or a
                            // command) fires the event on that control.
                            if (_x.SubscriptionContainer(eventNode) is { } on)
                                ControlHandler(on, IdOf(target), Line(node));
                        }
                    }
                    continue;
                }

                // An assignment to a property or field (or to an unresolved member of a
                // receiver): each name-like value written is recorded as a call site.
                if (_x.IsAssignment(node, out var assignment))
                {
                    var target = _model.GetSymbolInfo(assignment.Target).Symbol;
                    if (target is IPropertySymbol or IFieldSymbol ||
                        (target == null && assignment.Receiver != null))
                        if (assignment.Value != null)
                            foreach (var name in NameValues(_flow.Of(assignment.Value, _model)))
                                _callSites.Add(ownerId, Line(node), assignment.Name, assignment.Receiver, [name], false);
                    continue;
                }

                // A method named without being invoked (a method group): drawn as a call.
                if (_x.IsMethodNameOutsideInvocation(node) &&
                    _model.GetSymbolInfo(node).Symbol is IMethodSymbol method &&
                        (method.MethodKind is MethodKind.Ordinary or MethodKind.ReducedExtension))
                {
                    // The method-reference operation is looked for on the parent first, then on
                    // the name itself.
                    var reference = _model.GetOperation(node.Parent!) as IMethodReferenceOperation
                                    ?? _model.GetOperation(node) as IMethodReferenceOperation;
                    Call(ownerId, method, Line(node), reference != null && reference.IsVirtual);
                }
            }

            // A call whose receiver is itself a captured call records that call's line
            // and ordinal; an uncaptured receiver is followed down its own receivers.
            foreach (var (dependent, expression) in right)
            {
                var current = expression;
                while (current != null)
                {
                    if (calls.TryGetValue(current, out var enclosing))
                    {
                        dependent.ReceiverLine = enclosing.Line;
                        dependent.ReceiverOrdinal = enclosing.Ordinal;
                        break;
                    }
                    // An uncaptured receiver call, such as one with no callee name, is skipped by
                    // stepping to its own receiver. The chain ends at the first node that is not
                    // an invocation.
                    current = _x.IsInvocation(current, _model, out var inner) ? inner.ReceiverNode : null;
                }
            }

            // Runs after the call-site walk, over the same declaration.
            StoredProcedures(decl, ownerId);
        }

        static string? NameGuard(string? core, int count, StringValues value, string? condition)
        {
            // With core "x = \"P\"", 3 values and a complete set, the note reads "x = \"P\" (1 of
            // 3)". An incomplete set with no reason reads "(one of 3 known values; others: from
            // the callers)".
            string? note = core;
            if (!value.IsComplete)
                note = (note == null ? "" : note + " ") +
                       $"(one of {count} known values; others: {value.Reason ?? "from the callers"})";
            else if (count > 1)
                note = (note == null ? "" : note + " ") + $"(1 of {count})";
            // The condition is appended after a comma, or stands alone when nothing precedes it.
            if (condition != null)
                note = (note == null ? "" : note + ", ") + condition;
            return note;
        }

        /// <summary>
        /// Draws what the value of a procedure-name argument was resolved to: one edge
        /// per known, match-checked name, one unknown fact when a value is not a
        /// procedure name, one unknown fact when the value was decided at run time, and
        /// one when the value comes from the callers. <paramref name="certain"/> is false
        /// when whether the call happens is unresolvable; <paramref name="condition"/>
        /// says why something was guarded.
        /// </summary>
        void ProcedureEdges(string ownerId, int line, StringValues value,
            Func<string, string?> core, bool certain, string? condition, bool fromCallersHere)
        {
            // An invisible character does not make a procedure named two ways.
            var names = value.Known.Select(k => k.Trim()).Where(k => ProcedureName.IsMatch(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var combined = value.Combined ? "combination of pieces not verified" : null;
            foreach (var name in names)
                SqlEdge(ownerId, name, SqlAccess.Call, false, line, NameGuard(core(name), names.Count,
                    value, combined == null ? condition : condition == null ? combined : condition + ", " + combined),
                    certain && !value.Combined ? "inferred" : "ambiguous");
            // One fact covers every non-matching value, however many there are.
            if (value.Known.Any(k => !ProcedureName.IsMatch(k.Trim())))
                SqlEdge(ownerId, null, SqlAccess.Call, true, line, NameGuard(null, 0, StringValues.Of(""),
                    "a value that is not a procedure name" + (condition == null ? "" : ", " + condition)));
            if (value.Unknown)
                SqlEdge(ownerId, null, SqlAccess.Call, true, line,
                    (value.Via == null ? "" : value.Via + ": ") + "the name is decided at run time (" + value.Reason + ")" +
                    (condition == null ? "" : ", " + condition));
            // A parameter source is reported only where the caller asks for it.
            if (value.Parameters.Count > 0 && fromCallersHere)
                SqlEdge(ownerId, null, SqlAccess.Call, true, line,
                    (value.Via == null ? "" : value.Via + ": ") + "the name comes from the callers" +
                    (condition == null ? "" : ", " + condition));
        }

        void StoredProcedures(SyntaxNode decl, string ownerId)
        {
            foreach (var procedure in _x.ProcedureSites(decl, _model, _flow))
            {
                var line = Line(procedure.At);

                // A direct call: the command type says whether the name argument names
                // a procedure.
                if (procedure.Name != null)
                {
                    var value = _flow.Of(procedure.Name, _model);
                    var selected = procedure.Type >= 0 ? "when the caller passes CommandType.StoredProcedure" : null;
                    ProcedureEdges(ownerId, line, value, name => value.Via == null ? null : value.Via + " = \"" + name + "\"",
                        procedure.Type != -2, selected, true);
                    continue;
                }

                // A call to a wrapper that passes its own parameter on is resolved at
                // the wrapper's call sites instead.
                if (procedure.Callee != null &&
                    _procedureParameters.ContainsKey(MethodKey(procedure.Callee)))
                    continue;

                // A library call: the argument that names the procedure.
                var shape = LibraryProcedureArgument(procedure, _model, _flow);
                // No argument was picked, so a single unknown fact is drawn, carrying the shape's
                // explanation.
                if (shape.Argument == null)
                {
                    SqlEdge(ownerId, null, SqlAccess.Call, true, line, shape.Unknown);
                    continue;
                }
                var resolved = _flow.Of(shape.Argument, _model);
                var why = shape.ByShape ? "library not resolved: the only argument shaped like a procedure name" : null;
                ProcedureEdges(ownerId, line, resolved, name => resolved.Via == null ? null : resolved.Via + " = \"" + name + "\"",
                    !shape.ByShape, why, true);
            }
        }

        /// <summary>
        /// A call to a method known to pass one of its parameters on as a procedure
        /// name: the argument given here is resolved as that name, with the command
        /// type the call passes.
        /// </summary>
        void ProceduresThrough(string ownerId, SyntaxNode node, IMethodSymbol method, int line)
        {
            // Returns early without a lookup when no wrapper methods are known.
            if (_procedureParameters.Count == 0 ||
                !_procedureParameters.TryGetValue(MethodKey(method), out var view))
                return;
            if (_model.GetOperation(node) is not IInvocationOperation invoke)
                return;
            foreach (var (nameOrdinal, kindOrdinal) in view.Pairs)
            {
                var argument = invoke.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == nameOrdinal);
                if (argument == null)
                    continue;
                var type = TypeState(invoke, kindOrdinal);
                if (type == null)
                    continue;   // the command type is not passed, so the selection cannot be proven
                // Arguments are matched by parameter ordinal, so named or reordered arguments
                // still find the right parameter. An omitted argument is skipped.
                var value = _flow.Of(argument.Value);
                var selected = type == -2 ? "if the command type is StoredProcedure (decided at run time)"
                    : type >= 0 ? "when the caller passes CommandType.StoredProcedure" : null;
                ProcedureEdges(ownerId, line, value, name =>
                    $"{method.Name}({argument.Parameter!.Name} = \"{name}\")", type != -2, selected, false);
            }
        }

        /// <summary>Whether a node's declared type may carry a string literal; a type the model does not know is included.</summary>
        bool MayBeString(SyntaxNode node)
        {
            var type = _model.GetTypeInfo(node).Type;
            // An unknown or error type is let through, so string values in code the model cannot
            // bind are still resolved.
            return type == null || type.TypeKind == TypeKind.Error || type.SpecialType is SpecialType.System_String or SpecialType.System_Object;
        }

        /// <summary>
        /// The resolved values that look like a stored object name; none when the
        /// value is combined from pieces.
        /// </summary>
        static IEnumerable<string> NameValues(StringValues v)
            => v.Combined ? [] : v.Known.Where(CodeCallSites.IsNameLike);

        /// <summary>
        /// Records a call site with its string arguments resolved; when one argument
        /// has several name-like values, one call site is added per value.
        /// </summary>
        ScriptCallSite? AddCallSites(string ownerId, int line, string callee, string? receiver,
            IReadOnlyList<string>? written, IReadOnlyList<SyntaxNode>? nodes,
            List<ScriptTypeArgument>? types, string? calleeType = null)
        {
            // Covers every argument whether it was given as written text or as a node. Missing
            // positions stay null.
            var width = Math.Max(written?.Count ?? 0, nodes?.Count ?? 0);
            var args = new List<string?>(width);
            var files = new List<string?>(width);
            var alternative = -1;
            List<string>? choices = null;
            for (var i = 0; i < width; i++)
            {
                string? arg = written != null && i < written.Count ? written[i] : null;
                string? file = null;
                if (arg == null && nodes != null && i < nodes.Count && nodes[i] != null && MayBeString(nodes[i]))
                {
                    var value = _flow.Of(nodes[i], _model);
                    var names = NameValues(value).ToList();
                    // More names but no evidence which of them ran: all of them, one call site each.
                    if (names.Count == 1)
                        arg = names[0];
                    else if (names.Count > 1 && alternative < 0)
                    {
                        alternative = i;
                        choices = names;
                    }
                    else if (names.Count == 0)
                    {
                        // A value that is a single known file name is kept as the argument's file.
                        var attached = value.FileNames();
                        // A file is kept only when the value yields no names and exactly one file
                        // name.
                        if (attached is { Count: 1 })
                            file = attached.First();
                    }
                }
                args.Add(arg);
                files.Add(file);
            }
            var captured = _callSites.Add(ownerId, line, callee, receiver, args, false, types, files);
            if (captured != null)
                captured.CalleeType = calleeType;
            // Arguments (A, {X, Y}) yield three call sites: (A, null), (A, X) and (A, Y). All
            // share the same line, types and files.
            if (alternative >= 0)
                foreach (var choice in choices!)
                {
                    var more = args.ToList();
                    more[alternative] = choice;
                    var extra = _callSites.Add(ownerId, line, callee, receiver, more, false, types, files);
                    if (extra != null)
                        extra.CalleeType = calleeType;
                    // The base call site may be rejected by Add. The first accepted variant then
                    // stands in for it, so the receiver linking still has a site.
                    captured ??= extra;
                }
            return captured;
        }

        /// <summary>
        /// Draws the edge from an event to a handler; an event that does not resolve is
        /// drawn as an external symbol only when <paramref name="certain"/>.
        /// </summary>
        public void Handler(SyntaxNode eventNode, string handlerId, int line, bool certain)
        {
            if (_model.GetSymbolInfo(eventNode).Symbol is IEventSymbol symbol)
            {
                Edge(IdOf(symbol), handlerId, "calls", "inferred", line);
                return;
            }
            if (!certain)
                return;
            // The event expression as written, or its parent when that is a short
            // qualified expression ending in it.
            string text;
            var parent = eventNode.Parent;
            // For example, the node "Click" under "button.Click" takes the parent's text. A parent
            // over 200 characters, or one without a dot, falls back to the node alone.
            text = parent is { } && parent.ToString().Length <= 200 &&
                parent.ToString().EndsWith(eventNode.ToString(), StringComparison.Ordinal) &&
                parent.ToString().Contains('.')
                    ? parent.ToString() : eventNode.ToString();
            var id = ExternalId(text);
            if (_externals.Add(id))
                Script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = text.Split('.').Last(), QualifiedName = text });
            Edge(id, handlerId, "calls", "ambiguous", line);
        }

        /// <summary>The handler of one of this element's own events: the callers of its methods invoke it.</summary>
        public void OwnEventHandler(string handlerId, string receiver, string eventName, int line)
            => _callSites.Add(handlerId, line, OwnEventCallee, receiver, [eventName], true);

        /// <summary>
        /// For an object created here of a type inside the perimeter: every method of
        /// the type and its in-perimeter base types that the library may call back is
        /// drawn as called from the creation site.
        /// </summary>
        void CreatedObjectCallbacks(string ownerId, INamedTypeSymbol created, int line)
        {
            // The set is shared across the whole base chain, and derived types come first. A base
            // method whose library callback an override has already claimed draws no second edge.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var type = _perimeter.SourceOf(created.OriginalDefinition) as INamedTypeSymbol;
                 type != null && _perimeter.IsInPerimeter(type);
                 type = type.BaseType)
            {
                foreach (var method in type.GetMembers().OfType<IMethodSymbol>()
                             .Where(m => IsPlainMethod(m) && !m.IsImplicitlyDeclared && !m.IsAbstract))
                {
                    var added = false;
                    foreach (var callback in LibraryCallbacks(method))
                        added |= seen.Add(Qualified(callback));
                    if (added)
                        Edge(ownerId, IdOf(method.OriginalDefinition), "calls", "inferred", line,
                            "the library calls it on the object created here");
                }
            }
        }

        /// <summary>
        /// The library methods a method stands in for: the root of its override chain
        /// when that lies outside the perimeter (other than on object or ValueType),
        /// and the interface members outside the perimeter it implements, explicitly
        /// or implicitly.
        /// </summary>
        public IEnumerable<IMethodSymbol> LibraryCallbacks(IMethodSymbol method)
        {
            var callbacks = new List<IMethodSymbol>();
            if (method.IsOverride)
            {
                var root = method;
                while (root.OverriddenMethod != null)
                    root = root.OverriddenMethod;
                // A root on object or ValueType, such as an override of ToString or Equals, is not
                // counted as a library callback.
                if (!_perimeter.IsInPerimeter(root) &&
                    root.ContainingType?.SpecialType is not (SpecialType.System_Object or SpecialType.System_ValueType))
                    callbacks.Add(root);
            }

            foreach (var implemented in method.ExplicitInterfaceImplementations)
                if (!_perimeter.IsInPerimeter(implemented))
                    callbacks.Add(implemented);

            // Implicit implementations are searched only when there are no explicit ones, and only
            // for instance methods.
            if (method.ExplicitInterfaceImplementations.Length == 0 &&
                method.ContainingType is { } type && !method.IsStatic)
            {
                foreach (var contract in type.AllInterfaces.Where(i => !_perimeter.IsInPerimeter(i)))
                    foreach (var member in contract.GetMembers(method.Name).OfType<IMethodSymbol>())
                        if (SymbolEqualityComparer.Default.Equals(
                                type.FindImplementationForInterfaceMember(member)?.OriginalDefinition,
                                method.OriginalDefinition))
                            callbacks.Add(member);
            }

            // An interface member reached both explicitly and through an override is listed once.
            return callbacks.Select(c => c.OriginalDefinition).Distinct<IMethodSymbol>(SymbolEqualityComparer.Default);
        }

        /// <summary>
        /// Records a library callback of a method as a call site under the callback
        /// name; an overlong qualified name is cut and suffixed with a hash.
        /// </summary>
        public void LibraryCallback(string methodId, IMethodSymbol libraryMethod, int line)
        {
            var name = string.Concat(Qualified(libraryMethod).Where(ch => !char.IsWhiteSpace(ch) && !char.IsControl(ch)));
            if (name.Length > 200)
                name = name[..183] + "#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..16];
            _callSites.Add(methodId, line, LibraryCallbackCallee, null, [name], true);
        }
    }
}
