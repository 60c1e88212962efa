namespace MdExplorer.Features.Services.CodeGraph;

using System.Text.Json;

/// <summary>
/// Shaping of the code graph for the view: file and symbol nodes plus links,
/// with the expansion state already applied. Pure view logic, no rendering.
///
/// Expansion is a walk over the open set: roots are the entry points of the
/// open files, and an opened symbol reveals its children — its cascade edges
/// (calls / instantiates) into other symbols and its own outline members.
/// </summary>
public static class CodeGraphViewData
{
    /// <summary>
    /// The cascading relations: the ones the expansion follows from a symbol
    /// into its callees.
    /// </summary>
    private static readonly HashSet<string> CascadeRelations = new(StringComparer.Ordinal)
        { "calls", "instantiates" };

    /// <summary>The kinds that count as callables for the "uncalled" marker.</summary>
    private static readonly HashSet<string> CallableKinds = new(StringComparer.Ordinal)
        { "function", "method" };

    /// <summary>
    /// Builds the view in one pass from input: file nodes, then the symbols revealed by the
    /// expansion walk, then the deduplicated links. Each shown symbol appears once, under a single
    /// opener.
    /// </summary>
    public static CodeGraphViewModel Build(CodeGraphViewInput input)
    {
        // files before symbols: the file node is the root of a member chain.
        var model = new CodeGraphViewModel { Folder = input.FolderPrefix };
        var fileByPath = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (path, hops) in input.Files)
        {
            var fileId = "file:" + path;
            fileByPath[path] = fileId;
            var folder = FolderOf(path);
            // Folders keeps first-seen order without duplicates; a path with no '/' contributes
            // the empty folder.
            if (!model.Folders.Contains(folder)) model.Folders.Add(folder);

            input.FileSummaries.TryGetValue(path, out var summary);
            model.Nodes.Add(new CodeGraphViewModel.ViewNode
            {
                Id = fileId,
                Kind = "file",
                Name = path[(path.LastIndexOf('/') + 1)..],
                QualifiedName = path,
                Path = path,
                Folder = folder,
                Hidden = hops,
                Expanded = input.Expanded.Contains(path),
                Summary = summary,
            });
        }

        // Dictionary, not ToDictionary: an id can repeat across outlines. Last
        // one wins here.
        var symbols = new Dictionary<string, CodeSymbolView>(StringComparer.Ordinal);
        foreach (var outline in input.Outlines.Values)
            foreach (var s in outline) symbols[s.Id] = s;

        var outgoing = input.Edges
            .GroupBy(e => e.Source)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Only cascade edges from a different symbol count, so a function that only calls itself
        // is still marked uncalled.
        var targeted = new HashSet<string>(
            input.Edges.Where(e => CascadeRelations.Contains(e.Relation) && e.Source != e.Target).Select(e => e.Target),
            StringComparer.Ordinal);

        var shown = new Dictionary<string, string>(StringComparer.Ordinal);      // id -> the node that opened it
        var depth = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new Queue<string>();

        // A symbol is visible only when it maps to a file. Edges to anything else are listed as
        // externals, never as children.
        bool Visible(string id) => input.SymbolFiles.ContainsKey(id);

        List<string> Children(string id)
        {
            // The symbol's own cascade edges, then its outline members (fields
            // aside), so opening a class shows its methods.
            var direct = new List<string>();
            if (outgoing.TryGetValue(id, out var own))
                foreach (var e in own)
                    if (CascadeRelations.Contains(e.Relation)
                        && e.TargetKind != "external" && Visible(e.Target) && e.Target != id
                        && !direct.Contains(e.Target))
                        direct.Add(e.Target);

            if (symbols.TryGetValue(id, out var owner) && owner.Kind != "module"
                && input.SymbolFiles.TryGetValue(id, out var outlineFile)
                && input.Outlines.TryGetValue(outlineFile, out var outline))
                foreach (var s in outline)
                    if (s.ParentId == id && s.Kind != "field" && !direct.Contains(s.Id))
                        direct.Add(s.Id);

            return direct;
        }

        void Reveal(string id, string from)
        {
            // The first reveal wins. This fixes the opener in breadth-first order and enqueues
            // each id at most once, so call cycles cannot loop the walk.
            if (shown.ContainsKey(id) || !symbols.ContainsKey(id) ||
                input.HiddenSymbols.Contains(id)) return;
            shown[id] = from;
            // depth[from] always exists here, because a symbol opener was revealed before its
            // children. These values are provisional and get recomputed after reparenting.
            depth[id] = from.StartsWith("file:", StringComparison.Ordinal) ? 1 : depth[from] + 1;
            queue.Enqueue(id);
        }

