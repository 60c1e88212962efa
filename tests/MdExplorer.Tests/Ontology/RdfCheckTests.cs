/*
 * Exercises the service's ontology check endpoint end to end. Each test builds a fresh project
 * holding a Turtle data file, a SHACL shapes file and a SPARQL query, posts their project-relative
 * paths, and inspects the returned JSON report. The cases cover a conforming graph with its query
 * rows, a project path ending in a separator, violations reported per focus node and path, and a
 * Turtle syntax error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Ontology;

/// POST api/ontology/check reads a project's Turtle files, validates them with SHACL and runs its queries.
[Collection("service")]
public class RdfCheckTests(ServiceFixture service)
{
    /// <summary>
    /// ex:Person needs at least one ex:name of type string, and any ex:age present must be an
    /// integer.
    /// </summary>
    const string Shapes = """
        @prefix ex: <http://example.org/> .
        @prefix sh: <http://www.w3.org/ns/shacl#> .
        @prefix xsd: <http://www.w3.org/2001/XMLSchema#> .
        ex:PersonShape a sh:NodeShape ; sh:targetClass ex:Person ;
            sh:property [ sh:path ex:name ; sh:minCount 1 ; sh:datatype xsd:string ] ;
            sh:property [ sh:path ex:age ; sh:datatype xsd:integer ] .
        """;

    /// <summary>
    /// The data file gets the ex prefix line prepended, so the data's own lines sit one line lower
    /// in the file. trailing is appended to the project path as sent.
    /// </summary>
    async Task<JsonElement> CheckAsync(string data, string trailing = "")
    {
        var project = await service.NewProjectAsync(fill: p =>
        {
            Directory.CreateDirectory(Path.Combine(p, "rdf"));
            File.WriteAllText(Path.Combine(p, "rdf", "people.ttl"), "@prefix ex: <http://example.org/> .\n" + data);
            File.WriteAllText(Path.Combine(p, "rdf", "people.shapes.ttl"), Shapes);
            File.WriteAllText(Path.Combine(p, "names.rq"),
                "PREFIX ex: <http://example.org/> SELECT ?name WHERE { ?p ex:name ?name } ORDER BY ?name");
        });
        // data names a folder while shapes and queries name single files, all relative to the
        // project.
        var response = await service.Http.PostAsJsonAsync("/api/ontology/check",
            new { projectPath = project.Path + trailing, data = new[] { "rdf" }, shapes = new[] { "rdf/people.shapes.ttl" }, queries = new[] { "names.rq" } });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task ConformingDataReportsConformsAndTheQueryRows()
    {
        var report = await CheckAsync("ex:ann a ex:Person ; ex:name \"Ann\" ; ex:age 30 .\nex:bob a ex:Person ; ex:name \"Bob\" .");

        Assert.True(report.GetProperty("ok").GetBoolean(), report.ToString());
        Assert.True(report.GetProperty("shacl").GetProperty("conforms").GetBoolean());
        var query = report.GetProperty("queries")[0];
        Assert.Equal(2, query.GetProperty("rowCount").GetInt32());
        // Rows are ordered by the query's ORDER BY, and quotes are trimmed because values may come
        // back as quoted literals.
        Assert.Equal(["Ann", "Bob"], query.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("name").GetString()!.Trim('"')));
    }

    [Fact]
    public async Task AProjectPathEndingInASeparatorHoldsItsFiles()
    {
        var report = await CheckAsync("ex:ann a ex:Person ; ex:name \"Ann\" .", "/");

        Assert.True(report.GetProperty("ok").GetBoolean(), report.ToString());
    }

    [Fact]
    public async Task BrokenMinCountAndDatatypeAreReportedWithFocusNodeAndPath()
    {
        // The missing ex:name breaks minCount, and the string "thirty" breaks the integer
        // datatype, both on ex:ann.
        var report = await CheckAsync("ex:ann a ex:Person ; ex:age \"thirty\" .");

        var shacl = report.GetProperty("shacl");
        Assert.False(shacl.GetProperty("conforms").GetBoolean());
        var violations = shacl.GetProperty("violations").EnumerateArray()
            .Select(v => (Focus: v.GetProperty("focusNode").GetString(), Path: v.GetProperty("path").GetString())).ToList();
        // Sorted by path so the assertion does not depend on the order in which the report lists
        // violations.
        Assert.Equal([("ex:ann", "<http://example.org/age>"), ("ex:ann", "<http://example.org/name>")], violations.OrderBy(v => v.Path));
    }

    [Fact]
    public async Task ATurtleSyntaxErrorReportsItsLine()
    {
        var report = await CheckAsync("ex:ann a ex:Person .\nex:bob a ex:Person ;; ex:name .");

        // Exactly one file entry may carry a string error; the others must have a non-string error
        // value.
        var error = report.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("error")).Single(e => e.ValueKind == JsonValueKind.String);
        Assert.StartsWith("line 3,", error.GetString());
        // When a data file fails to parse, the shacl part of the report is null.
        Assert.Equal(JsonValueKind.Null, report.GetProperty("shacl").ValueKind);
    }
}
