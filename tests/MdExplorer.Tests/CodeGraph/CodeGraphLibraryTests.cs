/*
 * Exercises the code graph library directly, without the service. The tests cover the Roslyn C#
 * extractor on a two-file project written to a temporary folder, a write-then-read round trip of
 * an AST script and a description script through CodeScriptTurtle, and the checks
 * CodeSparql.Prepare makes on a user query. Each test builds its own inputs, so the tests share no
 * state.
 */
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Logging.Abstractions;

namespace MdExplorer.Tests.CodeGraph;

/// The rules the code graph library rests on: what the C# extractor reads from a project, the Turtle
/// scripts it writes and reads back, and the read-only user SPARQL.
public class CodeGraphLibraryTests
{
    [Fact]
    public void CSharpExtractorReadsSymbolsAndCallsOfAProject()
    {
        // A fresh temporary folder per run; the .csproj beside the sources gives the extractor a
        // project to read the two files in.
        var root = Directory.CreateTempSubdirectory("mde-cs").FullName;
        File.WriteAllText(Path.Combine(root, "App.csproj"),
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(root, "Orders.cs"),
            "namespace Shop;\npublic class Orders\n{\n    public void Save(string name) => new Store().Put(name);\n}\n");
        File.WriteAllText(Path.Combine(root, "Store.cs"),
            "namespace Shop;\npublic class Store\n{\n    public void Put(string key) { }\n}\n");
        // Each file carries its full path and the path relative to the root, and the scripts are
        // matched on the relative one. Both lists are the same, so both files are read and both
        // get a script.
        var files = new[] { "Orders.cs", "Store.cs" }.Select(f => new CodeSourceFile(Path.Combine(root, f), f)).ToList();

        var result = new RoslynCSharpExtractor(NullLogger<RoslynCSharpExtractor>.Instance)
            .Extract(new CodeExtractionRequest { ProjectPath = root, AllFiles = files, FilesToEmit = files });

        var orders = result.Scripts.Single(s => s.File.LogicalPath == "Orders.cs").Script;
        var store = result.Scripts.Single(s => s.File.LogicalPath == "Store.cs").Script;
        // The match is on the prefix, so whatever the extractor appends after the method name does
        // not affect it.
        var save = orders.Symbols.Single(s => s.QualifiedName.StartsWith("Shop.Orders.Save"));
        var put = store.Symbols.Single(s => s.QualifiedName.StartsWith("Shop.Store.Put"));
        // Save sits on the fourth line of Orders.cs, after the namespace, class and brace lines,
        // so the expected start is 4.
        Assert.Equal(("method", 4), (save.Kind, save.LineStart));
        // A member's ParentId is the id of the class symbol declaring it, here Shop.Orders.
        Assert.Equal(orders.Symbols.Single(s => s.QualifiedName == "Shop.Orders").Id, save.ParentId);
        // Parameter positions count from zero, so the only parameter, name, is at 0.
        Assert.Contains(orders.Parameters, p => p.SymbolId == save.Id && p.Name == "name" && p.Position == 0);
        // The call crosses files: its target is the id the other file's script declares.
        Assert.Contains(orders.Edges, e => e.SourceId == save.Id && e.TargetId == put.Id && e.Relation == "calls" && e.Confidence == "extracted");
        // The `new Store()` in Save's body gives a second edge, besides the call to Put.
        Assert.Contains(orders.Edges, e => e.SourceId == save.Id && e.Relation == "instantiates");
    }

