/*
 * Builds aggregated dependency maps from the project's data graph with SPARQL: groups of files,
 * either programs or the subfolders of a folder, plus counted edges between the groups.
 * FolderLevelAsync picks the level to show for a folder, groups its files, and caps the number of
 * groups by folding the rest into "__more". It also returns a translator from path segment to
 * group id, which both FolderMapAsync and MapPartLinksCoreAsync apply to query rows. Every edge
 * query drops rejected edges and relabels chosen ones as "llm-resolved". AddLink merges the
 * grouped rows per pair, and ReadSymbol with the two Symbols helpers turns rows into symbol views.
 */
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Counts the edges between one part and every other part, both outgoing from its files and
    /// incoming to them. The part is a program when folder is empty, otherwise a group id of that
    /// folder's level. block selects one 200-file chunk and null takes all chunks. Blocks reports
    /// the chunk count so the caller can page.
    /// </summary>
    private async Task<CodeGraphMapPartLinks> MapPartLinksCoreAsync(
        string projectPath, string folder, string part, int? block, IReadOnlyList<string> programs, CancellationToken ct)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        // Turns backslashes into slashes and strips slashes at both ends, so "src\\App/" becomes
        // "src/App". This matches stored paths and the "/" appended to the prefix later.
        folder = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
        part = (part ?? string.Empty).Trim();
        Func<string, string> classify;
        Func<string, string?> idOf;
        List<string> pool;
        if (folder.Length == 0)
        {
            if (!programs.Contains(part, StringComparer.Ordinal))
            {
                throw new ArgumentException(UiText.Say(
                    $"«{part}» non è un programma del progetto.", $"“{part}” is not a program of the project."));
            }

            // Più lungo prima: un file sotto due programmi annidati va al programma più specifico.
            List<string> byLength = programs.OrderByDescending(p => p.Length).ToList();
            // Keeps only files whose most specific program is part. With programs "src" and
            // "src/Tools", the file "src/Tools/a.cs" matches "src/Tools" first, so it is in the
            // pool for "src/Tools" and not for "src". A file under no program gets null, which
            // never equals part.
            pool = (await RowsAsync(
                    $"SELECT ?p WHERE {{ GRAPH {g.DataIri} {{ ?f a code:File ; code:path ?p }} }}",
                    CodeGraphTimeouts.Broad, ct))
                .Select(r => SparqlResults.Str(r, "p"))
                .Where(p => byLength.FirstOrDefault(prog => p.StartsWith(prog + "/", StringComparison.Ordinal)) == part)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // ProgramOwner yields "" for a path under no program, and idOf turns that into null so
            // those rows are dropped.
            classify = v => ProgramOwner(programs, v);
            idOf = key => string.IsNullOrEmpty(key) ? null : key;
        }
        else
        {
            // Reuses the same level that FolderMapAsync shows, so part ids, including "__more",
            // match the map's groups. Collapsed group ids are no longer keys of FilesOf, so they
            // are rejected here.
            MapFolderLevel level = await FolderLevelAsync(g, folder, ct);
            if (!level.FilesOf.TryGetValue(part, out List<string>? files))
            {
                throw new ArgumentException(UiText.Say(
                    $"«{part}» non è una parte di «{level.Map.Folder}».", $"“{part}” is not a part of “{level.Map.Folder}”."));
            }

            // level.Map.Folder is the folder after descending through single subfolders, not
            // necessarily the requested one.
            string prefix = CodeGraphIris.Lit(level.Map.Folder + "/");
            // With prefix "src/App/": "src/App/Ui/x.cs" gives "Ui", "src/App/x.cs" gives "", and
            // "lib/y.cs" gives OutsideMarker. idOf then maps these to a group id, "__more" or
            // "__out".
            classify = v => "IF(STRSTARTS(" + v + ", " + prefix + "), "
                + "IF(CONTAINS(STRAFTER(" + v + ", " + prefix + "), \"/\"), "
                + "STRBEFORE(STRAFTER(" + v + ", " + prefix + "), \"/\"), \"\"), \"" + OutsideMarker + "\")";
            pool = files!;
            idOf = level.IdOf;
        }

        CodeGraphMap sum = new();
        // Ordinal sorting before chunking keeps block numbers stable between calls. The 200-file
        // chunks also bound the size of each VALUES list.
        List<string[]> chunks = pool.OrderBy(f => f, StringComparer.Ordinal).Chunk(200).ToList();
        // Math.Max lets an empty pool accept block 0, which then yields no links.
        if (block is int b && (b < 0 || b >= Math.Max(chunks.Count, 1)))
        {
            throw new ArgumentException(UiText.Say(
                $"«{part}» ha {chunks.Count} blocchi di file: il blocco {b} non c'è.",
                $"“{part}” has {chunks.Count} blocks of files: there is no block {b}."));
        }

        foreach (string[] chunk in block is int k ? chunks.Skip(k).Take(1) : chunks)
        {
            ct.ThrowIfCancellationRequested();
            string values = string.Join(" ", chunk.Select(CodeGraphIris.Lit));
            // Outgoing edges from the chunk's files, grouped by the part of the target file. The
            // confidence becomes "llm-resolved" whenever some node chooses the edge.
            foreach (Dictionary<string, string> row in await RowsAsync(
                "SELECT ?other ?rel ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { "
                + "VALUES ?sp { " + values + " } "
                + "?e code:path ?sp ; a code:Edge ; code:relation ?rel ; code:confidence ?conf0 ; code:target ?t . "
                + "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } "
                + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) "
                + "FILTER(" + RelationFilter + ") ?t code:path ?tp . BIND(" + classify("?tp") + " AS ?other) } } "
                + "GROUP BY ?other ?rel ?conf",
                CodeGraphTimeouts.Broad, ct))
            {
                string? other = idOf(SparqlResults.Str(row, "other"));
                // Edges that stay inside the part are dropped, and so are targets that map to no
                // group.
                if (other != null && other != part)
                {
                    AddLink(sum, part, other, SparqlResults.Str(row, "rel"),
                        SparqlResults.Str(row, "conf"), SparqlResults.Count(row, "n"));
                }
            }

            // Incoming edges to the chunk's files, with the other side classified by the source
            // path. An edge between two chunks of the same part gets other equal to part and is
            // skipped.
            foreach (Dictionary<string, string> row in await RowsAsync(
                "SELECT ?other ?rel ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { "
                + "VALUES ?tp { " + values + " } "
                + "?t code:path ?tp . ?e code:target ?t ; a code:Edge ; code:relation ?rel ; code:confidence ?conf0 ; code:path ?sp . "
                + "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } "
                + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) "
                + "FILTER(" + RelationFilter + ") BIND(" + classify("?sp") + " AS ?other) } } "
                + "GROUP BY ?other ?rel ?conf",
                CodeGraphTimeouts.Broad, ct))
            {
                string? other = idOf(SparqlResults.Str(row, "other"));
                if (other != null && other != part)
                {
                    // The direction is reversed here, so the link runs from the other part into
                    // this one.
                    AddLink(sum, other, part, SparqlResults.Str(row, "rel"),
                        SparqlResults.Str(row, "conf"), SparqlResults.Count(row, "n"));
                }
            }
        }

        // Only the links of sum are returned, and its groups stay empty.
        return new CodeGraphMapPartLinks { Part = part, Block = block, Blocks = chunks.Count, Links = sum.Links };
    }

    /// <summary>
    /// Espressione SPARQL che dà il programma a cui appartiene il path in <paramref name="variable"/>
    /// (il più lungo vince), o "" se nessuno.
    /// </summary>
    private static string ProgramOwner(IReadOnlyList<string> programs, string variable) =>
        programs.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal)
            .Aggregate("\"\"", (inner, p) => $"IF(STRSTARTS({variable}, {CodeGraphIris.Lit(p.TrimEnd('/') + "/")}), {CodeGraphIris.Lit(p)}, {inner})");

    /// <summary>Livello dei programmi: un gruppo per programma con i conteggi e, se richiesti, gli archi fra programmi.</summary>
    private async Task<CodeGraphMap> ProgramsMapAsync(
        string projectPath, ProjectGraphs g, IReadOnlyList<string> programs, bool links, CancellationToken ct)
    {
        // Totals are the sum of each program's own counts.
        CodeGraphMap map = new() { Level = "programs", Folder = string.Empty };
        foreach (string program in programs)
        {
            CodeProgramCounts counts = await ProgramCountsAsync(projectPath, program, ct);
            map.Groups.Add(new CodeGraphMapGroup
            {
                Id = program, Label = program, Kind = "program", Folder = program,
                Files = counts.Files, Symbols = counts.Symbols,
            });
            map.Files += counts.Files;
            map.Symbols += counts.Symbols;
        }

        // Cross-program links are queried only on request, and only when there are at least two
        // programs to connect.
        if (links && programs.Count > 1)
        {
            // ProgramOwner folds the programs from shortest to longest, so the longest ends
            // outermost and is tested first. For "src" and "src/Tools" it gives
            // IF(STRSTARTS(v,"src/Tools/"),"src/Tools",IF(STRSTARTS(v,"src/"),"src","")). The
            // FILTER drops edges with an end in no program and edges inside one program.
            foreach (Dictionary<string, string> row in await RowsAsync(
                "SELECT ?a ?b ?rel ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { "
                + "?e a code:Edge ; code:relation ?rel ; code:confidence ?conf0 ; code:path ?sp ; code:target ?t . "
                + "?t code:path ?tp . FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } "
                + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) "
                + "FILTER(" + RelationFilter + ") BIND(" + ProgramOwner(programs, "?sp") + " AS ?a) "
                + "BIND(" + ProgramOwner(programs, "?tp") + " AS ?b) "
                + "FILTER(?a != \"\" && ?b != \"\" && ?a != ?b) } } "
                + "GROUP BY ?a ?b ?rel ?conf",
                CodeGraphTimeouts.Broad, ct))
            {
                AddLink(map, SparqlResults.Str(row, "a"), SparqlResults.Str(row, "b"),
                    SparqlResults.Str(row, "rel"), SparqlResults.Str(row, "conf"), SparqlResults.Count(row, "n"));
            }
        }

        return map;
    }

    /// <summary>
    /// Computes the grouping that FolderMapAsync and MapPartLinksCoreAsync share. It returns the
    /// map of groups, the full file paths per group id in FilesOf, and IdOf to translate segments
    /// into group ids.
    /// </summary>
    private async Task<MapFolderLevel> FolderLevelAsync(ProjectGraphs g, string folder, CancellationToken ct)
    {
        // The "folder/" prefix keeps sibling folders such as "src/AppX" out of "src/App".
        List<(string Path, int Symbols)> files = (await RowsAsync(
                "SELECT ?p ?n WHERE { GRAPH " + g.DataIri + " { ?f a code:File ; code:path ?p ; code:symbolCount ?n . "
                + "FILTER(STRSTARTS(?p, " + CodeGraphIris.Lit(folder + "/") + ")) } }",
                CodeGraphTimeouts.Broad, ct))
            .Select(r => (Path: SparqlResults.Str(r, "p"), Symbols: SparqlResults.Count(r, "n")))
            .ToList();

        // Scende finché tutti i file stanno in un'unica sottocartella: un livello con un solo gruppo non serve.
        string current = folder;
        // With folder "src" and every file under "src/App/Core/..." or "src/App/Ui/...", current
        // becomes "src/App". It stops there because two first segments remain. An empty list skips
        // the loop.
        while (files.Count > 0)
        {
            // Slicing after current plus "/" is valid because every path starts with it. At first
            // the query filter guarantees this, and later every file shares the single segment
            // just appended.
            List<string> subs = files.Select(f => f.Path[(current.Length + 1)..]).ToList();
            if (subs.Any(rel => !rel.Contains('/')))
            {
                break; // qualche file è direttamente in `current`: non si scende oltre.
            }

            List<string> firstSegs = subs.Select(rel => rel[..rel.IndexOf('/')]).Distinct().ToList();
            if (firstSegs.Count != 1)
            {
                break; // più sottocartelle: il livello è questo.
            }

            current = current + "/" + firstSegs[0];
        }

        CodeGraphMap map = new()
        {
            Level = "folders",
            Folder = current,
            Files = files.Count,
            Symbols = files.Sum(f => f.Symbols),
        };
        // The default IdOf maps everything to null, so an empty level produces no links.
        MapFolderLevel level = new() { Map = map, IdOf = _ => null };
        if (files.Count == 0)
        {
            return level; // Il caller esce subito: niente query sprecate sui conteggi.
        }

        Dictionary<string, string> segOf = new(StringComparer.Ordinal); // segmento -> id del gruppo.
        Dictionary<string, CodeGraphMapGroup> byId = new(StringComparer.Ordinal);
        // The key is the first segment below current, or "" for files directly in it.
        foreach (IGrouping<string, (string Path, int Symbols)> group in files.GroupBy(
            f => FirstSegment(f.Path[(current.Length + 1)..])))
        {
            CodeGraphMapGroup g2;
            if (group.Key.Length == 0)
            {
                // File direttamente nella cartella: gruppo «files».
                g2 = new CodeGraphMapGroup { Id = "__files", Kind = "files", Folder = null, Label = string.Empty };
            }
            else
            {
                // The label can reach deeper than the first segment. For "Core/Model/a.cs" and
                // "Core/Model/b.cs" the id becomes "src/App/Core/Model", while segOf stays keyed
                // by "Core". The common path always starts with the key, so ids stay distinct.
                string common = CommonDirectory(group.Select(f => f.Path[(current.Length + 1)..]).ToList());
                g2 = new CodeGraphMapGroup
                {
                    Id = current + "/" + common, Kind = "folder", Folder = current + "/" + common, Label = common,
                };
            }

            g2.Files = group.Count();
            g2.Symbols = group.Sum(f => f.Symbols);
            byId[g2.Id] = g2;
            segOf[group.Key] = g2.Id;
            // FilesOf holds full paths and becomes the pool of files for part links.
            level.FilesOf[g2.Id] = group.Select(f => f.Path).ToList();
        }

        // NH-1028: collasso server-side su MapMaxGroups.
        List<CodeGraphMapGroup> kept = byId.Values.OrderByDescending(x => x.Kind == "files" ? int.MaxValue : x.Files)
            .ThenBy(x => x.Id, StringComparer.Ordinal).Take(MapMaxGroups).ToList();
        // The "files" group ranks first through int.MaxValue, then the groups with most files come
        // next, with ties broken by id. Only the first MapMaxGroups are kept.
        HashSet<string> keptIds = kept.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        List<CodeGraphMapGroup> collapsed = byId.Values.Where(x => !keptIds.Contains(x.Id)).ToList();

        map.Groups.AddRange(kept);
        if (collapsed.Count > 0)
        {
            map.HiddenGroups = collapsed.Count;
            // More lists the hidden groups, largest first, so the caller can show what "__more"
            // contains.
            map.More = collapsed.OrderByDescending(x => x.Files).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
            // The synthetic group's label is the number of hidden groups as text, and its counts
            // are their sums.
            map.Groups.Add(new CodeGraphMapGroup
            {
                Id = "__more", Kind = "more", Label = collapsed.Count.ToString(),
                Files = collapsed.Sum(x => x.Files), Symbols = collapsed.Sum(x => x.Symbols),
            });
        }

        if (collapsed.Count > 0)
        {
            // Moves all files of the hidden groups under "__more", so part links can ask for that
            // group as a whole.
            level.FilesOf["__more"] = collapsed.SelectMany(x => level.FilesOf[x.Id]).ToList();
            foreach (CodeGraphMapGroup group in collapsed)
            {
                level.FilesOf.Remove(group.Id);
            }
        }

        // OutsideMarker maps to "__out", and a known segment maps to its group id, or to "__more"
        // if that group was hidden. Anything else, null included, maps to null and is dropped by
        // the callers.
        level.IdOf = seg => seg == OutsideMarker
            ? "__out"
            : seg != null && segOf.TryGetValue(seg, out string? gid)
                ? (keptIds.Contains(gid) ? gid : "__more")
                : null;
        return level;
    }

    /// <summary>
    /// Mappa di una cartella: i gruppi del livello corrente e gli archi fra loro e con l'esterno.
    /// </summary>
    private async Task<CodeGraphMap> FolderMapAsync(ProjectGraphs g, string folder, CancellationToken ct)
    {
        MapFolderLevel level = await FolderLevelAsync(g, folder, ct);
        CodeGraphMap map = level.Map;
        // An empty folder returns no groups and no links.
        if (map.Files == 0)
        {
            return map;
        }

        // The prefix uses the descended folder so that segments match the keys of segOf.
        string current = map.Folder;
        Func<string, string?> IdOf = level.IdOf;
        string prefix = CodeGraphIris.Lit(current + "/");
        // ?ga becomes the first segment of the path relative to current, or "" for a file directly
        // in it.
        const string bind = "BIND(IF(CONTAINS(?ra, \"/\"), STRBEFORE(?ra, \"/\"), \"\") AS ?ga) ";
        // Edges whose source is inside current. A target outside current gets OutsideMarker plus
        // "/", so ?gb becomes OutsideMarker and IdOf turns it into "__out".
        List<Dictionary<string, string>> outgoing = await RowsAsync(
            "SELECT ?ga ?gb ?rel ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { "
            + "?e a code:Edge ; code:relation ?rel ; code:confidence ?conf0 ; code:path ?sp ; code:target ?t . "
            + "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } "
            + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) "
            + "FILTER(" + RelationFilter + " && STRSTARTS(?sp, " + prefix + ")) ?t code:path ?tp . "
            + "BIND(STRAFTER(?sp, " + prefix + ") AS ?ra) " + bind
            + "BIND(IF(STRSTARTS(?tp, " + prefix + "), STRAFTER(?tp, " + prefix + "), \"" + OutsideMarker + "/\") AS ?rb) "
            + "BIND(IF(CONTAINS(?rb, \"/\"), STRBEFORE(?rb, \"/\"), \"\") AS ?gb) } } GROUP BY ?ga ?gb ?rel ?conf",
            CodeGraphTimeouts.Broad, ct);
        // Only edges entering current from outside. Edges that start inside are already in
        // outgoing, so nothing is counted twice.
        List<Dictionary<string, string>> incoming = await RowsAsync(
            "SELECT ?ga ?rel ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { "
            + "?e a code:Edge ; code:relation ?rel ; code:confidence ?conf0 ; code:path ?sp ; code:target ?t . ?t code:path ?tp . "
            + "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } "
            + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) "
            + "FILTER(" + RelationFilter + " && STRSTARTS(?tp, " + prefix + ") && !STRSTARTS(?sp, " + prefix + ")) "
            + "BIND(STRAFTER(?tp, " + prefix + ") AS ?ra) " + bind
            + "} } GROUP BY ?ga ?rel ?conf",
            CodeGraphTimeouts.Broad, ct);

        // IdOf traduce il segmento nell'id del gruppo (path della cartella, «__more» o «__out»).
        foreach (Dictionary<string, string> row in outgoing)
        {
            string? from = IdOf(SparqlResults.Str(row, "ga"));
            string? to = IdOf(SparqlResults.Str(row, "gb"));
            // Edges inside one group, including two hidden groups that both map to "__more", do
            // not become links.
            if (from != null && to != null && from != to)
            {
                AddLink(map, from, to, SparqlResults.Str(row, "rel"), SparqlResults.Str(row, "conf"), SparqlResults.Count(row, "n"));
            }
        }

        foreach (Dictionary<string, string> row in incoming)
        {
            string? from = IdOf(SparqlResults.Str(row, "ga"));
            if (from != null)
            {
                // Every incoming row becomes a link from "__out" into the group.
                AddLink(map, "__out", from, SparqlResults.Str(row, "rel"), SparqlResults.Str(row, "conf"), SparqlResults.Count(row, "n"));
            }
        }

        // The outside node appears only when some link touches it. Its Folder is the parent of
        // current, for example "src" for "src/App", and "" at the top level.
        if (map.Links.Any(l => l.From == "__out" || l.To == "__out"))
        {
            map.Groups.Add(new CodeGraphMapGroup { Id = "__out", Kind = "outside", Label = string.Empty, Folder = ParentOf(current) });
        }

        return map;
    }

    /// <summary>
    /// A query returns one row per relation and confidence for the same pair, so rows are merged by
    /// (from, to). Count then equals the sum of each breakdown, ByRelation and ByConfidence.
    /// </summary>
    private static void AddLink(CodeGraphMap map, string from, string to, string relation, string confidence, int count)
    {
        CodeGraphMapLink? link = map.Links.FirstOrDefault(l => l.From == from && l.To == to);
        if (link == null)
        {
            link = new CodeGraphMapLink { From = from, To = to };
            map.Links.Add(link);
        }

        link.Count += count;
        link.ByRelation[relation] = link.ByRelation.GetValueOrDefault(relation) + count;
        link.ByConfidence[confidence] = link.ByConfidence.GetValueOrDefault(confidence) + count;
    }

    /// <summary>Primo segmento del path relativo: la cartella del gruppo, o «» se il file sta nella cartella madre.</summary>
    private static string FirstSegment(string rel) =>
        rel.Contains('/') ? rel[..rel.IndexOf('/')] : string.Empty;

    /// <summary>
    /// Cartella comune dei path relativi: i segmenti iniziali condivisi da tutti, senza mai includere il nome del file.
    /// </summary>
    private static string CommonDirectory(List<string> rels)
    {
        // The scan stops before each path's last segment, so a file name is never part of the
        // result. ["A/B/x.cs", "A/C/y.cs"] gives "A".
        List<string[]> split = rels.Select(r => r.Split('/')).ToList();
        List<string> parts = [];
        for (int i = 0; ; i++)
        {
            if (split.Any(segs => i >= segs.Length - 1))
            {
                break; // mai inghiottire il file stesso.
            }

            string seg = split[0][i];
            if (split.Any(segs => segs[i] != seg))
            {
                break;
            }

            parts.Add(seg);
        }

        return string.Join("/", parts);
    }

    private static string ParentOf(string folder)
    {
        // "src/App" gives "src", and "src" gives "".
        return folder.Contains('/') ? folder[..folder.LastIndexOf('/')] : string.Empty;
    }

    private static CodeSymbolView ReadSymbol(Dictionary<string, string> r)
    {
        string? hash = SparqlResults.Str(r, "sh");
        string? docHash = SparqlResults.Str(r, "dsh");
        string? bodyHash = SparqlResults.Str(r, "bh");
        string? docBodyHash = SparqlResults.Str(r, "dbh");
        CodeSymbolView view = new()
        {
            Id = CodeGraphIris.SymbolId(SparqlResults.Str(r, "s")),
            Kind = SparqlResults.Str(r, "kind"),
            Name = SparqlResults.Str(r, "name"),
            QualifiedName = SparqlResults.Str(r, "qn"),
            Language = SparqlResults.Str(r, "lang"),
            Path = SparqlResults.Str(r, "path"),
            LineStart = SparqlResults.Int(r, "ls"),
            LineEnd = SparqlResults.Int(r, "le"),
            Signature = SparqlResults.Str(r, "sig"),
            ReturnType = SparqlResults.Str(r, "ret"),
            Visibility = SparqlResults.Str(r, "vis"),
            IsStatic = SparqlResults.Bool(r, "st"),
            IsAsync = SparqlResults.Bool(r, "as"),
            ParentId = CodeGraphIris.SymbolId(SparqlResults.Str(r, "parent")),
            Summary = SparqlResults.Str(r, "summary"),
            ReturnsDescription = SparqlResults.Str(r, "retd"),
            Remarks = SparqlResults.Str(r, "rem"),
            WrittenBy = SparqlResults.Str(r, "by"),
            Guard = SparqlResults.Str(r, "guard"),
            Comment = SparqlResults.Str(r, "comment"),
        };
        // The value is null when the row has no dsh. It is true when dsh differs from sh, compared
        // case-insensitively, or when both body hashes are present and differ ordinally.
        view.DescriptionStale = docHash is null
            ? null
            : !string.Equals(docHash, hash, StringComparison.OrdinalIgnoreCase)
              || (bodyHash != null && docBodyHash != null && bodyHash != docBodyHash);
        return view;
    }

    /// <summary>Symbol che soddisfano un filtro SPARQL, con descrizione e hash, nell'ordine e limite dati.</summary>
    private async Task<List<CodeSymbolView>> SymbolsWhereAsync(ProjectGraphs g, string bindOrFilter, string orderAndLimit, CancellationToken ct) =>
        (await RowsAsync($"SELECT DISTINCT {SymbolVars} WHERE {{ GRAPH {g.DataIri} {{ {bindOrFilter} {SymbolPattern} }} }} {orderAndLimit}", ct))
        .Select(ReadSymbol).ToList();

    /// <summary>Symbol per elenco di id: VALUES a blocchi di 200 id.</summary>
    private async Task<Dictionary<string, CodeSymbolView>> SymbolsByIdsAsync(ProjectGraphs g, IEnumerable<string> ids, CancellationToken ct)
    {
        Dictionary<string, CodeSymbolView> map = new(StringComparer.Ordinal);
        List<string> all = ids.Distinct(StringComparer.Ordinal).ToList();
        // Duplicate ids are removed first, then ids are sent 200 at a time. Ids with no matching
        // symbol are simply absent from the result.
        for (int i = 0; i < all.Count; i += 200)
        {
            string values = string.Join(" ", all.Skip(i).Take(200).Select(id => CodeGraphIris.Iri(CodeGraphIris.Symbol(id))));
            // No ordering or limit is passed, because results are collected into a dictionary
            // keyed by id.
            foreach (CodeSymbolView view in await SymbolsWhereAsync(g, "VALUES ?s { " + values + " }", string.Empty, ct))
            {
                map[view.Id] = view;
            }
        }

        return map;
    }
}
