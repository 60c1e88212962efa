using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The Visual Basic extractor on the Roslyn surface. It shares the
/// language-neutral analysis half (<see cref="RoslynExtractorBase"/>) with
/// the C# extractor, which is its counterpart. Case-insensitive: it
/// overrides the surface's case decision.
/// </summary>
public sealed class RoslynVisualBasicExtractor : RoslynExtractorBase
{
    private static readonly VisualBasicParseOptions ParseOptions = new(
        LanguageVersion.Latest, DocumentationMode.None, SourceCodeKind.Regular);

    /// <summary>
    /// The default project-level Imports of a VB project, used when the
    /// project declares none.
    /// </summary>
    private static readonly IReadOnlyList<GlobalImport> ProjectImports =
        GlobalImport.Parse(
            "Microsoft.VisualBasic", "System", "System.Collections",
            "System.Collections.Generic", "System.Data", "System.Diagnostics",
            "System.Linq", "System.Xml.Linq", "System.Threading.Tasks").ToList();

    public override string LanguageId => "visualbasic";
    public override string ExtractorVersion => "26";

    /// <summary>
    /// VB identifiers are case-insensitive.
    /// </summary>
    protected override bool IgnoresCase => true;

    public RoslynVisualBasicExtractor(ILogger<RoslynVisualBasicExtractor> logger)
        : base(logger)
    {
    }

    protected override string ProjectExtension => ".vbproj";

    /// <summary>
    /// A fresh C# extractor with a no-op logger is built on every call.
    /// </summary>
    protected override RoslynExtractorBase? Counterpart()
        => new RoslynCSharpExtractor(Microsoft.Extensions.Logging.Abstractions.NullLogger<RoslynCSharpExtractor>.Instance);

    /// <summary>
    /// A project's <c>MyType</c> reaches the parser as the
    /// <c>_MyType</c> preprocessor symbol.
    /// </summary>
    private static VisualBasicParseOptions OptionsOf(DotNetProject? project)
    {
        // An empty or missing MyType leaves the shared options without preprocessor symbols.
        if (project?.MyType is { Length: > 0 } myType)
        {
            return ParseOptions.WithPreprocessorSymbols(
                new KeyValuePair<string, object?>("_MyType", myType));
        }

        return ParseOptions;
    }

    protected override SyntaxTree Parse(string text, string path, DotNetProject? project = null)
        => VisualBasicSyntaxTree.ParseText(text, OptionsOf(project), path);

    protected override Compilation Compile(
        string name,
        IReadOnlyList<SyntaxTree> trees,
        IReadOnlyList<MetadataReference> references,
        DotNetProject? project = null)
    {
        // Declared project imports replace the defaults entirely; they are not merged with them.
        var imports = project?.Imports is { Count: > 0 } declared
            ? (IReadOnlyList<GlobalImport>)GlobalImport.Parse(declared).ToList()
            : ProjectImports;

        var options = new VisualBasicCompilationOptions(
            OutputKind.DynamicallyLinkedLibrary,
            globalImports: imports,
            rootNamespace: IsNamespace(project?.RootNamespace) ? project!.RootNamespace : string.Empty,
            optionStrict: project?.OptionStrict == true ? OptionStrict.On : OptionStrict.Off,
            optionInfer: project?.OptionInfer ?? true,
            optionExplicit: project?.OptionExplicit ?? true,
            parseOptions: OptionsOf(project));

        return VisualBasicCompilation.Create(name, trees, references, options);
    }

    /// <summary>Whether a declared root namespace is a dotted sequence of valid identifiers.</summary>
    private static bool IsNamespace(string? name)
        => !string.IsNullOrWhiteSpace(name)
            && name.Split('.').All(SyntaxFacts.IsValidIdentifier);

    // --- syntax/symbol mapping, VB-side ------

    /// <summary>
    /// Everything that names a type — class/structure/interface/module/
    /// enum/delegate statements; delegates are single-statement nodes.
    /// </summary>
    protected override IEnumerable<SyntaxNode> TypeDeclarations(SyntaxNode root)
        => root.DescendantNodes().Where(n =>
            n is TypeBlockSyntax or EnumBlockSyntax or DelegateStatementSyntax);

