using MdExplorer.Features.Services.CodeGraph.Grammars;
using MdExplorer.Tests.Service;
using TreeSitter;

namespace MdExplorer.Tests.CodeGraph;

/// The tree-sitter binding (stubs/TreeSitter) over the native library and grammars that
/// stubs/TreeSitter/build-native.sh builds: the offsets, rows and error nodes the extractors rely on.
public class TreeSitterBindingTests
{
    static (Language, Tree) Parse(string grammar, string text)
    {
        var path = Path.Combine(ServiceFixture.RepoRoot, "stubs", "TreeSitter", "native", GrammarCatalog.CurrentRid(), $"libtree-sitter-{grammar}.so");
        var language = new Language(path, GrammarCatalog.ById(grammar)!.Symbol);
        using var parser = new Parser(language);
        return (language, parser.Parse(text)!);
    }

    [Fact]
    public void OffsetsAreCharsOfTheStringAndRowsAreLines()
    {
        // Two-byte, three-byte and four-byte (a surrogate pair) characters before the function.
        var text = "s = \"é€😀\"\ndef add(a, b):\n    return a + b\n";
        var (language, tree) = Parse("python", text);
        using (language) using (tree)
        {
            var root = tree.RootNode;
            Assert.False(root.HasError);
            var function = root.NamedChildren[1];
            Assert.Equal("function_definition", function.Type);
            Assert.Equal(text.IndexOf("def", StringComparison.Ordinal), function.StartIndex);
            Assert.Equal("def add(a, b):\n    return a + b", function.Text);
            var name = function.NamedChildren[0];
            Assert.Equal(("identifier", "add"), (name.Type, name.Text));
            Assert.Equal(function, name.Parent);
            Assert.Equal("\"é€😀\"", root.NamedChildren[0].NamedChildren[0].NamedChildren[1].Text);

            Assert.Equal((1, 2), (function.StartPosition.Row, function.EndPosition.Row));
            Assert.Null(root.Parent);
            // Children holds the anonymous tokens too: "def", the name, parameters, ":" and the body.
            Assert.Equal(new[] { "def", "identifier", "parameters", ":", "block" }, function.Children.Select(c => c.Type));
        }
    }

    [Fact]
    public void ABrokenSnippetHasErrorAndMissingNodes()
    {
        var (language, tree) = Parse("java", "class A {\n  void f() { int x = 1 }\n  int y = = 2;\n}\n");
        using (language) using (tree)
        {
            var root = tree.RootNode;
            Assert.True(root.HasError);
            var all = Flatten(root).ToList();
            // "int x = 1" lacks its ';': tree-sitter puts a zero-width missing node in its place.
            var missing = Assert.Single(all, n => n.IsMissing);
            Assert.Equal((";", 1, 0), (missing.Type, missing.StartPosition.Row, missing.EndIndex - missing.StartIndex));
            var error = Assert.Single(all, n => n.IsError);
            // The second '=' of "int y = = 2;" is wrapped in an ERROR node; the declaration around it still parses.
            Assert.Equal(("ERROR", 2, "="), (error.Type, error.StartPosition.Row, error.Text));
            Assert.True(error.Parent!.HasError);
            Assert.False(all.Single(n => n.Type == "class_declaration").IsError);
        }
    }

    static IEnumerable<Node> Flatten(Node node) => node.Children.SelectMany(Flatten).Prepend(node);
}