        // True when candidate lies on the chain of openers that starts at of.
        bool IsAncestor(string candidate, string of)
        {
            var current = of;
            // File ids are never keys of shown, so the walk stops at the file root.
            while (current != null && shown.TryGetValue(current, out var parent))
            {
                if (current == candidate) return true;
                current = parent;
            }
            return false;
        }

        // The recursion ends only because reparenting refuses to create a cycle in the opener
        // chain.
        int DepthOf(string id)
            => shown[id].StartsWith("file:", StringComparison.Ordinal) ? 1 : DepthOf(shown[id]) + 1;

        // Expanded paths with no file node are ignored. When two open files offer the same root,
        // the one earlier in Expanded claims it.
        foreach (var open in input.Expanded.Where(fileByPath.ContainsKey))
        {
            if (!input.Outlines.TryGetValue(open, out var outline))
                continue;
            foreach (var entry in EntryPoints(outline, outgoing, symbols))
                Reveal(entry.Id, fileByPath[open]);
        }

        // The focused symbol is revealed under its file even when that file is collapsed. It then
        // starts at depth 1.
        if (input.Focus != null &&
            input.SymbolFiles.TryGetValue(input.Focus, out var ownerFile) &&
            fileByPath.TryGetValue(ownerFile, out var ownerFileId))
            Reveal(input.Focus, ownerFileId);