    [Fact]
    public void TurtleScriptsReadBackWhatWasWritten()
    {
        // The source path has a space in it, which must survive the round trip along with the
        // language and the schema number.
        var header = new CodeScriptHeader { Schema = 3, Kind = CodeScriptKind.Ast, Source = "src/a b.cs", Language = "csharp", SourceHash = "h", Extractor = "x", ExtractorVersion = "1", GeneratedAt = "2024-01-01T00:00:00Z" };
        var ast = new CodeScript { Header = header };
        // Ids with ':' '/' and spaces must survive being made into IRIs.
        ast.Symbols.Add(new ScriptSymbol { Id = "t:A/1", Kind = "class", Name = "A", QualifiedName = "N.A", LineStart = 1, LineEnd = 9 });
        // Quotes inside the signature and an id with a space test that literals and IRIs are
        // escaped on write and restored on read.
        ast.Symbols.Add(new ScriptSymbol { Id = "m 1", Kind = "method", Name = "Run", QualifiedName = "N.A.Run", ParentId = "t:A/1", Signature = "void Run(\"q\")", LineStart = 2, LineEnd = 4, IsStatic = true });
        // An external symbol has no lines or parent, and the reader must accept it that way.
        ast.Symbols.Add(new ScriptSymbol { Id = "ext", Kind = "external", Name = "Exec", QualifiedName = "Db.Exec" });
        ast.Parameters.Add(new ScriptParameter { SymbolId = "m 1", Position = 0, Name = "sql", ParameterType = "string" });
        ast.Edges.Add(new ScriptEdge { SourceId = "m 1", TargetId = "ext", Relation = "calls", Confidence = "ambiguous", Line = 3 });
        var site = new ScriptCallSite { SourceId = "m 1", Callee = "Exec", Line = 3, Ordinal = 1, ArgumentCount = 2, ReceiverLine = 3, ReceiverOrdinal = 0 };
        // The two arguments are added with position 1 first, to check that the reader orders them
        // by position. The string value holds quotes and a newline.
        site.Arguments.Add(new ScriptStringArgument { Position = 1, Value = "SELECT \"x\"\n" });
        site.Arguments.Add(new ScriptStringArgument { Position = 0, FileName = "q.sql" });
        // The type argument's position and name must come back unchanged.
        site.TypeArguments.Add(new ScriptTypeArgument { Position = 1000, TypeName = "N.B", Confidence = "extracted" });
        ast.CallSites.Add(site);

        // Write turns the script into Turtle text, and Read parses it back. The second argument
        // names the file the text is said to come from.
        var read = CodeScriptTurtle.Read(CodeScriptTurtle.Write(ast), "a.ast.ttl");

        Assert.Equal(("src/a b.cs", "csharp", 3), (read.Header.Source, read.Header.Language, read.Header.Schema));
        // Symbols come back in the order they were added, so index 1 below is Run.
        Assert.Equal(new[] { "t:A/1", "m 1", "ext" }, read.Symbols.Select(s => s.Id));
        var run = read.Symbols[1];
        Assert.Equal(("t:A/1", "void Run(\"q\")", 2, 4, true), (run.ParentId, run.Signature, run.LineStart, run.LineEnd, run.IsStatic));
        Assert.Equal(("m 1", "sql", "string"), (read.Parameters[0].SymbolId, read.Parameters[0].Name, read.Parameters[0].ParameterType));
        Assert.Equal(("m 1", "ext", "calls", "ambiguous", (int?)3), (read.Edges[0].SourceId, read.Edges[0].TargetId, read.Edges[0].Relation, read.Edges[0].Confidence, read.Edges[0].Line));
        var back = read.CallSites.Single();
        Assert.Equal(("Exec", 3, 1, 2, (int?)3, (int?)0), (back.Callee, back.Line, back.Ordinal, back.ArgumentCount, back.ReceiverLine, back.ReceiverOrdinal));
        // Arguments come back in position order, whatever order the file holds them in.
        Assert.Equal(new[] { ("q.sql", (string)null), (null, "SELECT \"x\"\n") }, back.Arguments.Select(a => (a.FileName, a.Value)));
        Assert.Equal(("N.B", 1000), (back.TypeArguments[0].TypeName, back.TypeArguments[0].Position));

        // A description file points back at the same source and at the AST's edges.
        var doc = new CodeScript { Header = new CodeScriptHeader { Schema = 3, Kind = CodeScriptKind.Doc, Source = "src/a b.cs", WrittenBy = "me" } };
        doc.SymbolDocs.Add(new ScriptSymbolDoc { SymbolId = "m 1", Summary = "Runs it." });
        doc.FileDoc = new ScriptFileDoc { Summary = "A file." };
        // A call resolution names the chosen target of a call from the AST and keeps the ids it
        // rejected.
        var resolution = new ScriptCallResolution { SourceId = "m 1", TargetId = "ext", Line = 3 };
        resolution.Rejected.Add("other:1");
        doc.CallResolutions.Add(resolution);
        var docBack = CodeScriptTurtle.Read(CodeScriptTurtle.Write(doc), "a.doc.ttl");
        Assert.Equal(("m 1", "Runs it."), (docBack.SymbolDocs[0].SymbolId, docBack.SymbolDocs[0].Summary));
        Assert.Equal("A file.", docBack.FileDoc.Summary);
        Assert.Equal(new[] { "other:1" }, docBack.CallResolutions.Single().Rejected);

        // A predicate outside the code: namespace fails the load.
        var foreign = CodeScriptTurtle.Write(ast).Replace("code:signature", "<https://elsewhere.example/signature>");
        // Replacing code:signature with a full IRI elsewhere keeps the Turtle valid, so the only
        // thing left to make the load fail is the foreign predicate.
        Assert.Throws<CodeScriptFormatException>(() => CodeScriptTurtle.Read(foreign, "a.ast.ttl"));
    }

    [Fact]
    public void UserSparqlIsReadOnlyAndReadsTheProjectGraph()
    {
        // The named graph that a prepared query is confined to.
        const string graph = "urn:mde:code:ab:data";
        // Refused: an update, a query followed after ';' by a second update statement, and a query
        // naming its own graph, which could reach past the project's graph.
        Assert.Throws<CodeSparqlException>(() => CodeSparql.Prepare("DELETE WHERE { ?s ?p ?o }", graph));
        Assert.Throws<CodeSparqlException>(() => CodeSparql.Prepare("SELECT * { ?s ?p ?o } ; INSERT DATA { <a:b> <a:c> 1 }", graph));
        Assert.Throws<CodeSparqlException>(() => CodeSparql.Prepare("SELECT * { GRAPH ?g { ?s ?p ?o } }", graph));

        // A forbidden word inside a string is no keyword; the first block is wrapped in the project's graph.
        var (query, ask) = CodeSparql.Prepare("SELECT ?s { ?s code:name \"DELETE\" }", graph);
        Assert.False(ask);
        // The standard prefixes come first, which is what lets a user write code:name without
        // declaring it.
        Assert.StartsWith(CodeSparql.Prefixes, query);
        Assert.Contains("GRAPH <" + graph + "> {", query);
        Assert.Contains(CodeOntology.Namespace, query);
    }
}