    protected override INamedTypeSymbol? TypeSymbol(SemanticModel model, SyntaxNode typeDeclaration)
        => typeDeclaration switch
        {
            TypeBlockSyntax block => model.GetDeclaredSymbol(block.BlockStatement),
            EnumBlockSyntax block => model.GetDeclaredSymbol(block.EnumStatement),
            DelegateStatementSyntax statement => model.GetDeclaredSymbol(statement),
            _ => null,
        };

    /// <summary>
    /// The attributes on the declaration's statement (a block's opening statement) or, for a node
    /// inside one, on its nearest enclosing declaration. Lists with an explicit target
    /// (<c>Assembly:</c>, <c>Module:</c>) are skipped.
    /// </summary>
    protected override IEnumerable<AttributeShape> AttributesOf(SyntaxNode declaration)
    {
        var owner = declaration.AncestorsAndSelf().OfType<DeclarationStatementSyntax>().FirstOrDefault();
        SyntaxNode? statement = owner switch
        {
            MethodBlockBaseSyntax block => block.BlockStatement,
            TypeBlockSyntax block => block.BlockStatement,
            EnumBlockSyntax block => block.EnumStatement,
            PropertyBlockSyntax block => block.PropertyStatement,
            EventBlockSyntax block => block.EventStatement,
            _ => owner,
        };
        if (statement is null) yield break;
        foreach (var attribute in statement.ChildNodes().OfType<AttributeListSyntax>()
                     .SelectMany(l => l.Attributes).Where(a => a.Target is null))
        {
            var arguments = new List<AttributeArgumentShape>();
            var index = 0;
            foreach (var argument in attribute.ArgumentList?.Arguments.OfType<SimpleArgumentSyntax>() ?? [])
            {
                // Named arguments (Name:=value) get position -1; an array argument yields one
                // shape per element, as in C#.
                var element = argument.NameColonEquals?.Name.Identifier.ValueText;
                var position = element is not null ? -1 : index++;
                foreach (var value in AttributeElements(argument.Expression))
                {
                    arguments.Add(new AttributeArgumentShape
                    {
                        Element = element,
                        Position = position,
                        Value = value.IsKind(SyntaxKind.StringLiteralExpression)
                            ? ((LiteralExpressionSyntax)value).Token.ValueText : null,
                        TypeNode = value is GetTypeExpressionSyntax getType ? getType.Type : null,
                    });
                }
            }
            yield return new AttributeShape { NameNode = attribute.Name, Arguments = arguments };
        }
    }

    private static IEnumerable<ExpressionSyntax> AttributeElements(ExpressionSyntax e) => e switch
    {
        CollectionInitializerSyntax collection => collection.Initializers,
        ArrayCreationExpressionSyntax array => array.Initializer.Initializers,
        _ => new[] { e },
    };

    /// <summary>
    /// The whole member — the block over the statement (methods,
    /// constructors, accessors), the block over the property statement
    /// (properties), the field declaration over the declarator's
    /// identifier (fields).
    /// </summary>
    protected override SyntaxNode? Whole(SyntaxNode memberDeclaration)
        => memberDeclaration switch
        {
            MethodBaseSyntax when memberDeclaration.Parent is MethodBlockBaseSyntax block => block,
            PropertyStatementSyntax when memberDeclaration.Parent is PropertyBlockSyntax block => block,
            ModifiedIdentifierSyntax when memberDeclaration.Parent is VariableDeclaratorSyntax
                { Parent: FieldDeclarationSyntax field } => field,
            _ => memberDeclaration,
        };

    /// <summary>
    /// <c>New T(args)</c> — generic arguments are part of the name, so
    /// the qualified shape is walked for its rightmost simple name that
    /// is not itself a type argument: <c>New KeyValuePair(Of String,
    /// List(Of String))</c> is <c>KeyValuePair</c>.
    /// </summary>
    protected override bool IsCreation(SyntaxNode node, out string? typeName, out IReadOnlyList<SyntaxNode> arguments)
    {
        typeName = null;
        arguments = [];

        if (node is not ObjectCreationExpressionSyntax creation)
        {
            return false;
        }

        // Walks the simple names in document order, without descending into type argument lists,
        // and keeps the last one. For New System.Collections.Generic.List(Of T) that is List. A
        // predefined type such as New String(...) has no simple name, so typeName stays null while
        // the method still returns true.
        var name = creation.Type.DescendantNodesAndSelf(n => n is not TypeArgumentListSyntax)
            .OfType<SimpleNameSyntax>()
            .LastOrDefault(n => n.Parent is not TypeArgumentListSyntax);
        typeName = name?.Identifier.ValueText;

        // New Foo without parentheses has no argument list and yields an empty list rather than
        // null.
        arguments = creation.ArgumentList?.Arguments
            .Select(a => a.GetExpression())
            .ToList()
            ?? (IReadOnlyList<SyntaxNode>)[];
        return true;
    }

