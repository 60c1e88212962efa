/*
 * Turns a C or C++ project into code-graph scripts with libclang. Extract parses each source file
 * as a translation unit on a few worker threads, each with its own UnitWalker, and merges every
 * walker's Collected under a lock into one shared Collected. Headers that no unit reached are
 * parsed afterwards on their own. Assemble gives each declaration an identity (its USR, extended
 * by definition files where one USR is defined in several files), keeps one occurrence per
 * identity and defining file, and writes one script per file to emit. Warnings come last, and
 * nothing starts while the toolchain store reports something missing.
 */
using System.Security.Cryptography;
using System.Text;
using ClangSharp.Interop;
using Microsoft.Extensions.Logging;
using static ClangSharp.Interop.CXCursorKind;
using static ClangSharp.Interop.CXTokenKind;
using static ClangSharp.Interop.CXTypeKind;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// The structure of a C or C++ project, read by Clang (libclang through
/// ClangSharp): every declaration, where it is declared and where it is
/// defined, what each file includes, and what calls, references,
/// instantiates and derives from what.
///
/// Translation units are parsed in parallel and their findings merged by
/// USR, so a declaration in a header is one symbol however many units
/// include it. Without a build description (a compile_commands.json or a
/// .vcxproj) C17/C++17 is assumed and the assumption is reported.
/// </summary>
public sealed class ClangCppExtractor : ICodeExtractor
{
    /// <summary>
    /// Only these extensions make a file a C translation unit. The comparison ignores case, so ".C"
    /// counts as C here.
    /// </summary>
    private static readonly HashSet<string> CSources = new(StringComparer.OrdinalIgnoreCase) { ".c" };
    /// <summary>
    /// Extensions parsed as C++ units. Files with any other extension, headers included, are never
    /// units: their folders become default include folders, and they are parsed alone only when no
    /// unit includes them.
    /// </summary>
    private static readonly HashSet<string> CppSources = new(StringComparer.OrdinalIgnoreCase) { ".cc", ".cpp", ".cxx", ".c++" };

    /// <summary>
    /// Supplies the installed state, what is missing, the runtime identifier used for the download
    /// size, and the resource folder passed to every parse.
    /// </summary>
    private readonly ClangToolchainStore _store;
    private readonly ILogger<ClangCppExtractor> _logger;

    public ClangCppExtractor(ClangToolchainStore store, ILogger<ClangCppExtractor> logger)
    {
        _store = store;
        _logger = logger;
        // Runs at construction, so it comes before any libclang call that Extract makes.
        ClangNative.Use(store);
    }

    public string LanguageId => "cpp";
    public string ExtractorName => "clang";
    /// <summary>
    /// The toolchain version is part of the extractor version written into every script header, so
    /// a different toolchain gives a different version string.
    /// </summary>
    public string ExtractorVersion => "1+clang" + ClangToolchain.Version;
    /// <summary>
    /// Answers "ready" once the toolchain is installed; otherwise a message in both languages with
    /// the approximate download size for the store's runtime.
    /// </summary>
    public string Availability => _store.IsInstalled
        ? "ready"
        : UiText.Say($"compilatore C/C++ da scaricare (circa {ClangToolchain.ApproxDownloadMb(_store.Rid)} MB)",
                     $"C/C++ compiler to download (about {ClangToolchain.ApproxDownloadMb(_store.Rid)} MB)");

    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        // Checked before any work: a non-null description of what is missing aborts the whole
        // extraction with an exception instead of producing a partial result.
        var missing = _store.Missing();
        if (missing is not null)
        {
            throw new InvalidOperationException(UiText.Say(
                $"Il compilatore C/C++ non è utilizzabile: {missing}.",
                $"The C/C++ compiler cannot be used: {missing}."));
        }

        var result = new CodeExtractionResult();
        // Paths compare without case on Windows only, so there the same file reached through
        // differently cased paths is one key.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

        // The perimeter: every file of the project, by exact path.
        var perimeter = new Dictionary<string, CodeSourceFile>(comparer);
        foreach (var f in request.AllFiles)
        {
            // Keys are full paths because Logical looks Clang's file names up after passing them
            // through Path.GetFullPath as well. A path listed twice keeps the file listed last.
            perimeter[Path.GetFullPath(f.AbsolutePath)] = f;
        }

        // Sorting by logical path fixes the order in which workers claim units; results are merged
        // in whatever order units finish, and Assemble sorts again before emitting.
        var units = request.AllFiles
            .Where(f => IsSource(f.AbsolutePath))
            .OrderBy(f => f.LogicalPath, StringComparer.Ordinal)
            .ToList();

        // The folders of the project's headers, used as include folders
        // where no build description says otherwise.
        var includeDirs = request.AllFiles
            .Where(f => !IsSource(f.AbsolutePath))
            .Select(f => Path.GetDirectoryName(Path.GetFullPath(f.AbsolutePath))!)
            .Distinct(comparer)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();

        // The project may say, per unit, how it is built: the compile
        // database of a CMake/Meson project, or the .vcxproj of a Visual C++
        // one.
        var anyCpp = units.Any(u => !IsC(u.AbsolutePath));
        // Options for a path come first from the compile database and only then from the Visual
        // C++ projects (see the lambda passed to ParseAll); null from both means the default
        // options.
        var commands = ClangCompileCommands.Find(request.ProjectPath, units.Select(u => u.AbsolutePath));
        // Searched over every file of the perimeter, since the project files themselves are part
        // of it.
        var vcx = ClangVcxProjects.Find(perimeter.Keys);

        // Each file is mapped to the Visual C++ project that lists it, if any.
        if (vcx.Any)
        {
            // When any Visual C++ project exists, every file gets an entry: the logical path of
            // the project that lists it, or an empty string when none does.
            foreach (var f in request.AllFiles)
            {
                var p = vcx.Of(f.AbsolutePath);
                result.Projects[f.LogicalPath] = p is null ? "" : LogicalOf(f, p.File);
            }
        }

        // Receives each unit's findings as it finishes. The orphan pass below reads its Seen set,
        // so it must run after this first pass.
        var all = new Collected();
        // Incremented with Interlocked because the progress callback runs on the worker threads.
        var done = 0;
        // Units are C only when their extension is ".c"; every other unit is parsed as C++.
        ParseAll(units, u => IsC(u.AbsolutePath),
            path => commands.For(path) ?? vcx.For(path),
            areUnits: true, perimeter, includeDirs, all,
            () => request.Report("clang", Interlocked.Increment(ref done), units.Count), ct);

        // What no unit includes is parsed on its own.
        var orphans = request.AllFiles
            .Where(f => !IsSource(f.AbsolutePath) && !all.Seen.Contains(f.LogicalPath))
            .OrderBy(f => f.LogicalPath, StringComparer.Ordinal)
            .ToList();
        // An orphan header is parsed as C only when the project has units and none of them is C++;
        // otherwise as C++. Only Visual C++ options apply to it, it is not counted as assumed
        // (areUnits is false), and it reports no progress.
        ParseAll(orphans, _ => !anyCpp && units.Count > 0, vcx.For,
            areUnits: false, perimeter, includeDirs, all, null, ct);

