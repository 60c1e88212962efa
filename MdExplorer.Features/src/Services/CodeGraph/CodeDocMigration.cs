using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Migrazione delle id nei file di doc (<c>.doc.ttl</c>) dello schema 3.
/// </summary>
public static class CodeDocMigration
{
    /// <summary>
    /// Riscrive le id rinominate in ogni <c>.doc.ttl</c> dello schema 3 del progetto.
    /// Ritorna i file cambiati.
    /// </summary>
    public static List<string> Rewrite(string projectPath, IReadOnlyDictionary<string, string> renames)
    {
        var changed = new List<string>();
        var root = CodeGraphPaths.GetScriptsRoot(projectPath);
        // Empty renames or a missing scripts root return an empty list without reading any file.
        if (renames.Count == 0 || !Directory.Exists(root)) return changed;

        foreach (var path in Directory.EnumerateFiles(
                     root, "*.doc.ttl", SearchOption.AllDirectories))
        {
            var text   = File.ReadAllText(path, Encoding.UTF8);
            // Only the first line is parsed before the full read. Files of other schemas, or whose
            // header does not parse, are left untouched.
            var header = CodeScriptTurtle.ParseHeaderLine(text.Split('\n', 2)[0]);
            if (header is not { Schema: 3 }) continue;

            var script = CodeScriptTurtle.Read(text, CodeGraphPaths.ToProjectRelative(projectPath, path));
            // A file with no renamed id is not reserialised.
            if (!Apply(script, renames)) continue;
            if (CodeScriptWriter.WriteIfChanged(path, CodeScriptWriter.Serialize(script)))
                changed.Add(path);
        }
        return changed;
    }

