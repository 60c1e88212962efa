using System;
using System.Collections.Generic;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// One template/page file's extracted surface. Structure facts (controls, functions,
/// call sites, includes) are counted directly; <see cref="Words"/> carries
/// the visible-text inventory that is resolved against the language index.
/// </summary>
public sealed class TemplatePage
{
    /// <summary>
    /// Must be set when the object is created; the null! default only quiets the nullable check, so
    /// a page built without it reads null here.
    /// </summary>
    public CodeSourceFile File { get; init; } = null!;
    /// <summary>The script-only part (for search), if the file has one.</summary>
    public CodeScript? Script { get; set; }

    public int Controls { get; set; }
    /// <summary>Controls with a runtime guard -- comparable to a C# #if region;
    /// reported separately as it signals conditional client logic.</summary>
    public int GuardedControls { get; set; }
    public int Functions { get; set; }
    /// <summary>Backend calls made from the UI.</summary>
    public int CallSites { get; set; }
    public int Includes { get; set; }
    /// <summary>
    /// A separate counter; nothing in this class ties it to Includes or to UnresolvedIncludes.
    /// </summary>
    public int IncludesResolved { get; set; }
    /// <summary>Includes that include a file by a computed path.</summary>
    public int DynamicIncludes { get; set; }
    public int Placeholders { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers fill it in place rather than replacing it.
    /// </summary>
    public List<string> UnresolvedIncludes { get; } = new();
    public CodeWarnings Warnings { get; } = new();
    /// <summary>Identifier tokens found in the file. Name -> occurrences.</summary>
    public Dictionary<string, int> Words { get; } = new(StringComparer.Ordinal);

    /// <summary>The identifiers of this file that resolve to nothing known.
    /// Name -> occurrences; the file-level complement of <see cref="Words"/>.</summary>
    public Dictionary<string, int> UnknownWords { get; } = new(StringComparer.Ordinal);
    /// <summary>Unknown term -> one code example showing how it is used.</summary>
    public Dictionary<string, string> UnknownWordExamples { get; } = new(StringComparer.Ordinal);
}
