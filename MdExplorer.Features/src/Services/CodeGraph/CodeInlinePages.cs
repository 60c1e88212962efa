namespace MdExplorer.Features.Services.CodeGraph;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A file whose language declares an inline template part gets a logical
/// second page beside its host — PathOf(host) — that keeps the host's absolute
/// path, so outline and view can track the original file. Without any language
/// declaring an inline part the pass is a no-op.
/// </summary>
public static partial class CodeInlinePages
{
    /// <summary>
    /// Appends an inline-page entry next to each file whose extension maps to a
    /// language declaring one — but only when that language's inline match
    /// actually yields a non-empty body.
    /// </summary>
    public static List<CodeSourceFile> Expand(CodeLanguageCatalog catalog,
        IEnumerable<CodeSourceFile> files,
        IReadOnlyDictionary<string, string>? encodings = null)
        => Expand(catalog, files, new LocalCodeSources(encodings));

    /// <summary>
    /// Same, reading each file through the given sources; a file that fails
    /// with an I/O error is skipped.
    /// </summary>
    public static List<CodeSourceFile> Expand(CodeLanguageCatalog catalog,
        IEnumerable<CodeSourceFile> files,
        ICodeSources sources)
    {
        var all = files.ToList();
        // When no language declares an inline part, the files are returned without reading any of
        // them.
        if (!catalog.All.Any(l => l.Definition?.Template?.Inline != null)) return all;
        // The original entries keep their order, and inline pages are appended after all of them.
        var expanded = new List<CodeSourceFile>(all);
        foreach (var file in all)
        {
            // An inline entry never gets a page of its own.
            if (IsInline(file.LogicalPath)) continue;
            var language = catalog.InlineFor(Path.GetExtension(file.AbsolutePath));
            if (language == null) continue;
            string text;
            try { text = sources.Read(file); }
            catch (IOException) { continue; }    // a concurrently removed file.
            // The match must define a group named "body". A file is paged only when at least one
            // body is non-empty.
            if (language.Definition!.Template!.Inline!.Match.Matches(text)
                .Any(m => m.Groups["body"].Success && m.Groups["body"].Length > 0))
                expanded.Add(new CodeSourceFile(file.AbsolutePath, PathOf(file.LogicalPath)));
        }
        return expanded;
    }

    /// <summary>
    /// Same text with everything outside the bodies replaced by spaces — line
    /// breaks kept — so every match offset and line stays exactly where it was.
    /// </summary>
    public static string Blank(string text, Regex match)
    {
        var bodies = new bool[text.Length];
        foreach (Match m in match.Matches(text))
        {
            var body = m.Groups["body"];
            if (!body.Success) continue;
            for (var i = body.Index; i < body.Index + body.Length; i++) bodies[i] = true;
        }
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
            sb.Append(bodies[i] || text[i] is '\n' or '\r' ? text[i] : ' ');
        return sb.ToString();
    }
}
