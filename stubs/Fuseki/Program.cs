// Stand-in for Apache Jena Fuseki, the SPARQL server the code graph keeps its data in. It serves, on
// 127.0.0.1, the datasets it is given with the paths Fuseki gives them: SPARQL 1.1 query at
// /{dataset}/query (GET or POST, results as SPARQL JSON or TSV) and update at /{dataset}/update, both run by
// dotNetRDF's engine on an in-memory store; Jena's full-text property function text:query is a plain match
// of the query's words on the literals of the predicates the configuration indexes. The admin calls the
// project makes: GET /$/ping, POST /$/compact/{dataset} and GET /$/tasks/{id}.
//
// Arguments, as fuseki-server takes them: --port=N (3030), --localhost (it only ever listens there),
// --loc=DIR (keeps the data: a snapshot in N-Quads plus the log of the updates since, which compaction folds
// into a new snapshot; in memory without it), --config=FILE (a Fuseki configuration: the services' names
// and the text index's fields and predicates), and /name for each dataset without a configuration
// ("/code" when none is named).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Query.Datasets;
using VDS.RDF.Query.Optimisation;
using VDS.RDF.Update;
using VDS.RDF.Writing;

var port = 3030;
string? location = null, config = null;
var names = new List<string>();
var rest = new List<string>();
foreach (var arg in args)
{
    if (arg.StartsWith("--port=")) port = int.Parse(arg["--port=".Length..]);
    else if (arg.StartsWith("--loc=")) location = arg["--loc=".Length..];
    else if (arg.StartsWith("--config=")) config = arg["--config=".Length..];
    else if (arg == "--localhost" || arg == "--mem") { }
    else if (arg.StartsWith('/')) names.Add(arg.Trim('/'));
    else rest.Add(arg);
}

var index = new TextIndex();
if (config != null) names.AddRange(index.Configure(config));
if (names.Count == 0) names.Add("code");
var datasets = names.Distinct().ToDictionary(n => n, n => new Dataset(location == null ? null : Path.Combine(location, n)));

var builder = WebApplication.CreateBuilder(rest.ToArray());
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(f => { f.ValueLengthLimit = int.MaxValue; f.KeyLengthLimit = int.MaxValue; });
var app = builder.Build();
var tasks = new ConcurrentDictionary<string, object>();
var nextTask = 0;

app.MapGet("/$/ping", () => Results.Text(DateTime.UtcNow.ToString("o") + "\n"));

app.MapPost("/$/compact/{name}", (string name) =>
{
    if (!datasets.TryGetValue(name, out var dataset)) return Results.NotFound($"No such dataset: /{name}");
    var id = Interlocked.Increment(ref nextTask).ToString();
    var started = DateTime.UtcNow.ToString("o");
    dataset.Compact();
    tasks[id] = new { task = "Compact", taskId = id, started, finished = DateTime.UtcNow.ToString("o"), success = true };
    return Results.Json(new { taskId = id, requestId = id });
});

app.MapGet("/$/tasks/{id}", (string id) =>
    tasks.TryGetValue(id, out var task) ? Results.Json(task) : Results.NotFound($"No such task: {id}"));

app.MapMethods("/{name}/{service}", ["GET", "POST"], async (string name, string service, HttpRequest request) =>
{
    if (!datasets.TryGetValue(name, out var dataset)) return Results.NotFound($"No such dataset: /{name}");
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    string? text = request.Query[service == "update" ? "update" : "query"].FirstOrDefault() ?? form?[service == "update" ? "update" : "query"].FirstOrDefault();
    if (text == null && !request.HasFormContentType && request.Method == "POST")
        text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(text)) return Results.BadRequest("No query or update in the request");
    try
    {
        if (service == "update")
        {
            if (request.Method != "POST") return Results.StatusCode(405);
            dataset.Update(text);
            return Results.Text("Update succeeded\n");
        }
        if (service is not ("query" or "sparql")) return Results.NotFound($"No such service: /{name}/{service}");
        var accept = request.Headers.Accept.ToString();
        return dataset.Query(Bgp.AfterBind(index.Rewrite(text)), accept);
    }
    catch (RdfParseException ex)
    {
        return Results.BadRequest("Parse error: " + ex.Message);
    }
    catch (Exception ex) when (ex is RdfQueryException or SparqlUpdateException or TextQueryException)
    {
        return Results.BadRequest(ex.Message);
    }
});

