// Stand-in for VDS.RDF.Shacl (dotNetRDF's SHACL engine, not served): the members the program calls,
// ShapesGraph(shapes).Validate(data) and its report, checking on dotNetRdf.Core the SHACL Core constraints
// that shapes commonly use: targets (node, class, implicit class, subjects of, objects of), property paths,
// sh:property, min/max count, datatype, class, node kind, pattern, in, min/max inclusive/exclusive and
// min/max length, with sh:severity and sh:message.
using System.Globalization;
using System.Text.RegularExpressions;
using VDS.RDF.Nodes;
using VDS.RDF.Query;

namespace VDS.RDF.Shacl;

/// A graph of SHACL shapes that validates data graphs.
public sealed class ShapesGraph
{
    internal const string Sh = "http://www.w3.org/ns/shacl#";
    const string Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    const string Xsd = "http://www.w3.org/2001/XMLSchema#";
    internal static INode Iri(string iri) => new UriNode(new Uri(iri));
    static readonly INode Type = Iri(Rdf + "type"), SubClassOf = Iri("http://www.w3.org/2000/01/rdf-schema#subClassOf");
    static readonly INode RdfsClass = Iri("http://www.w3.org/2000/01/rdf-schema#Class");
    static readonly string[] TargetKinds = ["targetNode", "targetClass", "targetSubjectsOf", "targetObjectsOf"];
    static readonly SparqlNodeComparer Comparer = new(CultureInfo.InvariantCulture, CompareOptions.Ordinal);

    readonly IGraph _shapes;

    public ShapesGraph(IGraph shapes) => _shapes = shapes;

    /// Every shape with targets, checked on each of its focus nodes in <paramref name="data"/>.
    public Report Validate(IGraph data)
    {
        var results = new List<Result>();
        var targeted = TargetKinds.SelectMany(k => _shapes.GetTriplesWithPredicate(Iri(Sh + k)).Select(t => t.Subject))
            .Concat(_shapes.GetTriplesWithPredicateObject(Type, RdfsClass).Select(t => t.Subject)
                .Where(s => _shapes.ContainsTriple(new Triple(s, Type, Iri(Sh + "NodeShape"))) || _shapes.ContainsTriple(new Triple(s, Type, Iri(Sh + "PropertyShape")))))
            .Distinct();
        foreach (var shape in targeted)
            foreach (var focus in FocusNodes(shape, data))
                Check(shape, focus, data, results);
        return new Report(results);
    }

    IEnumerable<INode> Objects(INode subject, string name) =>
        _shapes.GetTriplesWithSubjectPredicate(subject, Iri(Sh + name)).Select(t => t.Object);

    INode? Object(INode subject, string name) => Objects(subject, name).FirstOrDefault();

    IEnumerable<INode> FocusNodes(INode shape, IGraph data)
    {
        var classes = Objects(shape, "targetClass").ToList();
        if (_shapes.ContainsTriple(new Triple(shape, Type, RdfsClass))) classes.Add(shape);
        return Objects(shape, "targetNode")
            .Concat(classes.SelectMany(c => data.GetTriplesWithPredicate(Type).Where(t => IsSubClass(t.Object, c, data)).Select(t => t.Subject)))
            .Concat(Objects(shape, "targetSubjectsOf").SelectMany(p => data.GetTriplesWithPredicate(p).Select(t => t.Subject)))
            .Concat(Objects(shape, "targetObjectsOf").SelectMany(p => data.GetTriplesWithPredicate(p).Select(t => t.Object)))
            .Distinct();
    }

    /// <paramref name="type"/> is <paramref name="of"/> or reaches it through rdfs:subClassOf in the data.
    static bool IsSubClass(INode type, INode of, IGraph data)
    {
        var seen = new HashSet<INode>();
        var todo = new Stack<INode>([type]);
        while (todo.Count > 0)
        {
            var next = todo.Pop();
            if (next.Equals(of)) return true;
            if (seen.Add(next))
                foreach (var t in data.GetTriplesWithSubjectPredicate(next, SubClassOf)) todo.Push(t.Object);
        }
        return false;
    }

    static bool IsInstance(INode node, INode of, IGraph data) =>
        data.GetTriplesWithSubjectPredicate(node, Type).Any(t => IsSubClass(t.Object, of, data));

