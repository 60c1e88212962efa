/*
 * Builds SPARQL 1.1 Update requests as strings for a triplestore and returns them without running
 * them. The three Load methods share one shape: the prefix block, then AppendRemove to delete the
 * rows the same script path wrote before, then one INSERT DATA into the data graph. The matching
 * Append method fills that insert and tags its rows with code:fromScript, so the next load or
 * RemoveUpdate can find them again. The Append methods are public and take a nullable provenance
 * literal, so a caller can also write untagged rows into its own builder. The state methods
 * replace one node in the state graph by deleting all its triples and inserting it again.
 */
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Writes the <c>.cs</c> artefacts to the triplestore: their AST (files, symbols, parameters, edges,
/// call sites and annotations), their rule set with the <c>LinkDescription</c>s behind it, their
/// descriptions, and the script, scan and description-run state lines.
/// </summary>
public static class CodeTripleWriter
{
    /// <summary>
    /// Prefix declarations that the Load and Remove updates put first, so the code: names in their
    /// patterns and rows resolve.
    /// </summary>
    private const string Prefixes = CodeOntology.SparqlPrefixes;

    /// <summary>
    /// Written as code:schema on every File, RuleSet and DescriptionSet node. Changing it changes
    /// only the value stored on newly loaded rows; rows already in the store keep the old value
    /// until their script is reloaded.
    /// </summary>
    private const int Schema = 3;

    // ------------------------------------------------------------------ AST load

    /// <summary>Removes the <c>.cs</c>'s previous AST rows and inserts the given AST, into its own data graph.</summary>
    public static string LoadAstUpdate(CodeScript script, string scriptRel, string dataGraph)
    {
        // The same graph IRI goes to both the removal and the insert, so the old rows and the new
        // rows live in one graph.
        string g = CodeGraphIris.Iri(dataGraph);
        var sb = new StringBuilder();
        sb.Append(Prefixes);

        // Removal comes first. Its DELETE operations end in " ;", so the INSERT DATA that follows
        // runs as the next operation of the same request. Without it, symbols, edges or call sites
        // that were dropped from the .cs would stay in the graph next to the new ones.
        AppendRemove(sb, scriptRel, g);

        // The first brace opens the INSERT DATA block and the second opens the GRAPH block; the "}
        // }" two lines down closes both.
        sb.Append("INSERT DATA { GRAPH ").Append(g).Append(" {\n");
        // The provenance literal is built from scriptRel, the same literal AppendRemove matches.
        // This is what lets a later load of the same path replace exactly these rows.
        AppendAstTriples(sb, script, CodeGraphIris.Lit(scriptRel));
        sb.Append("} }\n");
        return sb.ToString();
    }

    /// <summary>Every AST row, with its provenance (<c>code:fromScript</c>) when <paramref name="fromScriptLit"/> is set.</summary>
    public static void AppendAstTriples(StringBuilder sb, CodeScript script, string? fromScriptLit)
    {
        // Every file-level property comes from the header. Its Source path also becomes the File
        // node's IRI, which FileDescription rows in AppendDocTriples point at.
        CodeScriptHeader h = script.Header;
        string fileIri = CodeGraphIris.Iri(CodeGraphIris.File(h.Source));

        // Each node is written as one statement: the subject, then predicate/object pairs joined
        // by " ; ", ended by " .". Nullable header fields become empty literals, so these
        // properties are always present. parsedAt falls back to the current UTC time in round-trip
        // "o" format. symbolCount counts only non-external symbols: 5 symbols of which 2 are
        // external gives 3.
        sb.Append(fileIri).Append(" a ").Append("code:File")
          .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source))
          .Append(" ; code:language ").Append(CodeGraphIris.Lit(h.Language ?? string.Empty))
          .Append(" ; code:contentHash ").Append(CodeGraphIris.Lit(h.SourceHash ?? string.Empty))
          .Append(" ; code:extractor ").Append(CodeGraphIris.Lit(h.Extractor ?? string.Empty))
          .Append(" ; code:extractorVersion ").Append(CodeGraphIris.Lit(h.ExtractorVersion ?? string.Empty))
          .Append(" ; code:parsedAt ").Append(CodeGraphIris.Lit(h.GeneratedAt ?? DateTime.UtcNow.ToString("o")))
          .Append(" ; code:schema ").Append(CodeGraphIris.Int(Schema))
          .Append(" ; code:symbolCount ").Append(CodeGraphIris.Int(script.Symbols.Count(s => !s.IsExternal)));
        // The project is optional and adds no triple when the header has none.
        if (h.Project != null)
        {
            sb.Append(" ; code:project ").Append(CodeGraphIris.Lit(h.Project));
        }

        // FromScript adds the provenance pair only when a literal was passed; the " .\n" after it
        // always ends the File statement.
        FromScript(sb, fromScriptLit).Append(" .\n");

        // each symbol's parameter list (position order), for the call-signatures hash.
        Dictionary<string, List<ScriptParameter>> parametersBySymbol = script.Parameters
            .GroupBy(p => p.SymbolId, StringComparer.Ordinal)
            .ToDictionary(
                gp => gp.Key,
                gp => gp.OrderBy(p => p.Position).ToList(),
                StringComparer.Ordinal);

        // External symbols get only kind, name, qualified name and language, then their statement
        // ends without code:fromScript. Because of that, AppendRemove's second DELETE does not
        // match them when this script is removed or reloaded.
        foreach (ScriptSymbol s in script.Symbols)
        {
            // The IRI depends only on the symbol id, so two scripts that use the same id write to
            // the same node.
            string sym = CodeGraphIris.Iri(CodeGraphIris.Symbol(s.Id));
            sb.Append(sym).Append(" a ").Append("code:Symbol")
              .Append(" ; code:kind ").Append(CodeGraphIris.Lit(s.Kind))
              .Append(" ; code:name ").Append(CodeGraphIris.Lit(s.Name ?? string.Empty))
              .Append(" ; code:qualifiedName ").Append(CodeGraphIris.Lit(s.QualifiedName ?? string.Empty))
              .Append(" ; code:language ").Append(CodeGraphIris.Lit(s.Language ?? h.Language ?? string.Empty));
            if (s.IsExternal)
            {
                sb.Append(" .\n");
                continue;
            }

            // Only symbols declared in this file get the link to the File node, the path and the
            // two flags.
            sb.Append(" ; code:inFile ").Append(fileIri)
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source))
              .Append(" ; code:isStatic ").Append(CodeGraphIris.Bool(s.IsStatic))
              .Append(" ; code:isAsync ").Append(CodeGraphIris.Bool(s.IsAsync));
            // Each of the optional properties below is added only when it has a value, so a
            // missing value means no triple at all rather than an empty literal.
            if (s.LineStart.HasValue)
            {
                sb.Append(" ; code:lineStart ").Append(CodeGraphIris.Int(s.LineStart.Value));
            }
            if (s.LineEnd.HasValue)
            {
                sb.Append(" ; code:lineEnd ").Append(CodeGraphIris.Int(s.LineEnd.Value));
            }
            if (s.Signature != null)
            {
                sb.Append(" ; code:signature ").Append(CodeGraphIris.Lit(s.Signature));
            }
            if (s.ReturnType != null)
            {
                sb.Append(" ; code:returnType ").Append(CodeGraphIris.Lit(s.ReturnType));
            }
            if (s.Visibility != null)
            {
                sb.Append(" ; code:visibility ").Append(CodeGraphIris.Lit(s.Visibility));
            }
            if (s.ParentId != null)
            {
                // The parent is written as a link to another symbol node built from ParentId, not
                // as a literal.
                sb.Append(" ; code:parent ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(s.ParentId)));
            }
            if (s.Trivial != null)
            {
                sb.Append(" ; code:trivial ").Append(CodeGraphIris.Lit(s.Trivial));
            }
            if (s.TrivialOf != null)
            {
                sb.Append(" ; code:trivialOf ").Append(CodeGraphIris.Lit(s.TrivialOf));
            }
            if (s.BodyHash != null)
            {
                sb.Append(" ; code:bodyHash ").Append(CodeGraphIris.Lit(s.BodyHash));
            }
            if (s.Guard != null)
            {
                sb.Append(" ; code:guard ").Append(CodeGraphIris.Lit(s.Guard));
            }
            if (s.ReturnTypeName != null)
            {
                sb.Append(" ; code:returnTypeName ").Append(CodeGraphIris.Lit(s.ReturnTypeName));
            }
            if (s.Comment != null)
            {
                sb.Append(" ; code:comment ").Append(CodeGraphIris.Lit(s.Comment));
            }
            // the signature as a whole, hashed with its parameters.
            sb.Append(" ; code:signatureHash ").Append(CodeGraphIris.Lit(
                CodeDocPlanner.SignatureHash(s, parametersBySymbol.TryGetValue(s.Id, out List<ScriptParameter>? ps) ? ps : new List<ScriptParameter>())));
            // Ends the symbol statement. The signatureHash just before it comes from
            // CodeDocPlanner.SignatureHash, given the symbol and its parameters in position order,
            // or an empty list when no parameter carries this symbol's id.
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // Parameters are written in the script's own order. Each IRI is keyed by symbol id and
        // position, so two parameters with the same symbol and position name the same node.
        // Direction defaults to "in" when unset.
        foreach (ScriptParameter p in script.Parameters)
        {
            string param = CodeGraphIris.Iri(CodeGraphIris.Parameter(p.SymbolId, p.Position));
            sb.Append(param).Append(" a ").Append("code:Parameter")
              .Append(" ; code:parameterOf ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(p.SymbolId)))
              .Append(" ; code:position ").Append(CodeGraphIris.Int(p.Position))
              .Append(" ; code:name ").Append(CodeGraphIris.Lit(p.Name ?? string.Empty))
              .Append(" ; code:direction ").Append(CodeGraphIris.Lit(p.Direction ?? "in"))
              .Append(" ; code:isNullable ").Append(CodeGraphIris.Bool(p.IsNullable));
            if (p.ParameterType != null)
            {
                sb.Append(" ; code:type ").Append(CodeGraphIris.Lit(p.ParameterType));
            }
            if (p.DefaultValue != null)
            {
                sb.Append(" ; code:defaultValue ").Append(CodeGraphIris.Lit(p.DefaultValue));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // Each edge is written twice. First comes a plain triple from source to target through the
        // relation's property, which has no provenance of its own. Then comes an Edge node that
        // records the relation IRI, which AppendRemove uses to find and delete that plain triple.
        foreach (ScriptEdge edge in script.Edges)
        {
            string src = CodeGraphIris.Iri(CodeGraphIris.Symbol(edge.SourceId));
            string dst = CodeGraphIris.Iri(CodeGraphIris.Symbol(edge.TargetId));
            sb.Append(src).Append(' ').Append(CodeGraphIris.RelationProperty(edge.Relation)).Append(' ').Append(dst).Append(" .\n");
            // The edge IRI is built from source, relation, target and line. The same call made on
            // two lines therefore gives two Edge nodes but only one plain triple.
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.Edge(edge.SourceId, edge.Relation, edge.TargetId, edge.Line)))
              .Append(" a ").Append("code:Edge")
              .Append(" ; code:source ").Append(src)
              .Append(" ; code:target ").Append(dst)
              .Append(" ; code:relation ").Append(CodeGraphIris.Lit(edge.Relation))
              .Append(" ; code:relationIri ").Append(CodeGraphIris.Iri(CodeGraphIris.RelationIri(edge.Relation)))
              .Append(" ; code:confidence ").Append(CodeGraphIris.Lit(edge.Confidence))
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source));
            // The line, the guard and the written text are optional and add a triple only when
            // present.
            if (edge.Line.HasValue)
            {
                sb.Append(" ; code:line ").Append(CodeGraphIris.Int(edge.Line.Value));
            }
            if (edge.Guard != null)
            {
                sb.Append(" ; code:guard ").Append(CodeGraphIris.Lit(edge.Guard));
            }
            if (edge.Written != null)
            {
                sb.Append(" ; code:written ").Append(CodeGraphIris.Lit(edge.Written));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // each call site + its type arguments and string literals.
        foreach (ScriptCallSite cs in script.CallSites)
        {
            // The site key is built from caller id, line and ordinal. It is kept as a string
            // because the type-argument and string-argument IRIs below are derived from it.
            string site = CodeGraphIris.CallSite(cs.SourceId, cs.Line, cs.Ordinal);
            // The callee is stored as a literal name, not as a link to a symbol node.
            sb.Append(CodeGraphIris.Iri(site)).Append(" a ").Append("code:CallSite")
              .Append(" ; code:caller ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(cs.SourceId)))
              .Append(" ; code:callee ").Append(CodeGraphIris.Lit(cs.Callee))
              .Append(" ; code:line ").Append(CodeGraphIris.Int(cs.Line))
              .Append(" ; code:ordinal ").Append(CodeGraphIris.Int(cs.Ordinal))
              .Append(" ; code:argumentCount ").Append(CodeGraphIris.Int(cs.ArgumentCount))
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source));
            if (cs.Receiver != null)
            {
                sb.Append(" ; code:receiver ").Append(CodeGraphIris.Lit(cs.Receiver));
            }
            // The link to the receiver's own call site is built from the same caller id with the
            // receiver's line and ordinal. It is written only when both are known; with just one
            // of them, no link is added.
            if (cs.ReceiverLine.HasValue && cs.ReceiverOrdinal.HasValue)
            {
                sb.Append(" ; code:receiverSite ").Append(CodeGraphIris.Iri(
                    CodeGraphIris.CallSite(cs.SourceId, cs.ReceiverLine.Value, cs.ReceiverOrdinal.Value)));
            }
            if (cs.CalleeType != null)
            {
                sb.Append(" ; code:calleeType ").Append(CodeGraphIris.Lit(cs.CalleeType));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");

            // Each type argument hangs off its call site by position. A call site with no type
            // arguments writes none.
            foreach (ScriptTypeArgument ta in cs.TypeArguments)
            {
                sb.Append(CodeGraphIris.Iri(CodeGraphIris.TypeArgument(site, ta.Position))).Append(" a ").Append("code:TypeArgument")
                  .Append(" ; code:argumentOf ").Append(CodeGraphIris.Iri(site))
                  .Append(" ; code:position ").Append(CodeGraphIris.Int(ta.Position))
                  .Append(" ; code:typeName ").Append(CodeGraphIris.Lit(ta.TypeName))
                  .Append(" ; code:confidence ").Append(CodeGraphIris.Lit(ta.Confidence));
                FromScript(sb, fromScriptLit).Append(" .\n");
            }

            foreach (ScriptStringArgument sa in cs.Arguments)
            {
                sb.Append(CodeGraphIris.Iri(CodeGraphIris.StringArgument(site, sa.Position))).Append(" a ").Append("code:StringArgument")
                  .Append(" ; code:argumentOf ").Append(CodeGraphIris.Iri(site))
                  .Append(" ; code:position ").Append(CodeGraphIris.Int(sa.Position));
                // A string argument records its literal value, or, when Value is null, its
                // FileName instead. The FileName is taken as non-null there through the
                // null-forgiving operator.
                if (sa.Value != null)
                {
                    sb.Append(" ; code:value ").Append(CodeGraphIris.Lit(sa.Value));
                }
                else
                {
                    sb.Append(" ; code:fileName ").Append(CodeGraphIris.Lit(sa.FileName!));
                }
                FromScript(sb, fromScriptLit).Append(" .\n");
            }
        }

        // each annotation occurrence + its arguments.
        foreach (ScriptAnnotation a in script.Annotations)
        {
            // The annotation key is built from the annotated symbol's id and the annotation's
            // ordinal. Its arguments derive their IRIs from this key and their Index.
            string ann = CodeGraphIris.Annotation(a.SymbolId, a.Ordinal);
            sb.Append(CodeGraphIris.Iri(ann)).Append(" a ").Append("code:Annotation")
              .Append(" ; code:annotationOf ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(a.SymbolId)))
              .Append(" ; code:ordinal ").Append(CodeGraphIris.Int(a.Ordinal))
              .Append(" ; code:name ").Append(CodeGraphIris.Lit(a.Name))
              .Append(" ; code:line ").Append(CodeGraphIris.Int(a.Line))
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source));
            if (a.TypeName != null)
            {
                sb.Append(" ; code:typeName ").Append(CodeGraphIris.Lit(a.TypeName));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");

            // Arguments are numbered by Index, which is stored as code:position. Value and
            // TypeName are each optional.
            foreach (ScriptAnnotationArgument arg in a.Arguments)
            {
                sb.Append(CodeGraphIris.Iri(CodeGraphIris.AnnotationArgument(ann, arg.Index))).Append(" a ").Append("code:AnnotationArgument")
                  .Append(" ; code:argumentOf ").Append(CodeGraphIris.Iri(ann))
                  .Append(" ; code:position ").Append(CodeGraphIris.Int(arg.Index))
                  .Append(" ; code:element ").Append(CodeGraphIris.Lit(arg.Element));
                if (arg.Value != null)
                {
                    sb.Append(" ; code:value ").Append(CodeGraphIris.Lit(arg.Value));
                }
                if (arg.TypeName != null)
                {
                    sb.Append(" ; code:typeName ").Append(CodeGraphIris.Lit(arg.TypeName));
                }
                FromScript(sb, fromScriptLit).Append(" .\n");
            }
        }
    }

    /// <summary>
    /// Returns the same builder so that chaining can go on. With a null literal nothing is
    /// appended, and rows written that way carry no code:fromScript, so AppendRemove cannot delete
    /// them by script path.
    /// </summary>
    private static StringBuilder FromScript(StringBuilder sb, string? fromScriptLit) =>
        fromScriptLit == null ? sb : sb.Append(" ; code:fromScript ").Append(fromScriptLit);

    // ------------------------------------------------------------------ RuleSet load

    public static string LoadRuleUpdate(CodeScript script, string scriptRel, string dataGraph)
    {
        // Same sequence as LoadAstUpdate: remove the rows tagged with this scriptRel, then insert
        // the rule rows into one graph.
        string g = CodeGraphIris.Iri(dataGraph);
        var sb = new StringBuilder();
        sb.Append(Prefixes);

        // Removal is keyed only by scriptRel. If the same path was loaded earlier as an AST
        // script, those rows are deleted here as well.
        AppendRemove(sb, scriptRel, g);

        sb.Append("INSERT DATA { GRAPH ").Append(g).Append(" {\n");
        AppendRuleTriples(sb, script, CodeGraphIris.Lit(scriptRel));
        sb.Append("} }\n");
        return sb.ToString();
    }

    /// <summary>Every RuleSet row, with its provenance (<c>code:fromScript</c>) when <paramref name="fromScriptLit"/> is set.</summary>
    public static void AppendRuleTriples(StringBuilder sb, CodeScript script, string? fromScriptLit)
    {
        CodeScriptHeader h = script.Header;
        // The rule node is keyed by the header's Source. Every Edge and LinkDescription below
        // links back to it through code:rule.
        string rule = CodeGraphIris.Iri(CodeGraphIris.RuleSet(h.Source));
        sb.Append(rule).Append(" a ").Append("code:RuleSet")
          .Append(" ; code:ruleId ").Append(CodeGraphIris.Lit(h.Source))
          .Append(" ; code:description ").Append(CodeGraphIris.Lit(script.RuleDescription ?? string.Empty))
          .Append(" ; code:writtenBy ").Append(CodeGraphIris.Lit(h.WrittenBy ?? string.Empty))
          .Append(" ; code:writtenAt ").Append(CodeGraphIris.Lit(h.WrittenAt ?? string.Empty))
          .Append(" ; code:schema ").Append(CodeGraphIris.Int(Schema));
        // Ends the RuleSet statement. Its nullable text fields were written as empty literals
        // rather than left out.
        FromScript(sb, fromScriptLit).Append(" .\n");

        // only the external symbols the rule maps.
        foreach (ScriptSymbol s in script.Symbols.Where(s => s.IsExternal))
        {
            // Only external symbols are written in a rule script, and without provenance. Unlike
            // the AST path, their language comes only from the header, not from the symbol.
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(s.Id))).Append(" a ").Append("code:Symbol")
              .Append(" ; code:kind ").Append(CodeGraphIris.Lit(s.Kind))
              .Append(" ; code:name ").Append(CodeGraphIris.Lit(s.Name ?? string.Empty))
              .Append(" ; code:qualifiedName ").Append(CodeGraphIris.Lit(s.QualifiedName ?? string.Empty))
              .Append(" ; code:language ").Append(CodeGraphIris.Lit(h.Language ?? string.Empty)).Append(" .\n");
        }

        // Rule edges are written the same two ways as AST edges, plus a link to the rule node.
        // Their path comes from each edge's own Path (empty when unset) instead of the header
        // Source, and no guard or written text is added.
        foreach (ScriptEdge edge in script.Edges)
        {
            string src = CodeGraphIris.Iri(CodeGraphIris.Symbol(edge.SourceId));
            string dst = CodeGraphIris.Iri(CodeGraphIris.Symbol(edge.TargetId));
            sb.Append(src).Append(' ').Append(CodeGraphIris.RelationProperty(edge.Relation)).Append(' ').Append(dst).Append(" .\n");
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.Edge(edge.SourceId, edge.Relation, edge.TargetId, edge.Line)))
              .Append(" a ").Append("code:Edge")
              .Append(" ; code:source ").Append(src)
              .Append(" ; code:target ").Append(dst)
              .Append(" ; code:relation ").Append(CodeGraphIris.Lit(edge.Relation))
              .Append(" ; code:relationIri ").Append(CodeGraphIris.Iri(CodeGraphIris.RelationIri(edge.Relation)))
              .Append(" ; code:confidence ").Append(CodeGraphIris.Lit(edge.Confidence))
              .Append(" ; code:rule ").Append(rule)
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(edge.Path ?? string.Empty));
            if (edge.Line.HasValue)
            {
                sb.Append(" ; code:line ").Append(CodeGraphIris.Int(edge.Line.Value));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // the proposal context: which LinkDescription lines (and their hashes) went into producing those links.
        foreach (ScriptLinkDoc d in script.LinkDocs.OrderBy(d => d.Path, StringComparer.Ordinal).ThenBy(d => d.Line))
        {
            // The LinkDescription IRI is keyed by the rule's Source together with the doc's path
            // and line. The ordinal path-then-line ordering above makes the output text the same
            // for the same input, whatever order LinkDocs arrived in.
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.LinkDoc(h.Source, d.Path, d.Line))).Append(" a ").Append("code:LinkDescription")
              .Append(" ; code:rule ").Append(rule)
              .Append(" ; code:path ").Append(CodeGraphIris.Lit(d.Path))
              .Append(" ; code:line ").Append(CodeGraphIris.Int(d.Line))
              .Append(" ; code:summary ").Append(CodeGraphIris.Lit(d.Summary ?? string.Empty))
              .Append(" ; code:writtenBy ").Append(CodeGraphIris.Lit(d.WrittenBy ?? string.Empty))
              .Append(" ; code:writtenAt ").Append(CodeGraphIris.Lit(d.WrittenAt ?? string.Empty))
              .Append(" ; code:factHash ").Append(CodeGraphIris.Lit(d.FactHash ?? string.Empty))
              .Append(" ; code:promptVersion ").Append(CodeGraphIris.Lit(d.PromptVersion ?? string.Empty));
            FromScript(sb, fromScriptLit).Append(" .\n");
        }
    }

    // ------------------------------------------------------------------ doc load

    /// <summary>What one description script contributes: its file and symbol summaries, its call
    /// resolutions with the candidates they rejected, and its parameter descriptions.</summary>
    public static string LoadDocUpdate(CodeScript script, string scriptRel, string dataGraph)
    {
        // Same remove-then-insert sequence as the other Load methods, keyed by scriptRel.
        string g = CodeGraphIris.Iri(dataGraph);
        var sb = new StringBuilder();
        sb.Append(Prefixes);

        AppendRemove(sb, scriptRel, g);

        sb.Append("INSERT DATA { GRAPH ").Append(g).Append(" {\n");
        AppendDocTriples(sb, script, CodeGraphIris.Lit(scriptRel));
        sb.Append("} }\n");
        return sb.ToString();
    }

    /// <summary>Every description-script row (description set, symbol/file docs, call
    /// resolutions, parameter docs), with its provenance (<c>code:fromScript</c>) when <paramref name="fromScriptLit"/> is set.</summary>
    public static void AppendDocTriples(StringBuilder sb, CodeScript script, string? fromScriptLit)
    {
        CodeScriptHeader h = script.Header;

        // the description set itself, with the header's author and time.
        sb.Append(CodeGraphIris.Iri(CodeGraphIris.DocSet(h.Source))).Append(" a ").Append("code:DescriptionSet")
          .Append(" ; code:path ").Append(CodeGraphIris.Lit(h.Source))
          .Append(" ; code:writtenBy ").Append(CodeGraphIris.Lit(h.WrittenBy ?? string.Empty))
          .Append(" ; code:writtenAt ").Append(CodeGraphIris.Lit(h.WrittenAt ?? string.Empty))
          .Append(" ; code:schema ").Append(CodeGraphIris.Int(Schema));
        // Ends the DescriptionSet statement, which is written even when the script holds no file
        // or symbol descriptions.
        FromScript(sb, fromScriptLit).Append(" .\n");

        // The file description is optional. Its describes link uses the File IRI built from the
        // same Source, so it points at the File node that an AST load of that path writes.
        if (script.FileDoc != null)
        {
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.FileDoc(h.Source))).Append(" a ").Append("code:FileDescription")
              .Append(" ; code:describes ").Append(CodeGraphIris.Iri(CodeGraphIris.File(h.Source)))
              .Append(" ; code:summary ").Append(CodeGraphIris.Lit(script.FileDoc.Summary ?? string.Empty))
              .Append(" ; code:writtenBy ").Append(CodeGraphIris.Lit(h.WrittenBy ?? string.Empty))
              .Append(" ; code:writtenAt ").Append(CodeGraphIris.Lit(h.WrittenAt ?? string.Empty));
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // One Description per symbol doc, keyed by symbol id. writtenAt always comes from the
        // header, while writtenBy may be set per symbol.
        foreach (ScriptSymbolDoc d in script.SymbolDocs)
        {
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.Doc(d.SymbolId))).Append(" a ").Append("code:Description")
              .Append(" ; code:describes ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(d.SymbolId)))
              .Append(" ; code:summary ").Append(CodeGraphIris.Lit(d.Summary ?? string.Empty))
              // the per-symbol author, falling back to the header's.
              .Append(" ; code:writtenBy ").Append(CodeGraphIris.Lit(d.WrittenBy ?? h.WrittenBy ?? string.Empty))
              .Append(" ; code:writtenAt ").Append(CodeGraphIris.Lit(h.WrittenAt ?? string.Empty));
            // The return text, remarks, the three hashes and the prompt version are each written
            // only when set.
            if (d.ReturnsDescription != null)
            {
                sb.Append(" ; code:returnsDescription ").Append(CodeGraphIris.Lit(d.ReturnsDescription));
            }
            if (d.Remarks != null)
            {
                sb.Append(" ; code:remarks ").Append(CodeGraphIris.Lit(d.Remarks));
            }
            if (d.SignatureHash != null)
            {
                sb.Append(" ; code:signatureHash ").Append(CodeGraphIris.Lit(d.SignatureHash));
            }
            if (d.BodyHash != null)
            {
                sb.Append(" ; code:bodyHash ").Append(CodeGraphIris.Lit(d.BodyHash));
            }
            if (d.ContextHash != null)
            {
                sb.Append(" ; code:contextHash ").Append(CodeGraphIris.Lit(d.ContextHash));
            }
            if (d.PromptVersion != null)
            {
                sb.Append(" ; code:promptVersion ").Append(CodeGraphIris.Lit(d.PromptVersion));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        // each per-call resolution: the chosen edge and what was ruled out (both as their edge nodes).
        foreach (ScriptCallResolution cr in script.CallResolutions)
        {
            // The resolution IRI is keyed by source, line and target. The chosen edge is named
            // with relation "calls" and the same source, target and line that AppendAstTriples
            // uses for Edge IRIs. A "calls" edge at that line in the AST therefore resolves to the
            // same node.
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.Resolution(cr.SourceId, cr.Line, cr.TargetId))).Append(" a ").Append("code:CallResolution")
              .Append(" ; code:source ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(cr.SourceId)))
              .Append(" ; code:target ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(cr.TargetId)))
              .Append(" ; code:chooses ")
                  .Append(CodeGraphIris.Iri(CodeGraphIris.Edge(cr.SourceId, "calls", cr.TargetId, cr.Line)));
            // With no line, both the chosen edge and the rejected edges are named with a null
            // line, the same way Edge IRIs are built for edges without one.
            if (cr.Line.HasValue)
            {
                sb.Append(" ; code:line ").Append(CodeGraphIris.Int(cr.Line.Value));
            }
            // Each rejected target id adds one code:rejects link to the "calls" edge it would have
            // formed at the same line. An empty list adds none.
            foreach (string rejected in cr.Rejected)
            {
                sb.Append(" ; code:rejects ")
                  .Append(CodeGraphIris.Iri(CodeGraphIris.Edge(cr.SourceId, "calls", rejected, cr.Line)));
            }
            FromScript(sb, fromScriptLit).Append(" .\n");
        }

        foreach (ScriptParameterDoc p in script.ParameterDocs)
        {
            // The description is keyed by symbol id and parameter name, not by position. A null
            // name becomes an empty literal for code:parameterName.
            sb.Append(CodeGraphIris.Iri(CodeGraphIris.ParamDoc(p.SymbolId, p.ParameterName))).Append(" a ").Append("code:ParameterDescription")
              .Append(" ; code:describes ").Append(CodeGraphIris.Iri(CodeGraphIris.Symbol(p.SymbolId)))
              .Append(" ; code:parameterName ").Append(CodeGraphIris.Lit(p.ParameterName ?? string.Empty))
              .Append(" ; code:description ").Append(CodeGraphIris.Lit(p.Description ?? string.Empty));
            FromScript(sb, fromScriptLit).Append(" .\n");
        }
    }

    // ------------------------------------------------------------------ removal

    /// <summary>Removes every row one <c>.cs</c> contributed, from its own graph.</summary>
    public static string RemoveUpdate(string scriptRel, string dataGraph)
    {
        // Only the prefix block and the two DELETE operations, so the script's tagged rows and the
        // plain edge triples go while nothing is inserted.
        var sb = new StringBuilder();
        sb.Append(Prefixes);
        AppendRemove(sb, scriptRel, CodeGraphIris.Iri(dataGraph));
        return sb.ToString();
    }

    /// <summary>Removes every row of every given <c>.cs</c> in one update.</summary>
    public static string RemoveScriptsUpdate(IEnumerable<string> scriptRels, string dataGraph)
    {
        // The graph IRI is formatted once and shared by every script's pair of DELETE operations.
        // An empty list gives an update that has only the prefix block.
        string g = CodeGraphIris.Iri(dataGraph);
        var sb = new StringBuilder();
        sb.Append(Prefixes);
        // Each path appends its own two operations in order, so the relation-triple DELETE of one
        // script always comes before that script's node DELETE.
        foreach (string rel in scriptRels)
        {
            AppendRemove(sb, rel, g);
        }
        return sb.ToString();
    }

    /// <summary>Removes every <c>code:Script</c> record of one folder from the state graph.</summary>
    public static string RemoveFolderStateUpdate(string scriptsPrefix, string stateGraph) =>
        Prefixes +
        "DELETE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { ?s ?p ?o } } WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) +
        " { ?s a code:Script ; code:scriptPath ?sc ; ?p ?o . FILTER(STRSTARTS(?sc, " + CodeGraphIris.Lit(scriptsPrefix) + ")) } }\n";

    // outbound relation edges (some rows carry a code#relationIri copy, so DELETE DATA can't be used),
    // then the rest (the source nodes and their remaining properties).
    private static void AppendRemove(StringBuilder sb, string scriptRel, string g)
    {
        // The provenance literal is built the same way the Load methods build it, so it matches
        // exactly the rows they tagged for this path.
        string lit = CodeGraphIris.Lit(scriptRel);
        // Finds this script's Edge nodes and deletes the plain triple each one stands for, taking
        // the predicate from code:relationIri. This must run before the next DELETE: that one
        // removes the Edge nodes' own properties, relationIri included, after which the plain
        // triples could no longer be found.
        sb.Append("DELETE { GRAPH ").Append(g).Append(" { ?a ?p ?b } } WHERE { GRAPH ")
          .Append(g).Append(" { ?e a code:Edge ; code:fromScript ").Append(lit)
          .Append(" ; code:source ?a ; code:target ?b ; code:relationIri ?p } } ;\n");
        // Deletes every triple of every subject tagged with this script. The pattern matches all
        // predicates of such a subject, so properties that another script wrote on the same
        // subject are deleted too. Untagged rows, such as external symbols, stay.
        sb.Append("DELETE { GRAPH ").Append(g).Append(" { ?s ?p ?o } } WHERE { GRAPH ").Append(g)
          .Append(" { ?s code:fromScript ").Append(lit).Append(" ; ?p ?o } } ;\n");
    }

    // ------------------------------------------------------------------ script state

    public static string ScriptStateUpsert(
        string stateGraph, string scriptIri, string scriptRel, string kind, string contentHash, int schema, int records, string loadedAt) =>
        "DELETE WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { " + CodeGraphIris.Iri(scriptIri) + " ?p ?o } } ;\n" +
        "INSERT DATA { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { " + CodeGraphIris.Iri(scriptIri) + " a code:Script ; " +
        "code:scriptPath " + CodeGraphIris.Lit(scriptRel) + " ; " +
        "code:kind " + CodeGraphIris.Lit(kind) + " ; " +
        "code:contentHash " + CodeGraphIris.Lit(contentHash) + " ; " +
        "code:schemaVersion " + CodeGraphIris.Int(schema) + " ; " +
        "code:recordCount " + CodeGraphIris.Int(records) + " ; " +
        "code:loadedAt " + CodeGraphIris.Lit(loadedAt) + " . } }\n";

    /// <summary>
    /// Deletes every triple whose subject is the script's state node. If the node is absent,
    /// nothing matches and nothing changes.
    /// </summary>
    public static string ScriptStateRemove(string stateGraph, string scriptIri) =>
        "DELETE WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { " + CodeGraphIris.Iri(scriptIri) + " ?p ?o } }\n";

    // ------------------------------------------------------------------ scan state (one per scanned folder, replaced per scan)

    /// <summary>The folder's scan state, as one <c>code:ScanState</c> node (replaced whole per scan):
    /// the scan's own facts, the repository and analyzed commit, and the source-control state.</summary>
    public static string ScanStateUpsert(string stateGraph, string scanIri, CodeScanState state)
    {
        // The state graph and node IRIs are formatted once, because both the delete and the insert
        // use them.
        string g = CodeGraphIris.Iri(stateGraph);
        string iri = CodeGraphIris.Iri(scanIri);
        var sb = new StringBuilder();
        // Deleting the whole node first means that a field left null on this call disappears,
        // instead of keeping its value from the previous scan.
        sb.Append("DELETE WHERE { GRAPH ").Append(g).Append(" { ").Append(iri).Append(" ?p ?o } } ;\n");
        sb.Append("INSERT DATA { GRAPH ").Append(g).Append(" { ").Append(iri).Append(" a ").Append("code:ScanState")
          .Append(" ; code:programFolder ").Append(CodeGraphIris.Lit(state.ProgramFolder))
          .Append(" ; code:mode ").Append(CodeGraphIris.Lit(state.Mode ?? string.Empty))
          .Append(" ; code:scannedAt ").Append(CodeGraphIris.Lit(state.ScannedAt ?? DateTime.UtcNow.ToString("o")))
          .Append(" ; code:candidates ").Append(CodeGraphIris.Int(state.Candidates))
          .Append(" ; code:reparsed ").Append(CodeGraphIris.Int(state.Reparsed));
        if (state.RepositoryRoot != null)
        {
            sb.Append(" ; code:repositoryRoot ").Append(CodeGraphIris.Lit(state.RepositoryRoot));
        }
        if (state.AnalyzedCommit != null)
        {
            sb.Append(" ; code:analyzedCommit ").Append(CodeGraphIris.Lit(state.AnalyzedCommit));
        }
        // Unlike the other optional fields, Bridges and RemoteStamps are left out when they are
        // empty strings as well as when they are null.
        if (!string.IsNullOrEmpty(state.Bridges))
        {
            sb.Append(" ; code:bridges ").Append(CodeGraphIris.Lit(state.Bridges));
        }
        if (!string.IsNullOrEmpty(state.RemoteStamps))
        {
            sb.Append(" ; code:remoteStamps ").Append(CodeGraphIris.Lit(state.RemoteStamps));
        }
        // The source-control fields are written only when that info is present. Its kind defaults
        // to "unknown", and its local-change count is always written.
        SourceControlInfo? scm = state.SourceControl;
        if (scm != null)
        {
            sb.Append(" ; code:scmKind ").Append(CodeGraphIris.Lit(scm.Kind ?? "unknown"))
              .Append(" ; code:scmLocalChanges ").Append(CodeGraphIris.Int(scm.LocalChanges));
            if (scm.Revision != null)
            {
                sb.Append(" ; code:scmRevision ").Append(CodeGraphIris.Lit(scm.Revision));
            }
            if (scm.FolderRevision != null)
            {
                sb.Append(" ; code:scmFolderRevision ").Append(CodeGraphIris.Lit(scm.FolderRevision));
            }
            if (scm.Branch != null)
            {
                sb.Append(" ; code:scmBranch ").Append(CodeGraphIris.Lit(scm.Branch));
            }
            if (scm.Note != null)
            {
                sb.Append(" ; code:scmNote ").Append(CodeGraphIris.Lit(scm.Note));
            }
        }

        // Ends the single ScanState statement and closes the GRAPH and INSERT DATA blocks.
        sb.Append(" . } }\n");
        return sb.ToString();
    }

    /// <summary>
    /// Deletes the whole ScanState node. If the node is absent, nothing matches and nothing
    /// changes.
    /// </summary>
    public static string ScanStateRemove(string stateGraph, string scanIri) =>
        "DELETE WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { " + CodeGraphIris.Iri(scanIri) + " ?p ?o } }\n";

    // ------------------------------------------------------------------ description run (one per folder, replaced per run)

    /// <summary>The run's state, as one <c>code:DescriptionRun</c> node.</summary>
    public static string DescriptionRunUpsert(string stateGraph, string runIri, CodeDescriptionRun run)
    {
        // The state graph and node IRIs are formatted once, because both the delete and the insert
        // use them.
        string g = CodeGraphIris.Iri(stateGraph);
        string iri = CodeGraphIris.Iri(runIri);
        var sb = new StringBuilder();
        // The whole node is deleted before it is inserted again, so each call writes the full
        // current state. This takes two operations separated by " ;".
        sb.Append("DELETE WHERE { GRAPH ").Append(g).Append(" { ").Append(iri).Append(" ?p ?o } } ;\n");
        // Status and ProgramFolder are written as given. Engine and StartedAt fall back to empty
        // literals, UpdatedAt falls back to the current UTC time, and the four counters are always
        // written.
        sb.Append("INSERT DATA { GRAPH ").Append(g).Append(" { ").Append(iri).Append(" a ").Append("code:DescriptionRun")
          .Append(" ; code:programFolder ").Append(CodeGraphIris.Lit(run.ProgramFolder))
          .Append(" ; code:status ").Append(CodeGraphIris.Lit(run.Status))
          .Append(" ; code:engine ").Append(CodeGraphIris.Lit(run.Engine ?? string.Empty))
          .Append(" ; code:force ").Append(CodeGraphIris.Bool(run.Force))
          .Append(" ; code:review ").Append(CodeGraphIris.Bool(run.Review))
          .Append(" ; code:startedAt ").Append(CodeGraphIris.Lit(run.StartedAt ?? string.Empty))
          .Append(" ; code:updatedAt ").Append(CodeGraphIris.Lit(run.UpdatedAt ?? DateTime.UtcNow.ToString("o")))
          .Append(" ; code:fileIndex ").Append(CodeGraphIris.Int(run.FileIndex))
          .Append(" ; code:fileTotal ").Append(CodeGraphIris.Int(run.FileTotal))
          .Append(" ; code:filesDescribed ").Append(CodeGraphIris.Int(run.FilesDescribed))
          .Append(" ; code:questionsDone ").Append(CodeGraphIris.Int(run.QuestionsDone));
        // The current file and the error are optional. Because the node is replaced whole, a later
        // call with Error unset removes an error that an earlier call recorded.
        if (run.CurrentFile != null)
        {
            sb.Append(" ; code:currentFile ").Append(CodeGraphIris.Lit(run.CurrentFile));
        }
        if (run.Error != null)
        {
            sb.Append(" ; code:error ").Append(CodeGraphIris.Lit(run.Error));
        }

        sb.Append(" . } }\n");
        return sb.ToString();
    }

    /// <summary>
    /// Deletes the whole DescriptionRun node. If the node is absent, nothing matches and nothing
    /// changes.
    /// </summary>
    public static string DescriptionRunRemove(string stateGraph, string runIri) =>
        "DELETE WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { " + CodeGraphIris.Iri(runIri) + " ?p ?o } }\n";

    /// <summary>Removes every scan's state.</summary>
    public static string ScanStatesRemoveAll(string stateGraph) =>
        "DELETE WHERE { GRAPH " + CodeGraphIris.Iri(stateGraph) + " { ?s a code:ScanState ; ?p ?o } }\n";
}