app.Run();

/// <summary>One dataset: its named graphs in memory, and, with a folder, its snapshot and update log.</summary>
sealed class Dataset
{
    private readonly object _lock = new();
    private readonly TripleStore _store = new();
    private readonly InMemoryDataset _data;
    private readonly string? _folder;

    public Dataset(string? folder)
    {
        _data = new InMemoryDataset(_store, false);
        _folder = folder;
        if (folder == null) return;
        Directory.CreateDirectory(folder);
        if (File.Exists(Snapshot)) new NQuadsParser().Load(_store, Snapshot);
        if (File.Exists(Log))
            foreach (var line in File.ReadLines(Log).Where(l => l.Length > 0))
                Apply(JsonSerializer.Deserialize<string>(line)!);
    }

    private string Snapshot => Path.Combine(_folder!, "data.nq");
    private string Log => Path.Combine(_folder!, "updates.log");

    public IResult Query(string text, string accept)
    {
        var query = new SparqlQueryParser { QueryOptimiser = new NoReorderOptimiser() }.ParseFromString(text);
        object result;
        lock (_lock) result = new LeviathanQueryProcessor(_data).ProcessQuery(query);
        var output = new System.IO.StringWriter();
        switch (result)
        {
            case SparqlResultSet rows when accept.Contains("tab-separated-values"):
                new SparqlTsvWriter().Save(rows, output);
                return Results.Text(output.ToString(), "text/tab-separated-values; charset=utf-8");
            case SparqlResultSet rows:
                new SparqlJsonWriter().Save(rows, output);
                return Results.Text(output.ToString(), "application/sparql-results+json; charset=utf-8");
            case IGraph graph:
                new NTriplesWriter().Save(graph, output);
                return Results.Text(output.ToString(), "application/n-triples; charset=utf-8");
            default:
                return Results.StatusCode(500);
        }
    }

    public void Update(string text)
    {
        lock (_lock)
        {
            Apply(text);
            if (_folder != null) File.AppendAllText(Log, JsonSerializer.Serialize(text) + "\n");
        }
    }

    private void Apply(string text) =>
        new LeviathanUpdateProcessor(_data).ProcessCommandSet(new SparqlUpdateParser().ParseFromString(text));

    /// <summary>Folds the update log into a new snapshot; in memory there is nothing on disk to compact.</summary>
    public void Compact()
    {
        if (_folder == null) return;
        lock (_lock)
        {
            var next = Snapshot + ".new";
            new NQuadsWriter().Save(_store, next);
            File.Move(next, Snapshot, overwrite: true);
            File.Delete(Log);
        }
    }
}

sealed class TextQueryException(string message) : Exception(message);