    /// One shape on one focus node: its value nodes are the path's values, or the focus node itself.
    void Check(INode shape, INode focus, IGraph data, List<Result> results)
    {
        var pathNode = Object(shape, "path");
        var path = pathNode is null ? null : new ShaclPath(_shapes, pathNode);
        var values = path is null ? [focus] : path.Values(focus, data).Distinct().ToList();
        var severity = Object(shape, "severity") ?? Iri(Sh + "Violation");
        var message = Objects(shape, "message").OfType<ILiteralNode>().FirstOrDefault();

        void Fail(INode? value, string text) => results.Add(new Result
        {
            FocusNode = focus, ResultPath = path, ResultValue = value, SourceShape = shape, Severity = severity,
            Message = message ?? new LiteralNode(text, false)
        });
        void Each(Func<INode, bool> holds, Func<INode, string> text)
        {
            foreach (var value in values.Where(v => !holds(v))) Fail(value, text(value));
        }

        foreach (var constraint in _shapes.GetTriplesWithSubject(shape).ToList())
        {
            if (constraint.Predicate is not IUriNode { Uri: var uri } || !uri.AbsoluteUri.StartsWith(Sh, StringComparison.Ordinal)) continue;
            var o = constraint.Object;
            // Any other sh: predicate matches no case and is passed over, so a shape using it can
            // conform here. That includes sh:hasValue, sh:node, sh:and, sh:or, sh:not, sh:closed,
            // sh:languageIn and sh:deactivated, all of which the SHACL Core that dotNetRDF
            // implements does check.
            switch (uri.AbsoluteUri[Sh.Length..])
            {
                case "property":
                    // The nested shape is given this shape's focus node. That matches SHACL for a
                    // node shape, but when this shape has sh:path, SHACL runs sh:property on each
                    // value node instead.
                    Check(o, focus, data, results);
                    break;
                case "minCount" when values.Count < Number(o):
                    Fail(null, $"Less than {Number(o)} values ({values.Count})");
                    break;
                case "maxCount" when values.Count > Number(o):
                    Fail(null, $"More than {Number(o)} values ({values.Count})");
                    break;
                case "datatype":
                    Each(v => v is ILiteralNode literal && DatatypeOf(literal) == ((IUriNode)o).Uri.AbsoluteUri && WellFormed(literal),
                        v => $"Value does not have datatype {Text(o)}");
                    break;
                case "class":
                    Each(v => IsInstance(v, o, data), v => $"Value is not an instance of {Text(o)}");
                    break;
                case "nodeKind":
                    Each(v => ((IUriNode)o).Uri.AbsoluteUri[Sh.Length..].Contains(v.NodeType switch
                    {
                        NodeType.Uri => "IRI", NodeType.Blank => "BlankNode", NodeType.Literal => "Literal", _ => "-"
                    }), v => $"Value is not of node kind {Text(o)}");
                    break;
                case "pattern":
                    var regex = new Regex(((ILiteralNode)o).Value, Flags(Object(shape, "flags")));
                    Each(v => v is not IBlankNode && regex.IsMatch(Text(v)), v => $"Value does not match pattern \"{((ILiteralNode)o).Value}\"");
                    break;
                case "in":
                    var members = _shapes.GetListItems(o).ToList();
                    Each(members.Contains, v => "Value is not in the list of allowed values");
                    break;
                case "minInclusive":
                    Each(v => Comparer.TryCompare(v, o, out var c) && c >= 0, v => $"Value is not >= {Text(o)}");
                    break;
                case "maxInclusive":
                    Each(v => Comparer.TryCompare(v, o, out var c) && c <= 0, v => $"Value is not <= {Text(o)}");
                    break;
                case "minExclusive":
                    Each(v => Comparer.TryCompare(v, o, out var c) && c > 0, v => $"Value is not > {Text(o)}");
                    break;
                case "maxExclusive":
                    Each(v => Comparer.TryCompare(v, o, out var c) && c < 0, v => $"Value is not < {Text(o)}");
                    break;
                case "minLength":
                    Each(v => v is not IBlankNode && Text(v).Length >= Number(o), v => $"Value has less than {Number(o)} characters");
                    break;
                case "maxLength":
                    Each(v => v is not IBlankNode && Text(v).Length <= Number(o), v => $"Value has more than {Number(o)} characters");
                    break;
            }
        }
    }

    static int Number(INode node) => (int)node.AsValuedNode().AsInteger();

    static string Text(INode node) => node switch
    {
        ILiteralNode literal => literal.Value,
        IUriNode iri => iri.Uri.AbsoluteUri,
        _ => node.ToString()
    };


    static string DatatypeOf(ILiteralNode literal) =>
        literal.DataType?.AbsoluteUri ?? (string.IsNullOrEmpty(literal.Language) ? Xsd + "string" : Rdf + "langString");

    /// The XML Schema types whose values dotNetRDF reads (any other lexical form is taken as it is).
    static readonly HashSet<string> ReadTypes = new[]
    {
        "integer", "int", "long", "short", "byte", "nonNegativeInteger", "nonPositiveInteger", "negativeInteger",
        "positiveInteger", "unsignedInt", "unsignedLong", "unsignedShort", "unsignedByte", "decimal", "float",
        "double", "boolean", "date", "dateTime", "duration"
    }.Select(t => Xsd + t).ToHashSet();

