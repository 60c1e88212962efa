/*
 * Collects the compile_commands.json databases found around a project's sources and builds a map
 * from each translation unit's absolute path to a reduced list of compiler arguments. Find gathers
 * candidate folders: the root, every source folder up to the root, and the build*, cmake-build-*
 * and out/build/<preset> subfolders of each. It parses every candidate that exists and keeps the
 * first entry seen for each file. Each entry's arguments come from its "arguments" array or from
 * Split on its "command" string. Meaningful then reduces them to include paths, macros, standard,
 * target, sysroot and a fixed set of switches, rewriting MSVC forms in clang spelling.
 */
using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// La banca dati di compile_commands.json: come ogni translation unit è davvero
/// compilata nel progetto.
/// </summary>
public sealed class ClangCompileCommands
{
    public const string FileName = "compile_commands.json";

    /// <summary>
    /// Keys are full paths compared with PathComparer; values are the filtered arguments without
    /// the compiler itself.
    /// </summary>
    private readonly Dictionary<string, string[]> _byFile;

    /// <summary>
    /// Only Find builds an instance, so the map never changes afterwards.
    /// </summary>
    private ClangCompileCommands(Dictionary<string, string[]> byFile, List<string> files, List<string> problems)
    {
        _byFile = byFile;
        Files = files;
        Problems = problems;
    }

    /// <summary>
    /// Databases that parsed as a JSON array, in ordinal path order.
    /// </summary>
    public IReadOnlyList<string> Files { get; }
    /// <summary>
    /// One message for each candidate that was not an array or could not be read or parsed.
    /// </summary>
    public IReadOnlyList<string> Problems { get; }
    public int Count => _byFile.Count;

    /// <summary>
    /// The path is normalised first, so forms like "src/../a.c" still match; the stored array
    /// itself is returned, and null means no entry.
    /// </summary>
    public string[]? For(string absolutePath)
        => _byFile.TryGetValue(Path.GetFullPath(absolutePath), out var args) ? args : null;

    /// <summary>
    /// Case-insensitive on Windows and ordinal elsewhere; it is the key comparer of the file map.
    /// </summary>
    public static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>I compile_commands.json di un albero sorgente: nella radice, nelle
    /// cartelle che contengono i sorgenti (fino alla radice), e nelle cartelle di
    /// build più comuni sotto ciascuna di esse.</summary>
    public static ClangCompileCommands Find(string projectPath, IEnumerable<string> sources)
    {
        // Both sets are ordinal SortedSets, so the scan order is the same on every run.
        var root = Path.GetFullPath(projectPath);
        var dirs = new SortedSet<string>(StringComparer.Ordinal) { root };
        foreach (var source in sources)
        {
            var d = Path.GetDirectoryName(Path.GetFullPath(source));
            // Walks up from each source folder and stops at the root; for root /p and source
            // /p/src/a/x.c it adds /p/src/a and /p/src.
            while (d is not null && d.Length > root.Length
                   && d.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                if (!dirs.Add(d)) break;   // il resto del tronco c'era già
                d = Path.GetDirectoryName(d);
            }
        }

        var candidates = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            // Source folders may be gone; enumerating a missing folder would throw.
            if (!Directory.Exists(dir)) continue;
            candidates.Add(Path.Combine(dir, FileName));
            foreach (var pattern in new[] { "build*", "cmake-build-*" })
                foreach (var sub in Directory.EnumerateDirectories(dir, pattern))
                    candidates.Add(Path.Combine(sub, FileName));
            // out/build/<preset>, generato dai CMakePresets.
            var presets = Path.Combine(dir, "out", "build");
            if (Directory.Exists(presets))
                foreach (var sub in Directory.EnumerateDirectories(presets))
                    candidates.Add(Path.Combine(sub, FileName));
        }