/// <summary>
/// SPARQL ends a basic graph pattern at a BIND: <c>{ P BIND(e AS ?v) Q }</c> is P extended with ?v, joined to
/// Q. dotNetRDF's engine extends the whole group instead and refuses ?v when Q uses it, and it wants a '.'
/// between a triple and a BIND; so what comes up to a BIND is written as the group it is, and the dot is put in.
/// </summary>
static class Bgp
{
    public static string AfterBind(string query)
    {
        var text = new StringBuilder(query);
        var groups = new Stack<int>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (c is '"' or '\'' or '<') { i = Skip(text, i); continue; }
            if (c == '{') { groups.Push(i + 1); i++; continue; }
            if (c == '}') { if (groups.Count > 0) groups.Pop(); i++; continue; }
            if (!IsBind(text, i) || groups.Count == 0) { i++; continue; }
            var before = i - 1;
            while (before >= 0 && char.IsWhiteSpace(text[before])) before--;
            if (before >= 0 && text[before] is not ('{' or '.' or '}' or ')'))
            {
                text.Insert(before + 1, " .");
                i += 2;
            }
            var end = Skip(text, text.ToString().IndexOf('(', i));
            var next = end;
            while (next < text.Length && (char.IsWhiteSpace(text[next]) || text[next] == '.')) next++;
            if (next < text.Length && text[next] != '}')
            {
                var start = groups.Peek();
                text.Insert(end, " }").Insert(start, "{ ");
                end += 4;
            }
            i = end;
        }
        return text.ToString();
    }

    private static bool IsBind(StringBuilder text, int i) =>
        i + 4 <= text.Length && string.Equals(text.ToString(i, 4), "BIND", StringComparison.OrdinalIgnoreCase)
        && (i == 0 || !(char.IsLetterOrDigit(text[i - 1]) || text[i - 1] is '?' or '$' or ':' or '_'))
        && (i + 4 == text.Length || !(char.IsLetterOrDigit(text[i + 4]) || text[i + 4] == '_'));

    /// <summary>The index after the string, IRI or parenthesised expression that starts at <paramref name="at"/>.</summary>
    private static int Skip(StringBuilder text, int at)
    {
        var open = text[at];
        if (open == '(')
        {
            var depth = 0;
            for (var i = at; i < text.Length;)
            {
                if (text[i] is '"' or '\'') { i = Skip(text, i); continue; }
                if (text[i] == '(') depth++;
                else if (text[i] == ')' && --depth == 0) return i + 1;
                i++;
            }
            return text.Length;
        }
        var close = open == '<' ? '>' : open;
        // A '<' that is a comparison, not an IRI, meets a space before any '>'.
        for (var i = at + 1; i < text.Length; i++)
        {
            if (open != '<' && text[i] == '\\') { i++; continue; }
            if (open == '<' && char.IsWhiteSpace(text[i])) return at + 1;
            if (text[i] == close) return i + 1;
        }
        return text.Length;
    }
}

/// <summary>
/// Jena's text:query turned into plain SPARQL: <c>(?s ?score ?literal) text:query (pred "words" limit)</c>
/// (or <c>?s text:query "words"</c> on the default field) becomes a group that binds ?s to the subjects whose
/// literal of that predicate matches the words. Words follow Lucene's query syntax as far as plain matching
/// goes: terms (a trailing * matches a word's beginning), "phrases", AND, OR (the default between terms).
/// </summary>
sealed class TextIndex
{
    private const string TextNs = "http://jena.apache.org/text#";
    private readonly Dictionary<string, string> _fields = new(StringComparer.Ordinal);
    private string? _defaultPredicate;
    private bool _configured;
    private int _next;

