using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Fingerprints of symbol bodies: the lines a symbol spans in its source, each trimmed, so that a change
/// of indentation alone does not mark its description stale.
/// </summary>
public static class CodeBodyHash
{
    /// <summary>Raised when the way bodies are hashed changes: scripts written before are then outdated.</summary>
    private const string Version = "b1";

    private static readonly HashSet<string> WithBody = new(StringComparer.Ordinal)
    {
        "method", "constructor", "property", "function", "query", "fragment",
    };

    /// <summary>Lower-case hex of SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();

    /// <summary>Whether a symbol of this kind has a body whose changes matter to its description.</summary>
    public static bool HasBody(string kind) => kind != null && WithBody.Contains(kind);

    public static string[] Lines(string text) => (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');

    /// <summary>The hash of the lines the symbol spans; null without a line range inside the text.</summary>
    public static string Of(ScriptSymbol symbol, string[] lines)
    {
        if (symbol.LineStart is not { } start || symbol.LineEnd is not { } end || start < 1 || end < start || end > lines.Length)
            return null;
        return Hash(string.Join("\n", lines[(start - 1)..end].Select(l => l.Trim())));
    }

    /// <summary>The version written in a script's header: the extractor's, with the body hashing's.</summary>
    public static string EmitterVersion(string extractorVersion) => $"{extractorVersion}+{Version}";

    /// <summary>Sets the body hash of each symbol of the script that has a body, from the source text.</summary>
    public static void Apply(CodeScript script, string text)
    {
        var lines = Lines(text);
        foreach (var symbol in script.Symbols.Where(s => !s.IsExternal && HasBody(s.Kind)))
            symbol.BodyHash = Of(symbol, lines);
    }
}