        var byFile = new Dictionary<string, string[]>(PathComparer);
        var files = new List<string>();
        var problems = new List<string>();
        // Missing candidates are skipped silently and never reported in Problems.
        foreach (var candidate in candidates.Where(File.Exists))
        {
            try
            {
                // Trailing commas and comments are tolerated, so hand-edited databases still load.
                using var doc = JsonDocument.Parse(File.ReadAllText(candidate),
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    problems.Add($"{candidate}: non è un elenco di voci");
                    continue;
                }
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("file", out var fileEl)
                        || fileEl.ValueKind != JsonValueKind.String) continue;
                    // Without a "directory" the folder holding the database is used.
                    var dir = entry.TryGetProperty("directory", out var dirEl) && dirEl.ValueKind == JsonValueKind.String
                        ? dirEl.GetString()! : Path.GetDirectoryName(candidate)!;
                    // A relative "file" is resolved against that folder; an absolute one stays as
                    // it is.
                    var file = Path.GetFullPath(fileEl.GetString()!, dir);
                    // Candidates are visited in ordinal order, so a file listed in two databases
                    // keeps the arguments of the one whose path sorts first.
                    if (byFile.ContainsKey(file)) continue;   // la prima configurazione vince
                    List<string> raw;
                    // "arguments" wins over "command"; non-string elements of the array are
                    // dropped.
                    if (entry.TryGetProperty("arguments", out var argsEl) && argsEl.ValueKind == JsonValueKind.Array)
                        raw = [.. argsEl.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)];
                    else if (entry.TryGetProperty("command", out var cmdEl) && cmdEl.ValueKind == JsonValueKind.String)
                        raw = Split(cmdEl.GetString()!, OperatingSystem.IsWindows());
                    else
                        raw = [];
                    // Meaningful skips element 0, so an entry with no arguments yields an empty
                    // array.
                    byFile[file] = [.. Meaningful(raw, dir)];
                }
                files.Add(candidate);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only these exception kinds are turned into problems; any other propagates out of
                // Find.
                problems.Add($"{candidate}: {ex.Message}");
            }
        }
        return new ClangCompileCommands(byFile, files, problems);
    }

    private static readonly string[] PathOptions = ["-isystem", "-iquote", "-idirafter", "-include", "-isysroot", "-imacros", "-I", "-F"];

    /// <summary>Solo quel che cambia la compilazione: ogni altra opzione (avvertimenti,
    /// ottimizzazione, generazione delle dipendenze) viene scartata.</summary>
    public static List<string> Meaningful(IReadOnlyList<string> arguments, string? directory)
    {
        // Empty values and values starting with "=" are left untouched; others are resolved
        // against the entry's folder, or the current folder when none is given.
        string Abs(string p) => (string.IsNullOrEmpty(p) || p.StartsWith("=", StringComparison.Ordinal)) ? p : Path.GetFullPath(p, directory ?? Directory.GetCurrentDirectory());
        var kept = new List<string>();
        // Starts at 1 because element 0 is the compiler executable.
        for (var i = 1; i < arguments.Count; i++)
        {
            var arg = arguments[i];
            if (arg.Length == 0) continue;
            // Next consumes the following argument by advancing i, so the loop does not visit it
            // again; it returns null at the end of the list.
            string? Next() => i + 1 < arguments.Count ? arguments[++i] : null;

            var path = PathOptions.FirstOrDefault(o => arg.StartsWith(o, StringComparison.Ordinal));
            if (path is not null)
            {
                // "-Iinc" and "-I" "inc" both give "-I" "/b/inc" when the directory is /b; a
                // leading "=" on a glued value is trimmed.
                var glued = arg.Length > path.Length ? arg[path.Length..].TrimStart('=') : Next();
                if (!string.IsNullOrEmpty(glued)) { kept.Add(path); kept.Add(Abs(glued)); }
                continue;
            }
            if (arg is "-D" or "-U")
            {
                // "-D" "X=1" becomes the single argument "-DX=1".
                if (Next() is { } v) kept.Add(arg + v);
                continue;
            }
            if (arg.StartsWith("-D", StringComparison.Ordinal) || arg.StartsWith("-U", StringComparison.Ordinal)
                || arg.StartsWith("-std=", StringComparison.Ordinal) || arg.StartsWith("--target=", StringComparison.Ordinal)
                || arg.StartsWith("--sysroot=", StringComparison.Ordinal))
            { kept.Add(arg); continue; }
            // These take their value as the next argument and are kept as a pair.
            if (arg is "-target" or "--sysroot" or "-x")
            {
                if (Next() is { } v) { kept.Add(arg); kept.Add(v); }
                continue;
            }
            if (arg.StartsWith("-x", StringComparison.Ordinal) && arg.Length > 2) { kept.Add(arg); continue; }
            if (Switches.Contains(arg)) { kept.Add(arg); continue; }
            // Outside Windows an argument starting with "/" is an absolute path, not an MSVC option.
            if (!OperatingSystem.IsWindows() && arg.StartsWith("/", StringComparison.Ordinal) && !arg.StartsWith("/std:", StringComparison.Ordinal)) continue;
            // "/Iinc" becomes "-I" plus the absolute path, and "/external:I" becomes "-isystem".
            if (arg.StartsWith("/I", StringComparison.Ordinal) || arg.StartsWith("/external:I", StringComparison.Ordinal))
            {
                var flag = arg.StartsWith("/I", StringComparison.Ordinal) ? "/I" : "/external:I";
                var val = arg.Length > flag.Length ? arg[flag.Length..] : Next();
                if (!string.IsNullOrEmpty(val)) { kept.Add(flag == "/I" ? "-I" : "-isystem"); kept.Add(Abs(val)); }
                continue;
            }
            if (arg.StartsWith("/D", StringComparison.Ordinal))
            {
                var v = arg.Length > 2 ? arg[2..] : Next();
                if (!string.IsNullOrEmpty(v)) kept.Add("-D" + v);
                continue;
            }
            // Only the glued form of /U is converted.
            if (arg.StartsWith("/U", StringComparison.Ordinal) && arg.Length > 2) { kept.Add("-U" + arg[2..]); continue; }
            if (arg.StartsWith("/FI", StringComparison.Ordinal))
            {
                var v = arg.Length > 3 ? arg[3..] : Next();
                if (!string.IsNullOrEmpty(v)) { kept.Add("-include"); kept.Add(Abs(v)); }
                continue;
            }
            // "/std:c++20" becomes "-std=c++20", c++latest maps to c++23 and clatest to c23; any
            // argument not matched above is dropped.
            if (arg.StartsWith("/std:", StringComparison.Ordinal))
                kept.Add("-std=" + (arg[5..] == "c++latest" ? "c++23" : arg[5..] == "clatest" ? "c23" : arg[5..]));
        }
        return kept;
    }

    /// <summary>
    /// Options without a value, kept only on an exact match.
    /// </summary>
    private static readonly HashSet<string> Switches = new(StringComparer.Ordinal)
    {
        "-nostdinc", "-nostdinc++", "-nostdlibinc", "-fms-extensions", "-fms-compatibility", "-fshort-enums", "-fshort-wchar",
        "-funsigned-char", "-fsigned-char", "-fno-exceptions", "-fno-rtti", "-fgnu89-inline", "-ffreestanding", "-fchar8_t",
        "-fno-char8_t", "-fcoroutines", "-m32", "-m64", "-pthread", "-ansi",
    };

    /// <summary>
    /// Shell-like split: `cc -DX="a b" 'c d'` gives cc, -DX=a b and c d. Off Windows, a backslash
    /// escapes any character outside quotes and only " \ $ ` inside double quotes. On Windows it
    /// only escapes a following double quote, and single quotes are ordinary characters.
    /// </summary>
    public static List<string> Split(string command, bool windows)
    {
        var args = new List<string>();
        var sb = new StringBuilder();
        // Set once a quote opens, so "" still yields an empty argument.
        var started = false;
        char quote = '\0';
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            // Checked before the backslash rule, so inside single quotes everything, backslashes
            // included, is literal.
            if (quote == '\'') { if (c == '\'') quote = '\0'; else sb.Append(c); continue; }
            if (c == '\\' && i + 1 < command.Length && (windows ? command[i + 1] == '"' : quote == '\0' || command[i + 1] is '"' or '\\' or '$' or '`'))
            { sb.Append(command[++i]); started = true; continue; }
            if (quote == '"') { if (c == '"') quote = '\0'; else sb.Append(c); continue; }
            if (c is '"' || (c == '\'' && !windows)) { quote = c; started = true; continue; }
            if (char.IsWhiteSpace(c)) { if (started || sb.Length > 0) { args.Add(sb.ToString()); sb.Clear(); started = false; } continue; }
            sb.Append(c);
        }
        // An unterminated quote does not lose text: what was collected becomes the last argument.
        if (started || sb.Length > 0) args.Add(sb.ToString());
        return args;
    }
}
