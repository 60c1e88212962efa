/*
 * Two concrete ECMAScript extractors, one for TypeScript and TSX and one for JavaScript and JSX,
 * which differ only in language id, extractor name and the file extensions they claim; each passes
 * its grammar store and logger straight to the shared base.
 */
using MdExplorer.Features.Services.CodeGraph.Grammars;
using Microsoft.Extensions.Logging;
using TreeSitter;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>TypeScript and TSX extractor.</summary>
public sealed class TreeSitterTypeScriptExtractor : TreeSitterEcmaScriptExtractor
{
    public override string LanguageId => "typescript";
    public override string ExtractorName => "tree-sitter-typescript";

    /// <summary>
    /// Module (.mts, .mjs) and CommonJS (.cts, .cjs) variants are claimed alongside the plain and
    /// JSX extensions.
    /// </summary>
    protected override string[] CodeExtensions { get; } = [".ts", ".tsx", ".mts", ".cts"];

    public TreeSitterTypeScriptExtractor(GrammarStore store, ILogger<TreeSitterTypeScriptExtractor> logger)
        : base(store, logger)
    {
    }
}

/// <summary>JavaScript and JSX extractor.</summary>
public sealed class TreeSitterJavaScriptExtractor : TreeSitterEcmaScriptExtractor
{
    public override string LanguageId => "javascript";
    public override string ExtractorName => "tree-sitter-javascript";

    protected override string[] CodeExtensions { get; } = [".js", ".jsx", ".mjs", ".cjs"];

    public TreeSitterJavaScriptExtractor(GrammarStore store, ILogger<TreeSitterJavaScriptExtractor> logger)
        : base(store, logger)
    {
    }
}