    private static readonly Regex Call = new(
        @"(?<subject>\(\s*(?<vars>(?:[?$]\w+\s*){1,3})\)|(?<single>[?$]\w+))\s+(?:text:query|<http://jena\.apache\.org/text#query>)\s+" +
        @"(?:\((?<args>(?:[^()""]|""(?:[^""\\]|\\.)*"")*)\)|(?<lit>""(?:[^""\\]|\\.)*""))",
        RegexOptions.Compiled);
    private static readonly Regex Prefix = new(@"PREFIX\s+(?<p>[\w-]*):\s*<(?<iri>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Arg = new(@"""(?:[^""\\]|\\.)*""|<[^>]*>|[^\s]+", RegexOptions.Compiled);

    /// <summary>Reads the indexed predicates and the services' names from a Fuseki configuration.</summary>
    public IEnumerable<string> Configure(string path)
    {
        // The configuration's own relative IRIs (<#service>) resolve against the file.
        var graph = new Graph { BaseUri = new Uri(Path.GetFullPath(path)) };
        new TurtleParser().Load(graph, path);
        INode Uri(string iri) => graph.CreateUriNode(new Uri(iri));
        var predicate = Uri(TextNs + "predicate");
        foreach (var t in graph.GetTriplesWithPredicate(Uri(TextNs + "field")))
        {
            var p = graph.GetTriplesWithSubjectPredicate(t.Subject, predicate).FirstOrDefault()?.Object;
            if (p is IUriNode iri) _fields[((ILiteralNode)t.Object).Value] = iri.Uri.AbsoluteUri;
        }
        var defaultField = graph.GetTriplesWithPredicate(Uri(TextNs + "defaultField")).FirstOrDefault()?.Object as ILiteralNode;
        if (defaultField != null) _fields.TryGetValue(defaultField.Value, out _defaultPredicate);
        _configured = true;
        return graph.GetTriplesWithPredicate(Uri("http://jena.apache.org/fuseki#name"))
            .Select(t => ((ILiteralNode)t.Object).Value.Trim('/'));
    }

    public string Rewrite(string query)
    {
        if (!query.Contains("text:query") && !query.Contains(TextNs + "query")) return query;
        var prefixes = Prefix.Matches(query).ToDictionary(m => m.Groups["p"].Value, m => m.Groups["iri"].Value);
        return Call.Replace(query, m =>
        {
            var vars = m.Groups["single"].Success ? [m.Groups["single"].Value]
                : m.Groups["vars"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string predicate, words;
            if (m.Groups["lit"].Success)
            {
                predicate = "<" + (_defaultPredicate ?? throw new TextQueryException("text:query without a property needs a configured default field")) + ">";
                words = m.Groups["lit"].Value;
            }
            else
            {
                var parts = Arg.Matches(m.Groups["args"].Value).Select(a => a.Value).ToList();
                if (parts.Count < 2) throw new TextQueryException("text:query needs (property \"query\")");
                predicate = parts[0];
                words = parts[1];
            }
            var full = predicate.StartsWith('<') ? predicate[1..^1]
                : prefixes.TryGetValue(predicate.Split(':')[0], out var ns) ? ns + predicate[(predicate.IndexOf(':') + 1)..]
                : throw new TextQueryException("Unknown prefix in " + predicate);
            if (_configured && !_fields.ContainsValue(full)) return "{ FILTER(false) }";
            var literal = vars.Length > 2 ? vars[2] : "?__text" + Interlocked.Increment(ref _next);
            var score = vars.Length > 1 ? $" BIND(1.0 AS {vars[1]})" : "";
            return $"{{ {vars[0]} <{full}> {literal} . FILTER({Condition(Unquote(words), literal)}){score} }}";
        });
    }

    private static string Unquote(string literal) =>
        Regex.Replace(literal[1..^1], @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "t" => "\t", var c => c });

    /// <summary>The Lucene query as a SPARQL condition: OR of AND-chains of word matches.</summary>
    private static string Condition(string lucene, string literal)
    {
        var terms = Regex.Matches(lucene, @"""[^""]*""|(?:\\.|[^\s\\])+").Select(t => t.Value).ToList();
        var chains = new List<List<string>> { new() };
        var and = false;
        foreach (var term in terms)
        {
            if (term == "AND") { and = true; continue; }
            if (term == "OR") { and = false; continue; }
            if (!and && chains[^1].Count > 0) chains.Add(new List<string>());
            chains[^1].Add($"REGEX(STR({literal}), \"{Sparql(Pattern(term))}\", \"i\")");
            and = false;
        }
        var alternatives = chains.Where(c => c.Count > 0).Select(c => "(" + string.Join(" && ", c) + ")").ToList();
        return alternatives.Count == 0 ? "false" : string.Join(" || ", alternatives);
    }

    private const string Word = @"[\p{L}\p{N}_]";
    private const string NotWord = @"[^\p{L}\p{N}_]";

    private static string Pattern(string term)
    {
        if (term.StartsWith('"'))
            return "(^|" + NotWord + ")" + string.Join(NotWord + "+", term.Trim('"').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape)) + "($|" + NotWord + ")";
        var plain = Regex.Replace(term, @"\\(.)", "$1");
        var prefix = plain.EndsWith('*');
        var body = string.Concat(plain.TrimEnd('*').Select(c => c == '*' ? Word + "*" : c == '?' ? Word : Regex.Escape(c.ToString())));
        return "(^|" + NotWord + ")" + body + (prefix ? "" : "($|" + NotWord + ")");
    }

    private static string Sparql(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