    /// <summary>
    /// A whole string expression — a string literal, an interpolated
    /// string or a <c>&amp;</c>/<c>+</c> concatenation that is not itself
    /// an operand of a larger concatenation — flattened into its text and
    /// hole parts.
    /// </summary>
    protected override bool IsWholeString(SyntaxNode node, out IReadOnlyList<StringPart>? parts)
    {
        parts = null;

        // + counts as a concatenation too, so numeric additions reach this point and are rejected
        // below.
        if (node is not InterpolatedStringExpressionSyntax && !IsStringLiteral(node) && !IsConcatenation(node))
        {
            return false;
        }

        var parent = node.Parent;
        // Parentheses are skipped so that the inner operand of ("a" & x) & "b" is not reported as
        // a string of its own. Only the outermost concatenation is whole.
        while (parent is ParenthesizedExpressionSyntax)
        {
            parent = parent.Parent;
        }

        if (IsConcatenation(parent))
        {
            return false;
        }

        var flattened = new List<StringPart>();
        Flatten(node, flattened);
        // At least one literal text part is required. 1 + 2 and $"{x}" give only holes and are
        // rejected. A "" literal has empty, non-null text and counts.
        if (!flattened.Any(p => p.Text is not null))
        {
            return false;
        }

        parts = flattened;
        return true;
    }

