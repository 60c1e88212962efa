/*
 * Maps each C and C++ file in a set of perimeter files to the Visual Studio project that declares
 * it, and derives Clang command-line options for it. Find climbs to the folder shared by all
 * perimeter directories, collects every .vcxproj below it and loads each one in ordinal path
 * order. Load picks a configuration, seeds well-known properties and hands the XML to Evaluate,
 * which walks property groups, imports, item definitions and item groups in document order.
 * Property, default metadata and import state live in one Evaluation object shared across imported
 * files. Options turns the resulting metadata into flags, and Of and For answer lookups
 * afterwards.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>Il progetto Visual Studio a cui appartiene ciascun sorgente del perimetro.
/// `.vcxproj` è MSBuild: dice quale standard si usa, quali cartelle si includono e quali macro si
/// definiscono, cioè le opzioni che servono a Clang per interpretare il sorgente. Si interpreta una
/// vista ridotta del formato.</summary>
public sealed class ClangVcxProjects
{
    /// <summary>
    /// Holds every loaded project in the ordinal path order used by Find, including projects whose
    /// XML failed to load.
    /// </summary>
    public List<VcxProject> Projects { get; } = new List<VcxProject>();
    /// <summary>
    /// Maps a full file path to its owning project; it is filled only by Find, and only the first
    /// project to declare a file is kept.
    /// </summary>
    private readonly Dictionary<string, VcxProject> _owner = new Dictionary<string, VcxProject>(ClangCompileCommands.PathComparer);

    public bool Any => Projects.Count > 0;

    /// <summary>
    /// The path is normalised with GetFullPath because the keys were stored as full paths, so
    /// relative or differently written paths still match.
    /// </summary>
    public VcxProject? Of(string absolutePath)
        => _owner.TryGetValue(Path.GetFullPath(absolutePath), out var p) ? p : null;

    /// <summary>
    /// Returns null when no project owns the file.
    /// </summary>
    public string[]? For(string absolutePath)
    {
        var project = Of(absolutePath);
        if (project is null) return null;
        // A compiled source gets its own options. An owned file without an entry, which is a
        // ClInclude header, falls back to the project-wide HeaderOptions.
        return project.Sources.TryGetValue(Path.GetFullPath(absolutePath), out var o) ? o : project.HeaderOptions;
    }

    /// <summary>Si risale fino alla cartella che contiene tutte quelle dei file del perimetro, e da lì
    /// in giù si cercano e si interpretano tutti i `.vcxproj`. Un sorgente appartiene al primo progetto
    /// (in ordine di percorso) che lo dichiara.</summary>
    public static ClangVcxProjects Find(IEnumerable<string> perimeterFiles)
    {
        var result = new ClangVcxProjects();
        // Duplicates are removed so that each directory takes part only once in the search for the
        // common ancestor.
        var directories = perimeterFiles.Select(f => Path.GetDirectoryName(Path.GetFullPath(f))!)
                                        .Distinct(ClangCompileCommands.PathComparer).ToList();
        if (directories.Count == 0) return result;

        // Climbs from the first directory until it is a prefix of every other one. For /a/b/c and
        // /a/d the folder goes /a/b/c, then /a/b, then /a. Adding a trailing separator to both
        // sides stops /a/b from matching /a/bc.
        var folder = directories[0];
        foreach (var d in directories.Skip(1))
            while (folder is not null &&
                   !(d + Path.DirectorySeparatorChar).StartsWith(
                       folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                       OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                folder = Path.GetDirectoryName(folder);
        // GetDirectoryName returns null above a root, so paths with no common ancestor, such as
        // different drives, yield an empty result.
        if (folder is null || !Directory.Exists(folder)) return result;

        var all = new List<string>();
        // Uses an explicit stack for a depth-first walk rather than recursion.
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            try
            {
                all.AddRange(Directory.EnumerateFiles(dir, "*.vcxproj"));
                // Skipped names such as .git and node_modules are compared case-insensitively, and
                // only against the last path segment.
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!SkippedDirs.Contains(Path.GetFileName(sub))) pending.Push(sub);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // The ordinal sort makes ownership deterministic: a file listed by two projects goes to
        // the one whose path sorts first, because TryAdd keeps the existing entry.
        foreach (var path in all.OrderBy(f => f, StringComparer.Ordinal))
        {
            var project = Load(path);
            result.Projects.Add(project);

            foreach (var owned in project.Sources.Keys.Concat(project.Headers))
                result._owner.TryAdd(owned, project);
        }
        return result;
    }

    /// <summary>Un progetto si valuta come farebbe MSBuild: proprietà, import, condizioni, definizioni
    /// di elemento (`ItemDefinitionGroup`), item group, `%(…)`, `ProjectReference`, `CompileAs`,
    /// `LanguageStandard`, `CharacterSet`. Si sceglie la configurazione `x64` se c'è, altrimenti la
    /// prima dichiarata.</summary>
    public static VcxProject Load(string file)
    {
        file = Path.GetFullPath(file);
        XDocument xml;
        // An unreadable or malformed file still yields a project, with empty Sources and the error
        // recorded in Problems, so Find can continue.
        try { xml = XDocument.Load(file); }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        { return new VcxProject { File = file, Configurations = Array.Empty<string>(), Problems = { $"{file}: {ex.Message}" } }; }

        var root = xml.Root!;
        // Configuration keys come from the Include attribute of ProjectConfiguration items in the
        // ProjectConfigurations group, such as Debug|x64. Entries without a pipe are dropped.
        var keys = root.Elements().Where(e => Is(e, "ItemGroup") &&
                      string.Equals((string?)e.Attribute("Label"), "ProjectConfigurations", StringComparison.OrdinalIgnoreCase))
                       .SelectMany(g => g.Elements().Where(e => Is(e, "ProjectConfiguration")))
                       .Select(e => (string?)e.Attribute("Include"))
                       .Where(v => !string.IsNullOrWhiteSpace(v) && v!.Contains('|')).Select(v => v!).ToList();
        var active = keys.FirstOrDefault(c => c.EndsWith("|x64", StringComparison.OrdinalIgnoreCase)) ?? keys.FirstOrDefault();
        var project = new VcxProject { File = file, Configuration = active, Configurations = keys };
        var dir = Path.GetDirectoryName(file)!;
        var ev = new Evaluation();
        // With no configuration this splits "|", so both Configuration and Platform become empty
        // strings and the two indexes stay valid.
        var platformPair = (active ?? "|").Split('|');
        ev.Properties["Configuration"] = platformPair[0];
        ev.Properties["Platform"] = platformPair[1];
        ev.Properties["ProjectDir"] = dir + Path.DirectorySeparatorChar;
        ev.Properties["MSBuildProjectDirectory"] = dir;
        // The chained assignment gives ProjectName and MSBuildProjectName the same value, the file
        // name without .vcxproj.
        ev.Properties["ProjectName"] = ev.Properties["MSBuildProjectName"] = Path.GetFileNameWithoutExtension(file);

        // La cartella della solution si cerca risalendo: gli import usano spesso `$(SolutionDir)…`.
        for (var d = new DirectoryInfo(dir); d is not null; d = d.Parent)
        {
            bool hasSolution;
            // Stops climbing at the first folder that cannot be listed; SolutionDir then stays
            // unset.
            try { hasSolution = d.EnumerateFiles("*.sln").Any(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
        if (hasSolution)
            {
                ev.Properties["SolutionDir"] = d.FullName + Path.DirectorySeparatorChar;
                break;
            }
        }
        // Marks the project itself as imported, so an import that points back to it is ignored
        // instead of being evaluated again.
        ev.Imported.Add(file);

        // Only the top-level file is evaluated with items enabled. Imported files add properties
        // and item definitions but no sources.
        Evaluate(root, file, ev, project, items: true);

        // Le intestazioni ricevono le opzioni comuni a tutto il progetto.
        project.HeaderOptions = Options(ev, ev.Defaults, project, dir, asC: false);

        return project;
    }

    /// <summary>
    /// Matches on the local name only, so the MSBuild XML namespace does not affect matching.
    /// </summary>
    private static bool Is(XElement e, string name) => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);

    private static readonly HashSet<string> SkippedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".git", "node_modules", ".mde-code", ".vs" };

    /// <summary>
    /// Macro matches $(Name) and allows dots in the name. Inherited matches %(Name) without dots.
    /// </summary>
    private static readonly Regex Macro = new Regex(@"\$\(([A-Za-z_][A-Za-z0-9_.]*)\)", RegexOptions.Compiled);
    private static readonly Regex Inherited = new Regex(@"%\(([A-Za-z_][A-Za-z0-9_]*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Comparison needs the whole condition to be one quoted comparison, such as 'x' == 'y'.
    /// ExistsCall allows an optional leading ! before exists('path').
    /// </summary>
    private static readonly Regex Comparison = new Regex(@"^\s*'(?<a>[^']*)'\s*(?<op>==|!=)\s*'(?<b>[^']*)'\s*$", RegexOptions.Compiled);
    private static readonly Regex ExistsCall = new Regex(@"^\s*(?<not>!)?\s*exists\s*\(\s*'(?<p>[^']*)'\s*\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed class Evaluation
    {
        /// <summary>
        /// Properties are shared across all imports, so a later file sees values set by an earlier
        /// one. Defaults holds ClCompile metadata from ItemDefinitionGroup elements.
        /// </summary>
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Imported = new HashSet<string>(ClangCompileCommands.PathComparer);
    }

    private static string Expand(string? value, Evaluation ev)
        => value is null ? null! : Macro.Replace(value, m => ev.Properties.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>
    /// Backslashes become the platform separator and relative paths resolve against baseDir.
    /// Callers catch the ArgumentException thrown for invalid paths.
    /// </summary>
    private static string ToPath(string written, string baseDir)
        => Path.GetFullPath(written.Trim().Replace('\\', Path.DirectorySeparatorChar), baseDir);

    private static void Evaluate(XElement root, string file, Evaluation ev, VcxProject project, bool items)
    {
        var dir = Path.GetDirectoryName(file)!;
        // Saves the caller's MSBuildThisFileDirectory so it can be restored when this file ends.
        var previousFile = ev.Properties.TryGetValue("MSBuildThisFileDirectory", out var old) ? old : null;
        ev.Properties["MSBuildThisFileDirectory"] = dir + Path.DirectorySeparatorChar;

        foreach (var group in root.Elements())
        {
            // An element whose Condition fails is skipped along with all of its children.
            if (!Holds(group, ev)) continue;

            if (Is(group, "PropertyGroup"))
            {
                // Values are expanded as they are read, so a property can use only properties
                // defined before it; the order of elements matters.
                foreach (var prop in group.Elements())
                    if (Holds(prop, ev)) ev.Properties[prop.Name.LocalName] = Expand(prop.Value, ev);
            }
            else if (Is(group, "ImportGroup") || Is(group, "Import"))
            {
                // Un `<Import>` diretto vale quanto un `<ImportGroup>`.
                var imports = group.Elements().Where(e => Is(e, "Import"));
                foreach (var import in Is(group, "Import") ? (IEnumerable<XElement>)new[] { group } : imports)
                {
                    if (!Holds(import, ev)) continue;
                    var target = Expand((string?)import.Attribute("Project"), ev);
                    // Targets with unresolved macros or wildcards are skipped without a Problems
                    // entry.
                    if (string.IsNullOrWhiteSpace(target) || target!.Contains("$(") || target.Contains('*')) continue;

                    string path;
                    try { path = ToPath(target, dir); }
                    catch (ArgumentException) { continue; }
                    // The Add on Imported skips files already evaluated, which also stops import
                    // cycles.
                    if (!File.Exists(path) || !ev.Imported.Add(path)) continue;

                    try { Evaluate(XDocument.Load(path).Root!, path, ev, project, items: false); }
                    catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
                    { project.Problems.Add($"{path}: {ex.Message}"); }

                    // Restores this file's directory after each import, because the nested
                    // Evaluate may have reset the property to the imported file's directory.
                    ev.Properties["MSBuildThisFileDirectory"] = dir + Path.DirectorySeparatorChar;
                }
            }
            else if (Is(group, "ItemDefinitionGroup"))
            {
                // Inherit reads the current Defaults, so a later definition group extends an
                // earlier one. For example, FOO;%(PreprocessorDefinitions) over a default of BAR
                // becomes FOO;BAR.
                foreach (var cl in group.Elements().Where(e => Is(e, "ClCompile") && Holds(e, ev)))
                    foreach (var meta in cl.Elements())
                        if (Holds(meta, ev))
                            ev.Defaults[meta.Name.LocalName] = Inherit(Expand(meta.Value, ev), meta.Name.LocalName, ev.Defaults);
            }
            else if (items && Is(group, "ItemGroup"))
            {
                // Each item's Condition is checked before its Include is read.
                foreach (var item in group.Elements().Where(e => Holds(e, ev)))
                {
                    var include = Expand((string?)item.Attribute("Include"), ev);
                    if (string.IsNullOrWhiteSpace(include)) continue;

                    if (Is(item, "ProjectReference"))
                    {
                        // References containing unresolved macros are not recorded.
                        if (!include!.Contains("$("))
                            try { project.References.Add(ToPath(include, dir)); } catch (ArgumentException) { }
                    }
                    else if (Is(item, "ClCompile") || Is(item, "ClInclude"))
                    {
                        // Un percorso con macro sconosciute o caratteri jolly non si risolve: si salta.
                        if (include!.Contains("$(") || include.Contains('*') || include.Contains('?'))
                        { project.Problems.Add($"{file}: {item.Name.LocalName} Include=\"{include}\" non è un percorso scritto (macro sconosciuta o caratteri jolly): saltato"); continue; }

                        string path;
                        try { path = ToPath(include, dir); } catch (ArgumentException) { continue; }

                        // L'intestazione non riceve linea d'invocazione propria: le bastano le
                        // opzioni del progetto.
                        if (Is(item, "ClInclude"))
                            project.Headers.Add(path);
                        else
                        {
                            // Le impostazioni del file partono dalle definizioni del progetto.
                            var settings = new Dictionary<string, string>(ev.Defaults, StringComparer.OrdinalIgnoreCase);
                            // Per-file metadata overrides the copied project defaults, and %(…)
                            // here refers to the project default of the same name.
                            foreach (var meta in item.Elements())
                                if (Holds(meta, ev))
                                    settings[meta.Name.LocalName] = Inherit(Expand(meta.Value, ev), meta.Name.LocalName, ev.Defaults);

                            // `ExcludedFromBuild` esclude il file dalla build.
                            if (!settings.TryGetValue("ExcludedFromBuild", out var excluded)
                                || !excluded!.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                // Come MSBuild: `CompileAs` del file prevale, altrimenti decide l'estensione.
                                bool asC = (settings.TryGetValue("CompileAs", out var as_) && as_!.Trim().Equals("CompileAsC", StringComparison.OrdinalIgnoreCase))
                                           || (as_?.Trim().Equals("CompileAsCpp", StringComparison.OrdinalIgnoreCase) != true
                                               && path.EndsWith(".c", StringComparison.OrdinalIgnoreCase));
                                // Options reads properties as they stand at this ItemGroup, so
                                // properties defined later in the file do not affect this source.
                                // A .c file with no CompileAs counts as C; CompileAsCpp makes it
                                // C++.
                                project.Sources[path] = Options(ev, settings, project, dir, asC);
                            }
                        }
                    }
                }
            }
        }

        if (previousFile is not null) ev.Properties["MSBuildThisFileDirectory"] = previousFile;
    }

    /// <summary>
    /// Only a %(…) that names the same metadata is replaced by its default. Any other reference, or
    /// one with no default, becomes an empty string.
    /// </summary>
    private static string Inherit(string value, string name, Dictionary<string, string> defaults)
        => Inherited.Replace(value ?? string.Empty, m => m.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase)
                                                         && defaults.TryGetValue(name, out var v) ? v : string.Empty);

    private static bool Holds(XElement e, Evaluation ev)
    {
        var condition = (string?)e.Attribute("Condition");
        // An element with no Condition always holds. Otherwise the condition is macro-expanded
        // first, so known properties are compared by value.
        return string.IsNullOrWhiteSpace(condition) || Condition(Expand(condition!, ev));
    }

    /// <summary>Si leggono le forme di condizione di MSBuild: confronto fra stringhe fra apici (le
    /// macro non risolte valgono stringa vuota), `Exists`, `And`/`Or` e parentesi. Quello che non si
    /// legge è `false`.</summary>
    public static bool Condition(string condition)
    {
        // Or is split before and, so and binds tighter. Each part is evaluated recursively.
        var orParts = Regex.Split(condition, @"\s+or\s+", RegexOptions.IgnoreCase);
        if (orParts.Length > 1) return orParts.Any(Condition);
        var andParts = Regex.Split(condition, @"\s+and\s+", RegexOptions.IgnoreCase);
        if (andParts.Length > 1) return andParts.All(Condition);

        var c = condition.Trim();
        // Strips outer parentheses repeatedly, but leaves a bare exists(...) call intact.
        while (c.StartsWith("(", StringComparison.Ordinal) && c.EndsWith(")", StringComparison.Ordinal)
               && !ExistsCall.IsMatch(c))
            c = c.Substring(1, c.Length - 1 - 1).Trim();

        if (c.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;

        var comparison = Comparison.Match(c);
        if (comparison.Success)
        {
            // Macros still unresolved after expansion count as empty. With Foo unknown, '$(Foo)'
            // == '' compares '' with '' and gives true.
            if (comparison.Groups["a"].Value.Contains("$(") || comparison.Groups["b"].Value.Contains("$("))
                return Compare(Macro.Replace(comparison.Groups["a"].Value, string.Empty),
                               Macro.Replace(comparison.Groups["b"].Value, string.Empty), comparison.Groups["op"].Value);
            return Compare(comparison.Groups["a"].Value, comparison.Groups["b"].Value, comparison.Groups["op"].Value);
        }

        var existence = ExistsCall.Match(c);
        if (existence.Success)
        {
            var p = existence.Groups["p"].Value;
            // A path with unresolved macros, or an empty path, counts as absent. A leading ! then
            // turns that into true.
            bool present = !p.Contains("$(") && p.Length > 0
                && (File.Exists(p.Replace('\\', Path.DirectorySeparatorChar))
                    || Directory.Exists(p.Replace('\\', Path.DirectorySeparatorChar)));
            return existence.Groups["not"].Success ? !present : present;
        }

        // Any form not recognised above evaluates to false.
        return false;
    }

    private static bool Compare(string a, string b, string op)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase) == (op == "==");

    private static IEnumerable<string> List(Dictionary<string, string> values, string name, VcxProject project)
    {
        // Splits a semicolon list, trims each entry and drops empty ones. With WIN32;$(Foo);_LIB
        // it yields WIN32 and _LIB, and records $(Foo) in UnknownMacros.
        if (!values.TryGetValue(name, out var v) || string.IsNullOrWhiteSpace(v)) yield break;
        foreach (var raw in v!.Split(';'))
        {
            var item = raw.Trim();
            if (item.Length == 0) continue;
            var missing = Macro.Matches(item);
            if (missing.Count > 0) { foreach (Match m in missing) project.UnknownMacros.Add(m.Value); continue; }
            yield return item;
        }
    }

    private static string[] Options(Evaluation ev, Dictionary<string, string> cl, VcxProject project, string dir, bool asC)
    {
        var options = new List<string>();

        // Platform and, below, CharacterSet and UseDebugLibraries come from properties, while the
        // other settings come from the ClCompile metadata passed in as cl.
        var platform = (ev.Properties.GetValueOrDefault("Platform") ?? string.Empty).ToLowerInvariant() switch
        {
            "x64" => "x86_64-pc-windows-msvc",
            "win32" or "x86" => "i686-pc-windows-msvc",
            "arm64" => "aarch64-pc-windows-msvc",
            _ => null
        };
        if (platform is not null) options.Add("--target=" + platform);

        // Le estensioni Microsoft non sono un'opzione: senza, un sorgente C non si interpreta affatto.
        options.Add("-fms-extensions");
        options.Add("-fms-compatibility");

        // A CompileAs value other than the two recognised ones adds no -x flag.
        if (cl.TryGetValue("CompileAs", out var compileAs))
        {
            if (compileAs.Trim().Equals("CompileAsC", StringComparison.OrdinalIgnoreCase)) { options.Add("-x"); options.Add("c"); }
            else if (compileAs.Trim().Equals("CompileAsCpp", StringComparison.OrdinalIgnoreCase)) { options.Add("-x"); options.Add("c++"); }
        }

        // Lo standard è quello del linguaggio del file: per il C solo se dichiarato, per il C++
        // `c++14` in mancanza d'altro.
        var standard = asC
            ? (cl.GetValueOrDefault("LanguageStandard_C") ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "stdc11" => "c11",
                "stdc17" => "c17",
                "stdclatest" => "c23",
                _ => null
            }
            : (cl.GetValueOrDefault("LanguageStandard") ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "stdcpp17" => "c++17",
                "stdcpp20" => "c++20",
                "stdcpp23" or "stdcpplatest" or "stdcpp23preview" => "c++23",
                _ => "c++14"
            };
        // For C, no -std flag is added unless LanguageStandard_C names a known value.
        // HeaderOptions is built with asC false, so headers get the C++ standard, c++14 by
        // default.
        if (standard is not null) options.Add("-std=" + standard);

        // Il `CharacterSet` porta `UNICODE` e `_UNICODE`, oppure `_MBCS`.
        switch ((ev.Properties.GetValueOrDefault("CharacterSet") ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "unicode": options.Add("-DUNICODE"); options.Add("-D_UNICODE"); break;
            case "multibyte": options.Add("-D_MBCS"); break;
        }

        if ((ev.Properties.GetValueOrDefault("UseDebugLibraries") ?? string.Empty).Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
            options.Add("-D_DEBUG");

        // Flags are added in a fixed order: defines, then undefines, then include directories,
        // then forced includes.
        foreach (var definition in List(cl, "PreprocessorDefinitions", project))
            options.Add("-D" + definition);
        foreach (var undefined in List(cl, "UndefinePreprocessorDefinitions", project))
            options.Add("-U" + undefined);
        foreach (var include in List(cl, "AdditionalIncludeDirectories", project))
            try
            {
                // -I and the path are separate arguments. If ToPath throws, the path was never
                // added, so RemoveAt removes the lone -I.
                options.Add("-I");
                options.Add(ToPath(include, dir));
            }
            catch (ArgumentException) { options.RemoveAt(options.Count - 1); continue; }
        foreach (var include in List(cl, "ForcedIncludeFiles", project))
            try
            {
                // The same rollback applies here: the lone -include is removed when its path
                // cannot be resolved.
                options.Add("-include");
                options.Add(ToPath(include, dir));
            }
            catch (ArgumentException) { options.RemoveAt(options.Count - 1); continue; }

        return options.ToArray();
    }
}
