/*
 * Finds where given type names are defined or mentioned under a set of directory roots. It looks
 * in source files by file name, in javac `.class` files and zip-format archives by package path,
 * and in configuration files by plain text. `Search` first derives two lookup keys from each type
 * name: a simple-name key for source files and a class-entry path for compiled code. It then walks
 * each root depth-first with an explicit stack and sends each file, by extension, to the matching
 * check. Every check reports through one local `Add` closure that caps hits per type, and the hits
 * are sorted only at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace MdExplorer.Features.Services.CodeGraph;

public static class CodeRepositorySearch
{
    /// <summary>
    /// Hits are counted in discovery order and capped before sorting, so which eight survive
    /// depends on the order of the walk.
    /// </summary>
    public const int MaxHitsPerType = 8;
    /// <summary>
    /// Configuration files over 2 * 1024 * 1024 = 2,097,152 bytes are skipped unread.
    /// </summary>
    public const long MaxConfigBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Folders whose final name is listed here, compared case-insensitively, are never descended
    /// into.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", "node_modules", ".mde-code", ".md", ".mde-doc",
        ".vs", ".idea", ".gradle", "__pycache__", ".angular", ".worktrees",
    };

    /// <summary>
    /// For these extensions, the file name without its extension is compared with each type's
    /// simple name.
    /// </summary>
    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".java", ".kt", ".scala", ".groovy", ".cs", ".vb", ".ts", ".js", ".py",
    };

    /// <summary>
    /// Every one of these is opened as a zip archive.
    /// </summary>
    private static readonly HashSet<string> Archives = new(StringComparer.OrdinalIgnoreCase) { ".jar", ".war", ".ear", ".zip" };

    /// <summary>
    /// These files are searched line by line for the type name as plain text.
    /// </summary>
    private static readonly HashSet<string> ConfigExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xml", ".properties", ".yml", ".yaml", ".json", ".conf", ".cfg", ".ini", ".gradle", ".kts",
    };

    /// <summary>Cerca la definizione dei tipi in ogni radice: sorgenti, .class, archivi e file
    /// di configurazione. Ordinati per tipo, poi per grado del ritrovamento, poi per file.</summary>
    public static List<CodeDefinitionHit> Search(
        IEnumerable<string> roots, IReadOnlyCollection<string> types,
        Func<string, bool> inProgram, CancellationToken ct = default)
    {
        List<CodeDefinitionHit> hits = new();
        // Blank names and "?" are dropped, and duplicates are removed so each type owns one
        // counter.
        List<string> wanted = types.Where(t => !string.IsNullOrWhiteSpace(t) && t != "?")
                                   .Distinct(StringComparer.Ordinal).ToList();
        if (wanted.Count == 0)
        {
            // With nothing to look for, the filesystem is never touched.
            return hits;
        }
        // Un tipo col suo package cerca il suo file a qualunque profondità: il package
        // decide solo se il ritrovamento è esatto o soltanto dello stesso nome.
        Dictionary<string, List<(string Full, string Dir)>> byFile = new(StringComparer.Ordinal);
        var byClassEntry = new Dictionary<string, string>(StringComparer.Ordinal); // «X/Y$Z.class» → Full.Y.Z
        foreach (string full in wanted)
        {
            string[] segments = full.Split('.');
            // The first segment starting with an uppercase letter is the type; earlier segments
            // are the package. For example, "com.acme.Outer.Inner" gives name "Outer", dir
            // "com/acme" and entry "com/acme/Outer$Inner.class", so a nested type is searched in
            // its outer type's file.
            int upper = Array.FindIndex(segments, p => p.Length > 0 && char.IsUpper(p[0]));
            if (upper < 0)
            {
                // With no uppercase segment, the last segment is the name: "pkg.util" gives name
                // "util" and dir "pkg".
                upper = segments.Length - 1;
            }
            string name = segments[upper];
            string dir = string.Join("/", segments.Take(upper));
            // Several full names can share one simple name, so each key keeps a list of
            // candidates.
            if (!byFile.TryGetValue(name, out List<(string Full, string Dir)> under))
            {
                byFile[name] = under = new List<(string Full, string Dir)>();
            }
            under.Add((full, dir));
            // In javac il package è il percorso nella jar e i nidificati si scrivono con $.
            string classEntry = (dir.Length == 0 ? "" : dir + "/")
                              + string.Join("$", segments.Skip(upper)) + ".class";
            // Two names that yield the same entry, such as "a.B.C" and "a.B$C", share it, and the
            // later one wins.
            byClassEntry[classEntry] = full;
        }

        // Every hit's Type comes from wanted, directly or through byFile or byClassEntry, so this
        // lookup always finds its key.
        var count = wanted.ToDictionary(t => t, _ => 0, StringComparer.Ordinal);
        void Add(CodeDefinitionHit h)
        {
            if (count[h.Type] >= MaxHitsPerType)
            {
                // Hits beyond the cap are dropped without notice.
                return;
            }
            count[h.Type]++;
            hits.Add(h);
        }

        // Missing roots are skipped, and a root given twice in different forms is walked once
        // after being made absolute. Nested roots are still walked separately.
        foreach (string root in roots.Where(Directory.Exists)
                                     .Select(Path.GetFullPath).Distinct(StringComparer.Ordinal))
        {
            Stack<string> stack = new();
            stack.Push(root);
            while (stack.Count > 0)
            {
                // Cancellation is checked once for each directory popped.
                ct.ThrowIfCancellationRequested();
                string dir = stack.Pop();
                IEnumerable<string> entries;
                try
                {
                    // ToList forces the listing inside the try, so a directory that cannot be read
                    // is skipped instead of aborting the walk.
                    entries = Directory.EnumerateFileSystemEntries(dir).ToList();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    continue;
                }
                foreach (string entry in entries)
                {
                    if (Directory.Exists(entry))
                    {
                        if (!Skipped.Contains(Path.GetFileName(entry)))
                        {
                            stack.Push(entry);
                        }
                        continue;
                    }
                    string ext = Path.GetExtension(entry);
                    string unix = entry.Replace('\\', '/');
                    // The comparison is ordinal, so "Outer.java" matches the key "Outer" but
                    // "outer.java" does not.
                    if (SourceExtensions.Contains(ext) && byFile.TryGetValue(Path.GetFileNameWithoutExtension(entry), out List<(string Full, string Dir)> under))
                    {
                        foreach ((string full, string pkgDir) in under)
                        {
                            // The hit is exact when the type has no package, or when the parent
                            // folder ends with "/" plus the package path. For example,
                            // ".../src/com/acme/Outer.java" is exact for dir "com/acme", while
                            // ".../old/Outer.java" is only "source-same-name".
                            bool exact = pkgDir.Length == 0
                                      || Path.GetDirectoryName(unix)!.Replace('\\', '/')
                                              .EndsWith("/" + pkgDir, StringComparison.Ordinal);
                            bool program = inProgram(entry);
                            Add(new CodeDefinitionHit
                            {
                                Type = full,
                                Kind = exact ? "source" : "source-same-name",
                                File = entry,
                                InProgram = program,
                                Remedy = SourceRemedy(program, exact),
                            });
                        }
                    }
                    else if (ext.Equals(".class", StringComparison.OrdinalIgnoreCase))
                    {
                        // Matching on the path suffix finds "com/acme/Outer$Inner.class" under any
                        // output folder.
                        foreach (var kv in byClassEntry.Where(kv => unix.EndsWith("/" + kv.Key, StringComparison.Ordinal)))
                        {
                            Add(new CodeDefinitionHit { Type = kv.Value, Kind = "compiled", File = entry, InProgram = inProgram(entry), Remedy = CompiledRemedy });
                        }
                    }
                    else if (Archives.Contains(ext))
                    {
                        // Whether the hit is in the program is decided for the archive file
                        // itself, not for the entry inside it.
                        SearchArchive(entry, byClassEntry, Add, inProgram(entry));
                    }
                    else if (ConfigExtensions.Contains(ext))
                    {
                        SearchConfig(entry, wanted, Add, inProgram(entry));
                    }
                }
            }
        }

        // Rank orders the hits source, jar, compiled, same-name, then anything else, including
        // config.
        return hits.OrderBy(h => h.Type, StringComparer.Ordinal)
                   .ThenBy(h => Rank(h.Kind))
                   .ThenBy(h => h.File, StringComparer.Ordinal)
                   .ToList();
    }

    private static int Rank(string kind) => kind switch
    {
        "source" => 0, "jar" => 1, "compiled" => 2, "source-same-name" => 3, _ => 4,
    };

    /// <summary>
    /// An entry matches when its whole name, or its suffix after a "/", equals a class entry, so
    /// classes under a prefix folder inside the archive are found. File holds the archive and
    /// Detail holds the entry name. If the archive fails partway, the hits already added stay.
    /// </summary>
    private static void SearchArchive(string file, Dictionary<string, string> byClassEntry, Action<CodeDefinitionHit> add, bool program)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(file);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                foreach (var kv in byClassEntry.Where(kv => name == kv.Key || name.EndsWith("/" + kv.Key, StringComparison.Ordinal)))
                {
                    add(new CodeDefinitionHit { Type = kv.Value, Kind = "jar", File = file, Detail = name, InProgram = program, Remedy = CompiledRemedy });
                }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Archivio non valido (rinominato, troncato): né errore né combacio, si salta.
        }
    }

    private static void SearchConfig(string file, List<string> wanted, Action<CodeDefinitionHit> add, bool program)
    {
        try
        {
            // Size is checked before reading, so an oversized file is never loaded.
            if (new FileInfo(file).Length > MaxConfigBytes)
            {
                return;
            }
            string[] lines = File.ReadAllLines(file);
            foreach (string type in wanted)
            {
                // Each type is reported at most once per file, at its first containing line. The
                // match is an ordinal substring, so "com.acme.Outer" also matches inside
                // "com.acme.OuterService".
                int line = Array.FindIndex(lines, l => l.Contains(type, StringComparison.Ordinal));
                if (line >= 0)
                {
                    add(new CodeDefinitionHit
                    {
                        Type = type,
                        Kind = "config",
                        File = file,
                        Detail = $"{line + 1}: {lines[line].Trim()}",
                        InProgram = program,
                        Remedy = UiText.Say("nominato in configurazione: la relazione è dichiarata lì " +
                                            "(una regola o un dialetto può leggerlo); la classe va cercata altrove",
                                            "named in configuration: the relation is declared there " +
                                            "(a rule or a dialect can read it); the class itself is elsewhere"),
                    });
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File bloccato da un processo: si salta senza rompere l'elenco.
        }
    }

    /// <summary>
    /// Outside the program folders, the message depends on exact; inside them, one message covers
    /// both exact and same-name hits.
    /// </summary>
    private static string SourceRemedy(bool program, bool exact)
    {
        if (!program)
        {
            return exact
                ? UiText.Say("il sorgente c'è, fuori dalle cartelle program: marca la cartella program, " +
                             "o collegala come radice esterna (@alias), e ripeti «Analizza il codice»",
                             "the source is there, outside the program folders: mark its folder as program, " +
                             "or link it as an external root (@alias), then run «Analyse the code»")
                : UiText.Say("un file con lo stesso nome, in un altro package: forse è lui (copia, package cambiato), da verificare",
                             "a file with the same name, in another package: maybe it is the one (a copy, a moved package), to be checked");
        }
        return UiText.Say("il sorgente è dentro una cartella program ma non è nel grafo: il suo linguaggio " +
                          "non è scelto, o il file è escluso; «Ambiente di sviluppo» della cartella",
                          "the source is inside a program folder but not in the graph: its language " +
                          "is not chosen, or the file is excluded; «Development environment» of the folder");
    }

    /// <summary>
    /// As an expression-bodied property, this builds the text again on every hit that reads it.
    /// </summary>
    private static string CompiledRemedy => UiText.Say(
        "c'è solo compilato: il grafo non legge i .class né i jar; serve il sorgente (radice esterna) " +
        "o un'analisi ulteriore delle firme dal bytecode",
        "only compiled: the graph does not read .class files or jars; it needs the source (external root) " +
        "or a further analysis of the signatures from the bytecode");
}