    private static bool IsStringLiteral(SyntaxNode node)
        => node is LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression };

    private static bool IsConcatenation(SyntaxNode? node)
        => node is BinaryExpressionSyntax
        {
            RawKind: (int)SyntaxKind.ConcatenateExpression or (int)SyntaxKind.AddExpression,
        };

    private static void Flatten(SyntaxNode node, List<StringPart> parts)
    {
        switch (node)
        {
            case ParenthesizedExpressionSyntax parenthesized:
                Flatten(parenthesized.Expression, parts);
                return;

            case BinaryExpressionSyntax binary when IsConcatenation(binary):
                Flatten(binary.Left, parts);
                Flatten(binary.Right, parts);
                return;

            case LiteralExpressionSyntax literal when IsStringLiteral(literal):
                parts.Add(new StringPart { Text = literal.Token.ValueText });
                return;

            case InterpolatedStringExpressionSyntax interpolated:
                foreach (var content in interpolated.Contents)
                {
                    // An interpolation contributes its expression as a hole. Any other non-text
                    // content is kept whole as the hole.
                    parts.Add(content is InterpolatedStringTextSyntax text
                        ? new StringPart { Text = text.TextToken.ValueText }
                        : new StringPart { Hole = (SyntaxNode?)(content as InterpolationSyntax)?.Expression ?? content });
                }
                return;

            default:
                // Any operand that is not a literal, interpolation or nested concatenation becomes
                // a hole. For "Id=" & id that is id.
                parts.Add(new StringPart { Hole = node });
                return;
        }
    }

    /// <summary>
    /// <c>With p … End With</c> — the innermost enclosing block's
    /// expression, the receiver that a leading-dot member access inside
    /// it resolves through.
    /// </summary>
    protected override string? WithObject(SyntaxNode node)
        => node.Ancestors().OfType<WithBlockSyntax>().FirstOrDefault()
            ?.WithStatement.Expression.ToString();

    protected override bool IsWithExpression(SyntaxNode node)
        => node.Parent is WithStatementSyntax withStatement
            && withStatement.Expression == node;

    /// <summary>
    /// <c>Obj.Prop = v</c> — a simple assignment statement. VB's
    /// object-initialiser field (<c>New Order With {.Id = n}</c>) is a
    /// different node — <c>NamedFieldInitializerSyntax</c> — and carries
    /// no receiver.
    /// </summary>
    protected override bool IsAssignment(SyntaxNode node, out AssignmentShape shape)
    {
        shape = default!;

        // An initialiser field assigns into the object under construction, so it has no receiver
        // expression.
        if (node is NamedFieldInitializerSyntax initializer)
        {
            shape = new AssignmentShape
            {
                Name = initializer.Name.Identifier.ValueText,
                Receiver = null,
                Target = initializer.Name,
                Value = initializer.Expression,
            };
            return true;
        }

        // Compound assignments such as += are other kinds and are not reported.
        if (node is not AssignmentStatementSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentStatement } assignment)
        {
            return false;
        }

        // Other targets, such as an indexed a(i) = v, carry no member name and are rejected.
        var (name, receiver) = assignment.Left switch
        {
            MemberAccessExpressionSyntax member => (member.Name.Identifier.ValueText, member.Expression?.ToString()),
            IdentifierNameSyntax simple => (simple.Identifier.ValueText, null as string),
            _ => (null as string, null as string),
        };
        if (name is null)
        {
            return false;
        }

        shape = new AssignmentShape { Name = name, Receiver = receiver, Target = assignment.Left, Value = assignment.Right };
        return true;
    }

    /// <summary>
    /// <c>RaiseEvent Name(args)</c> — the raised event's name.
    /// </summary>
    protected override bool IsRaise(SyntaxNode node, out SyntaxNode? eventNode)
    {
        eventNode = (node as RaiseEventStatementSyntax)?.Name;
        return eventNode is not null;
    }

    /// <summary>
    /// <c>AddHandler Event, AddressOf Handler</c> — the event's member
    /// name and the handler, with <c>AddressOf</c> stripped to its operand.
    /// </summary>
    protected override bool IsSubscription(
        SyntaxNode node, out SyntaxNode? eventNode, out SyntaxNode? handlerNode, out bool certain)
    {
        eventNode = handlerNode = null;
        certain = true;

        // RemoveHandler shares this node type but has a different kind, so it is excluded.
        if (node is not AddRemoveHandlerStatementSyntax
            {
                RawKind: (int)SyntaxKind.AddHandlerStatement,
            } statement)
        {
            return false;
        }

        // For obj.Changed only the member name is kept. SubscriptionContainer recovers obj from
        // the name's parent.
        eventNode = statement.EventExpression is MemberAccessExpressionSyntax member
            ? member.Name
            : statement.EventExpression;
        // A delegate expression that is not AddressOf, such as a lambda or a delegate variable, is
        // kept as written.
        handlerNode = statement.DelegateExpression is UnaryExpressionSyntax { RawKind: (int)SyntaxKind.AddressOfExpression } address
            ? address.Operand
            : statement.DelegateExpression;
        return true;
    }

    /// <summary>
    /// The Handles clause of a method block or statement — each item's
    /// event member, with its container unless that is a keyword
    /// container (<c>Me</c>, <c>MyBase</c>, <c>MyClass</c>).
    /// </summary>
    protected override IEnumerable<(SyntaxNode EventMember, SyntaxNode? Container)> HandledEvents(
        SyntaxNode methodDeclaration)
    {
        var statement = (methodDeclaration as MethodBlockSyntax)?.SubOrFunctionStatement
            ?? methodDeclaration as MethodStatementSyntax;
        return statement?.HandlesClause?.Events
            .Select(e => ((SyntaxNode)e.EventMember,
                e.EventContainer is KeywordEventContainerSyntax ? null : (SyntaxNode?)e.EventContainer))
            ?? [];
    }

    protected override string? OwnEventReceiver(SyntaxNode eventNode)
        => eventNode.Parent is HandlesClauseItemSyntax
        {
            EventContainer: KeywordEventContainerSyntax keyword,
        } ? keyword.Keyword.Text : null;

    /// <summary>
    /// The receiver expression of a qualified event name
    /// (<c>AddHandler obj.Event, handler</c>).
    /// </summary>
    protected override SyntaxNode? SubscriptionContainer(SyntaxNode eventNode)
        => eventNode.Parent is MemberAccessExpressionSyntax { Name: var name } member && name == eventNode
            ? member.Expression
            : null;

    /// <summary>
    /// <c>x.M(args)</c> — the callee's name and receiver text, a bare
    /// <c>M(args)</c> over a name. Generic arguments and the
    /// <c>GetType(T)</c> arguments are recorded as type syntax.
    /// </summary>
    protected override bool IsInvocation(SyntaxNode node, SemanticModel model, out InvocationShape shape)
    {
        shape = default!;

        if (node is not InvocationExpressionSyntax invocation || invocation.Expression is null)
        {
            return false;
        }

        // An invocation that binds to no method counts only when the
        // invoked expression is neither an indexer nor a value of a
        // non-delegate type (an array or list element access).
        if (model.GetSymbolInfo(invocation).Symbol is not IMethodSymbol)
        {
            var symbol = model.GetSymbolInfo(invocation.Expression).Symbol;
            var receiverType = symbol switch
            {
                ILocalSymbol local => local.Type,
                IParameterSymbol parameter => parameter.Type,
                IFieldSymbol field => field.Type,
                IPropertySymbol property => property.Type,
                _ => null,
            };

            if (symbol is IPropertySymbol { IsIndexer: true }
                || receiverType is { TypeKind: not TypeKind.Delegate })
            {
                return false;
            }
        }

        var (callee, receiver) = invocation.Expression switch
        {
            MemberAccessExpressionSyntax member => (member.Name.Identifier.ValueText, member.Expression?.ToString()),
            SimpleNameSyntax simple => (simple.Identifier.ValueText, null as string),
            _ => (null as string, null as string),
        };

        // Each slot is aligned with the argument at the same index. It holds a string literal's
        // value, the last segment of a NameOf argument, or null. NameOf(Order.Id) gives "Id". When
        // the callee is null, both this and ArgumentNodes stay null.
        var arguments = callee is null
            ? null
            : (invocation.ArgumentList?.Arguments ?? default)
                .Select(a => a.GetExpression() switch
                {
                    LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression } literal
                        => literal.Token.ValueText,
                    NameOfExpressionSyntax nameOf
                        => nameOf.Argument.ToString().Split('.').Last(),
                    _ => null,
                })
                .ToList();

        // default of the argument list is an empty list, so a call without parentheses yields no
        // arguments.
        var arguments_ = invocation.ArgumentList?.Arguments ?? default;

        var name = invocation.Expression is MemberAccessExpressionSyntax member_ ? member_.Name : invocation.Expression as SimpleNameSyntax;

        shape = new InvocationShape
        {
            Text = invocation.Expression.ToString(),
            Callee = callee,
            Receiver = receiver,
            Arguments = arguments,
            ArgumentNodes = callee is null ? null : [.. arguments_.Select(a => a.GetExpression())],
            TypeNodes = [.. arguments_.Select(a => a.GetExpression() is GetTypeExpressionSyntax get ? (SyntaxNode)get.Type : null!)],
            GenericNodes = name is GenericNameSyntax generic ? [.. generic.TypeArgumentList.Arguments] : [],
            ReceiverNode = (invocation.Expression as MemberAccessExpressionSyntax)?.Expression,
        };
        return true;
    }

    /// <summary>
    /// Whether a simple name (or the member access it names) stands
    /// outside an invocation. A name inside a qualified name is a type's
    /// claim; the invoked expression, the <c>AddressOf</c> operand of an
    /// <c>AddHandler</c>/<c>RemoveHandler</c> statement and the argument
    /// of <c>NameOf</c> are not counted.
    /// </summary>
    protected override bool IsMethodNameOutsideInvocation(SyntaxNode node)
    {
        // A name inside a qualified name is part of a type reference.
        if (node is not SimpleNameSyntax simple || simple.Parent is QualifiedNameSyntax)
        {
            return false;
        }

        // The member access is compared instead of the bare name, so x.M() is recognised as
        // invoked.
        var name = simple.Parent is MemberAccessExpressionSyntax member && member.Name == simple
            ? (SyntaxNode)member
            : simple;

        if (name.Parent is InvocationExpressionSyntax invocation && invocation.Expression == name)
        {
            return false;
        }

        // The handler of AddHandler/RemoveHandler is a handler claim, not a call.
        if (name.Parent is UnaryExpressionSyntax
            {
                RawKind: (int)SyntaxKind.AddressOfExpression,
            }
            && name.Parent.Parent is AddRemoveHandlerStatementSyntax)
        {
            return false;
        }

        return name.Parent is not NameOfExpressionSyntax;
    }
}