    /// <summary>
    /// Sposta la doc scritta sotto una sorgente non più viva sui <c>.doc.ttl</c> delle
    /// sorgenti che dichiarano gli stessi identificatori, nella cartella
    /// <paramref name="folderRelative"/> e sotto. <paramref name="alive"/> sono le
    /// sorgenti che esistono, <paramref name="declarations"/> le dichiarazioni con la
    /// sorgente da cui vengono.
    /// Ritorna i file scritti e quelli cancellati; in <paramref name="left"/> quante
    /// voci restano orfane.
    /// </summary>
    public static (List<string> Changed, List<string> Deleted) Relocate(
        string projectPath,
        string folderRelative,
        ISet<string> alive,
        IReadOnlyList<CodeDeclarations> declarations,
        out int left)
    {
        left = 0;
        var changed = new List<string>();
        var deleted = new List<string>();
        var folder  = Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath),
                                   folderRelative.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(folder)) return (changed, deleted);
        // Flattened (id, source) pairs from every declaration list. They are matched against each
        // orphan file below.
        var declared = declarations.SelectMany(d => d.Single).ToList();
        // Snapshot of the listing: the loop writes and deletes .doc.ttl files in this same folder.
        foreach (var path in Directory.EnumerateFiles(folder, "*.doc.ttl",
                                                      SearchOption.AllDirectories).ToList())
        {
            var text   = File.ReadAllText(path, Encoding.UTF8);
            var header = CodeScriptTurtle.ParseHeaderLine(text.Split('\n', 2)[0]);
            if (header is not { Schema: 3 }) continue;
            // Only files whose recorded source is no longer alive are orphans. A header without a
            // source is skipped.
            if (header.Source is null || alive.Contains(header.Source)) continue;

            var orphan = CodeScriptTurtle.Read(text, CodeGraphPaths.ToProjectRelative(projectPath, path));

            // Le id documentate nel file orfano.
            var orphanIds = new HashSet<string>(
                orphan.SymbolDocs.Select(d => d.SymbolId)
                  .Concat(orphan.ParameterDocs.Select(d => d.SymbolId))
                  .Concat(orphan.CallResolutions.Select(r => r.SourceId)),
                StringComparer.Ordinal);

            // Per ogni id orfana, la nuova id e la sorgente viva che ora dichiara lo
            // stesso identificatore.
            var moves = new Dictionary<string, (string NewId, string Source)>(StringComparer.Ordinal);
            foreach (var (id, source) in declared)
            {
                // The id the identifier would have had under the orphan's source. If it is
                // documented there, it moves to the id under the declaring live source. When
                // several live sources declare it, the last one in the list wins.
                var moved = CodeFileScope.FileId(orphan.Header.Source!, id);
                if (orphanIds.Contains(moved))
                    moves[moved] = (CodeFileScope.FileId(source, id), source);
            }
            // Nothing matched: every documented id counts as left over, and the file is not
            // touched.
            if (moves.Count == 0) { left += orphanIds.Count; continue; }

            var map = moves.ToDictionary(kv => kv.Key, kv => kv.Value.NewId, StringComparer.Ordinal);
            var targets = new Dictionary<string, CodeScript>(StringComparer.Ordinal);
            // One script per destination source, loaded from its existing .doc.ttl or created as a
            // schema 3 doc with the orphan's author and time. Moves to the same source therefore
            // pile into one object and one write.
            CodeScript TargetFor(string file)
            {
                if (targets.TryGetValue(file, out var t)) return t;
                var tPath = CodeScriptWriter.ScriptPathFor(projectPath, file, CodeScriptKind.Doc);
                var target = File.Exists(tPath)
                    ? CodeScriptTurtle.Read(File.ReadAllText(tPath, Encoding.UTF8),
                                            CodeGraphPaths.ToProjectRelative(projectPath, tPath))
                    : new CodeScript
                      {
                          Header = new CodeScriptHeader
                          {
                              Schema = 3, Kind = CodeScriptKind.Doc, Source = file,
                              WrittenBy = orphan.Header.WrittenBy, WrittenAt = orphan.Header.WrittenAt,
                          },
                      };
                return targets[file] = target;
            }
            string? Origin(string id) => moves.TryGetValue(id, out var m) ? m.Source : null;

            foreach (var d in orphan.SymbolDocs.Where(d => Origin(d.SymbolId) is not null).ToList())
            {
                var target = TargetFor(Origin(d.SymbolId)!);
                // Senza autore proprio, la carta eredita quello del file orfano.
                if (d.WrittenBy is null) d.WrittenBy = orphan.Header.WrittenBy;
                d.SymbolId = map[d.SymbolId];
                // An entry already in the destination wins. The moved card is dropped but still
                // removed from the orphan, so it is not counted as left.
                if (!target.SymbolDocs.Any(x => x.SymbolId == d.SymbolId))
                    target.SymbolDocs.Add(d);
                orphan.SymbolDocs.Remove(d);
            }
            foreach (var d in orphan.ParameterDocs.Where(d => Origin(d.SymbolId) is not null).ToList())
            {
                var target = TargetFor(Origin(d.SymbolId)!);
                d.SymbolId = map[d.SymbolId];
                if (!target.ParameterDocs.Any(x => x.SymbolId == d.SymbolId
                                                   && x.ParameterName == d.ParameterName))
                    target.ParameterDocs.Add(d);
                orphan.ParameterDocs.Remove(d);
            }
            foreach (var r in orphan.CallResolutions.Where(r => Origin(r.SourceId) is not null).ToList())
            {
                var target = TargetFor(Origin(r.SourceId)!);
                // Wrapping the resolution in a throwaway script reuses Apply, which also renames
                // its target and rejected ids, not only the source id.
                Apply(new CodeScript { CallResolutions = { r } }, map);
                // Duplicates are judged by source id and line, after the rename.
                if (!target.CallResolutions.Any(x => x.SourceId == r.SourceId && x.Line == r.Line))
                    target.CallResolutions.Add(r);
                orphan.CallResolutions.Remove(r);
            }

            // La doc del file segue l'unica destinazione, se questa non ne ha già una
            // e nel file orfano non restano simboli.
            if (orphan.FileDoc is not null && targets.Count == 1
                && targets.Single().Value.FileDoc is null
                && orphan.SymbolDocs.Count == 0)
            {
                targets.Single().Value.FileDoc = orphan.FileDoc;
                orphan.FileDoc = null;
            }

            // Destinations are written only after all moves. Only files whose content actually
            // changed are listed.
            foreach (var (target, script) in targets)
            {
                var tPath = CodeScriptWriter.ScriptPathFor(projectPath, target, CodeScriptKind.Doc);
                if (CodeScriptWriter.WriteIfChanged(tPath, CodeScriptWriter.Serialize(script)))
                    changed.Add(tPath);
            }
            // Quello che resta: un file vuoto si cancella, altrimenti si riscrive.
            var left_ = orphan.SymbolDocs.Count + orphan.ParameterDocs.Count + orphan.CallResolutions.Count;
            left += left_;
            // A remaining file doc keeps the orphan file alive even with no entries left.
            if (left_ == 0 && orphan.FileDoc is null)
            {
                File.Delete(path);
                deleted.Add(path);
            }
            else if (CodeScriptWriter.WriteIfChanged(path, CodeScriptWriter.Serialize(orphan)))
                changed.Add(path);
        }
        return (changed, deleted);
    }

    /// <summary>
    /// Applica le rinomine alle id dello script; <c>true</c> se ne ha cambiata almeno una.
    /// </summary>
    public static bool Apply(CodeScript script, IReadOnlyDictionary<string, string> renames)
    {
        var changed = false;
        string? Map(string? id)
        {
            // Null, unmapped or self-mapped ids come back as they are and do not count as a
            // change.
            if (id is null || !renames.TryGetValue(id, out var n) || n == id) return id;
            changed = true;
            return n;
        }

        // Map returns a non-null id for a non-null input, so the null-forgiving operator holds for
        // required ids.
        foreach (var d in script.SymbolDocs) d.SymbolId = Map(d.SymbolId)!;
        foreach (var d in script.ParameterDocs) d.SymbolId = Map(d.SymbolId)!;
        foreach (var r in script.CallResolutions)
        {
            r.SourceId = Map(r.SourceId)!;
            r.TargetId = Map(r.TargetId);
            // Rejected ids are rewritten in place by index.
            for (var i = 0; i < r.Rejected.Count; i++) r.Rejected[i] = Map(r.Rejected[i])!;
        }
        return changed;
    }
}