    /// A literal of a type that dotNetRDF reads is ill-formed when it reads as a plain string.
    static bool WellFormed(ILiteralNode literal) =>
        !ReadTypes.Contains(DatatypeOf(literal)) || literal.AsValuedNode() is not StringNode;

    static RegexOptions Flags(INode? flags)
    {
        var options = RegexOptions.None;
        foreach (var flag in (flags as ILiteralNode)?.Value ?? "")
            options |= flag switch
            {
                'i' => RegexOptions.IgnoreCase, 'm' => RegexOptions.Multiline, 's' => RegexOptions.Singleline,
                'x' => RegexOptions.IgnorePatternWhitespace, _ => RegexOptions.None
            };
        return options;
    }
}

/// A SHACL property path (an IRI, a sequence, or sh:inversePath, sh:alternativePath, sh:zeroOrMorePath,
/// sh:oneOrMorePath, sh:zeroOrOnePath), written in SPARQL's path syntax.
public sealed class ShaclPath
{
    readonly IGraph _shapes;
    readonly INode _node;

    internal ShaclPath(IGraph shapes, INode node) => (_shapes, _node) = (shapes, node);

    internal IEnumerable<INode> Values(INode focus, IGraph data) => Step(_node, [focus], data, inverse: false);

    INode? Part(INode node, string name) =>
        _shapes.GetTriplesWithSubjectPredicate(node, ShapesGraph.Iri(ShapesGraph.Sh + name)).Select(t => t.Object).FirstOrDefault();

    bool IsList(INode node) => node is IBlankNode && _shapes.GetTriplesWithSubjectPredicate(node, ShapesGraph.Iri("http://www.w3.org/1999/02/22-rdf-syntax-ns#first")).Any();

    HashSet<INode> Step(INode path, IEnumerable<INode> from, IGraph data, bool inverse)
    {
        var start = from.ToHashSet();
        if (path is IUriNode)
            return start.SelectMany(n => inverse
                ? data.GetTriplesWithPredicateObject(path, n).Select(t => t.Subject)
                : data.GetTriplesWithSubjectPredicate(n, path).Select(t => t.Object)).ToHashSet();
        if (IsList(path))
        {
            var steps = _shapes.GetListItems(path).ToList();
            if (inverse) steps.Reverse();
            return steps.Aggregate(start, (nodes, step) => Step(step, nodes, data, inverse));
        }
        if (Part(path, "inversePath") is { } inner) return Step(inner, start, data, !inverse);
        if (Part(path, "alternativePath") is { } choices)
            return _shapes.GetListItems(choices).SelectMany(c => Step(c, start, data, inverse)).ToHashSet();
        if (Part(path, "zeroOrOnePath") is { } optional) return [.. start, .. Step(optional, start, data, inverse)];
        var repeated = Part(path, "zeroOrMorePath") ?? Part(path, "oneOrMorePath");
        if (repeated is null) return [];
        var reached = Part(path, "zeroOrMorePath") is null ? new HashSet<INode>() : new HashSet<INode>(start);
        for (var frontier = start; frontier.Count > 0;)
            frontier = Step(repeated, frontier, data, inverse).Where(reached.Add).ToHashSet();
        return reached;
    }

    public override string ToString() => Write(_node);

    string Write(INode path)
    {
        if (path is IUriNode iri) return $"<{iri.Uri.AbsoluteUri}>";
        if (IsList(path)) return "(" + string.Join("/", _shapes.GetListItems(path).Select(Write)) + ")";
        if (Part(path, "inversePath") is { } inner) return "^" + Write(inner);
        if (Part(path, "alternativePath") is { } choices) return "(" + string.Join("|", _shapes.GetListItems(choices).Select(Write)) + ")";
        if (Part(path, "zeroOrMorePath") is { } any) return Write(any) + "*";
        if (Part(path, "oneOrMorePath") is { } some) return Write(some) + "+";
        if (Part(path, "zeroOrOnePath") is { } optional) return Write(optional) + "?";
        return path.ToString();
    }
}

/// The outcome of a validation: it conforms when no shape gave a result.
public sealed class Report(IReadOnlyList<Result> results)
{
    public bool Conforms => Results.Count == 0;
    public IReadOnlyList<Result> Results { get; } = results;
}

/// One validation result, as sh:ValidationResult describes it.
public sealed class Result
{
    public INode FocusNode { get; init; }
    public ShaclPath? ResultPath { get; init; }
    public INode? ResultValue { get; init; }
    public INode SourceShape { get; init; }
    public INode Severity { get; init; }
    public ILiteralNode? Message { get; init; }
}
