/*
 * Converts a CodeScript to Turtle text and back; the text's first line holds a JSON header behind
 * a fixed marker. Write serializes the header, emits the code: prefix, then hands triple output to
 * CodeTripleWriter according to the header kind. Read parses that header line first and rejects
 * any schema other than 3, loads the rest with dotNetRdf's TurtleParser, and groups triples into
 * Node objects per subject. It then checks each class and predicate against Allowed, sorts nodes
 * back into text order, and builds the script in ReadAst, ReadRule or ReadDoc. Every format
 * problem is raised as CodeScriptFormatException with the script path and a line (0 when the line
 * is unknown).
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Converte uno <see cref="CodeScript"/> in Turtle e viceversa.
///
/// <para>La lettura usa il parser Turtle di <c>dotNetRdf</c>. L'intestazione <c># mde-code-script:</c> la scrive qui il codice,
/// come prima riga del file.</para>
///
/// <para>Sono ammesse solo triple dell'ontologia <c>mde-code</c>: un IRI fuori da quell'ontologia, un predicato ignoto, un nodo
/// senza classe fanno fallire il caricamento.</para>
/// </summary>
public static class CodeScriptTurtle
{
    /// <summary>
    /// The trailing space is part of the marker; IsTurtle and ParseHeaderLine match it ordinally,
    /// so a line written without that space is not recognized as a header.
    /// </summary>
    public const string HeaderMarker = "# mde-code-script: ";

    /// <summary>
    /// The anonymous objects in HeaderOf already use lowercase names, so the camel-case policy
    /// leaves them unchanged; null members such as a missing writtenBy are dropped from the header
    /// line instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // `/`, `:`, `.`, accenti restano letterali: l'intestazione deve restare leggibile a colpo d'occhio.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The Turtle keyword "a" expands to this IRI, which Read compares against the predicate's
    /// OriginalString to find class triples.
    /// </summary>
    private const string RdfType = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";

    /// <summary>
    /// Every accepted class and predicate IRI must start with this namespace; Read strips it with
    /// Ns.Length to get the local name, for example the namespace followed by Symbol gives
    /// "Symbol".
    /// </summary>
    private static readonly string Ns = CodeOntology.Namespace;

    /// <summary>
    /// Le proprietà ammesse per ogni classe.
    /// </summary>
    internal static readonly Dictionary<string, HashSet<string>> Allowed = new(StringComparer.Ordinal)
    {
        ["File"] = Set("path", "language", "contentHash", "extractor", "extractorVersion", "parsedAt", "schema", "symbolCount", "project"),
        ["Symbol"] = Set(new[]
        {
            "kind", "name", "qualifiedName", "language", "inFile", "path", "isStatic", "isAsync", "lineStart", "lineEnd", "signature", "returnType", "visibility", "parent", "signatureHash", "trivial", "trivialOf", "bodyHash",
            // Fatti opzionali per il commento semantico.
            "guard", "returnTypeName", "comment"
        }.Concat(CodeScriptParser.Relations).ToArray()),
        ["Parameter"] = Set("parameterOf", "position", "name", "direction", "isNullable", "type", "defaultValue"),
        ["Edge"] = Set("source", "target", "relation", "relationIri", "confidence", "path", "line", "rule", "guard", "written"),
        ["RuleSet"] = Set("ruleId", "description", "writtenBy", "writtenAt", "schema"),
        ["CallSite"] = Set("caller", "callee", "line", "ordinal", "argumentCount", "path", "receiver", "receiverSite", "calleeType"),
        ["StringArgument"] = Set("argumentOf", "position", "value", "fileName"),
        ["TypeArgument"] = Set("argumentOf", "position", "typeName", "confidence"),
        ["Annotation"] = Set("annotationOf", "ordinal", "name", "line", "path", "typeName"),
        ["AnnotationArgument"] = Set("argumentOf", "position", "element", "value", "typeName"),
        ["LinkDescription"] = Set("rule", "path", "line", "summary", "writtenBy", "writtenAt", "factHash", "promptVersion"),
        ["DescriptionSet"] = Set("path", "writtenBy", "writtenAt", "schema"),
        ["Description"] = Set("describes", "summary", "writtenBy", "writtenAt", "returnsDescription", "remarks", "signatureHash", "bodyHash", "contextHash", "promptVersion"),
        ["ParameterDescription"] = Set("describes", "parameterName", "description"),
        ["FileDescription"] = Set("describes", "summary", "writtenBy", "writtenAt"),
        ["CallResolution"] = Set("source", "target", "chooses", "rejects", "line")
    };

    /// <summary>
    /// Vero se il contenuto comincia con l'intestazione del formato.
    /// </summary>
    public static bool IsTurtle(string content) => content != null && content.StartsWith(HeaderMarker, StringComparison.Ordinal);

    /// <summary>
    /// Requires script.Header. The header goes on the first line, the prefix comes next, and the
    /// body comes from the CodeTripleWriter method for the kind; any kind other than Ast or Rule is
    /// written as a doc file.
    /// </summary>
    public static string Write(CodeScript script)
    {
        // Fails before anything is built, so a script without a header never produces partial
        // text.
        var header = script.Header ?? throw new ArgumentException(UiText.Say("Header mancante", "Header missing"), nameof(script));
        var sb = new StringBuilder();
        // HeaderJson does not ask for indentation, so the JSON stays on one line;
        // ReadHeaderFromContent cuts the header at the first '\n', and a multi-line header could
        // not be read back.
        sb.Append(HeaderMarker).Append(JsonSerializer.Serialize(HeaderOf(header), HeaderJson)).Append('\n');
        // Declaring the prefix lets the triple writers use code: names; the header above starts
        // with '#', so the Turtle parser reads it as a comment.
        sb.Append("@prefix code: <").Append(Ns).Append("> .\n\n");

        if (header.Kind == CodeScriptKind.Ast)
        {
            CodeTripleWriter.AppendAstTriples(sb, script, null);
        }
        else if (header.Kind == CodeScriptKind.Rule)
        {
            CodeTripleWriter.AppendRuleTriples(sb, script, null);
        }
        else
        {
            CodeTripleWriter.AppendDocTriples(sb, script, null);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Always writes schema 3, the only value Read accepts. Non-Ast kinds carry the kind name and
    /// the writtenBy/writtenAt fields; Ast carries language, hash, extractor fields and
    /// generatedAt. ParseHeaderLine maps only "doc" and "rule" to their kinds and reads any other
    /// kind string as Ast.
    /// </summary>
    private static object HeaderOf(CodeScriptHeader h)
    {
        if (h.Kind != CodeScriptKind.Ast)
        {
            return new { schema = 3, kind = CodeGraphPaths.KindName(h.Kind), source = h.Source, writtenBy = h.WrittenBy, writtenAt = h.WrittenAt };
        }

        return new { schema = 3, kind = "ast", source = h.Source, language = h.Language, sourceHash = h.SourceHash, extractor = h.Extractor, extractorVersion = h.ExtractorVersion, generatedAt = h.GeneratedAt };
    }

    /// <summary>
    /// Solo l'intestazione, dalla prima riga del file.
    /// null se il file non esiste o non ha un'intestazione leggibile.
    /// </summary>
    public static CodeScriptHeader ReadHeaderLine(string scriptPath)
    {
        // A missing file gives null rather than an exception, matching the unreadable-header case.
        if (!File.Exists(scriptPath))
        {
            return null;
        }

        string first;
        // Only the first line is read, so checking a header does not load or parse the Turtle
        // body.
        using (var reader = new StreamReader(scriptPath))
        {
            first = reader.ReadLine();
        }

        return ParseHeaderLine(first);
    }

    /// <summary>
    /// Accepts the line with or without the marker. It gives null for a blank line or malformed
    /// JSON, so callers can tell that no header is present without catching exceptions.
    /// </summary>
    public static CodeScriptHeader ParseHeaderLine(string first)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return null;
        }

        // Without the marker the whole line is taken as JSON, so a bare line like {"schema":3}
        // also parses.
        var json = first.StartsWith(HeaderMarker, StringComparison.Ordinal) ? first.Substring(HeaderMarker.Length) : first;

        try
        {
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;

            // Only JSON strings count: a missing property, a number or a JSON null all give null
            // for that field.
            string S(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            // Schema falls back to 0 when it is absent or not a number, and Read then reports it
            // as retired. Kind maps "doc" and "rule" and defaults to Ast, so {"kind":"xyz"} reads
            // as Ast.
            return new CodeScriptHeader
            {
                Schema = root.TryGetProperty("schema", out var sc) && sc.ValueKind == JsonValueKind.Number ? sc.GetInt32() : 0,
                Kind = S("kind") switch { "doc" => CodeScriptKind.Doc, "rule" => CodeScriptKind.Rule, _ => CodeScriptKind.Ast },
                Source = S("source"),
                Language = S("language"),
                SourceHash = S("sourceHash"),
                Extractor = S("extractor"),
                ExtractorVersion = S("extractorVersion"),
                GeneratedAt = S("generatedAt"),
                WrittenBy = S("writtenBy"),
                WrittenAt = S("writtenAt")
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The ordinal comparer makes class and predicate names case-sensitive, so code:Path would not
    /// match "path".
    /// </summary>
    private static HashSet<string> Set(params string[] names) => new(names, StringComparer.Ordinal);

    // -------------------------------------------------------------------------
    // Lettura — Turtle → script

    public static CodeScript Read(string content, string scriptPath)
    {
        // The header is parsed before the Turtle body, so the schema check and the choice of
        // reader do not depend on the body parsing.
        var header = ReadHeaderFromContent(content, scriptPath);

        if (header.Schema != 3)
        {
            throw new CodeScriptFormatException(scriptPath, 1, header.Schema > 3
                ? UiText.Say($"schema {header.Schema} più nuovo di quello che questo MdExplorer sa leggere (3). Aggiorna MdExplorer.", $"schema {header.Schema} is newer than this MdExplorer can read (3). Update MdExplorer.")
                : UiText.Say($"schema {header.Schema} ritirato (atteso 3): il file del grafo viene cancellato e rigenerato alla prossima analisi.", $"schema {header.Schema} is retired (expected 3): the graph file is deleted and regenerated at the next analysis."));
        }

        // The whole content, header line included, goes to the parser; the leading '#' makes the
        // header a Turtle comment.
        var graph = new Graph();
        try
        {
            new TurtleParser().Load(graph, new StringReader(content));
        }
        catch (RdfParseException ex)
        {
            // The parser's StartLine becomes the reported line, so Turtle syntax errors point at
            // the text.
            throw new CodeScriptFormatException(scriptPath, ex.StartLine, UiText.Say("Turtle non valido: ", "Invalid Turtle: ") + ex.Message);
        }

        // L'ordine dei soggetti nel testo: serve a rimettere i nodi nell'ordine del file.
        var order = SubjectOrder(content);

        // Nodes are keyed by the subject IRI exactly as the parser returns it, so two spellings of
        // one IRI become two nodes.
        var nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
        foreach (var t in graph.Triples)
        {
            // IriOf rejects blank nodes and literals as subjects, so every node has a named IRI.
            var subj = IriOf(t.Subject, scriptPath, "soggetto");
            if (!nodes.TryGetValue(subj, out var node))
            {
                nodes[subj] = node = new Node(subj);
            }

            var pred = IriOf(t.Predicate, scriptPath, "predicato");
            // A class triple must name a class from the namespace that Allowed lists; a second
            // rdf:type on the same subject overwrites the first, so only one class is kept.
            if (pred == RdfType)
            {
                var cls = IriOf(t.Object, scriptPath, "classe");
                if (!cls.StartsWith(Ns, StringComparison.Ordinal) || !Allowed.ContainsKey(cls[Ns.Length..]))
                {
                    throw new CodeScriptFormatException(scriptPath, 0, UiText.Say($"<{subj}>: classe <{cls}> sconosciuta al formato", $"<{subj}>: class <{cls}> unknown to the format"));
                }

                node.Class = cls[Ns.Length..];
            }
            else
            {
                // Any other predicate must be in the namespace; it is stored by local name with
                // its raw object, literal or IRI, which the Node accessors check later.
                if (!pred.StartsWith(Ns, StringComparison.Ordinal))
                {
                    throw new CodeScriptFormatException(scriptPath, 0, $"<{subj}>: predicato <{pred}> fuori dall'ontologia mde-code");
                }

                node.Add(pred[Ns.Length..], t.Object);
            }
        }

        // Un nodo senza classe che porta solo relazioni non è un nodo a sé: si scarta.
        if (header.Kind == CodeScriptKind.Ast || header.Kind == CodeScriptKind.Rule)
        {
            // ToList copies the orphan IRIs before removal, because removing from the dictionary
            // while enumerating its values would throw. For example a subject that appears only as
            // the subject of relation triples (names in CodeScriptParser.Relations) and has no
            // class is dropped; in doc files such nodes are kept and fail below.
            foreach (var orphan in nodes.Values.Where(kv => kv.Class == null && kv.Values.Keys.All(p => CodeScriptParser.Relations.Contains(p))).Select(kv => kv.Iri).ToList())
            {
                nodes.Remove(orphan);
            }
        }

        // After this loop every node has a class, and each of its predicates is listed in Allowed
        // for that class, so the readers below can look values up by name.
        foreach (var node in nodes.Values)
        {
            if (node.Class == null)
            {
                throw new CodeScriptFormatException(scriptPath, 0, UiText.Say($"<{node.Iri}>: nodo senza classe (manca «a code:…»)", $"<{node.Iri}>: node without a class («a code:…» missing)"));
            }

            foreach (var p in node.Values.Keys)
            {
                if (!Allowed[node.Class].Contains(p))
                {
                    throw new CodeScriptFormatException(scriptPath, 0, UiText.Say($"<{node.Iri}>: predicato code:{p} non ammesso su code:{node.Class}", $"<{node.Iri}>: predicate code:{p} not allowed on code:{node.Class}"));
                }
            }
        }

        // Nodes sort by the position of their subject line; IRIs SubjectOrder did not find go
        // last, and OrderBy is stable, so ties keep their relative order.
        var ordered = nodes.Values.OrderBy(n => order.TryGetValue(n.Iri, out var i) ? i : int.MaxValue).ToList();

        // Dispatch uses the same kind split as Write, so a file reads back with the reader that
        // matches how it was written.
        var script = new CodeScript();
        if (header.Kind == CodeScriptKind.Ast)
        {
            ReadAst(script, ordered, scriptPath);
        }
        else if (header.Kind == CodeScriptKind.Rule)
        {
            ReadRule(script, ordered, scriptPath);
        }
        else
        {
            ReadDoc(script, ordered, scriptPath);
        }
        return script;
    }

    /// <summary>
    /// Builds the Ast script in steps. The single File node gives the header; then come symbols,
    /// parameters and edges. Call sites are read before their string and type arguments, and
    /// annotations before their arguments, because the arguments are attached through the lookup
    /// maps those earlier loops fill.
    /// </summary>
    private static void ReadAst(CodeScript script, List<Node> nodes, string path)
    {
        // Zero or more than one File node both fail, with the count in the message.
        var file = Single(nodes, "File", path);
        // The header is rebuilt from the File node and replaces the header line's values; Schema
        // here comes from code:schema on the node, and every field except project is required.
        script.Header = new CodeScriptHeader
        {
            Schema = file.Int("schema", path), Kind = CodeScriptKind.Ast, Source = file.Str("path", path), Language = file.Str("language", path), SourceHash = file.Str("contentHash", path), Extractor = file.Str("extractor", path),
            ExtractorVersion = file.Str("extractorVersion", path),
            GeneratedAt = file.Str("parsedAt", path),
            Project = file.OptStr("project"),
        };

        foreach (var n in nodes.Where(n => n.Class == "Symbol"))
        {
            // OptIri gives null when parent is absent, repeated or a literal, so a symbol without
            // a parent does not fail.
            var parent = n.OptIri("parent");
            // The kind must be one of CodeScriptParser.SymbolKinds; it also decides below whether
            // the symbol's language is kept.
            var kind = n.Enum("kind", CodeScriptParser.SymbolKinds, path);
            // Trivial is checked against TrivialShapes only when present. For Language, an
            // external symbol tagged "python" in a file whose header says "csharp" keeps "python";
            // the same language, or any non-external symbol, gives null.
            script.Symbols.Add(new ScriptSymbol
            {
                Id = CodeGraphIris.SymbolId(n.Iri), Kind = kind, Name = n.Str("name", path), QualifiedName = n.Str("qualifiedName", path),
                LineStart = n.OptInt("lineStart", path), LineEnd = n.OptInt("lineEnd", path), Signature = n.OptStr("signature"), ReturnType = n.OptStr("returnType"), Visibility = n.OptStr("visibility"),
                IsStatic = n.OptBool("isStatic", path),
                IsAsync = n.OptBool("isAsync", path),
                ParentId = parent != null ? CodeGraphIris.SymbolId(parent) : null,
                Trivial = n.OptStr("trivial") != null ? n.Enum("trivial", CodeScriptParser.TrivialShapes, path) : null,
                TrivialOf = n.OptStr("trivialOf"),
                BodyHash = n.OptStr("bodyHash"),
                Guard = n.OptStr("guard"),
                ReturnTypeName = n.OptStr("returnTypeName"),
                Comment = n.OptStr("comment"),
                // Il linguaggio si tiene solo per un simbolo esterno di un linguaggio diverso da quello del file.
                Language = kind == "external" ? n.OptStr("language") is { } l && l != script.Header.Language ? l : null : null,
            });
        }

        // Direction defaults to "in" when absent and is otherwise checked against Directions;
        // isNullable defaults to false.
        foreach (var n in nodes.Where(n => n.Class == "Parameter"))
        {
            script.Parameters.Add(new ScriptParameter
            {
                SymbolId = CodeGraphIris.SymbolId(n.IriValue("parameterOf", path)), Position = n.Int("position", path), Name = n.Str("name", path),
                ParameterType = n.OptStr("type"),
                Direction = n.OptStr("direction") != null ? n.Enum("direction", CodeScriptParser.Directions, path) : "in",
                DefaultValue = n.OptStr("defaultValue"),
                IsNullable = n.OptBool("isNullable", path),
            });
        }

        // Relation and confidence are required and must be values from their lists; line, guard
        // and written are optional.
        foreach (var n in nodes.Where(n => n.Class == "Edge"))
        {
            script.Edges.Add(new ScriptEdge
            {
                SourceId = CodeGraphIris.SymbolId(n.IriValue("source", path)), TargetId = CodeGraphIris.SymbolId(n.IriValue("target", path)), Relation = n.Enum("relation", CodeScriptParser.Relations, path),
                Confidence = n.Enum("confidence", CodeScriptParser.Confidences, path),
                Line = n.OptInt("line", path),
                Guard = n.OptStr("guard"),
                Written = n.OptStr("written"),
            });
        }

        // Maps each CallSite subject IRI to its object so the argument loops can attach children;
        // a match needs the exact IRI string.
        var sitesByIri = new Dictionary<string, ScriptCallSite>(StringComparer.Ordinal);
        foreach (var n in nodes.Where(n => n.Class == "CallSite"))
        {
            // Line, ordinal and argumentCount are required integers; receiver and calleeType are
            // optional.
            var site = new ScriptCallSite { SourceId = CodeGraphIris.SymbolId(n.IriValue("caller", path)), Callee = n.Str("callee", path), Line = n.Int("line", path), Ordinal = n.Int("ordinal", path), ArgumentCount = n.Int("argumentCount", path), Receiver = n.OptStr("receiver"), CalleeType = n.OptStr("calleeType") };
            // A receiver site is taken from the last two ':'-separated parts of the IRI, so an IRI
            // ending in ":12:3" gives ReceiverLine 12 and ReceiverOrdinal 3; fewer than two parts
            // or a non-number part fails.
            var rs = n.OptIri("receiverSite");
            if (rs != null)
            {
                var r = rs.Split(':');
                if (r.Length < 2 || !int.TryParse(r[^2], out var rl) || !int.TryParse(r[^1], out var ro))
                {
                    throw new CodeScriptFormatException(path, 0, $"<{n.Iri}>: code:receiverSite <{rs}> non è un punto di chiamata");
                }
                site.ReceiverLine = rl; site.ReceiverOrdinal = ro;
            }
            sitesByIri[n.Iri] = site;
            script.CallSites.Add(site);
        }

        // Each string argument must point through code:argumentOf to a call site read above; a
        // pointer to anything else fails.
        foreach (var n in nodes.Where(n => n.Class == "StringArgument"))
        {
            var siteIri = n.IriValue("argumentOf", path);
            if (!sitesByIri.TryGetValue(siteIri, out var site))
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:argumentOf <{siteIri}> non è un code:CallSite del file del grafo", $"<{n.Iri}>: code:argumentOf <{siteIri}> is not a code:CallSite of the graph file"));
            }
            var value = n.OptStr("value"); var fileName = n.OptStr("fileName");
            // Exactly one of value and fileName must be present: both set or both missing throws,
            // so an argument is either a literal string or a file name.
            if ((value == null) == (fileName == null))
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: un argomento ha code:value oppure code:fileName, uno dei due", $"<{n.Iri}>: an argument has code:value or code:fileName, one of the two"));
            }
            site.Arguments.Add(new ScriptStringArgument { Position = n.Int("position", path), Value = value, FileName = fileName });
        }

        // The type argument's confidence is required but kept as written, with no check against
        // Confidences as edges have.
        foreach (var n in nodes.Where(n => n.Class == "TypeArgument"))
        {
            var siteIri = n.IriValue("argumentOf", path);
            if (!sitesByIri.TryGetValue(siteIri, out var site))
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:argumentOf <{siteIri}> non è un code:CallSite del file del grafo", $"<{n.Iri}>: code:argumentOf <{siteIri}> is not a code:CallSite of the graph file"));
            }
            site.TypeArguments.Add(new ScriptTypeArgument { Position = n.Int("position", path), TypeName = n.Str("typeName", path), Confidence = n.Str("confidence", path) });
        }

        // L'ordine dei nodi in Turtle non è quello degli argomenti: i figli di un sito si rimettono in ordine qui.
        foreach (var s in script.CallSites)
        {
            // Turtle order is subject order, not argument order, so each site's arguments are
            // sorted by position; for example positions 2, 0, 1 become 0, 1, 2.
            s.Arguments.Sort((a, b) => a.Position.CompareTo(b.Position));
            s.TypeArguments.Sort((a, b) => a.Position.CompareTo(b.Position));
        }

        // Same pattern as sitesByIri: annotation subjects are indexed so that AnnotationArgument
        // nodes can find their owner.
        var annotationsByIri = new Dictionary<string, ScriptAnnotation>(StringComparer.Ordinal);
        foreach (var n in nodes.Where(n => n.Class == "Annotation"))
        {
            var ann = new ScriptAnnotation { SymbolId = CodeGraphIris.SymbolId(n.IriValue("annotationOf", path)), Ordinal = n.Int("ordinal", path), Name = n.Str("name", path), Line = n.Int("line", path), TypeName = n.OptStr("typeName") };
            annotationsByIri[n.Iri] = ann;
            script.Annotations.Add(ann);
        }

        foreach (var n in nodes.Where(n => n.Class == "AnnotationArgument"))
        {
            var annIri = n.IriValue("argumentOf", path);
            if (!annotationsByIri.TryGetValue(annIri, out var ann))
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:argumentOf <{annIri}> non è un code:Annotation del file del grafo", $"<{n.Iri}>: code:argumentOf <{annIri}> is not a code:Annotation of the graph file"));
            }
            // The argument's code:position is stored as Index, which the sort below uses.
            ann.Arguments.Add(new ScriptAnnotationArgument { Index = n.Int("position", path), Element = n.Str("element", path), Value = n.OptStr("value"), TypeName = n.OptStr("typeName") });
        }

        foreach (var ann in script.Annotations)
        {
            ann.Arguments.Sort((x, y) => x.Index.CompareTo(y.Index));
        }
    }

    // Un file di regola: un solo :RuleSet, simboli solo esterni, archi e descrizioni dei collegamenti legati alla regola.
    private static void ReadRule(CodeScript script, List<Node> nodes, string path)
    {
        // A rule file needs exactly one RuleSet; its ruleId becomes the header source and its
        // code:schema the header schema.
        var rs = Single(nodes, "RuleSet", path);
        script.Header = new CodeScriptHeader
        {
            Schema = rs.Int("schema", path), Kind = CodeScriptKind.Rule, Source = rs.Str("ruleId", path),
            WrittenBy = rs.OptStr("writtenBy"),
            WrittenAt = rs.OptStr("writtenAt"),
        };
        // The rule description is optional and stays null when absent.
        script.RuleDescription = rs.OptStr("description");

        foreach (var n in nodes.Where(n => n.Class == "Symbol"))
        {
            // Str also throws when kind is missing, so every symbol here must state kind
            // "external".
            if (n.Str("kind", path) != "external")
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: in un file del grafo di una regola un simbolo può essere solo external", $"<{n.Iri}>: in a rule graph file a symbol can only be external"));
            }
            // Il linguaggio dell'intestazione lo porta il simbolo esterno.
            script.Header.Language = n.Str("language", path);
            // Each external symbol sets Header.Language and language is required, so with several
            // symbols the last one in file order wins.
            script.Symbols.Add(new ScriptSymbol { Id = CodeGraphIris.SymbolId(n.Iri), Kind = "external", Name = n.Str("name", path), QualifiedName = n.Str("qualifiedName", path) });
        }

        foreach (var n in nodes.Where(n => n.Class == "Edge"))
        {
            // Edges must point through code:rule at the RuleSet's own subject IRI, compared as
            // exact strings; the optional path is also read onto the edge.
            if (n.IriValue("rule", path) != rs.Iri)
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:rule non è la regola del file del grafo", $"<{n.Iri}>: code:rule is not the rule of the graph file"));
            }
            script.Edges.Add(new ScriptEdge { SourceId = CodeGraphIris.SymbolId(n.IriValue("source", path)), TargetId = CodeGraphIris.SymbolId(n.IriValue("target", path)), Relation = n.Enum("relation", CodeScriptParser.Relations, path), Confidence = n.Enum("confidence", CodeScriptParser.Confidences, path), Line = n.OptInt("line", path), Path = n.OptStr("path") });
        }
        foreach (var n in nodes.Where(n => n.Class == "LinkDescription"))
        {
            // Link descriptions follow the same rule check; path, line and summary are required
            // and the remaining fields are optional.
            if (n.IriValue("rule", path) != rs.Iri)
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:rule non è la regola del file del grafo", $"<{n.Iri}>: code:rule is not the rule of the graph file"));
            }

            script.LinkDocs.Add(new ScriptLinkDoc
            {
                Path = n.Str("path", path),
                Line = n.Int("line", path),
                Summary = n.Str("summary", path),
                WrittenBy = n.OptStr("writtenBy"),
                WrittenAt = n.OptStr("writtenAt"),
                FactHash = n.OptStr("factHash"),
                PromptVersion = n.OptStr("promptVersion"),
            });
        }
    }

    /// <summary>
    /// A doc file needs exactly one DescriptionSet, whose path becomes the header source; symbol,
    /// file, call-resolution and parameter descriptions are read in that order.
    /// </summary>
    private static void ReadDoc(CodeScript script, List<Node> nodes, string path)
    {
        var set = Single(nodes, "DescriptionSet", path);
        script.Header = new CodeScriptHeader
        {
            Schema = set.Int("schema", path),
            Kind = CodeScriptKind.Doc,
            Source = set.Str("path", path),
            WrittenBy = set.OptStr("writtenBy"),
            WrittenAt = set.OptStr("writtenAt")
        };
        foreach (var descNode in nodes.Where(n => n.Class == "Description"))
        {
            // WrittenBy is kept only when it differs from the set's: with set "x", a description
            // "x" stores null and "y" stores "y". With no set value the comparison is against the
            // empty string, so any non-empty value is kept.
            script.SymbolDocs.Add(new ScriptSymbolDoc
            {
                SymbolId = CodeGraphIris.SymbolId(descNode.IriValue("describes", path)),
                Summary = descNode.Str("summary", path),
                ReturnsDescription = descNode.OptStr("returnsDescription"),
                Remarks = descNode.OptStr("remarks"),
                SignatureHash = descNode.OptStr("signatureHash"),
                WrittenBy = descNode.OptStr("writtenBy") is { } by && by != (script.Header.WrittenBy ?? string.Empty) ? by : null,
                BodyHash = descNode.OptStr("bodyHash"),
                ContextHash = descNode.OptStr("contextHash"),
                PromptVersion = descNode.OptStr("promptVersion")
            });
        }

        // Al più un :FileDescription per file, e deve descrivere il file sorgente.
        var fileDescs = nodes.Where(n => n.Class == "FileDescription").ToList();
        // Two or more FileDescription nodes fail outright; with none, FileDoc stays unset.
        if (fileDescs.Count > 1)
        {
            throw new CodeScriptFormatException(path, 0, UiText.Say("più di un code:FileDescription: uno solo per file del grafo", "more than one code:FileDescription: only one per graph file"));
        }
        if (fileDescs.Count == 1)
        {
            var target = fileDescs[0].IriValue("describes", path);
            // Both sides are percent-decoded before comparing, so an IRI written with %20 matches
            // a source path with a space.
            if (Uri.UnescapeDataString(target) != Uri.UnescapeDataString(CodeGraphIris.File(script.Header.Source)))
            {
                throw new CodeScriptFormatException(path, 0, UiText.Say($"code:FileDescription descrive <{target}>, non il file sorgente «{script.Header.Source}»", $"code:FileDescription describes <{target}>, not the source file «{script.Header.Source}»"));
            }

            script.FileDoc = new ScriptFileDoc { Summary = fileDescs[0].Str("summary", path) };
        }

        // A call resolution reads its source, target and optional line; each rejects IRI is turned
        // into a relation through CodeGraphIris.ParseEdge.
        foreach (var n in nodes.Where(n => n.Class == "CallResolution"))
        {
            var r = new ScriptCallResolution { SourceId = CodeGraphIris.SymbolId(n.IriValue("source", path)), TargetId = CodeGraphIris.SymbolId(n.IriValue("target", path)), Line = n.OptInt("line", path) };
            // IriValues skips literal objects, so only IRI-valued rejects are checked and added.
            foreach (var rej in n.IriValues("rejects"))
            {
                r.Rejected.Add(CodeGraphIris.ParseEdge(rej)?.Item3 ?? throw new CodeScriptFormatException(path, 0, UiText.Say($"<{n.Iri}>: code:rejects <{rej}> non è un code:Edge", $"<{n.Iri}>: code:rejects <{rej}> is not a code:Edge")));
            }
            script.CallResolutions.Add(r);
        }

        // Parameter descriptions require describes, parameterName and description.
        foreach (var n in nodes.Where(n => n.Class == "ParameterDescription"))
        {
            script.ParameterDocs.Add(new ScriptParameterDoc { SymbolId = CodeGraphIris.SymbolId(n.IriValue("describes", path)), ParameterName = n.Str("parameterName", path), Description = n.Str("description", path) });
        }
    }

    // -------------------------------------------------------------------------

    /// <summary>
    /// Intestazione dalla prima riga del file: serve per scegliere la forma del file da leggere prima di leggerne il contenuto.
    /// </summary>
    private static CodeScriptHeader ReadHeaderFromContent(string content, string path)
    {
        // Without a newline the whole content is the header line; a trailing '\r' from a CRLF file
        // stays on it, and JSON parsing treats it as whitespace.
        var nl = content.IndexOf('\n');
        return ParseHeaderLine(nl < 0 ? content : content[..nl]) ?? throw new CodeScriptFormatException(path, 1, "intestazione «# mde-code-script: {…}» illeggibile");
    }

    /// <summary>
    /// Soggetto → posizione della riga con cui il file lo apre: serve per rimettere i nodi nell'ordine del file.
    /// </summary>
    private static Dictionary<string, int> SubjectOrder(string content)
    {
        // Only lines that begin with '<' in column 0 count as subject openings, and i counts those
        // lines rather than text lines. With lines "<a> a code:File ;", "  code:path …" and "<b>
        // …", a gets 0 and b gets 1.
        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        var i = 0;
        foreach (var raw in content.Split('\n'))
        {
            // Empty, one-character and indented lines cannot open a subject and are skipped.
            if (raw.Length < 2 || raw[0] != '<')
            {
                continue;
            }

            // A line starting with '<' but with no '>' is not a usable subject and gets no
            // position.
            var close = raw.IndexOf('>');
            if (close < 0)
            {
                continue;
            }

            // La chiave vale sia per l'IRI com'è scritto sia per la sua forma decodificata.
            var raw0 = raw.Substring(1, close - 1);
            // TryAdd keeps the first position, so a subject opened again later in the file keeps
            // its earlier place.
            order.TryAdd(raw0, i);
            // The decoded form is stored as well, so the lookup by Node.Iri works whether the
            // parser returns %20 or a space.
            order.TryAdd(Uri.UnescapeDataString(raw0), i);
            // The counter moves only for lines that produced a key, so positions stay consecutive.
            i++;
        }

        return order;
    }

    /// <summary>
    /// Only URI nodes pass; blank nodes and literals in subject, predicate or class position fail,
    /// with the role named in the message.
    /// </summary>
    private static string IriOf(INode node, string path, string role) =>
        node is IUriNode u ? u.Uri.OriginalString : throw new CodeScriptFormatException(path, 0, UiText.Say($"{role} non è un IRI ({node}): il formato usa solo IRI e literal", $"{role} is not an IRI ({node}): the format uses only IRIs and literals"));

    /// <summary>
    /// Used for the one header-bearing node of each kind; zero or several matches both fail with
    /// the count found.
    /// </summary>
    private static Node Single(List<Node> nodes, string cls, string path)
    {
        var hit = nodes.Where(n => n.Class == cls).ToList();
        if (hit.Count != 1)
        {
            throw new CodeScriptFormatException(path, 0, UiText.Say($"atteso un solo nodo code:{cls}, trovati {hit.Count}", $"expected a single code:{cls} node, found {hit.Count}"));
        }

        return hit[0];
    }

    /// <summary>
    /// Collects one subject's objects per predicate local name; Class comes from rdf:type. The
    /// accessors split into required ones, which throw when the value is missing, and optional
    /// ones, which give null or false instead.
    /// </summary>
    private sealed class Node
    {
        /// <summary>
        /// Gli oggetti per predicato: un predicato può comparire più volte.
        /// </summary>
        public Dictionary<string, List<INode>> Values { get; } = new(StringComparer.Ordinal);

        public Node(string iri)
        {
            Iri = iri;
        }

        public string Iri { get; }

        public string Class { get; set; }

        /// <summary>
        /// Objects for a predicate are appended in the order the triples are enumerated, keeping
        /// repeats so that One can detect them.
        /// </summary>
        public void Add(string p, INode o)
        {
            if (!Values.TryGetValue(p, out var list))
            {
                Values[p] = list = new List<INode>();
            }

            list.Add(o);
        }

        /// <summary>
        /// A missing predicate throws only when it is required; a repeated predicate throws even
        /// when optional, so two code:line values fail with "repeated 2 times".
        /// </summary>
        private INode One(string p, string path, bool required)
        {
            if (!Values.TryGetValue(p, out var list) || list.Count == 0)
            {
                return required
                    ? throw new CodeScriptFormatException(path, 0, UiText.Say($"<{Iri}>: manca code:{p}", $"<{Iri}>: code:{p} missing"))
                    : null;
            }

            return list.Count > 1
                ? throw new CodeScriptFormatException(path, 0, $"<{Iri}>: code:{p} ripetuto {list.Count} volte")
                : list[0];
        }

        /// <summary>
        /// Takes the literal's lexical value whatever its datatype, so "12"^^xsd:integer yields
        /// "12".
        /// </summary>
        private static string Literal(INode node, string iri, string p, string path) =>
            node is ILiteralNode l ? l.Value : throw new CodeScriptFormatException(path, 0, UiText.Say($"<{iri}>: code:{p} deve essere un literal", $"<{iri}>: code:{p} must be a literal"));

        /// <summary>
        /// Required, single and literal: any other case throws.
        /// </summary>
        public string Str(string p, string path) => Literal(One(p, path, true), Iri, p, path);

        /// <summary>
        /// Lenient unlike OptInt: an absent, repeated or IRI-valued predicate all give null without
        /// an exception.
        /// </summary>
        public string OptStr(string p) => Values.TryGetValue(p, out var list) && list.Count == 1 && list[0] is ILiteralNode l ? l.Value : null;

        /// <summary>
        /// A required integer, parsed with the invariant culture by ParseInt.
        /// </summary>
        public int Int(string p, string path) => ParseInt(Str(p, path), p, path);

        /// <summary>
        /// Absent gives null; repeated, non-literal or non-integer values throw.
        /// </summary>
        public int? OptInt(string p, string path)
        {
            var n = One(p, path, false);
            return n == null ? null : ParseInt(Literal(n, Iri, p, path), p, path);
        }

        /// <summary>
        /// Absent means false; only the exact strings "true" and "false" are accepted, so "True" or
        /// "1" throws.
        /// </summary>
        public bool OptBool(string p, string path)
        {
            var n = One(p, path, false);
            if (n == null)
            {
                return false;
            }

            var v = Literal(n, Iri, p, path);
            return v switch
            {
                "true" => true,
                "false" => false,
                _ => throw new CodeScriptFormatException(path, 0, UiText.Say($"<{Iri}>: code:{p} = «{v}» non è un booleano", $"<{Iri}>: code:{p} = «{v}» is not a boolean"))
            };
        }

        /// <summary>
        /// Required, single and IRI-valued; a literal object throws.
        /// </summary>
        public string IriValue(string p, string path) =>
            One(p, path, true) is IUriNode u ? u.Uri.OriginalString : throw new CodeScriptFormatException(path, 0, UiText.Say($"<{Iri}>: code:{p} deve essere un IRI", $"<{Iri}>: code:{p} must be an IRI"));

        /// <summary>
        /// Returns all IRI objects in stored order and skips literals; an absent predicate gives an
        /// empty list.
        /// </summary>
        public List<string> IriValues(string p) =>
            Values.TryGetValue(p, out var list) ? list.OfType<IUriNode>().Select(u => u.Uri.OriginalString).ToList() : new List<string>();

        /// <summary>
        /// Null unless exactly one IRI object is present; never throws.
        /// </summary>
        public string OptIri(string p) =>
            Values.TryGetValue(p, out var list) && list.Count == 1 && list[0] is IUriNode u ? u.Uri.OriginalString : null;

        /// <summary>
        /// The value is required and must match an allowed entry exactly, case included; the error
        /// lists every allowed value.
        /// </summary>
        public string Enum(string p, string[] allowed, string path)
        {
            var v = Str(p, path);
            return !allowed.Contains(v) ? throw new CodeScriptFormatException(path, 0, UiText.Say($"<{Iri}>: code:{p} = «{v}» non ammesso (ammessi: {string.Join(", ", allowed)})", $"<{Iri}>: code:{p} = «{v}» not allowed (allowed: {string.Join(", ", allowed)})")) : v;
        }

        // Invariant: il numero non deve dipendere dalla cultura corrente.
        private int ParseInt(string v, string p, string path) =>
            int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : throw new CodeScriptFormatException(path, 0, UiText.Say($"<{Iri}>: code:{p} = «{v}» non è un intero", $"<{Iri}>: code:{p} = «{v}» is not an integer"));
    }
}
