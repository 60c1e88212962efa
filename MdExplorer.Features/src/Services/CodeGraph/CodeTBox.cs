/*
 * Builds an OWL vocabulary in Turtle text for the code graph from the tables above and from the
 * extractor's lists of node fields, relations, symbol kinds and confidences. Turtle() writes its
 * sections in a fixed order: prefixes, the ontology header, classes, datatype and object
 * properties, relations, then the allowed-value datatypes. Rows() feeds the property section: it
 * pairs each node type with its fields, drops relation fields, and takes each range from RangeOn
 * first, then Properties. Each call builds a new string, and only read-only tables are shared.
 */
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The TBox of the code graph of MdExplorer, written in OWL/Turtle: it says what a
/// code:Symbol is, what an Edge is, how they link, and which values a field may hold.
///
/// It is generated from the same places the extractor declares its symbol kinds, relations
/// and statuses (<see cref="CodeGraphSchema"/>): what a kind means is written once, and the
/// schema served to the model and the Turtle say it.
/// </summary>
public static class CodeTBox
{
    /// <summary>The classes, each with its rdfs:comment.</summary>
    public static readonly IReadOnlyDictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["File"] = "A source file read by a parser. One per file; its symbols point to it with code:inFile.",
        ["Symbol"] = "A named thing of the code (class, method, field, page control…) or, with kind \"external\", something used but declared outside the analysed code (a library type, a database table, a procedure): only its name is known, no file, no lines.",
        ["Parameter"] = "A parameter of a method, constructor or function, in order.",
        ["Edge"] = "A relation between two symbols, as a node of its own: where it is written " +
            "(path, line), how sure it is (confidence), and which rule made it. " +
            "The same relation is also a direct triple <source> code:<relation> <target>.",
        ["CallSite"] = "A FACT for enrichment rules, not a relation: a point of the code where a name is called" +
            " (or a property assigned, a constructor invoked) with string or type arguments.",
        ["StringArgument"] = "A string argument of a CallSite, shaped like a name (no spaces).",
        ["TypeArgument"] = "A type argument of a CallSite: X.class, typeof(X), GetType(X) " +
            "at its position, or a generic argument (position 1000, 1001…).",
        ["Annotation"] = "A FACT for registration rules: an annotation or attribute written on a symbol.",
        ["AnnotationArgument"] = "An argument of an Annotation: a string or a type.",
        ["RuleSet"] = "An enrichment rule applied to the graph: its edges point to it with code:rule.",
        ["LinkDescription"] = "The answer to a rule's «describe» question for one linked point (path, line).",
        ["DescriptionSet"] = "The descriptions written for one source file (by the LLM or by hand).",
        ["Description"] = "What a symbol is for, in words: summary, what it returns, remarks.",
        ["ParameterDescription"] = "What one parameter of a symbol is for.",
        ["FileDescription"] = "What a file is for.",
        ["CallResolution"] = "The LLM's choice among the candidates of an ambiguous call: the edge chosen and those rejected.",
    };

    /// <summary>
    /// The properties: (range, what it means). The range is either an XSD datatype
    /// (string, integer, boolean, dateTime) or one of the class names above.
    /// </summary>
    private static readonly Dictionary<string, (string Range, string Comment)> Properties = new(StringComparer.Ordinal)
    {
        ["path"] = ("string", "logical path of the source file (program/…, @alias/…), the same on every machine"),
        ["language"] = ("string", "language id (csharp, visualbasic, java, typescript, or a package of .mde-languages/); on an external symbol, the language of a script that names it"),
        ["contentHash"] = ("string", "hash of the source file when it was read"),
        ["extractor"] = ("string", "the parser that read the file"),
        ["extractorVersion"] = ("string", "version of that parser: it rises when the parser records more or differently"),
        ["parsedAt"] = ("dateTime", "when the file was read"),
        ["schema"] = ("integer", "version of the script format"),
        ["symbolCount"] = ("integer", "symbols declared in the file, externals excluded"),
        ["project"] = ("string", "logical path of the project file the source belongs to: the nearest project file going up the folders (.vbproj/.csproj for VB and C#, pom.xml/build.gradle, package.json, pyproject.toml); empty = none above the file; absent = not recorded yet (extract the structure again)"),

        ["kind"] = ("string", "what the symbol is: one of code:SymbolKind"),
        ["name"] = ("string", "simple name"),
        ["qualifiedName"] = ("string", "full name: namespace and type for C#/VB/Java " +
            "(with parameter types for methods), file:name for declarative languages; for an external, the name as written"),
        ["inFile"] = ("File", "the file that declares the symbol (not on externals)"),

        ["isStatic"] = ("boolean", "static member; in VB also a member of a Module"),
        ["isAsync"] = ("boolean", "async method"),

        ["lineStart"] = ("integer", "first line of the declaration"),
        ["lineEnd"] = ("integer", "last line of the declaration"),
        ["signature"] = ("string", "the declaration as a reader would write it"),
        ["returnType"] = ("string", "return type (or type of a field/property) as displayed"),
        ["returnTypeName"] = ("string", "return type as a qualified name, when it resolves: for registration rules"),
        ["visibility"] = ("string", "public, private, protected, internal…"),
        ["parent"] = ("Symbol", "the symbol that contains this one (the type of a member, the module of a function)"),
        ["signatureHash"] = ("string", "hash of the signature: a description written for another signature is stale"),
        ["bodyHash"] = ("string", "hash of the body: tells whether the code changed since it was described"),
        ["trivial"] = ("string", "the body is a trivial shape (getter, setter, delegation): not worth describing"),
        ["trivialOf"] = ("string", "what the trivial body returns or delegates to"),
        ["guard"] = ("string", "the condition under which the control or the edge exists: a page directive, " +
            "or for an edge to the database the value a variable or a parameter must hold — " +
            "name = \"PKG.X\" (1 of 3), Run(name = \"PKG.X\"), when the caller passes CommandType.StoredProcedure; " +
            "on an edge to the node ? it says why the name cannot be known"),
        ["comment"] = ("string", "the comments the source carries for the symbol, as written (its declaration line, " +
            "the lines above it, the header of its file): what the author says it is for — " +
            "not a description written afterwards (that is a Description)"),

        ["parameterOf"] = ("Symbol", "the symbol the parameter belongs to"),
        ["position"] = ("integer", "position from 0 (a generic type argument: 1000 + its position)"),
        ["direction"] = ("string", "in, out, ref"),
        ["isNullable"] = ("boolean", "the parameter accepts null"),
        ["type"] = ("string", "the parameter's type as displayed"),
        ["defaultValue"] = ("string", "default value, when optional"),

        ["source"] = ("Symbol", "where the relation starts"),
        ["target"] = ("Symbol", "where the relation ends"),
        ["relation"] = ("string", "the relation's name: one of code:Relation"),
        ["relationIri"] = ("Property", "the same relation as the IRI of its property (code:calls…)"),
        ["confidence"] = ("string", "how sure: one of code:Confidence"),
        ["line"] = ("integer", "the line where it is written"),
        ["rule"] = ("RuleSet", "the enrichment rule that made it"),
        ["written"] = ("string", "the reference as written in the source (kind:name), kept to link it again when the target is analysed later"),

        ["ruleId"] = ("string", "id of the rule, as in code_rules"),
        ["description"] = ("string", "what the rule does, or what a parameter is for"),

        ["writtenBy"] = ("string", "who wrote it (an LLM engine, a person, MarkAgent)"),
        ["writtenAt"] = ("dateTime", "when"),
        ["caller"] = ("Symbol", "the symbol that contains the point"),
        ["callee"] = ("string", "the name called, as written; the property name for an assignment, the type name for a constructor"),
        ["ordinal"] = ("integer", "order among the points (or annotations) of the same symbol and line"),
        ["argumentCount"] = ("integer", "how many arguments the call has"),
        ["receiver"] = ("string", "what is written before the dot"),
        ["receiverSite"] = ("CallSite", "the recorded call further down the receiver chain (bind(X).to(Y): to → bind)"),
        ["calleeType"] = ("string", "the class of the method called, resolved by the compiler (C#, Visual Basic); absent if it does not resolve"),
        ["argumentOf"] = ("CallSite", "the point (or annotation) the argument belongs to"),

        ["value"] = ("string", "the string"),
        ["fileName"] = ("string", "only the file name the string ends with, when the whole path is not known (MapPath, configuration + \\name.xml)"),
        ["typeName"] = ("string", "the type as a qualified name, resolved through the imports"),
        ["annotationOf"] = ("Symbol", "the annotated symbol"),
        ["element"] = ("string", "name of the annotation's element (value when positional)"),

        ["summary"] = ("string", "one or two sentences: what it is for"),
        ["factHash"] = ("string", "hash of the fact described: a changed fact makes the description stale"),
        ["promptVersion"] = ("string", "version of the prompt that produced the description"),

        ["describes"] = ("Symbol", "what is described"),
        ["returnsDescription"] = ("string", "what the method returns"),
        ["remarks"] = ("string", "what a reader must know beyond the summary"),
        ["contextHash"] = ("string", "hash of the callees' descriptions used as context"),

        ["parameterName"] = ("string", "name of the described parameter"),

        ["chooses"] = ("Edge", "the candidate edge the LLM chose"),
        ["rejects"] = ("Edge", "a candidate edge the LLM rejected"),
    };

    /// <summary>The exceptions to the ranges above: a field whose range depends on the node type that carries it.</summary>
    private static readonly Dictionary<string, string> RangeOn = new(StringComparer.Ordinal)
    {
        ["AnnotationArgument.argumentOf"] = "Annotation",
        ["FileDescription.describes"] = "File",
    };

    /// <summary>
    /// The properties the extractors write, one row per (node type, field): what they are
    /// called and of what type. Relations are left out; a field without a property here has
    /// no range (null).
    /// </summary>
    internal static IEnumerable<(string NodeType, string Field, string? Range)> Rows()
        => CodeScriptTurtle.Allowed
            .SelectMany(c => c.Value, (c, p) => (c, p))
            .Where(a => !CodeScriptParser.Relations.Contains(a.p))
            .Select(a => (a.c.Key, a.p, Range: RangeOn.TryGetValue(a.c.Key + "." + a.p, out var on) ? on
                : Properties.TryGetValue(a.p, out var type) ? type.Range : null));

    /// <summary>
    /// The same IRI is the code: prefix and, with a trailing '#' removed, the ontology's own IRI.
    /// </summary>
    private const string VocabNamespace = CodeOntology.Namespace;
    /// <summary>
    /// Written as owl:versionInfo in the ontology header.
    /// </summary>
    private const int VocabVersion = 3;

    /// <summary>
    /// Output lines end in "\n" rather than Environment.NewLine, so the text is identical on every
    /// platform.
    /// </summary>
    public static string Turtle()
    {
        var sb = new StringBuilder();
        // The code: prefix must come first, because every later line writes its terms as
        // code:Name.
        sb.Append("@prefix code: <").Append(VocabNamespace).Append("> .\n")
          .Append("@prefix owl: <http://www.w3.org/2002/07/owl#> .\n")
          .Append("@prefix rdfs: <http://www.w3.org/2000/01/rdf-schema#> .\n")
          .Append("@prefix xsd: <http://www.w3.org/2001/XMLSchema#> .\n\n");

        // TrimEnd turns a hash namespace such as …/code# into the ontology IRI …/code. The version
        // number goes in as a quoted literal, not as a typed integer.
        sb.Append("<").Append(VocabNamespace.TrimEnd('#')).Append("> a owl:Ontology ; owl:versionInfo \"")
          .Append(VocabVersion).Append("\" ;\n  rdfs:comment \"The code graph of MdExplorer. Every parser (Roslyn for C# and Visual Basic, " +
            "tree-sitter, the declarative language packages) writes these same nodes; what differs per language is which kinds and relations it produces.\" .\n\n");

        // The classes are written in the order the Classes dictionary enumerates them. Each
        // class's comment passes through Lit, so quotes inside it cannot end the literal early.
        sb.Append("# ---- classes\n");
        foreach (var (cls, comment) in Classes)
            sb.Append($"code:{cls} a owl:Class ; rdfs:comment {Lit(comment)} .\n");

        // A field carried by several node types becomes one property whose domain is the union of
        // those types.
        sb.Append("\n# ---- properties (domain = the classes that carry it)\n");
        // Grouping by field name merges the rows of every node type that carries that field. The
        // ordinal sort keeps the property order stable whatever order Allowed yields.
        foreach (var grp in Rows().GroupBy(r => r.Field, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Distinct ranges per field: "describes" gives Symbol from Description and File from
            // FileDescription through RangeOn, so two ranges.
            var ranges = grp.Select(r => r.Range).Distinct(StringComparer.Ordinal).ToList();
            // An object property needs every range to be a class in Classes or "Property". For
            // argumentOf, CallSite and Annotation are both classes, so it is object-valued. A
            // datatype range such as "string" on any row makes it a datatype property.
            var objectProperty = ranges.All(r => r is not null && (Classes.ContainsKey(r) || r == "Property"));
            // The choice decides whether RDF tools expect an IRI or a literal as the property's
            // value.
            sb.Append($"code:{grp.Key} a {(objectProperty ? "owl:ObjectProperty" : "owl:DatatypeProperty")} ; ");
            // Union removes duplicate node types, so a field carried by only one type gets a plain
            // code:Type domain.
            sb.Append("rdfs:domain ").Append(Union(grp.Select(r => "code:" + r.NodeType))).Append(" ; ");
            // RangeIri maps each distinct range: "integer" becomes xsd:integer, "Property" becomes
            // owl:ObjectProperty, and a class name becomes code:Class. The argumentOf example
            // gives [ owl:unionOf ( code:CallSite code:Annotation ) ].
            sb.Append("rdfs:range ").Append(Union(ranges.Select(RangeIri))).Append(" ; ");
            // The comment is looked up by field name alone, so each field of Allowed must have an
            // entry in Properties, or the indexer throws KeyNotFoundException.
            sb.Append("rdfs:comment ").Append(Lit(Properties[grp.Key].Comment)).Append(" .\n");
        }

        // Relations were left out of Rows(), so they are declared only here, as Symbol-to-Symbol
        // properties.
        sb.Append("\n# ---- relations between symbols: <source> code:<relation> <target>, " +
                  "and a code:Edge with the details\n");
        // Every relation is declared as a subproperty of code:Relation, so one query on
        // code:Relation matches them all. Its rdfs:comment comes from CodeGraphSchema.Relations by
        // the same name.
        foreach (var rel in CodeScriptParser.Relations)
            sb.Append($"code:{rel} a owl:ObjectProperty ; rdfs:subPropertyOf code:Relation ; ")
              .Append($"rdfs:domain code:Symbol ; rdfs:range code:Symbol ; " +
                      $"rdfs:comment {Lit(CodeGraphSchema.Relations[rel])} .\n");

        // Definitions reach the output only as # lines, while the RDF carries just the value
        // names.
        sb.Append("\n# ---- allowed values\n");
        // The kinds come in the parser's order and are paired with their definitions from
        // CodeGraphSchema.
        Values(sb, "SymbolKind", "kind",
            CodeScriptParser.SymbolKinds.Select(k => (k, CodeGraphSchema.SymbolKinds[k])));
        // Confidences are taken straight from the schema's pairs, without a parser list.
        Values(sb, "Confidence", "confidence", from c in CodeGraphSchema.Confidences select (c.Key, c.Value));
        // The whole vocabulary comes back as one string, and no state is kept between calls.
        return sb.ToString();
    }

    /// <summary>A datatype, and which name each value has (the names, not the definitions, are the RDF part).</summary>
    private static void Values(StringBuilder sb, string name, string property, IEnumerable<(string Value, string Definition)> values)
    {
        // owl:oneOf lists the quoted value names, which restricts code:kind or code:confidence to
        // exactly those strings.
        sb.Append($"code:{name} a rdfs:Datatype ; rdfs:comment \"values of code:{property}\" ; ")
          .Append($"owl:oneOf ( {string.Join(" ", values.Select(v => Lit(v.Value)))} ) .\n");
        // This second pass enumerates values again, so a lazy query given as values runs twice.
        // The definitions are written raw after "#", with no escaping.
        foreach (var (value, definition) in values)
            sb.Append("#   ").Append(value).Append(" = ").Append(definition).Append('\n');
    }

    /// <summary>
    /// Only the four XSD names in Properties are treated as datatypes. Every other range becomes a
    /// code: term, apart from "Property", which maps to owl:ObjectProperty.
    /// </summary>
    private static string RangeIri(string range) => range switch
    {
        "string" or "integer" or "boolean" or "dateTime" => "xsd:" + range,
        "Property" => "owl:ObjectProperty",
        _ => "code:" + range,
    };

    /// <summary>
    /// A list of one distinct item gives the item bare. Several give an anonymous owl:unionOf
    /// class, for example [ owl:unionOf ( code:A code:B ) ].
    /// </summary>
    private static string Union(IEnumerable<string> items)
    {
        // Distinct keeps the first-seen order, so the union lists its members in input order.
        var distinct = items.Distinct(StringComparer.Ordinal).ToList();
        // Every group from Turtle() has at least one row, so the bare branch covers single-type
        // fields.
        return distinct.Count == 1
            ? distinct[0]
            : "[ owl:unionOf ( " + string.Join(" ", distinct) + " ) ]";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote is
    /// not doubled again. For example, a"b\c becomes "a\"b\\c".
    /// </summary>
    private static string Lit(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
