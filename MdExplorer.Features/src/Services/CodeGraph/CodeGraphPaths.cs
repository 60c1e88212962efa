using System.IO;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Where the code graph lives and the names it is known by. The graph is
/// knowledge ABOUT the project, not a document of it: it stays in a hidden
/// folder the explorer does not surface, and it is replaceable — the AST
/// script and everything derived from it by LLM are regenerated each time
/// the collection is re-parsed, never patched.
///
/// The script is the part that is committed to the companion repository
/// (.mde-code/), in one .ttl per source folder beside its siblings; the
/// reports of the component stay in .md/codegraph/, invisible to the tree.
/// </summary>
public static class CodeGraphPaths
{
    /// <summary>The folder, below the project root, where the AST scripts live — next to the code, in the companion repository, in one .ttl per source folder (the layout the explorer navigates).</summary>
    public const string ScriptsFolderName = ".mde-code";

    /// <summary>The two script suffixes: the AST script and the doc script (descriptions, classes, tags).</summary>
    public const string AstScriptSuffix = ".ast.ttl";
    public const string DocScriptSuffix = ".doc.ttl";

    /// <summary>The enrichment-rule script: what the user approved, applied on every re-analysis.</summary>
    public const string RuleScriptSuffix = ".rules.ttl";

    /// <summary>A rule DEFINITION under _rules/: the Mark session that authors it leaves a .rule.json suggestion in the staging folder; the user's approval writes the file the extractor reads.</summary>
    public const string RuleDefinitionSuffix = ".rule.json";

    /// <summary>The folders under .mde-code/ that are not mirrored source tree: the enrichment-rule definitions (.rule.json), and the findings the analysis turns them into (_findings/).</summary>
    public const string RulesFolderName = "_rules";
    /// <summary>
    /// These names sit beside the mirrored folders inside .mde-code, so a source folder with either
    /// name would collide with them.
    /// </summary>
    public const string FindingsFolderName = "_findings";

    /// <summary>The legacy JSONL scripts (read when no Turtle script exists).</summary>
    public const string LegacyAstSuffix = ".ast.jsonl";
    public const string LegacyDocSuffix = ".doc.jsonl";

    public static string GetScriptsRoot(string projectPath) =>
        Path.Combine(projectPath, ScriptsFolderName);

    public static string GetRulesFolder(string projectPath) =>
        Path.Combine(projectPath, ScriptsFolderName, RulesFolderName);

    /// <summary>
    /// Whether a path is a scripts file (.ast.ttl / .doc.ttl / .rules.ttl) — or a legacy
    /// .ast.jsonl/.doc.jsonl script — STILL inside that folder. The suffix
    /// tests are the whole point: the mirrored source tree is (deliberately)
    /// nested inside the folder, and its .cs files must not be
    /// mistaken for a script.
    /// </summary>
    public static bool IsCodeScriptFile(string fullPath)
    {
        // A null or empty path is never a script; this also keeps the suffix tests below from
        // seeing null.
        if (string.IsNullOrEmpty(fullPath)) return false;
        // The suffix test runs before the folder walk. A mirrored .cs file nested under .mde-code
        // is rejected here, even though the ancestor test below would accept it.
        if (!IsLoadableScript(fullPath) && !IsLegacyScript(fullPath)) return false;

        // Every ancestor is checked, not just the parent, so a script at any depth below .mde-code
        // counts. The walk ends when GetDirectoryName returns null or empty at the root.
        for (var d = Path.GetDirectoryName(fullPath); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
        {
            // Folder names compare case-insensitively, matching the suffix tests, so ".MDE-CODE"
            // also counts.
            if (string.Equals(Path.GetFileName(d), ScriptsFolderName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Classification of a turtle collection file (.ast.ttl / .doc.ttl /
    // .rules.ttl): used by the watcher and the loader.
    public static bool IsAstScript(string path) =>
        path.EndsWith(AstScriptSuffix, StringComparison.OrdinalIgnoreCase);

    public static bool IsDocScript(string path) =>
        path.EndsWith(DocScriptSuffix, StringComparison.OrdinalIgnoreCase);

    public static bool IsRuleScript(string path) =>
        path.EndsWith(RuleScriptSuffix, StringComparison.OrdinalIgnoreCase);

    public static bool IsLoadableScript(string path) =>
        IsAstScript(path) || IsDocScript(path) || IsRuleScript(path);

    /// <summary>
    /// Any path that is neither an AST nor a rule script is classed as Doc, including a path with
    /// no script suffix at all. Callers should filter with IsLoadableScript first.
    /// </summary>
    public static CodeScriptKind KindOf(string path) =>
        IsAstScript(path) ? CodeScriptKind.Ast :
        IsRuleScript(path) ? CodeScriptKind.Rule : CodeScriptKind.Doc;

    /// <summary>
    /// This and SuffixOf use the same fallback to Doc as KindOf. The three mappings must stay in
    /// step, or a kind would round-trip to a different suffix.
    /// </summary>
    public static string KindName(CodeScriptKind kind) =>
        kind == CodeScriptKind.Ast ? "ast" : kind == CodeScriptKind.Rule ? "rule" : "doc";

    public static string SuffixOf(CodeScriptKind kind) =>
        kind == CodeScriptKind.Ast ? AstScriptSuffix :
        kind == CodeScriptKind.Rule ? RuleScriptSuffix : DocScriptSuffix;

    /// <summary>
    /// The legacy suffixes are matched only here. IsLoadableScript never includes them, so KindOf
    /// must not be asked about a .jsonl path.
    /// </summary>
    public static bool IsLegacyScript(string path) =>
        path.EndsWith(LegacyAstSuffix, StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(LegacyDocSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Separators become '/' on every platform. For example, project "C:\p" and file
    /// "C:\p\src\A.ast.ttl" give "src/A.ast.ttl".
    /// </summary>
    public static string ToProjectRelative(string projectPath, string absolutePath) =>
        Path.GetRelativePath(projectPath, absolutePath).Replace('\\', '/');
}