        // Assembly needs every unit merged; the warnings read the same merged data, and the
        // system-header probe in WarnOptions parses two more files.
        Assemble(request, all, result);
        Warn(all, result.Warnings);
        WarnOptions(request, units, commands, vcx, all, result.Warnings, anyCpp, ct);
        return result;
    }

    /// <summary>
    /// True only for the C extension set, so a header is never treated as a C unit by this test.
    /// </summary>
    private static bool IsC(string path) => CSources.Contains(Path.GetExtension(path));
    /// <summary>
    /// A source is any C or C++ unit by extension; everything else is treated as a header.
    /// </summary>
    private static bool IsSource(string path)
        => CSources.Contains(Path.GetExtension(path)) || CppSources.Contains(Path.GetExtension(path));

    /// <summary>
    /// The logical path of a project file, reached from the logical path of
    /// a source it lists.
    /// </summary>
    private static string LogicalOf(CodeSourceFile source, string projectFile)
    {
        // Walks the relative path from the source's folder to the project file over the source's
        // logical folders. Example: source "app/src/main.cpp" at /p/app/src, project
        // /p/app/app.vcxproj; the relative path "../app.vcxproj" pops "src" from [app, src] and
        // appends the file, giving "app/app.vcxproj".
        var folders = source.LogicalPath.Split('/').ToList();
        // Drops the file name, leaving only the logical folders.
        folders.RemoveAt(folders.Count - 1);
        // Backslashes become slashes so Windows relative paths split the same way.
        var target = Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(source.AbsolutePath))!, projectFile)
            .Replace('\\', '/').Split('/');
        foreach (var p in target)
        {
            if (p == ".")
            {
                continue;
            }
            // A ".." pops a folder only when there is one to pop, when that folder is not itself a
            // kept "..", and when it is not a lone first folder starting with "@"; otherwise the
            // ".." is kept as written.
            if (p == ".." && folders.Count > 0 && folders[^1] != ".." && !(folders.Count == 1 && folders[0].StartsWith("@", StringComparison.Ordinal)))
            {
                folders.RemoveAt(folders.Count - 1);
                continue;
            }
            folders.Add(p);
        }
        return string.Join("/", folders);
    }

    /// <summary>
    /// Parses the files on up to four threads and merges each result into all. It blocks until
    /// every thread ends, rethrows the first worker failure wrapped in InvalidOperationException,
    /// and throws when cancelled.
    /// </summary>
    private void ParseAll(List<CodeSourceFile> files, Func<CodeSourceFile, bool> asC,
        Func<string, string[]?> options, bool areUnits, Dictionary<string, CodeSourceFile> perimeter,
        List<string> includeDirs, Collected all, Action? progress, CancellationToken ct)
    {
        // An empty list starts no thread; the clamp below also relies on at least one file, since
        // its upper bound is the file count.
        if (files.Count == 0)
        {
            return;
        }

        // One worker per two cores, at least one and at most four.
        var workers = Math.Clamp(Environment.ProcessorCount / 2, 1, Math.Min(4, files.Count));
        // Starts at -1 so the first Interlocked.Increment hands out index 0; each index goes to
        // exactly one worker. Example: 16 cores and 3 files give Clamp(8, 1, 3) = 3 workers.
        var next = -1;
        // Holds the first exception any worker raised; once set, the other workers stop claiming
        // files.
        Exception? failure = null;
        // Each worker gets a 256 MB stack for the recursive walk of deeply
        // nested declarations.
        var pool = Enumerable.Range(0, workers)
            .Select(_ => new Thread(() =>
            {
                try
                {
                    // One index per worker thread, disposed when the worker ends; indexes are not
                    // shared between threads.
                    using var index = CXIndex.Create(displayDiagnostics: false);
                    // Checked before claiming each file, so a parse already under way finishes
                    // even after a failure or cancellation.
                    while (failure is null && !ct.IsCancellationRequested)
                    {
                        var i = Interlocked.Increment(ref next);
                        if (i >= files.Count)
                        {
                            break;
                        }

                        // A fresh walker per file, so walks share no state while they run; only
                        // the merge below touches shared data.
                        var result = new UnitWalker(this, perimeter, files[i], asC(files[i]))
                            .Parse(index, options(files[i].AbsolutePath), areUnits, includeDirs, _store.ResourceDir);
                        // The lock on the shared Collected serialises merges from the workers.
                        lock (all)
                        {
                            all.Merge(result);
                        }
                        // Invoked after the merge and outside the lock.
                        progress?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept; later ones are dropped.
                    Interlocked.CompareExchange(ref failure, ex, null);
                }
            }, 256 * 1024 * 1024)
            {
                // Background threads do not keep the process alive if it exits while they run.
                IsBackground = true,
                Name = "mde-clang",
            })
            .ToList();
        // All threads start before any is joined, so they run together and the method returns only
        // after every one has ended.
        pool.ForEach(t => t.Start());
        pool.ForEach(t => t.Join());

        // A worker failure is reported before cancellation, so an error is not hidden by a cancel
        // that came at the same time.
        if (failure is not null)
        {
            throw new InvalidOperationException(
                UiText.Say($"Analisi C/C++ interrotta: {failure.Message}", $"C/C++ analysis interrupted: {failure.Message}"),
                failure);
        }
        // Cancellation is noticed only after every worker has stopped.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The same language, kind and key always give the same id, so scripts written separately refer
    /// to one symbol by one id.
    /// </summary>
    private string Id(string kind, string key) => RoslynCSharpExtractor.StableId(LanguageId, kind, key);

    /// <summary>
    /// Merges what every unit found into one symbol per declaration. A USR
    /// defined in more than one file keeps one symbol per file; every other
    /// occurrence of the same declaration contributes its references and
    /// default arguments to the chosen ones.
    /// </summary>
    private void Assemble(CodeExtractionRequest request, Collected all, CodeExtractionResult result)
    {
        // The USRs defined in more than one file.
        var multi = new HashSet<string>(
            all.Occurrences.Values.Where(o => o.IsDefinition).GroupBy(o => o.Usr, StringComparer.Ordinal)
                .Where(g => g.Select(o => o.File).Distinct(StringComparer.Ordinal).Skip(1).Any()).Select(g => g.Key),
            StringComparer.Ordinal);

        // Maps the USR of a typedef that gives a record or enum its own name to that declaration's
        // USR; any other USR passes unchanged.
        string Canonical(string? usr) => usr is not null && all.Aliases.TryGetValue(usr, out var c) ? c : usr!;

        // The identity of an occurrence: its USR, followed by the definition
        // file of each declaration in its chain whose USR is defined in more
        // than one file, from the outermost inwards; the occurrence's own
        // entry is skipped on request.
        string? KeyOf(string? usr, string chain, bool skipSelf)
        {
            // Without USRs defined in several files, or without a chain, the identity is the bare
            // USR.
            if (usr is null || multi.Count == 0 || string.IsNullOrEmpty(chain))
            {
                return usr;
            }

            // Chain lines are "USR<tab>definition file", innermost first, so the loop runs from
            // the last line (the outermost declaration) inwards.
            var lines = chain.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var key = usr;
            // With skipSelf the first line, the occurrence's own entry, is left out; ParentKey
            // uses that to reach the parent's identity through the child's chain.
            for (var i = lines.Length - 1; i >= (skipSelf ? 1 : 0); i--)
            {
                // ChainOf writes a tab on every line, so the split point always exists.
                var tab = lines[i].IndexOf('\t');
                if (!multi.Contains(lines[i][..tab]))
                {
                    continue;
                }

                // Such a declaration without a known definition file leaves
                // the identity undecided.
                if (tab == lines[i].Length - 1)
                {
                    return null;
                }

                key += "@" + lines[i][(tab + 1)..];
            }
            return key;
        }

        // The parent is keyed from the child's own chain with the child's line skipped, so a
        // member of a class defined in several files hangs under the copy in its own file.
        string? ParentKey(Occurrence o) => KeyOf(Canonical(o.ParentUsr), o.Chain, skipSelf: true);

        // Every occurrence gets its key before grouping; a null key (undecided identity) leaves it
        // out of the chosen set.
        foreach (var o in all.Occurrences.Values)
        {
            o.Key = KeyOf(o.Usr, o.Chain, skipSelf: false);
        }
        // For each key, the occurrences that become symbols: one per defining file, or a single
        // declaration when nothing defines it.
        var chosen = new Dictionary<string, List<Occurrence>>(StringComparer.Ordinal);
        foreach (var group in all.Occurrences.Values.Where(o => o.Key is not null).GroupBy(o => o.Key!, StringComparer.Ordinal))
        {
            // One definition per file, the one starting earliest, ordered by file so the first
            // entry is stable.
            var definitions = group.Where(o => o.IsDefinition)
                .GroupBy(o => o.File, StringComparer.Ordinal)
                .Select(g => g.OrderBy(o => o.LineStart).First())
                .OrderBy(o => o.File, StringComparer.Ordinal)
                .ToList();
            // A declaration never defined in the project is still one symbol: its first occurrence
            // by file, then by line.
            chosen[group.Key] = definitions.Count > 0
                ? definitions
                : [group.OrderBy(o => o.File, StringComparer.Ordinal).ThenBy(o => o.LineStart).First()];

            // The occurrences not chosen hand their references and default
            // arguments to the chosen ones.
            foreach (var o in chosen[group.Key])
            {
                // Donors are visited in file and line order, so when several donors have a default
                // for the same parameter, the earliest one wins.
                foreach (var reference in group.Where(x => !chosen[group.Key].Contains(x))
                    .OrderBy(x => x.File, StringComparer.Ordinal).ThenBy(x => x.LineStart))
                {
                    foreach (var r in reference.Refs)
                    {
                        // A reference already present with the same target, relation and chain is
                        // not added twice, even at another line.
                        if (!o.Refs.Any(x => x.Usr == r.Usr && x.Relation == r.Relation && x.Chain == r.Chain))
                        {
                            // A donated reference is placed on the chosen occurrence's first line,
                            // since its own line is in another file or spot.
                            o.Refs.Add(r with { Line = o.LineStart });
                        }
                    }
                    // Defaults are matched by position and only fill gaps. Example: a header
                    // declares void f(int a = 3) and a .cpp defines void f(int a) {}; the
                    // definition's parameter takes "3".
                    for (var i = 0; i < Math.Min(o.Params.Count, reference.Params.Count); i++)
                    {
                        if (o.Params[i].Default is null)
                        {
                            o.Params[i].Default = reference.Params[i].Default;
                        }
                    }
                }
            }
        }

        // Lookups over the chosen occurrences, by key.
        var kinds = chosen.ToDictionary(kv => kv.Key, kv => kv.Value[0].Kind, StringComparer.Ordinal);
        // The first chosen occurrence stands for the key; every chosen occurrence of a key shares
        // its USR.
        var usrOf = chosen.ToDictionary(kv => kv.Key, kv => kv.Value[0].Usr, StringComparer.Ordinal);
        // Every chosen key of a USR, in ordinal order; used when a reference's identity cannot be
        // decided, and for the overrides of a virtual call.
        var byUsr = chosen.GroupBy(kv => kv.Value[0].Usr, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        // The key of each symbol's parent, or null for declarations that hang on the file itself.
        var parents = chosen.ToDictionary(kv => kv.Key, kv => ParentKey(kv.Value[0]), StringComparer.Ordinal);
        // Each file's chosen occurrences in line, column and USR order, which is the order their
        // symbols are written.
        var byFile = chosen.Values.SelectMany(v => v)
            .GroupBy(o => o.File, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.LineStart).ThenBy(o => o.Column).ThenBy(o => o.Usr, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        // Each file's includes in line order, for the "imports" edges.
        var includesOf = all.Includes
            .GroupBy(i => i.From, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Line).ToList(), StringComparer.Ordinal);

        // Whether usr is one of the declarations enclosing the chosen
        // occurrence ofKey.
        bool IsEnclosedBy(string usr, string ofKey)
        {
            // Walks the parent keys upward from the occurrence; a missing or null parent key ends
            // the walk.
            var scope = parents.GetValueOrDefault(ofKey);
            while (scope is not null)
            {
                if (usrOf.GetValueOrDefault(scope) == usr)
                {
                    return true;
                }
                scope = parents.GetValueOrDefault(scope);
            }
            return false;
        }

        // The chosen occurrences a reference resolves to.
        List<string> Targets(string usr, string chain)
        {
            // An alias reference resolves to the declaration it stands for.
            usr = Canonical(usr);
            // A decided key yields that symbol, or nothing when it was not chosen, and the caller
            // then makes an external.
            var key = KeyOf(usr, chain, skipSelf: false);
            if (key is not null)
            {
                return kinds.ContainsKey(key) ? new List<string> { key } : new List<string>();
            }
            // An undecided key falls back to every chosen symbol of the USR; with more than one,
            // the caller marks the edges ambiguous.
            return byUsr.GetValueOrDefault(usr) ?? new List<string>();
        }

        // Every override of usr, directly or through other overrides.
        IEnumerable<string> OverridersOf(string usr)
        {
            // Breadth-first over the merged override map; the seen set names each override once
            // and keeps the walk from returning to one already found.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(usr);
            while (queue.Count > 0)
            {
                if (!all.Overriders.TryGetValue(queue.Dequeue(), out var overriders))
                {
                    continue;
                }
                // Each level is taken in ordinal order so the output is the same on every run.
                foreach (var overrider in overriders.OrderBy(d => d, StringComparer.Ordinal))
                {
                    if (seen.Add(overrider))
                    {
                        queue.Enqueue(overrider);
                        yield return overrider;
                    }
                }
            }
        }

        // A name declared nowhere in the project, registered once per script.
        string External(string name, string qualified, ref CodeScript script, HashSet<string> externals)
        {
            // The id depends only on the qualified name, so scripts agree on it; the externals set
            // is per script, so each script lists the symbol once.
            var id = Id("external", qualified);
            if (externals.Add(id))
            {
                script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qualified });
            }
            return id;
        }

        // The chosen occurrence a key names, or an external otherwise.
        string Endpoint(string? key, string name, string qualified, ref CodeScript script, HashSet<string> externals)
            => key is not null && kinds.TryGetValue(key, out var k) ? Id(k, key) : External(name, qualified, ref script, externals);

        // Scripts are written only for the files to emit, although every project file was parsed
        // so that references across files resolve.
        foreach (var source in request.FilesToEmit.OrderBy(f => f.LogicalPath, StringComparer.Ordinal))
        {
            string text;
            try
            {
                // Only these read errors skip the file with a warning; any other exception ends
                // the extraction.
                text = request.ReadText(source);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The file gets no script, though its declarations may still be named by edges in
                // other files' scripts.
                result.Warnings.Add("file-unreadable", $"{source.LogicalPath}: {ex.Message}");
                continue;
            }

            // The hash of the text read here lets a reader tell when the script no longer matches
            // its source.
            var script = new CodeScript
            {
                Header = new CodeScriptHeader
                {
                    Schema = 3,
                    Kind = CodeScriptKind.Ast,
                    Source = source.LogicalPath,
                    Language = LanguageId,
                    SourceHash = Sha256(text),
                    Extractor = ExtractorName,
                    ExtractorVersion = ExtractorVersion,
                    GeneratedAt = DateTime.UtcNow.ToString("o"),
                },
            };
            // Per-script set of the external ids already written.
            var externals = new HashSet<string>(StringComparer.Ordinal);
            // Edge identity is source, target, relation and line; confidence is not part of it, so
            // the first edge added for a combination keeps its confidence.
            var edges = new HashSet<string>(StringComparer.Ordinal);

            // Adds an edge unless an end is missing, it points at its own source, or an equal edge
            // was already added.
            void Edge(string source, string? target, string relation, string confidence, int? line)
            {
                if (source is null || target is null || source == target)
                {
                    return;
                }
                if (!edges.Add($"{source}|{target}|{relation}|{line}"))
                {
                    return;
                }
                script.Edges.Add(new ScriptEdge { SourceId = source, TargetId = target, Relation = relation, Confidence = confidence, Line = line });
            }

            // The file is a "module" symbol keyed by its logical path; includes of it from other
            // files use the same id.
            var fileId = Id("module", source.LogicalPath);
            // The languages this file was compiled as, in ordinal order; a header included from
            // both C and C++ units gives "C, C++".
            var compiled = all.CompiledAs.TryGetValue(source.LogicalPath, out var asList) ? string.Join(", ", asList) : null;

            // The file itself, with the languages it was compiled as.
            script.Symbols.Add(new ScriptSymbol
            {
                Id = fileId,
                Kind = "module",
                Name = Path.GetFileName(source.LogicalPath),
                QualifiedName = source.LogicalPath,
                LineStart = 1,
                // The line count, including a last line without its newline.
                LineEnd = Math.Max(1, text.Count(ch => ch == '\n') + (text.Length > 0 && text[^1] != '\n' ? 1 : 0)),
                Signature = compiled is null ? source.LogicalPath : source.LogicalPath + " (" + compiled + ")",
                Visibility = "public",
            });

            // What the file includes: a project file, or an external named
            // as written.
            foreach (var include in includesOf.GetValueOrDefault(source.LogicalPath) ?? new List<Include>())
            {
                // A project file is named by its module id; anything else by an external whose
                // qualified name is the written name in angle brackets, e.g. <stdio.h>.
                var target = include.To is not null ? Id("module", include.To) : External(Path.GetFileName(include.Written), "<" + include.Written + ">", ref script, externals);
                // A found include outside the project still counts as extracted; only one Clang
                // could not find is ambiguous.
                Edge(fileId, target, "imports", include.Found ? "extracted" : "ambiguous", include.Line);
            }

            // Every declaration chosen for this file, under its parent or
            // the file itself.
            foreach (var owner in byFile.GetValueOrDefault(source.LogicalPath) ?? new List<Occurrence>())
            {
                // Never null here: the chosen occurrences, and so byFile, hold only occurrences
                // with a key.
                var id = Id(owner.Kind, owner.Key!);
                // Declarations at file or namespace scope have no parent USR and hang on the file;
                // a parent with no chosen occurrence becomes an external.
                var parent = owner.ParentUsr is null ? fileId : Endpoint(ParentKey(owner), owner.ParentName!, owner.ParentQualified!, ref script, externals);
                script.Symbols.Add(new ScriptSymbol
                {
                    Id = id,
                    Kind = owner.Kind,
                    Name = owner.Name,
                    QualifiedName = owner.Qualified,
                    LineStart = owner.LineStart,
                    LineEnd = owner.LineEnd,
                    Signature = owner.Signature,
                    ReturnType = owner.ReturnType,
                    ReturnTypeName = owner.ReturnTypeName,
                    Visibility = owner.Visibility,
                    IsStatic = owner.IsStatic,
                    ParentId = parent,
                    Comment = owner.Comment,
                    Trivial = owner.Trivial,
                    TrivialOf = owner.TrivialOf,
                });
                // Each declaration is contained by its parent, at its own first line.
                Edge(parent, id, "contains", "extracted", owner.LineStart);

                // Parameters are numbered from zero in declaration order.
                for (var x = 0; x < owner.Params.Count; x++)
                {
                    var p = owner.Params[x];
                    script.Parameters.Add(new ScriptParameter
                    {
                        SymbolId = id,
                        Position = x,
                        Name = p.Name,
                        ParameterType = p.Type,
                        Direction = p.Direction,
                        IsNullable = p.Nullable,
                        DefaultValue = p.Default,
                    });
                }

                // Sql accesses sorted by line, name and kind for a stable output.
                foreach (var q in owner.Sql.OrderBy(q => q.Line).ThenBy(q => q.Name, StringComparer.Ordinal).ThenBy(q => q.Kind))
                {
                    // Table and routine names are upper-cased, so names differing only in case are
                    // one external; every dynamic statement shares the one name "dynamic:?".
                    var name = q.Dynamic ? "dynamic:?" : (q.Kind == SqlAccess.Call ? "symbol:" : "table:") + q.Name.ToUpperInvariant();
                    // Built with the "sql" language, unlike every other id in these scripts.
                    var qid = RoslynCSharpExtractor.StableId("sql", "external", name);
                    if (externals.Add(qid))
                    {
                        // The displayed name is the last dotted part: "dbo.Orders" is shown as
                        // "Orders".
                        script.Symbols.Add(new ScriptSymbol { Id = qid, Kind = "external", Name = q.Name.Split('.').Last(), QualifiedName = q.Name, Language = "sql" });
                    }
                    // Writes and calls keep their relation, everything else is a read; a statement
                    // built at run time is ambiguous, a literal one inferred.
                    Edge(id, qid, q.Kind == SqlAccess.Write ? "writes" : q.Kind == SqlAccess.Call ? "calls" : "reads", q.Dynamic ? "ambiguous" : "inferred", q.Line);
                }

                // A base written in the declaration itself is not also a
                // reference.
                var ownBases = new HashSet<string>(owner.Refs.Where(r => r.Relation == "inherits").Select(r => Canonical(r.Usr)), StringComparer.Ordinal);

                // Sorted by line, relation and USR so edges come out in the same order on every
                // run.
                foreach (var r in owner.Refs.OrderBy(r => r.Line).ThenBy(r => r.Relation, StringComparer.Ordinal).ThenBy(r => r.Usr, StringComparer.Ordinal))
                {
                    // References through an alias are resolved as references to the declaration it
                    // stands for.
                    var target = Canonical(r.Usr);

                    // A declaration naming itself, an enclosing declaration
                    // or one of its own bases makes no reference.
                    if (target == owner.Usr || (r.Relation == "references" && (IsEnclosedBy(target, owner.Key!) || ownBases.Contains(target))))
                    {
                        continue;
                    }

                    // Uses the reference's chain to pick the copy in the right file when the
                    // target's USR is defined in several files.
                    var targets = Targets(target, r.Chain);
                    // A target with no chosen symbol, such as a library name, becomes an external
                    // edge.
                    if (targets.Count == 0)
                    {
                        Edge(id, External(r.Name, r.Qualified, ref script, externals), r.Relation, r.Confidence, r.Line);
                    }

                    // An edge to each candidate; with more than one candidate, every edge is
                    // ambiguous whatever the reference's own confidence.
                    foreach (var key in targets)
                    {
                        // The kinds lookup has every key that Targets returns, since both come
                        // from the chosen set.
                        Edge(id, Id(kinds[key], key), r.Relation, targets.Count > 1 ? "ambiguous" : r.Confidence, r.Line);
                    }

                    // A virtual call may run any override of the callee:
                    // each one is named as an inferred call.
                    if (r.Dynamic)
                    {
                        // Overrides of an override are included, through OverridersOf.
                        foreach (var o in OverridersOf(target))
                        {
                            foreach (var key in byUsr.GetValueOrDefault(o) ?? new List<string>())
                            {
                                Edge(id, Id(kinds[key], key), "calls", "inferred", r.Line);
                            }
                        }
                    }
                }
            }

            // Each emitted file's script is kept with its source, in logical path order.
            result.Scripts.Add((source, script));
        }
    }

    /// <summary>
    /// Reports failed parses, includes Clang could not find, and compile errors, each as one
    /// warning listing at most ten items.
    /// </summary>
    private static void Warn(Collected all, CodeWarnings warnings)
    {
        // Each failed file carries the libclang status it failed with.
        if (all.Failed.Count > 0)
        {
            warnings.Add("file-unreadable", UiText.Say(
                $"C/C++: {all.Failed.Count} file non analizzati da Clang: {Some(all.Failed.OrderBy(f => f, StringComparer.Ordinal))}",
                $"C/C++: {all.Failed.Count} files not analysed by Clang: {Some(all.Failed.OrderBy(f => f, StringComparer.Ordinal))}"));
        }

        // Each include Clang could not find, as "file:line <written name>".
        var unresolvedIncludes = all.Includes.Where(i => !i.Found)
            .OrderBy(i => i.From, StringComparer.Ordinal).ThenBy(i => i.Line)
            .Select(i => $"{i.From}:{i.Line} <{i.Written}>")
            .ToList();
        if (unresolvedIncludes.Count > 0)
        {
            warnings.Add("unresolved-references", UiText.Say(
                $"C/C++: {unresolvedIncludes.Count} #include non trovati (ciò che dichiarano resta non risolto): {Some(unresolvedIncludes)}",
                $"C/C++: {unresolvedIncludes.Count} #include not found (what they declare stays unresolved): {Some(unresolvedIncludes)}"));
        }

        // Each file appears once with its error count and first message. Because a merge keeps the
        // larger count per file, a header seen by several units is not counted once per unit.
        if (all.Errors.Count > 0)
        {
            var detail = all.Errors.OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => $"{e.Key} ({e.Value.Count}; {e.Value.First})")
                .ToList();
            warnings.Add("language-rules", UiText.Say(
                $"C/C++: {all.Errors.Values.Sum(e => e.Count)} errori di compilazione in {detail.Count} file; l'analisi prosegue con ciò che Clang ricostruisce: {Some(detail)}",
                $"C/C++: {all.Errors.Values.Sum(e => e.Count)} compile errors in {detail.Count} files; the analysis goes on with what Clang recovers: {Some(detail)}"));
        }
    }

    /// <summary>
    /// What was assumed for lack of a build description, what the build
    /// descriptions could not say, and which system headers are missing.
    /// </summary>
    private void WarnOptions(CodeExtractionRequest request, List<CodeSourceFile> units,
        ClangCompileCommands commands, ClangVcxProjects vcx, Collected all, CodeWarnings warnings, bool anyCpp, CancellationToken ct)
    {
        // Paths in the warnings are relative to the project.
        string Rel(string path) => CodeGraphPaths.ToProjectRelative(request.ProjectPath, path);

        // Problems reading the build descriptions; the text is the same in both languages.
        foreach (var problem in commands.Problems.Concat(vcx.Projects.SelectMany(p => p.Problems)))
        {
            warnings.Add("file-unreadable", UiText.Say("C/C++: " + problem, "C/C++: " + problem));
        }

        // A project with several configurations was parsed in one of them, and the warning names
        // it and the others.
        foreach (var p in vcx.Projects.Where(p => p.Configurations.Count > 1 && p.Sources.Count > 0))
        {
            warnings.Add("compile-options-assumed", UiText.Say(
                $"C/C++: {Rel(p.File)} analizzato nella configurazione {p.Configuration} (ne ha {p.Configurations.Count}: {string.Join(", ", p.Configurations)}); macro e sorgenti delle altre non sono nel grafo.",
                $"C/C++: {Rel(p.File)} analysed in the {p.Configuration} configuration (it has {p.Configurations.Count}: {string.Join(", ", p.Configurations)}); macros and sources of the others are not in the graph."));
        }
        // Include folders and definitions with macros the project reader does not know were left
        // out of that project's options.
        foreach (var p in vcx.Projects.Where(p => p.UnknownMacros.Count > 0))
        {
            warnings.Add("library-missing", UiText.Say(
                $"C/C++: {Rel(p.File)} usa macro di MSBuild che MdExplorer non conosce ({string.Join(", ", p.UnknownMacros)}): le cartelle di inclusione e le definizioni che le contengono sono saltate.",
                $"C/C++: {Rel(p.File)} uses MSBuild macros MdExplorer does not know ({string.Join(", ", p.UnknownMacros)}): the include folders and the definitions containing them are skipped."));
        }
        // Visual C++ projects with sources parsed outside Windows lack the system and Visual C++
        // headers.
        if (vcx.Projects.Any(p => p.Sources.Count > 0) && !OperatingSystem.IsWindows())
        {
            warnings.Add("library-missing", UiText.Say(
                "C/C++: progetti di Visual C++ analizzati fuori da Windows: le intestazioni di Windows e di Visual C++ qui non ci sono, quindi ciò che dichiarano resta non risolto. L'analisi completa si fa su Windows con Visual Studio installato.",
                "C/C++: Visual C++ projects analysed outside Windows: the Windows and Visual C++ headers are not here, so what they declare stays unresolved. The complete analysis is done on Windows with Visual Studio installed."));
        }

        // The units parsed with default options, sorted; orphan headers are never among them.
        var assumed = all.Assumed.OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (assumed.Count > 0)
        {
            // The build descriptions that exist but did not name the assumed units.
            var described = commands.Files.Concat(vcx.Projects.Select(p => p.File)).Select(Rel).ToList();
            var found = described.Count == 0
                ? UiText.Say("nessun compile_commands.json né .vcxproj nel progetto", "no compile_commands.json or .vcxproj in the project")
                : UiText.Say("non nominati in " + string.Join(", ", described), "not named in " + string.Join(", ", described));
            warnings.Add("compile-options-assumed", UiText.Say(
                $"C/C++: {assumed.Count} sorgenti su {units.Count} analizzati con le opzioni predefinite (C17/C++17, inclusioni = le cartelle delle intestazioni dell'ambito, nessuna macro): {found}. {Some(assumed)}",
                $"C/C++: {assumed.Count} sources out of {units.Count} analysed with the default options (C17/C++17, include folders = the folders of the headers in scope, no macros): {found}. {Some(assumed)}"));
        }

        // Probes only the languages the units use: C when any ".c" unit exists, C++ when any other
        // unit does.
        var missing = MissingSystemHeaders(units.Any(u => IsC(u.AbsolutePath)), anyCpp, ct);
        if (missing.Count > 0)
        {
            // The advice depends on the host operating system.
            var how = OperatingSystem.IsWindows()
                ? UiText.Say("installare Visual Studio (o i Build Tools) con «Sviluppo di applicazioni desktop con C++»", "install Visual Studio (or the Build Tools) with «Desktop development with C++»")
                : OperatingSystem.IsMacOS()
                    ? UiText.Say("installare gli strumenti da riga di comando di Xcode (xcode-select --install)", "install the Xcode command line tools (xcode-select --install)")
                    : UiText.Say("installare il compilatore di sistema (Debian/Ubuntu: build-essential; Fedora: gcc-c++)", "install the system compiler (Debian/Ubuntu: build-essential; Fedora: gcc-c++)");
            warnings.Add("library-missing", UiText.Say(
                $"C/C++: le intestazioni di sistema non si trovano ({string.Join(", ", missing)}): i nomi di libreria restano non risolti e i tipi che ne dipendono possono essere sbagliati; {how}.",
                $"C/C++: the system headers cannot be found ({string.Join(", ", missing)}): library names stay unresolved and the types depending on them may be wrong; {how}."));
        }
    }

    /// <summary>
    /// Whether the standard headers of each language the project uses can be
    /// found: probed once with a file including one of them, instead of
    /// reported once per translation unit.
    /// </summary>
    private List<string> MissingSystemHeaders(bool c, bool cpp, CancellationToken ct)
    {
        // Returns the probed headers that failed, written in angle brackets.
        List<string> result = [];
        // A fresh folder per call, so concurrent extractions do not overwrite each other's probe
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "mde-clang-probe", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            using var index = CXIndex.Create(displayDiagnostics: false);
            // One probe per language: C includes stdio.h, C++ includes vector, and a language the
            // project does not use is skipped.
            foreach (var (needed, name, header, language) in new[]
            {
                (c, "probe.c", "stdio.h", "-xc"),
                (cpp, "probe.cpp", "vector", "-xc++"),
            })
            {
                if (!needed)
                {
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                var path = Path.Combine(dir, name);
                File.WriteAllText(path, $"#include <{header}>\n");
                // Parsed with only the language and resource folder, so it sees the same system
                // headers a unit with default options would.
                if (CXTranslationUnit.TryParse(index, path,
                    [language, "-resource-dir", _store.ResourceDir],
                    [], CXTranslationUnit_Flags.CXTranslationUnit_KeepGoing,
                    out var unit) != CXErrorCode.CXError_Success || unit.Handle == IntPtr.Zero)
                {
                    result.Add($"<{header}>");
                    continue;
                }

                using (unit)
                {
                    // Any error-level diagnostic, a missing header included, marks the header as
                    // missing.
                    for (uint i = 0; i < unit.NumDiagnostics; i++)
                    {
                        using var diagnostic = unit.GetDiagnostic(i);
                        if (diagnostic.Severity >= CXDiagnosticSeverity.CXDiagnostic_Error)
                        {
                            result.Add($"<{header}>");
                            break;
                        }
                    }
                }
            }
        }
        finally
        {
            // The unit has been disposed before this runs; an IOException while deleting is
            // ignored, any other exception propagates.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
        return result;
    }

    /// <summary>
    /// Joins the items with "; " and shows at most ten. Example: 13 items give the first ten
    /// followed by "; and 3 more".
    /// </summary>
    private static string Some(IEnumerable<string> items)
    {
        var list = items.ToList();
        return list.Count > 10
            ? string.Join("; ", list.Take(10)) + UiText.Say($"; e altri {list.Count - 10}", $"; and {list.Count - 10} more")
            : string.Join("; ", list);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, as 64 lowercase hex digits.
    /// </summary>
    private static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// A record, so equal references are one entry in a HashSet; the line is part of the equality,
    /// so the same use on two lines is kept twice.
    /// </summary>
    private sealed record Ref(string Usr, string Name, string Qualified, string Chain, string Relation, string Confidence, int Line, bool Dynamic);

    /// <summary>
    /// What a referenced declaration is known as, cached per USR inside one walker.
    /// </summary>
    private sealed class Target
    {
        public string Usr = null!;
        public string Name = null!;
        public string Qualified = null!;
        public string Chain = null!;
        /// <summary>
        /// True when the declaration sits inside a function; such targets make no reference at all.
        /// </summary>
        public bool Local;
    }

    /// <summary>
    /// One parameter of a function as written in one declaration; Assemble may fill its Default
    /// from another declaration.
    /// </summary>
    private sealed class Param
    {
        public string Name = null!;
        public string Type = null!;
        /// <summary>
        /// "ref" for a pointer or lvalue reference to something not const, otherwise "in".
        /// </summary>
        public string Direction = null!;
        public string? Default;
        /// <summary>
        /// True when the parameter's canonical type is a pointer.
        /// </summary>
        public bool Nullable;
    }

    /// <summary>
    /// One declaration as seen by one translation unit. Its identity is the
    /// USR, which is the same across every unit that sees it — that is what
    /// a .cpp's <c>void f();</c> and a header's <c>void f();</c> have in
    /// common, and what keeps them one object.
    /// </summary>
    private sealed class Occurrence
    {
        public string Usr = null!;
        public string Kind = null!;
        public string Name = null!;
        public string Qualified = null!;
        public string File = null!;
        public string? Signature;
        public string? ReturnType;
        public string? ReturnTypeName;
        public string? Visibility;
        public string? Comment;
        public string? ParentUsr;
        public string? ParentName;
        public string? ParentQualified;
        /// <summary>
        /// Lines of "USR&lt;tab&gt;definition file" from the declaration outwards, as ChainOf
        /// writes them.
        /// </summary>
        public string Chain = null!;
        /// <summary>
        /// Set by Assemble from the USR and chain; null when the identity cannot be decided, and
        /// such an occurrence is never emitted.
        /// </summary>
        public string? Key;
        public int LineStart;
        public int LineEnd;
        /// <summary>
        /// Used with the line and USR to order symbols within a file.
        /// </summary>
        public int Column;
        public bool IsStatic;
        public bool IsDefinition;
        /// <summary>
        /// "empty", "getter", "constant" or "setter" for a method body of that shape, null
        /// otherwise; TrivialOf names the field or the constant's text.
        /// </summary>
        public string? Trivial;
        public string? TrivialOf;
        public List<Param> Params = new();
        public HashSet<Ref> Refs = new();
        public HashSet<(string Name, SqlAccess Kind, bool Dynamic, int Line)> Sql = new();
    }

    /// <summary>
    /// To is the included project file, null when the file is outside the project or not found;
    /// Found tells those two apart.
    /// </summary>
    private sealed record Include(string From, int Line, string Written, string? To, bool Found);

    /// <summary>
    /// What every worker found, merged once per finished unit — the walks
    /// themselves share nothing while they run.
    /// </summary>
    private sealed class Collected
    {
        /// <summary>Every declaration any unit saw, by identity.</summary>
        public readonly Dictionary<(string File, string Usr, int Line, bool Definition, string Chain), Occurrence> Occurrences = new();
        /// <summary>The overriding methods of each overridden declaration.</summary>
        public readonly Dictionary<string, HashSet<string>> Overriders = new(StringComparer.Ordinal);
        /// <summary>Every #include that resolved, and every one that did not.</summary>
        public readonly HashSet<Include> Includes = new();
        /// <summary>The language each file's text compiled as.</summary>
        public readonly Dictionary<string, SortedSet<string>> CompiledAs = new(StringComparer.Ordinal);
        /// <summary>
        /// Typedefs naming a record or enum of the same name, mapped to that
        /// declaration's USR.
        /// </summary>
        public readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal);
        /// <summary>Every project file a unit's text was read from.</summary>
        public readonly HashSet<string> Seen = new(StringComparer.Ordinal);
        /// <summary>
        /// Per file: the error count and the first error message.
        /// </summary>
        public readonly Dictionary<string, (int Count, string First)> Errors = new(StringComparer.Ordinal);
        /// <summary>
        /// Files whose parse failed, with the libclang status.
        /// </summary>
        public readonly List<string> Failed = new();

        /// <summary>
        /// Units parsed with the default options.
        /// </summary>
        public readonly List<string> Assumed = new();

        /// <summary>
        /// Called once per finished unit, under the caller's lock. An occurrence already present
        /// keeps its own fields and parameters and only gains references and sql accesses;
        /// overriders, include-language sets and seen files are unions; an alias seen again takes
        /// the latest target.
        /// </summary>
        public void Merge(Collected other)
        {
            foreach (var (identity, occurrence) in other.Occurrences)
            {
                // The identity includes file, line, definition flag and chain, so the same header
                // declaration seen by two units is one entry.
                if (Occurrences.TryGetValue(identity, out var existing))
                {
                    // Seen from two units, it is one declaration.
                    existing.Refs.UnionWith(occurrence.Refs);
                    existing.Sql.UnionWith(occurrence.Sql);
                    continue;
                }
                Occurrences[identity] = occurrence;
            }
            foreach (var (usr, overriders) in other.Overriders)
            {
                if (!Overriders.TryGetValue(usr, out var mine))
                {
                    Overriders[usr] = mine = new HashSet<string>(StringComparer.Ordinal);
                }
                mine.UnionWith(overriders);
            }
            Includes.UnionWith(other.Includes);
            foreach (var (file, languages) in other.CompiledAs)
            {
                if (!CompiledAs.TryGetValue(file, out var mine))
                {
                    CompiledAs[file] = mine = new SortedSet<string>(StringComparer.Ordinal);
                }
                // A header can be compiled as both C and C++.
                mine.UnionWith(languages);
            }
            foreach (var (alias, canonical) in other.Aliases)
            {
                Aliases[alias] = canonical;
            }
            Seen.UnionWith(other.Seen);
            // The larger count is kept rather than the sum, and the message already stored is
            // kept.
            foreach (var (file, report) in other.Errors)
            {
                Errors[file] = Errors.TryGetValue(file, out var mine)
                    ? (Math.Max(mine.Count, report.Count), mine.First ?? report.First)
                    : report;
            }
            Failed.AddRange(other.Failed);
            Assumed.AddRange(other.Assumed);
        }
    }

    /// <summary>
    /// Walks one translation unit, collecting every declaration, every
    /// reference and every inheritance into its own result.
    /// </summary>
    private sealed class UnitWalker
    {
        /// <summary>
        /// A named enclosing scope. IsNamespace keeps namespaces from becoming a declaration's
        /// parent; Qualified is filled in after the walk.
        /// </summary>
        private sealed record Scope(string Usr, string Name, string Qualified, bool IsNamespace);

        private readonly ClangCppExtractor _x;
        private readonly Dictionary<string, CodeSourceFile> _perimeter;
        private readonly CodeSourceFile _unit;
        private readonly bool _asC;
        private readonly Collected _out = new();
        /// <summary>
        /// Clang file handle to logical path, null for files outside the project; caching means
        /// each file's language and seen state are recorded once per unit.
        /// </summary>
        private readonly Dictionary<nint, string?> _files = new();
        /// <summary>
        /// Referenced declarations already looked up in this unit, by USR.
        /// </summary>
        private readonly Dictionary<string, Target> _targets = new(StringComparer.Ordinal);
        /// <summary>
        /// Valid only while Parse runs; the token helpers Text, LiteralValue and DefaultOf depend
        /// on it and are reached only from the walk.
        /// </summary>
        private CXTranslationUnit _tu;

        // The USR of the call being walked: the callee's own name inside it
        // is not reported again.
        private string? _pendingCallee;

        public UnitWalker(ClangCppExtractor x, Dictionary<string, CodeSourceFile> perimeter, CodeSourceFile unit, bool asC)
        {
            _x = x;
            _perimeter = perimeter;
            _unit = unit;
            _asC = asC;
        }

        /// <summary>
        /// Parses the unit, records its errors, includes and declarations, disposes the translation
        /// unit, and returns this walker's own Collected; a failed parse returns it with only the
        /// file marked seen and failed.
        /// </summary>
        public Collected Parse(CXIndex index, string[]? project, bool isUnit, List<string> includeDirs, string resourceDir)
        {
            // The language is forced by -x, whatever the file's extension.
            List<string> args = [_asC ? "-xc" : "-xc++"];
            if (project is not null)
            {
                // Project options without a standard get C17 or C++17 placed before them.
                if (!project.Any(a => a.StartsWith("-std=", StringComparison.Ordinal)))
                {
                    args.Add(_asC ? "-std=c17" : "-std=c++17");
                }
                args.AddRange(project);
            }
            else
            {
                // Only translation units are reported as assumed; orphan headers are not.
                if (isUnit)
                {
                    _out.Assumed.Add(_unit.LogicalPath);
                }
                args.Add(_asC ? "-std=c17" : "-std=c++17");
                args.AddRange(includeDirs.Select(d => "-I" + d));
            }
            // Appended after the project options: every comment is parsed, so ordinary comments
            // reach RawCommentText; there is no error limit; warnings are silenced, so only errors
            // are counted.
            args.AddRange(["-resource-dir", resourceDir, "-fparse-all-comments", "-ferror-limit=0", "-Wno-everything"]);

            // The detailed preprocessing record exposes the #include
            // directives; KeepGoing parses on past fatal errors.
            const CXTranslationUnit_Flags flags =
                CXTranslationUnit_Flags.CXTranslationUnit_KeepGoing |
                CXTranslationUnit_Flags.CXTranslationUnit_DetailedPreprocessingRecord;

            // The full path is given, so Clang's file names match the perimeter keys.
            var status = CXTranslationUnit.TryParse(index, Path.GetFullPath(_unit.AbsolutePath), [.. args], [], flags, out _tu);
            // Marked seen even when the parse fails, so the file is not parsed again as an orphan.
            _out.Seen.Add(_unit.LogicalPath);
            // A zero handle is treated as a failure even when the status says success.
            if (status != CXErrorCode.CXError_Success || _tu.Handle == IntPtr.Zero)
            {
                _out.Failed.Add($"{_unit.LogicalPath} ({status})");
                return _out;
            }
            try
            {
                Diagnostics();
                // Only the top-level cursors: each handler walks its own children.
                foreach (var child in Children(_tu.Cursor))
                {
                    if (child.Kind == CXCursor_InclusionDirective)
                    {
                        Inclusion(child);
                    }
                    else if (!child.IsPreprocessing && FileOf(child) is not null)
                    {
                        // Declarations located outside project files, such as those of system
                        // headers, are skipped.
                        Declaration(child, null);
                    }
                }
            }
            finally
            {
                // Disposed even when the walk throws, after which no cursor of this unit may be
                // used.
                _tu.Dispose();
            }
            return _out;
        }

        /// <summary>
        /// What the compiler reported as errors inside this unit: one count
        /// per file, the first message as its example.
        /// </summary>
        private void Diagnostics()
        {
            // Warnings and notes are skipped; only error and fatal diagnostics are counted.
            for (uint i = 0; i < _tu.NumDiagnostics; i++)
            {
                using var diagnostic = _tu.GetDiagnostic(i);
                if (diagnostic.Severity < CXDiagnosticSeverity.CXDiagnostic_Error)
                {
                    continue;
                }
                // The expansion location places an error produced inside a macro at the macro's
                // use.
                diagnostic.Location.GetExpansionLocation(out var file, out var line, out _, out _);
                // An error outside the project's files is counted against the unit itself.
                var logical = Logical(file) ?? _unit.LogicalPath;
                var detail = $"{logical}:{line}: {diagnostic.Spelling.CString}";
                // Example: three errors in "a.h" give ("a.h", (3, first message)).
                _out.Errors[logical] = _out.Errors.TryGetValue(logical, out var report)
                    ? (report.Count + 1, report.First)
                    : (1, detail);
            }
        }

        /// <summary>
        /// Records one #include of a project file: where it is, the name as written, and the
        /// project file it reached if any.
        /// </summary>
        private void Inclusion(CXCursor directive)
        {
            directive.Location.GetExpansionLocation(out var from, out var line, out _, out _);
            var logical = Logical(from);
            // Includes written outside project files, such as inside system headers, are ignored.
            if (logical is null)
            {
                return;
            }
            var file = directive.IncludedFile;
            // Found means Clang reached some file; the target is set only when that file is a
            // project file.
            var found = file.Handle != IntPtr.Zero;
            var target = found ? Logical(file) : null;
            if (target is not null)
            {
                _out.Seen.Add(target);
            }
            _out.Includes.Add(new Include(logical, (int)line, directive.Spelling.CString, target, found));
        }

        /// <summary>
        /// Which project file a Clang file is, or null when none is.
        /// </summary>
        private string? Logical(CXFile file)
        {
            // A null handle has no file, as for built-in locations.
            if (file.Handle == IntPtr.Zero)
            {
                return null;
            }
            // Null answers are cached too, so files outside the project are looked up once.
            if (_files.TryGetValue(file.Handle, out var known))
            {
                return known;
            }
            var path = file.Name.CString;
            // Normalised the same way the perimeter keys were built.
            var logical = !string.IsNullOrEmpty(path) && _perimeter.TryGetValue(Path.GetFullPath(path), out var source)
                ? source.LogicalPath
                : null;
            if (logical is not null)
            {
                _out.Seen.Add(logical);
                if (!_out.CompiledAs.TryGetValue(logical, out var list))
                {
                    _out.CompiledAs[logical] = list = new SortedSet<string>(StringComparer.Ordinal);
                }
                // Each project file this unit touches records the unit's language.
                list.Add(_asC ? "C" : "C++");
            }
            // Stores and returns the answer in one step.
            return _files[file.Handle] = logical;
        }

        /// <summary>
        /// The project file a cursor's expansion location falls in, or null.
        /// </summary>
        private string? FileOf(CXCursor c)
        {
            c.Location.GetExpansionLocation(out var file, out _, out _, out _);
            return Logical(file);
        }

        /// <summary>
        /// The line of the cursor's expansion location, so a declaration made by a macro is placed
        /// at the macro's use.
        /// </summary>
        private static int LineOf(CXCursor c)
        {
            c.Location.GetExpansionLocation(out _, out var line, out _, out _);
            return (int)line;
        }

        /// <summary>
        /// Collects only the direct children (Continue, not Recurse); every deeper walk is done by
        /// the callers.
        /// </summary>
        private static unsafe List<CXCursor> Children(CXCursor c)
        {
            List<CXCursor> list = new();
            // The callback returns Continue for every child, so no child is skipped.
            c.VisitChildren(new CXCursorVisitor((child, _, _) =>
                {
                    list.Add(child);
                    return CXChildVisitResult.CXChildVisit_Continue;
                }),
                default);
            return list;
        }

        /// <summary>
        /// The first cursor that passes the filter, or every first cursor when there is none;
        /// CXCursor.Null when nothing matches.
        /// </summary>
        private static CXCursor FirstOrNull(IEnumerable<CXCursor> cursors, Func<CXCursor, bool>? where = null)
        {
            foreach (var cursor in cursors)
            {
                if (where is null || where(cursor))
                {
                    return cursor;
                }
            }
            return CXCursor.Null;
        }

        /// <summary>
        /// The last matching cursor, or CXCursor.Null.
        /// </summary>
        private static CXCursor LastOrNull(IEnumerable<CXCursor> cursors, Func<CXCursor, bool> where)
        {
            var found = CXCursor.Null;
            foreach (var cursor in cursors)
            {
                if (where(cursor))
                {
                    found = cursor;
                }
            }
            return found;
        }

        /// <summary>
        /// Classes, structs, unions, class templates and their partial specialisations.
        /// </summary>
        private static bool IsRecord(CXCursorKind k) => k is CXCursor_ClassDecl or CXCursor_StructDecl or CXCursor_UnionDecl
            or CXCursor_ClassTemplate or CXCursor_ClassTemplatePartialSpecialization;

        /// <summary>
        /// Free functions, methods, constructors, destructors, conversion operators and function
        /// templates.
        /// </summary>
        private static bool IsFunctionLike(CXCursorKind k) => k is
            CXCursor_FunctionDecl or CXCursor_CXXMethod or CXCursor_Constructor or CXCursor_Destructor
            or CXCursor_ConversionFunction or CXCursor_FunctionTemplate;

        /// <summary>
        /// Records, enums, typedefs and alias declarations, including alias templates.
        /// </summary>
        private static bool IsTypeLike(CXCursorKind k) => IsRecord(k)
            || k is CXCursor_EnumDecl or CXCursor_TypedefDecl or CXCursor_TypeAliasDecl or CXCursor_TypeAliasTemplateDecl;

        /// <summary>
        /// Unions count as "struct" here; Record writes "union" back into the signature.
        /// </summary>
        private static string RecordKind(CXCursor c)
        {
            if (c.Kind is CXCursor_UnionDecl)
            {
                return "struct";
            }
            // A class template is judged by the kind of the declaration it templates:
            // template<class T> class V gives "class", template<class T> struct P gives "struct".
            return c.Kind is CXCursor_ClassTemplate or CXCursor_ClassTemplatePartialSpecialization
                ? c.TemplateCursorKind is CXCursor_ClassDecl ? "class" : "struct"
                : c.Kind is CXCursor_ClassDecl ? "class" : "struct";
        }

        /// <summary>
        /// Constructors, whether plain or templated, are "constructor"; methods, destructors and
        /// conversion operators are "method"; the rest "function".
        /// </summary>
        private static string FunctionKind(CXCursor c)
        {
            var kind = c.Kind == CXCursor_FunctionTemplate ? c.TemplateCursorKind : c.Kind;
            return kind switch
            {
                CXCursor_Constructor => "constructor",
                CXCursor_CXXMethod or CXCursor_Destructor or CXCursor_ConversionFunction => "method",
                _ => "function"
            };
        }

        /// <summary>
        /// A declaration at namespace or class scope: namespaces and linkage
        /// blocks are walked through, everything else is recorded by kind.
        /// </summary>
        private void Declaration(CXCursor c, Occurrence? parent)
        {
            // Dispatches on the cursor kind; a kind handled nowhere below adds nothing.
            switch (c.Kind)
            {
                // Transparent scopes: their declarations are walked with the same parent.
                case CXCursor_UnexposedDecl or CXCursor_Namespace or CXCursor_LinkageSpec:
                    foreach (var child in Children(c))
                    {
                        Declaration(child, parent);
                    }
                    return;
                case CXCursor_EnumDecl:
                    Enum(c, parent);
                    return;
                case CXCursor_TypedefDecl or CXCursor_TypeAliasDecl or CXCursor_TypeAliasTemplateDecl:
                    Alias(c, parent);
                    return;
                case CXCursor_VarDecl or CXCursor_FieldDecl:
                    Variable(c, parent);
                    return;
            }
            // Records are tested after the switch because they span several cursor kinds.
            if (IsRecord(c.Kind))
            {
                Record(c, parent);
                return;
            }
            if (IsFunctionLike(c.Kind))
            {
                // Functions take no parent here; Open finds their enclosing class or namespace
                // through the semantic parents, which also serves out-of-class method definitions.
                Function(c);
            }
        }

        /// <summary>
        /// Records a record definition, its bases and its members.
        /// </summary>
        private void Record(CXCursor c, Occurrence? parent)
        {
            // A forward declaration such as struct S; records nothing.
            if (!c.IsDefinition)
            {
                return;
            }
            var children = Children(c);
            // An anonymous record adds no symbol; its members are declared under the parent it
            // sits in.
            if (c.IsAnonymous)
            {
                // An anonymous record's members belong to its surroundings.
                foreach (var child in children)
                {
                    Declaration(child, parent);
                }
                return;
            }

            var kind = RecordKind(c);
            // Null when the record lies outside the project or has no USR, and then none of its
            // members are walked.
            var occurrence = Open(c, kind, definition: true);
            if (occurrence is null)
            {
                return;
            }
            // Example: union U in namespace N gets the signature "union N::U".
            occurrence.Signature = (c.Kind == CXCursor_UnionDecl ? "union" : kind) + " " + occurrence.Qualified;

            foreach (var child in children)
            {
                // Base specifiers are not declarations, so they are handled here instead of by
                // Declaration.
                if (child.Kind == CXCursor_CXXBaseSpecifier)
                {
                    var baseType = child.Type.Declaration;
                    var target = TargetOf(baseType);
                    if (target is not null && !target.Local)
                    {
                        // A base declared inside a function makes no inheritance edge.
                        occurrence.Refs.Add(new Ref(target.Usr, target.Name, target.Qualified, target.Chain, "inherits", "extracted", LineOf(child), false));
                    }
                    // A template argument written in the base specifier is a
                    // use of that declaration too.
                    References(child, occurrence);
                    continue;
                }
                // Every other child is a member declared under this record.
                Declaration(child, occurrence);
            }
        }

        /// <summary>
        /// Records an enum definition and its constants; only definitions count.
        /// </summary>
        private void Enum(CXCursor c, Occurrence? parent)
        {
            if (!c.IsDefinition)
            {
                return;
            }
            // An anonymous enum's constants go under the enclosing occurrence, which may be null
            // at namespace scope.
            var occurrence = c.IsAnonymous ? parent : Open(c, "enum", definition: true);
            if (!c.IsAnonymous && occurrence is null)
            {
                return;
            }
            if (!c.IsAnonymous)
            {
                occurrence!.Signature = "enum " + occurrence.Qualified;
            }

            foreach (var child in Children(c))
            {
                if (child.Kind != CXCursor_EnumConstantDecl)
                {
                    continue;
                }
                // Each constant is a static field whose signature is its qualified name; its
                // initializer's references are kept.
                var constant = Open(child, "field", definition: true, occurrence!);
                if (constant is not null)
                {
                    constant.Signature = constant.Qualified;
                    constant.IsStatic = true;
                    References(child, constant);
                }
            }
        }

        /// <summary>
        /// An alias declaration: a symbol of its own, with a "references"
        /// edge to what it names — unless it is a typedef giving a record or
        /// enum its own name, which stands for that declaration.
        /// </summary>
        private void Alias(CXCursor c, Occurrence? parent)
        {
            // An alias template has no underlying type of its own.
            var type = c.Kind is CXCursor_TypeAliasTemplateDecl
                ? default
                : c.TypedefDeclUnderlyingType;
            // For typedef struct S {...} S; only the alias mapping is stored and no symbol is
            // made: references to the typedef resolve to the struct.
            if (c.Kind is not CXCursor_TypeAliasTemplateDecl)
            {
                var canonical = type.CanonicalType.Declaration;
                // The names must match exactly; typedef struct S T; is a symbol of its own.
                if (!canonical.IsNull && (IsRecord(canonical.Kind) || canonical.Kind == CXCursor_EnumDecl) && canonical.Spelling.CString == c.Spelling.CString)
                {
                    // A mapping is stored only when both USRs exist, but the typedef is skipped
                    // either way.
                    var from = c.Usr.CString;
                    var to = Normalize(canonical).Usr.CString;
                    if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
                    {
                        _out.Aliases[from] = to;
                    }
                    return;
                }
            }
            // Aliases are always recorded as definitions.
            var occurrence = Open(c, "type", definition: true, parent);
            if (occurrence is null)
            {
                return;
            }
            // Example: using Id = long; in namespace N gives "using N::Id = long", typedef int
            // Size; gives "typedef int Size".
            occurrence.Signature = c.Kind switch
            {
                CXCursor_TypeAliasTemplateDecl => "using " + occurrence.Qualified,
                CXCursor_TypedefDecl => "typedef " + type.Spelling.CString + " " + occurrence.Qualified,
                _ => "using " + occurrence.Qualified + " = " + type.Spelling.CString,
            };
            References(c, occurrence);
        }

        /// <summary>
        /// Records a variable or data member with its type as the return type.
        /// </summary>
        private void Variable(CXCursor c, Occurrence? parent)
        {
            // A data member counts as a definition; a variable only when Clang says it is one, so
            // extern int x; is a declaration.
            var occurrence = Open(c, "field", definition: c.Kind == CXCursor_FieldDecl || c.IsDefinition, parent);
            if (occurrence is null)
            {
                return;
            }
            // The variable's type is kept in the return type slot.
            occurrence.ReturnType = c.Type.Spelling.CString;
            occurrence.Signature = occurrence.ReturnType + " " + occurrence.Qualified;
            // Every variable declaration is static here: namespace globals and static class
            // members alike; data members are not.
            occurrence.IsStatic = c.Kind == CXCursor_VarDecl;
            References(c, occurrence);
        }

        /// <summary>
        /// Records a function-like declaration: its signature, parameters, the declarations it
        /// overrides, a trivial body shape and every reference in it.
        /// </summary>
        private void Function(CXCursor c)
        {
            var occurrence = Open(c, FunctionKind(c), definition: c.IsDefinition);
            if (occurrence is null)
            {
                return;
            }

            // A constructor returns the object it builds: what its
            // declaration said was that nothing is returned.
            var isCtor = occurrence.Kind == "constructor" || c.Kind == CXCursor_Constructor
                || (c.Kind == CXCursor_FunctionTemplate && c.TemplateCursorKind == CXCursor_Constructor);
            // A constructor keeps no return type, so its signature starts with its qualified name.
            var result = c.ResultType;
            if (!isCtor)
            {
                occurrence.ReturnType = result.Spelling.CString;
                // Set only when the result names a record or enum through pointers or references.
                occurrence.ReturnTypeName = GraphTypeName(result);
            }

            // Only const is kept of a method's qualifiers.
            var cv = c.CXXMethod_IsConst ? " const" : string.Empty;
            // Qualified uses the display name with parameter types, e.g. "int N::S::size() const".
            occurrence.Signature = (isCtor ? string.Empty : occurrence.ReturnType + " ") + occurrence.Qualified + cv;
            // Static for static member functions, and for free functions with static storage.
            occurrence.IsStatic = c.CXXMethod_IsStatic || (occurrence.Kind == "function" && c.StorageClass == CX_StorageClass.CX_SC_Static);

            // Numbers the parameters, so unnamed ones become "arg0", "arg1" and so on.
            var pos = 0;
            foreach (var child in Children(c))
            {
                if (child.Kind != CXCursor_ParmDecl)
                {
                    continue;
                }
                var type = child.Type;
                var name = child.Spelling.CString;
                // Parameters come from this declaration only; Assemble may add defaults written in
                // another declaration.
                occurrence.Params.Add(new Param
                {
                    Name = string.IsNullOrEmpty(name) ? "arg" + pos : name,
                    Type = type.Spelling.CString,
                    Direction = Direction(type),
                    Nullable = type.CanonicalType.kind == CXType_Pointer,
                    Default = DefaultOf(child),
                });
                pos++;
            }

            // The overridden methods are released through libclang in the finally block, whatever
            // happens in the loop.
            var declared = c.OverriddenCursors;
            try
            {
                foreach (var overridden in declared)
                {
                    var t = TargetOf(overridden);
                    if (t is not null)
                    {
                        // Each override is registered under the USR of the method it overrides,
                        // which is what OverridersOf looks up.
                        if (!_out.Overriders.TryGetValue(t.Usr, out var overriders))
                        {
                            _out.Overriders[t.Usr] = overriders = new HashSet<string>(StringComparer.Ordinal);
                        }
                        overriders.Add(occurrence.Usr);
                    }
                }
            }
            finally
            {
                // Only a non-empty result is handed back for disposal.
                if (declared.Length > 0)
                {
                    CXCursor.DisposeOverriddenCursors(declared);
                }
            }

            // A method defined with a body of one recognisable shape is
            // marked by that shape.
            if (occurrence.Kind == "method" && c.IsDefinition)
            {
                // The body is the last compound statement child; a method without one gets no
                // shape.
                var body = LastOrNull(Children(c), x => x.Kind == CXCursor_CompoundStmt);
                if (!body.IsNull)
                {
                    occurrence.Trivial = TrivialShape(body, out occurrence.TrivialOf);
                }
            }

            // Walks the whole declaration, body included, for calls and type uses.
            References(c, occurrence);
        }

        /// <summary>
        /// An expression without the implicit conversions and parentheses
        /// around it.
        /// </summary>
        private static CXCursor Bare(CXCursor e)
        {
            // Peels implicit wrappers and parentheses only while each has exactly one child.
            while (!e.IsNull && e.Kind is CXCursor_UnexposedExpr or CXCursor_ParenExpr)
            {
                var inner = Children(e);
                // A wrapper with no child or several children is kept as it is.
                if (inner.Count != 1)
                {
                    break;
                }
                e = inner[0];
            }
            return e;
        }

        // The member a getter reads or a setter writes, when the expression
        // names a field of the object itself or a static member of a class.
        private static string? OwnField(CXCursor e)
        {
            // Example: return count_; inside a method reads an implicit this and gives "count_";
            // return other.count_; gives null.
            if (e.IsNull)
            {
                return null;
            }
            // The declaration the expression refers to, if any.
            var target = e.Referenced;
            // A member access counts only when its object is this or left implicit; any other
            // object expression makes it null.
            if (e.Kind == CXCursor_MemberRefExpr && !target.IsNull && target.Kind == CXCursor_FieldDecl)
            {
                // Type references in the member expression are skipped when looking for its
                // object.
                var under = FirstOrNull(Children(e).Select(Bare),
                    x => !x.IsNull && x.Kind != CXCursor_TypeRef);
                return under.IsNull || under.Kind == CXCursor_CXXThisExpr
                    ? target.Spelling.CString
                    : null;
            }
            // A variable whose semantic parent is a record is a static member.
            if (e.Kind == CXCursor_DeclRefExpr && !target.IsNull && target.Kind == CXCursor_VarDecl)
            {
                return IsRecord(target.SemanticParent.Kind)
                    ? target.Spelling.CString
                    : null;
            }
            return null;
        }

        /// <summary>
        /// Recognises an empty body, a single return of an own field or of a literal, or a single
        /// assignment of a parameter to an own field; anything else gives null.
        /// </summary>
        private string? TrivialShape(CXCursor body, out string? of)
        {
            of = null;
            // The direct children of the compound statement are its statements.
            var statements = Children(body);
            // An empty body is recognised whatever the method returns.
            if (statements.Count == 0)
            {
                return "empty";
            }
            if (statements.Count != 1)
            {
                return null;
            }
            var statement = statements[0];

            // A getter returns an own field; a constant returns a literal or an enumerator.
            if (statement.Kind == CXCursor_ReturnStmt)
            {
                // The returned expression without implicit conversions or parentheses.
                var result = Bare(FirstOrNull(Children(statement), null));
                if (result.IsNull)
                {
                    return null;
                }
                // A field is tried before the literal kinds.
                var field = OwnField(result);
                if (field is not null)
                {
                    of = field;
                    return "getter";
                }
                // Only plain literals and enumerators count; return -1; is a unary operator, so it
                // gives null.
                if (result.Kind is CXCursor_IntegerLiteral or CXCursor_FloatingLiteral or CXCursor_StringLiteral or CXCursor_CharacterLiteral
                        or CXCursor_CXXBoolLiteralExpr or CXCursor_CXXNullPtrLiteralExpr
                    || (result.Kind == CXCursor_DeclRefExpr && !result.Referenced.IsNull && result.Referenced.Kind == CXCursor_EnumConstantDecl))
                {
                    // The constant is kept as written: return 42; gives "42".
                    of = Text(result.Extent);
                    return string.IsNullOrEmpty(of) ? null : "constant";
                }
                return null;
            }

            // A setter is exactly one plain assignment whose right side is a parameter, as in void
            // set(int v) { v_ = v; }, with v_ as TrivialOf.
            if (statement.Kind == CXCursor_BinaryOperator && statement.BinaryOperatorKind == CXBinaryOperatorKind.CXBinaryOperator_Assign)
            {
                var sides = Children(statement);
                if (sides.Count != 2)
                {
                    return null;
                }
                var value = Bare(sides[1]);
                // Any right side other than a parameter, even a field or a constant, is not a
                // setter.
                if (value.Kind != CXCursor_DeclRefExpr || value.Referenced.IsNull || value.Referenced.Kind != CXCursor_ParmDecl)
                {
                    return null;
                }
                // The left side must be an own field or a static member.
                var field = OwnField(Bare(sides[0]));
                if (field is not null)
                {
                    of = field;
                    return "setter";
                }
            }
            return null;
        }

        /// <summary>
        /// The tokens of a range joined, with a space only between two
        /// tokens that would otherwise run together.
        /// </summary>
        private string Text(CXSourceRange range)
        {
            // The tokens covered by the range, released in the finally block.
            var tokens = _tu.Tokenize(range);
            try
            {
                var sb = new StringBuilder();
                string? previous = null;
                foreach (var token in tokens)
                {
                    var text = token.GetSpelling(_tu).CString;
                    if (text.Length == 0)
                    {
                        continue;
                    }
                    // A space goes only between two word tokens: "unsigned" and "int" give
                    // "unsigned int", while "a", "+" and "b" give "a+b".
                    if (previous is not null && IsWord(previous[^1]) && IsWord(text[0]))
                    {
                        sb.Append(' ');
                    }
                    sb.Append(text);
                    previous = text;
                }
                return sb.ToString();
            }
            finally
            {
                // Only non-empty token arrays are handed back.
                if (tokens.Length > 0)
                {
                    _tu.DisposeTokens(tokens);
                }
            }
        }

        /// <summary>
        /// The value of a string literal, without its prefix and delimiters
        /// and with its escapes decoded.
        /// </summary>
        private string? LiteralValue(CXCursor literal)
        {
            // Every literal token in the extent is read, so adjacent literals such as "SELECT * "
            // "FROM t" join into one text.
            var tokens = _tu.Tokenize(literal.Extent);
            try
            {
                var sb = new StringBuilder();
                foreach (var token in tokens)
                {
                    if (token.Kind != CXToken_Literal)
                    {
                        continue;
                    }
                    var spelling = token.GetSpelling(_tu).CString;
                    // An encoding prefix such as L or u8 stands before the quote; character and
                    // numeric literals have no double quote and are skipped.
                    var quote = spelling.IndexOf('"');
                    // A token needs at least its opening quote and one more character.
                    if (quote < 0 || spelling.Length < quote + 2)
                    {
                        continue;
                    }
                    // A raw literal is cut between the first '(' after the quote and the last ')'.
                    if (quote > 0 && spelling[quote - 1] == 'R') // raw string literal: everything between the delimiters stands for itself
                    {
                        var open = spelling.IndexOf('(', quote);
                        var close = spelling.LastIndexOf(')');
                        if (open > 0 && close > open)
                        {
                            sb.Append(spelling, open + 1, close - open - 1);
                        }
                        continue;
                    }
                    // The last character is the closing quote and is never copied.
                    for (var i = quote + 1; i < spelling.Length - 1; i++)
                    {
                        // A backslash just before the closing quote is copied as it stands.
                        if (spelling[i] != '\\' || i + 1 >= spelling.Length - 1) // -1: the closing delimiter
                        {
                            sb.Append(spelling[i]);
                            continue;
                        }
                        // The escaped character is consumed together with its backslash.
                        switch (spelling[++i])
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            // \0 becomes a space.
                            case '0': sb.Append(' '); break;
                            // Example: "a\x41b" gives "a b".
                            case 'x': // the hex digits are skipped and stand as a space
                                while (i + 1 < spelling.Length - 1 && Uri.IsHexDigit(spelling[i + 1]))
                                {
                                    i++;
                                }
                                sb.Append(' ');
                                break;
                            // Any other escape gives the escaped character itself: \" gives a
                            // double quote.
                            default: sb.Append(spelling[i]); break; // \' \" \? \\ and the rest
                        }
                    }
                }
                // A literal that decodes to nothing gives null.
                return sb.Length == 0 ? null : sb.ToString();
            }
            finally
            {
                if (tokens.Length > 0)
                {
                    _tu.DisposeTokens(tokens);
                }
            }
        }

        /// <summary>
        /// A string literal that reads as sql, attributed to the declaration
        /// that holds it.
        /// </summary>
        private void SqlIn(CXCursor literal, Occurrence owner)
        {
            // Hands string literals to the embedded sql analysis and stores each statement found
            // on the owner, at the literal's line.
            var text = LiteralValue(literal);
            // A text shorter than 12 characters, longer than 20000, or without a space is not
            // analysed.
            if (text is null || text.Length < 12 || text.Length > 20000 || text.IndexOf(' ') < 0)
            {
                return;
            }
            // Each printf conversion, e.g. the %d in "... WHERE id = %d", is replaced by the
            // character U+0001 before analysis.
            text = PrintfHole.Replace(text, "\u0001");
            var line = LineOf(literal);
            foreach (var statement in EmbeddedSql.Analyze(text))
            {
                // A statement built at run time is stored with the name "?".
                owner.Sql.Add((statement.Dynamic ? "?" : statement.Name, statement.Access, statement.Dynamic, line));
            }
        }

        // A pointer or reference to something not const lets the callee
        // change it; a pointer to a function and everything else is an input.
        private static string Direction(CXType type)
        {
            // Examples: int& gives "ref", const char* gives "in", a pointer to a function gives
            // "in", int gives "in".
            var t = type.CanonicalType;
            // Only pointers and lvalue references are looked into; an rvalue reference is "in".
            if (t.kind is not CXType_Pointer and not CXType_LValueReference)
            {
                return "in";
            }

            // Const qualification is read on the pointee, not on the pointer itself.
            var pointee = t.PointeeType;
            return pointee.kind is CXType_FunctionNoProto or CXType_FunctionProto
                ? "in"
                : pointee.IsConstQualified ? "in" : "ref";
        }

        /// <summary>
        /// The default argument written in a parameter's declaration, if any.
        /// </summary>
        private string? DefaultOf(CXCursor parameter)
        {
            // Reads the tokens after the first "=" in the parameter's extent: int n = 4 gives "4",
            // and a parameter without "=" gives null.
            var tokens = _tu.Tokenize(parameter.Extent);
            try
            {
                var sb = new StringBuilder();
                // Turns true at the "=" token, which is not copied.
                var past = false;
                string? previous = null;
                foreach (var token in tokens)
                {
                    var text = token.GetSpelling(_tu).CString;
                    if (!past)
                    {
                        past = text == "=";
                        continue;
                    }
                    // Spacing follows the same rule as in Text.
                    if (previous is not null && IsWord(previous[^1]) && IsWord(text[0]))
                    {
                        sb.Append(' ');
                    }
                    sb.Append(text);
                    previous = text;
                }
                return sb.Length == 0 ? null : sb.ToString();
            }
            finally
            {
                if (tokens.Length > 0)
                {
                    _tu.DisposeTokens(tokens);
                }
            }
        }

        /// <summary>
        /// Letters, digits and underscores make up word tokens for the spacing rule.
        /// </summary>
        private static bool IsWord(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

        /// <summary>
        /// The qualified name of the program's own record or enum a type
        /// names, through pointers and references.
        /// </summary>
        private string? GraphTypeName(CXType type)
        {
            // Strips pointers and references down to the named type: const N::Foo* gives "N::Foo".
            var t = type.CanonicalType;
            // The canonical type looks through typedefs at each step.
            while (t.kind is CXType_Pointer or CXType_LValueReference or CXType_RValueReference)
            {
                t = t.PointeeType.CanonicalType;
            }
            var decl = t.Declaration;
            // Only records and enums are named; built-in types give null.
            if (decl.IsNull || (!IsRecord(decl.Kind) && decl.Kind != CXCursorKind.CXCursor_EnumDecl))
            {
                return null;
            }
            var target = TargetOf(decl);
            // A type declared inside a function gives null.
            return target is null || target.Local ? null : target.Qualified;
        }

        /// <summary>
        /// Finds or creates this unit's occurrence of a declaration; null when it lies outside the
        /// project or has no USR.
        /// </summary>
        private Occurrence? Open(CXCursor c, string kind, bool definition, Occurrence? parent = null)
        {
            // Declarations from files outside the project, or without a USR, make no occurrence.
            var file = FileOf(c);
            var usr = c.Usr.CString;
            if (file is null || string.IsNullOrEmpty(usr))
            {
                return null;
            }
            // The extent's expansion lines, so a declaration made by a macro spans the macro's
            // use.
            c.Extent.Start.GetExpansionLocation(out _, out var line, out var column, out _);
            c.Extent.End.GetExpansionLocation(out _, out var lineEnd, out _, out _);

            // A definition writes its own file into its first chain line; a declaration relies on
            // the definition Clang can find.
            var chain = ChainOf(c, usr, definition ? file : null);
            var key = (file, usr, (int)line, definition, chain);
            // The same declaration met twice in one unit is one occurrence, and the existing one
            // is returned for further filling.
            if (_out.Occurrences.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var name = c.Spelling.CString;
            var enclosing = Enclosing(c);
            var qualified = enclosing?.Qualified;
            // Functions use the display name with parameter types, so overloads have different
            // qualified names: f(int) and f(double).
            var display = IsFunctionLike(c.Kind) ? c.DisplayName.CString : name;
            // Fields not set here are filled by the caller.
            var occurrence = new Occurrence
            {
                Usr = usr,
                Chain = chain,
                Kind = kind,
                Name = name,
                Qualified = string.IsNullOrEmpty(qualified) ? display : qualified + "::" + display,
                File = file,
                Column = (int)column,
                LineStart = (int)line,
                LineEnd = (int)Math.Max(lineEnd, line),
                IsDefinition = definition,
                Visibility = VisibilityOf(c),
                Comment = NullIfEmpty(c.RawCommentText.CString),
                ParentUsr = (parent?.Usr ?? (enclosing is { IsNamespace: false } ? enclosing.Usr : null)),
                ParentName = parent?.Name ?? enclosing?.Name,
                ParentQualified = parent?.Qualified ?? enclosing?.Qualified,
            };
            _out.Occurrences[key] = occurrence;
            return occurrence;
        }

        private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// An access specifier wins; without one, internal linkage (a static function, an anonymous
        /// namespace) gives "internal", anything else "public".
        /// </summary>
        private static string VisibilityOf(CXCursor c) => c.CXXAccessSpecifier switch
        {
            CX_CXXAccessSpecifier.CX_CXXPrivate => "private",
            CX_CXXAccessSpecifier.CX_CXXProtected => "protected",
            CX_CXXAccessSpecifier.CX_CXXPublic => "public",
            _ => c.Linkage == CXLinkageKind.CXLinkage_Internal ? "internal" : "public",
        };

        /// <summary>
        /// The innermost named scope around a declaration, with the qualified name of every named
        /// scope; null at global scope.
        /// </summary>
        private Scope? Enclosing(CXCursor c)
        {
            List<string> names = [];
            Scope? innermost = null;
            // Walks semantic parents up to the translation unit, so an out-of-class definition
            // gets its class.
            for (var p = c.SemanticParent; !p.IsNull && p.Kind != CXCursor_TranslationUnit; p = p.SemanticParent)
            {
                // Linkage blocks, anonymous scopes and inline namespaces add no name, so a
                // declaration in an inline namespace is named as if in the outer one.
                if (p.Kind == CXCursor_LinkageSpec || p.IsAnonymous || p.IsInlineNamespace)
                {
                    continue;
                }
                var name = p.Spelling.CString;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                names.Add(name);
                // Example: for N::S::f, the innermost scope is S, not a namespace, and its
                // Qualified becomes "N::S".
                innermost ??= new Scope(Normalize(p).Usr.CString, name, null!, p.Kind == CXCursor_Namespace);
            }

            if (innermost is null)
            {
                return null;
            }
            names.Reverse();
            // Names were gathered innermost first, so they are reversed before joining.
            return innermost with { Qualified = string.Join("::", names) };
        }

        /// <summary>
        /// A specialisation is recorded as the declaration it specialises, so an
        /// instantiation and the primary template it names are one symbol.
        /// </summary>
        private static CXCursor Normalize(CXCursor c)
        {
            // An instantiation or specialisation yields the template it came from; any other
            // cursor is returned unchanged.
            var template = c.SpecializedCursorTemplate;
            return template.IsNull ? c : template;
        }

        /// <summary>
        /// The target of a reference, through the template it specialises; null for a null cursor
        /// or a declaration without a USR.
        /// </summary>
        private Target? TargetOf(CXCursor referenced)
        {
            if (referenced.IsNull)
            {
                return null;
            }
            // Specialisations share their template's USR, so every instantiation hits one cache
            // entry.
            var c = Normalize(referenced);
            var usr = c.Usr.CString;
            if (string.IsNullOrEmpty(usr))
            {
                return null;
            }

            // A cached target is reused as it is, including its Local flag.
            if (_targets.TryGetValue(usr, out var cached))
            {
                return cached;
            }

            var local = false;
            // Local when any semantic ancestor is a function, e.g. a class declared inside a
            // function body.
            for (var p = c.SemanticParent; !p.IsNull && p.Kind != CXCursor_TranslationUnit; p = p.SemanticParent)
            {
                if (IsFunctionLike(p.Kind))
                {
                    local = true;
                    break;
                }
            }

            var enclosing = Enclosing(c);
            var name = c.Spelling.CString;

            // A typedef giving a record or enum its own name takes that
            // declaration's chain.
            var t = c;
            // The USR stays the typedef's; Canonical maps it to the record or enum during
            // assembly.
            if (c.Kind == CXCursor_TypedefDecl)
            {
                var underlying = c.TypedefDeclUnderlyingType.CanonicalType.Declaration;
                if (!underlying.IsNull && (IsRecord(underlying.Kind) || underlying.Kind == CXCursor_EnumDecl) && underlying.Spelling.CString == name)
                {
                    t = Normalize(underlying);
                }
            }

            // Same naming rule as Open, but with the plain name, not the display name with
            // parameter types.
            Target target = new()
            {
                Usr = usr,
                Name = name,
                Qualified = string.IsNullOrEmpty(enclosing?.Qualified) ? name : enclosing!.Qualified + "::" + name,
                Chain = ChainOf(t, null, null),
                Local = local,
            };
            _targets[usr] = target;
            return target;
        }

        /// <summary>
        /// The declarations enclosing <paramref name="c"/>, itself included,
        /// from the innermost outwards: each one's USR and the file holding
        /// its definition, one per line. Namespaces, linkage blocks and
        /// anonymous scopes above <paramref name="c"/> are left out.
        /// </summary>
        private string ChainOf(CXCursor c, string? ownUsr, string? ownDefinitionFile)
        {
            // Example: method f of class S in namespace N, defined in a.cpp, gives
            // "f-USR<tab>a.cpp", then "S-USR<tab>file of S's definition"; N is skipped.
            StringBuilder sb = new();
            var first = true;
            for (var p = c; !p.IsNull && p.Kind != CXCursor_TranslationUnit; p = p.SemanticParent)
            {
                // The declaration itself is written even when it is a namespace; only the scopes
                // above it are skipped.
                if (!first && (p.Kind is CXCursor_Namespace or CXCursor_LinkageSpec || p.IsAnonymous))
                {
                    continue;
                }
                var decl = Normalize(p);
                // Open passes the cursor's own USR, so a specialisation's first line keeps its own
                // identity.
                var usr = first && ownUsr is not null ? ownUsr : decl.Usr.CString;
                string? file = null;
                if (first && ownDefinitionFile is not null)
                {
                    file = ownDefinitionFile;
                }
                else
                {
                    // The file of the definition Clang can find; with none found, or one outside
                    // the project, the line ends after its tab, which KeyOf reads as undecided.
                    var def = decl.Definition;
                    if (!def.IsNull)
                    {
                        file = FileOf(def);
                    }
                }
                first = false;
                // A scope without a USR adds no line.
                if (string.IsNullOrEmpty(usr))
                {
                    continue;
                }
                // The file is written as nothing when it is null.
                sb.Append(usr).Append('\t').Append(file).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Walks every descendant of the node, recording type uses, calls, function names and sql
        /// literals on the owner.
        /// </summary>
        private void References(CXCursor node, Occurrence owner)
        {
            foreach (var child in Children(node))
            {
                switch (child.Kind)
                {
                    // Only references to types count here; a template reference to a function
                    // template is left out.
                    case CXCursor_TypeRef or CXCursor_TemplateRef:
                        var type = child.Referenced;
                        if (!type.IsNull && IsTypeLike(type.Kind))
                        {
                            Add(owner, TargetOf(type), "references", "extracted", LineOf(child));
                        }
                        break;

                    // Each string literal in the declaration may hold sql.
                    case CXCursor_StringLiteral:
                        SqlIn(child, owner);
                        break;

                    // The call is recorded, then its subtree is walked once with the callee
                    // pending, and the outer pending callee is restored afterwards.
                    case CXCursor_CallExpr:
                        // Calls can nest, as in f(g()), so the outer pending callee is saved.
                        var before = _pendingCallee;
                        _pendingCallee = Call(child, owner);
                        // The call's own callee is not a reference of its own:
                        // it is the call edge already made.
                        References(child, owner);
                        _pendingCallee = before;
                        // Skips the general descent at the end of the loop, which would walk the
                        // call's subtree a second time.
                        continue;

                    // A named function that is not called, such as &f or a callback argument, is
                    // an inferred call.
                    case CXCursor_DeclRefExpr or CXCursor_MemberRefExpr:
                        var target = child.Referenced;
                        if (!target.IsNull && IsFunctionLike(target.Kind))
                        {
                            var t = TargetOf(target);
                            if (t is not null)
                            {
                                // Clearing it means only the first naming of the callee inside the
                                // call is absorbed; a second naming, as in f(f), still counts.
                                if (_pendingCallee == t.Usr)
                                {
                                    // The callee named by the call itself.
                                    _pendingCallee = null;
                                }
                                else if (!target.IsImplicit)
                                {
                                    // Implicit references made by the compiler are left out.
                                    Add(owner, t, "calls", "inferred", LineOf(child));
                                }
                            }
                        }
                        break;
                }
                // Every child is descended into, so references deep inside expressions are found.
                References(child, owner);
            }
        }

        /// <summary>
        /// A call resolved on the callee the compiler settled on; otherwise
        /// on the overloads Clang could not tell apart, as ambiguous edges.
        /// Returns the USR of the resolved callee.
        /// </summary>
        private string? Call(CXCursor call, Occurrence owner)
        {
            // All edges of one call carry the line of the call expression.
            var line = LineOf(call);
            // The callee Clang resolved, if any.
            var callee = call.Referenced;
            if (!callee.IsNull)
            {
                // Other referenced kinds, such as a variable holding a callable, make no edge.
                if (!IsFunctionLike(callee.Kind))
                {
                    return null; // constructing or providing an object
                }
                var t = TargetOf(callee);
                if (t is null)
                {
                    return null;
                }
                var kind = callee.Kind == CXCursor_FunctionTemplate ? callee.TemplateCursorKind : callee.Kind;
                // Also applies to constructors that are templates.
                if (kind == CXCursor_Constructor)
                {
                    // A constructor call is a use of its class.
                    Add(owner, TargetOf(callee.SemanticParent), "instantiates", "extracted", line);
                }
                // A constructor the compiler provides itself still gives the instantiates edge,
                // but no call.
                if (!callee.IsImplicit)
                {
                    Add(owner, t, "calls", "extracted", line, call.IsDynamicCall);
                }
                // Returned so the callee's own name in the call is not counted again.
                return t.Usr;
            }

            // Unresolved: dependent on the enclosing template's parameters.
            var expression = FirstOrNull(Children(call));
            // Implicit wrappers around the callee expression are peeled.
            while (!expression.IsNull && expression.Kind == CXCursor_UnexposedExpr)
            {
                expression = FirstOrNull(Children(expression));
            }
            if (expression.IsNull)
            {
                return null;
            }
            // A dependent name wraps its overload set; the overloaded reference is taken instead.
            if (expression.Kind is CXCursor_DeclRefExpr or CXCursor_MemberRefExpr)
            {
                // The overload set a dependent name refers to.
                var declaration = FirstOrNull(Children(expression), x => x.Kind == CXCursor_OverloadedDeclRef);
                if (!declaration.IsNull)
                {
                    expression = declaration;
                }
            }
            // Each function among the candidates gets an ambiguous call edge.
            if (expression.Kind == CXCursor_OverloadedDeclRef)
            {
                for (uint i = 0; i < expression.NumOverloadedDecls; i++)
                {
                    var d = expression.GetOverloadedDecl(i);
                    if (IsFunctionLike(d.Kind))
                    {
                        Add(owner, TargetOf(d), "calls", "ambiguous", line);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds one reference to the owner, dropping a null target, a target declared inside a
        /// function, and the owner itself.
        /// </summary>
        private static void Add(Occurrence owner, Target? target, string relation, string confidence, int line, bool dynamic = false)
        {
            // Self references are compared by USR, so a recursive call makes no edge.
            if (target is null || target.Local || target.Usr == owner.Usr)
            {
                return;
            }
            owner.Refs.Add(new Ref(target.Usr, target.Name, target.Qualified, target.Chain, relation, confidence, line, dynamic));
        }

        // Printf conversions are not part of a statement.
        private static readonly System.Text.RegularExpressions.Regex PrintfHole =
            new(@"%[-+ #0]*(\d+|\*)?(\.(\d+|\*))?(hh|h|ll|l|z|j|t|L)?[sdiuxXfgeEcp]",
                System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