        // Opening a symbol adds its own children; a closed one contributes nothing.
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // A closed symbol is still shown, but its children stay hidden and are only counted.
            if (!input.Opened.Contains(id)) continue;
            foreach (var child in Children(id)) Reveal(child, id);
        }

        // A file root that an opened, shown caller also reaches moves under that
        // caller — unless the caller sits below it, which would close a cycle.
        foreach (var id in shown.Keys.Where(k => shown[k].StartsWith("file:", StringComparison.Ordinal)).ToList())
        {
            var caller = input.Edges
                .Where(e => e.Target == id && CascadeRelations.Contains(e.Relation) && e.Source != id
                            && input.Opened.Contains(e.Source) && shown.ContainsKey(e.Source))
                .Select(e => e.Source)
                .FirstOrDefault(c => !IsAncestor(id, c));
            // Moving a root changes the chain of every node below it, so depths are recomputed
            // afterwards instead of kept from the walk.
            if (caller != null) shown[id] = caller;
        }

        foreach (var id in shown.Keys.ToList())
            depth[id] = DepthOf(id);

        foreach (var (id, from) in shown)
        {
            // This lookup cannot fail, because Reveal admits only ids present in symbols.
            var s = symbols[id];
            // Children include hidden symbols. Those go to HiddenCalls by name, or by id when no
            // outline has them.
            var calls = Children(id);
            var visibleChildren = calls.Where(c => !input.HiddenSymbols.Contains(c)).ToList();
            model.Nodes.Add(new CodeGraphViewModel.ViewNode
            {
                Id = s.Id,
                Kind = s.Kind,
                Name = s.Name,
                QualifiedName = s.QualifiedName,
                Path = s.Path,
                Line = s.LineStart,
                Signature = s.Signature,
                Summary = s.Summary
                          ?? (s.Kind == "module" && s.Path != null && input.FileSummaries.TryGetValue(s.Path, out var ms) ? ms : null),
                ParentId = from,
                Folder = FolderOf(s.Path ?? string.Empty),
                Expanded = input.Opened.Contains(id),
                Depth = depth[id],
                HiddenCalls = calls.Where(input.HiddenSymbols.Contains)
                    .Select(c => symbols.TryGetValue(c, out var cs) ? cs.Name : c)
                    .ToList(),
                // The children still hidden behind this symbol: those not shown yet.
                Hidden = visibleChildren.Count(c => !shown.ContainsKey(c)),
                Uncalled = CallableKinds.Contains(s.Kind) && !targeted.Contains(id),
                Externals = outgoing.TryGetValue(id, out var outgoingEdges)
                    ? outgoingEdges.Where(e => e.TargetKind == "external" || !Visible(e.Target))
                        .Select(e => new CodeGraphViewModel.ViewExternal
                            { Name = e.TargetName, QualifiedName = e.TargetQualifiedName,
                              Relation = e.Relation, Confidence = e.Confidence })
                        .OrderBy(x => x.Relation, StringComparer.Ordinal)
                        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<CodeGraphViewModel.ViewExternal>(),
            });
        }

        // Links dedup across relations, keeping the most committed verdict.
        var links = new Dictionary<string, CodeGraphViewModel.ViewLink>(StringComparer.Ordinal);
        // One link per source, target and relation. Repeats raise Count, and the confidence keeps
        // the higher rank. Self-links are dropped.
        void AddLink(string? a, string? b, string relation, string confidence)
        {
            if (a == null || b == null || a == b) return;
            var key = a + "|" + b + "|" + relation;
            if (links.TryGetValue(key, out var link))
            {
                link.Count++;
                if (Rank(confidence) > Rank(link.Confidence)) link.Confidence = confidence;
            }
            else links[key] = new CodeGraphViewModel.ViewLink
                { Source = a, Target = b, Relation = relation, Confidence = confidence, Count = 1 };
        }

        foreach (var e in input.Edges)
        {
            if (e.TargetKind == "external" || input.HiddenSymbols.Contains(e.Source) || input.HiddenSymbols.Contains(e.Target))
                continue;
            var fromShown = shown.ContainsKey(e.Source);
            var toShown = shown.ContainsKey(e.Target);
            // When neither end is shown and both files are collapsed, the edge is lifted to the
            // file nodes. An edge inside one file then becomes a self-link and is dropped.
            if (fromShown && toShown)
                AddLink(e.Source, e.Target, e.Relation, e.Confidence);
            else if (!fromShown && !toShown &&
                     input.SymbolFiles.TryGetValue(e.Source, out var fa) &&
                     input.SymbolFiles.TryGetValue(e.Target, out var fb) &&
                     !input.Expanded.Contains(fa) && !input.Expanded.Contains(fb) &&
                     fileByPath.TryGetValue(fa, out var faId) && fileByPath.TryGetValue(fb, out var fbId))
                AddLink(faId, fbId, e.Relation, e.Confidence); // collapsed files: lift to the file nodes
        }

        foreach (var (id, from) in shown)
        {
            // a file holds its roots; a symbol holds its outline members. No
            // duplicate when the member already came in through an edge.
            if (from.StartsWith("file:", StringComparison.Ordinal))
                AddLink(from, id, "contains", "extracted");
            else if (symbols[id].ParentId == from &&
                     !links.Values.Any(l => l.Source == from && l.Target == id))
                AddLink(from, id, "contains", "extracted");
        }

        model.Links.AddRange(links.Values);

        return model;
    }

    /// <summary>
    /// The roots of an open file: its symbols that no other symbol of the file
    /// reaches through a cascade edge and that are not nested in another
    /// non-module symbol of the file. Fields and externals never are; a module
    /// only when it has cascade edges of its own.
    /// </summary>
    public static List<CodeSymbolView> EntryPoints(
        IReadOnlyList<CodeSymbolView> outline,
        IReadOnlyDictionary<string, List<CodeGraphViewInput.EdgeInput>> outgoing,
        IReadOnlyDictionary<string, CodeSymbolView> symbols)
    {
        // Only targets inside this file count as reaching a symbol. Calls from other files do not
        // stop it from being a root.
        var inFile = new HashSet<string>(outline.Select(s => s.Id), StringComparer.Ordinal);

        var reachedInFile = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in outline)
        {
            if (!outgoing.TryGetValue(s.Id, out var edges)) continue;
            foreach (var e in edges)
                if (CascadeRelations.Contains(e.Relation) && e.Target != s.Id && inFile.Contains(e.Target))
                    reachedInFile.Add(e.Target);
        }

        return outline.Where(s =>
        {
            if (s.Kind is "field" or "external")
                return false;

            if (s.Kind == "module")
                return outgoing.TryGetValue(s.Id, out var offered)
                    && offered.Any(e => CascadeRelations.Contains(e.Relation));

            if (reachedInFile.Contains(s.Id))
                return false;

            // A member nested in a non-module symbol of the same file is reached by opening that
            // parent instead. Top-level symbols and members of a module remain roots.
            return !(s.ParentId != null && inFile.Contains(s.ParentId)
                     && symbols.TryGetValue(s.ParentId, out var p) && p.Kind != "module");
        }).ToList();
    }

    private static string FolderOf(string path)
        => path.Contains('/') ? path[..path.LastIndexOf('/')] : string.Empty;

    /// <summary>
    /// A higher rank wins in AddLink. Any other value, such as "extracted", ranks 0.
    /// </summary>
    private static int Rank(string confidence) => confidence switch
    {
        "ambiguous" => 3,
        "llm-resolved" => 2,
        "inferred" => 1,
        _ => 0,
    };
}
