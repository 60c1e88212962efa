/*
 * The class supplies the C#-specific half of a Roslyn extractor built on RoslynExtractorBase. It
 * parses source text with preview-language options and compiles the trees into one library
 * compilation with unsafe code and nullable annotations enabled. It then answers the base's
 * per-node questions by pattern-matching syntax into shape records: type declarations, attributes,
 * object creations, assignments, whole strings, event raises, subscriptions and invocations. Most
 * Is* methods reset their out values first and return false as soon as the node fails to match.
 * Counterpart hands back a Visual Basic extractor, and StableId turns a language, kind and
 * qualified name into a short hash id.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Roslyn extractor for C# sources: parses and compiles a project's files and
/// reports the syntax shapes the shared base works from.
/// </summary>
public sealed class RoslynCSharpExtractor : RoslynExtractorBase
{
    /// <summary>
    /// Shared by every Parse call. Preview lets the newest syntax, such as collection expressions,
    /// parse, and DocumentationMode.None treats doc comments as plain trivia.
    /// </summary>
    private static readonly CSharpParseOptions ParseOptions =
        new(LanguageVersion.Preview, DocumentationMode.None, SourceCodeKind.Regular);

    public override string LanguageId => "csharp";

    /// <inheritdoc />
    public override string ExtractorVersion => "25";

    public RoslynCSharpExtractor(ILogger<RoslynCSharpExtractor> logger) : base(logger)
    {
    }

    protected override string ProjectExtension => ".csproj";

    /// <summary>
    /// The Visual Basic extractor gets a null logger, so anything it logs is discarded.
    /// </summary>
    protected override RoslynExtractorBase Counterpart() =>
        new RoslynVisualBasicExtractor(NullLogger<RoslynVisualBasicExtractor>.Instance);

    /// <summary>
    /// The path is stored on the tree so its locations and diagnostics name the file; the project
    /// argument plays no part here.
    /// </summary>
    protected override SyntaxTree Parse(string text, string path, DotNetProject project) =>
        CSharpSyntaxTree.ParseText(text, ParseOptions, path);

    /// <summary>
    /// Every project compiles the same way, as a DLL with unsafe code allowed and nullable enabled,
    /// whatever its own settings say.
    /// </summary>
    protected override Compilation Compile(string name, IReadOnlyList<SyntaxTree> trees,
        IReadOnlyList<MetadataReference> references, DotNetProject project) =>
        CSharpCompilation.Create(name, trees, references, new CSharpCompilationOptions(
            OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true,
            nullableContextOptions: NullableContextOptions.Enable));

    /// <summary>
    /// DescendantNodes also reaches nested types. Delegates are added by hand because they are not
    /// BaseTypeDeclarationSyntax.
    /// </summary>
    protected override IEnumerable<SyntaxNode> TypeDeclarations(SyntaxNode root) =>
        root.DescendantNodes().Where(n => n is BaseTypeDeclarationSyntax or DelegateDeclarationSyntax);

    protected override IEnumerable<AttributeShape> AttributesOf(SyntaxNode declaration)
    {
        // The attributes sit on the declaration itself or, for a node inside
        // one, on its nearest enclosing member declaration. Lists with an
        // explicit target (return:, assembly:, ...) are skipped.
        var owner = declaration as MemberDeclarationSyntax
            ?? declaration.Ancestors().OfType<MemberDeclarationSyntax>().FirstOrDefault();
        // A node with no member declaration above it, for example a top-level statement, has no
        // attributes to report.
        if (owner is null)
        {
            yield break;
        }
        foreach (var list in owner.AttributeLists.Where(l => l.Target is null))
        {
            foreach (var attribute in list.Attributes)
            {
                var arguments = new List<AttributeArgumentShape>();
                var index = 0;
                // An attribute written without parentheses has a null ArgumentList; the default
                // separated list it falls back to enumerates as empty.
                foreach (var argument in attribute.ArgumentList?.Arguments ?? default)
                {
                    var element = argument.NameEquals?.Name.Identifier.ValueText
                        ?? argument.NameColon?.Name.Identifier.ValueText;
                    // Named arguments get -1 and leave the counter alone, so in [A("x", Flag =
                    // true, typeof(B))] "x" is 0, Flag is -1 and typeof(B) is 1.
                    var position = element is not null ? -1 : index++;
                    // An array argument yields one shape per element, all sharing one name and
                    // position: new[] { typeof(A), typeof(B) } at position 0 gives two entries at
                    // 0.
                    foreach (var value in Elements(argument.Expression))
                    {
                        // Only string literal text fills Value and only typeof fills TypeNode; any
                        // other expression still adds a shape with both null, keeping its slot.
                        arguments.Add(new AttributeArgumentShape
                        {
                            Element = element,
                            Position = position,
                            Value = (value as LiteralExpressionSyntax)?.IsKind(SyntaxKind.StringLiteralExpression) == true
                                ? ((LiteralExpressionSyntax)value).Token.ValueText : null,
                            TypeNode = value is TypeOfExpressionSyntax typeOf ? typeOf.Type : null,
                        });
                    }
                }
                // An attribute with no arguments is still reported, with an empty argument list.
                yield return new AttributeShape { NameNode = attribute.Name, Arguments = arguments };
            }
        }
    }

    /// <summary>
    /// An array created without an initializer, such as new string[3], falls to the last arm and
    /// counts as one value. Spread elements in a collection expression are dropped.
    /// </summary>
    private static IEnumerable<ExpressionSyntax> Elements(ExpressionSyntax e) => e switch
    {
        // Array and collection expressions contribute each of their elements;
        // any other expression is a single value.
        ImplicitArrayCreationExpressionSyntax implicitArray =>
            implicitArray.Initializer.Expressions,
        ArrayCreationExpressionSyntax array when array.Initializer is not null =>
            array.Initializer.Expressions,
        CollectionExpressionSyntax collection =>
            collection.Elements.OfType<ExpressionElementSyntax>().Select(x => x.Expression),
        _ => new[] { e },
    };

    protected override bool IsCreation(SyntaxNode node, out string? typeName,
        out IReadOnlyList<SyntaxNode> arguments)
    {
        typeName = null;
        arguments = Array.Empty<SyntaxNode>();
        if (node is not BaseObjectCreationExpressionSyntax creation)
        {
            return false;
        }
        // The type is named at the site; an implicit construction (new())
        // names none, so the type name stays null.
        if (creation is ObjectCreationExpressionSyntax explicitCreation)
        {
            // The walk never enters type argument lists, so the last simple name is the type's
            // own: System.Collections.Generic.List<Foo> gives "List", Outer<int>.Inner gives
            // "Inner".
            typeName = explicitCreation.Type.DescendantNodesAndSelf(n => n is not TypeArgumentListSyntax)
                .OfType<SimpleNameSyntax>()
                .Where(n => n.Parent is not TypeArgumentListSyntax).LastOrDefault()?.Identifier.ValueText;
        }
        // new Foo { X = 1 } has no argument list and gives an empty list. Only the argument
        // expressions are kept, without names or ref modifiers.
        arguments = creation.ArgumentList?.Arguments.Select(a => a.Expression).ToList()
            ?? (IReadOnlyList<SyntaxNode>)Array.Empty<SyntaxNode>();
        return true;
    }

    protected override bool IsAssignment(SyntaxNode node, out AssignmentShape shape)
    {
        shape = default;
        // Only a plain '=' matches. Compound forms such as += return false here; += is read by
        // IsSubscription.
        if (node is not AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentExpression } a)
        {
            return false;
        }
        // this.Name = v gives Name with receiver "this", and Name = v gives no receiver. An
        // element target such as a[0] = v gets no name and is rejected.
        var (name, receiver) = a.Left switch
        {
            MemberAccessExpressionSyntax { } access => (access.Name.Identifier.ValueText, access.Expression.ToString()),
            IdentifierNameSyntax { } id => (id.Identifier.ValueText, (string?)null),
            _ => ((string?)null, (string?)null),
        };
        if (name is null)
        {
            return false;
        }
        shape = new AssignmentShape { Name = name, Receiver = receiver, Target = a.Left, Value = a.Right };
        return true;
    }

    protected override bool IsWholeString(SyntaxNode node, out IReadOnlyList<StringPart>? parts)
    {
        parts = null;
        if (!IsStringLike(node))
        {
            return false;
        }
        // Take only the highest string node: a nested piece of a larger literal
        // or concatenation is already covered by the whole there.
        var up = node.Parent;
        // Parentheses are skipped, so ("a" + b) inside a larger sum still counts as a nested
        // piece.
        while (up is ParenthesizedExpressionSyntax)
        {
            up = up.Parent;
        }
        // "a" + b + "c" parses as ("a" + b) + "c", so only the outer addition gets past this
        // check.
        if (up is BinaryExpressionSyntax { RawKind: (int)SyntaxKind.AddExpression })
        {
            return false;
        }
        var built = new List<StringPart>();
        Flatten(node, built);
        // A sum with no literal text, such as x + y, flattens to holes alone and is not a string.
        if (!built.Any(p => p.Text is not null))
        {
            return false;
        }
        parts = built;
        return true;
    }

    private static bool IsStringLike(SyntaxNode node) =>
        node is InterpolatedStringExpressionSyntax
        || (node is LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression })
        || (node is BinaryExpressionSyntax { RawKind: (int)SyntaxKind.AddExpression });

    /// <summary>
    /// Walks a string-valued expression in place: literal text stays text and
    /// every other part stays a hole.
    /// </summary>
    private static void Flatten(SyntaxNode node, List<StringPart> parts)
    {
        switch (node)
        {
            case ParenthesizedExpressionSyntax { Expression: var inner }:
                // Parentheses vanish, and their content is flattened in place.
                Flatten(inner, parts);
                break;
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.AddExpression } concatenation:
                // Left before right keeps the pieces in source order.
                Flatten(concatenation.Left, parts);
                Flatten(concatenation.Right, parts);
                break;
            case LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression } literal:
                parts.Add(new StringPart { Text = literal.Token.ValueText });
                break;
            case InterpolatedStringExpressionSyntax interpolated:
                // $"a{x}b" yields text "a", hole x and text "b".
                foreach (var content in interpolated.Contents)
                {
                    // Alignment and format clauses are dropped; the hole keeps only the
                    // interpolated expression.
                    parts.Add(content is InterpolatedStringTextSyntax text
                        ? new StringPart { Text = text.TextToken.ValueText }
                        : new StringPart
                        {
                            Hole = content is InterpolationSyntax hole ? hole.Expression : content,
                        });
                }
                break;
            default:
                // Anything else, including a non-string literal, becomes a hole: "id=" + (n + 1)
                // gives text "id=", hole n and hole 1.
                parts.Add(new StringPart { Hole = node });
                break;
        }
    }

    protected override bool IsRaise(SyntaxNode node, out SyntaxNode? eventNode)
    {
        // E.Invoke(...) yields E, and any other member call yields the member access itself.
        // E?.Invoke(...) yields the expression before '?.', and E(...) yields the bare name. A
        // generic name or any other callee yields null.
        eventNode = node is InvocationExpressionSyntax
        {
            Expression: MemberAccessExpressionSyntax access,
        }
        ? access.Name.Identifier.ValueText == "Invoke" ? access.Expression : access
        : node is InvocationExpressionSyntax
        {
            Expression: MemberBindingExpressionSyntax { Name.Identifier.ValueText: "Invoke" },
        }
        && node.Parent is ConditionalAccessExpressionSyntax conditional
        ? conditional.Expression
        : node is InvocationExpressionSyntax
        {
            Expression: IdentifierNameSyntax bare,
        }
        ? bare
        : null;
        return eventNode is not null;
    }

    protected override bool IsSubscription(SyntaxNode node, out SyntaxNode? eventNode,
        out SyntaxNode? handlerNode, out bool certain)
    {
        eventNode = handlerNode = null;
        certain = false;
        // Only += counts; -= is not a subscription here.
        if (node is not AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.AddAssignmentExpression } a)
        {
            return false;
        }
        eventNode = a.Left;
        // E += new EventHandler(OnX) is unwrapped to OnX, while a lambda or method group stays as
        // written. certain is never set to true here.
        handlerNode = a.Right is ObjectCreationExpressionSyntax
        {
            ArgumentList.Arguments: { Count: 1 } args,
        }
        ? args[0].Expression
        : a.Right;
        return true;
    }

    protected override bool IsInvocation(SyntaxNode node, SemanticModel model, out InvocationShape shape)
    {
        shape = default;
        if (node is not InvocationExpressionSyntax call)
        {
            return false;
        }
        // The callee is read from the syntax alone: a bare name, a member
        // access with its receiver's text, or a conditional member binding.
        var (callee, receiver) = call.Expression switch
        {
            MemberAccessExpressionSyntax { } access => (access.Name.Identifier.ValueText, access.Expression.ToString()),
            SimpleNameSyntax { } bare => (bare.Identifier.ValueText, (string?)null),
            MemberBindingExpressionSyntax { } conditional => (conditional.Name.Identifier.ValueText, (string?)null),
            _ => ((string?)null, (string?)null),
        };
        // The name node is kept apart from the callee text so generic type arguments can be read
        // from it below.
        var nameNode = call.Expression switch
        {
            MemberAccessExpressionSyntax access => access.Name,
            SimpleNameSyntax bare => bare,
            MemberBindingExpressionSyntax conditional => conditional.Name,
            _ => null,
        };
        List<string>? arguments = null;
        // nameof(x) parses as an invocation. Clearing the callee leaves Arguments and
        // ArgumentNodes null, yet true is still returned with Text "nameof".
        if (callee == "nameof")
        {
            callee = null;
        }
        if (callee is not null)
        {
            // Each entry lines up with one argument: a string literal gives its text,
            // nameof(Foo.Bar) gives "Bar", and anything else gives null. Log("x", nameof(Foo.Bar),
            // n) gives ["x", "Bar", null].
            arguments = call.ArgumentList.Arguments
                .Select(a => a.Expression is LiteralExpressionSyntax argLiteral
                    && argLiteral.IsKind(SyntaxKind.StringLiteralExpression)
                    ? argLiteral.Token.ValueText
                    : a.Expression is InvocationExpressionSyntax
                    {
                        Expression: IdentifierNameSyntax { Identifier.ValueText: "nameof" },
                    } nameofCall && nameofCall.ArgumentList.Arguments.Count == 1
                        ? nameofCall.ArgumentList.Arguments[0].Expression.ToString().Split('.').Last()
                    : null)
                .ToList();
        }
        // TypeNodes is filled even when the callee is null. GenericNodes is empty for a
        // non-generic call and drops omitted arguments. ReceiverNode is set only for a dotted
        // member access, never for a '?.' binding.
        shape = new InvocationShape
        {
            Text = call.Expression.ToString(),
            Callee = callee,
            Receiver = receiver,
            Arguments = arguments,
            ArgumentNodes = callee is not null
                ? call.ArgumentList.Arguments.Select(a => a.Expression).ToList() : null,
            TypeNodes = call.ArgumentList.Arguments
                .Select(a => a.Expression is TypeOfExpressionSyntax typeOf ? typeOf.Type : null).ToList(),
            GenericNodes = nameNode is GenericNameSyntax generic
                ? generic.TypeArgumentList.Arguments.Where(a => a is not OmittedTypeArgumentSyntax).Cast<SyntaxNode>().ToList() : new List<SyntaxNode>(),
            ReceiverNode = call.Expression is MemberAccessExpressionSyntax { Expression: var receiverNode } ? receiverNode : null,
        };
        return true;
    }

    /// <summary>
    /// A stable id for an artefact, derived from its language, its kind and
    /// its qualified name: the first 12 bytes of their SHA-256 hash as
    /// lower-case hex.
    /// </summary>
    public static string StableId(string languageId, string kind, string qualifiedName)
    {
        // The same three inputs always give the same id. Twelve bytes become 24 hex characters,
        // lower-cased because ToHexString writes upper case.
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes($"{languageId}|{kind}|{qualifiedName}"));
        return Convert.ToHexString(bytes, 0, 12).ToLowerInvariant();
    }
}
