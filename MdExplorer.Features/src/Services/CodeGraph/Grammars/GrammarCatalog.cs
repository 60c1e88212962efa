/*
 * Holds the fixed list of downloadable tree-sitter grammars, offers case-insensitive lookup by id
 * or language id, and names the runtime identifier used to pick the native file for this machine.
 */
namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <summary>
/// Le grammatiche tree-sitter che MD Explorer può scaricare.
/// </summary>
public static class GrammarCatalog
{
    /// <summary>
    /// Id and LanguageId are equal in every entry here, so ById and ForLanguage return the same
    /// grammar for the same string.
    /// </summary>
    public static readonly IReadOnlyList<GrammarInfo> All = new[]
    {
        new GrammarInfo { Id = "typescript", LanguageId = "typescript", DisplayName = "TypeScript", ApproxSizeKb = 1412 },
        new GrammarInfo { Id = "javascript", LanguageId = "javascript", DisplayName = "JavaScript", ApproxSizeKb = 432 },
        new GrammarInfo { Id = "python", LanguageId = "python", DisplayName = "Python", ApproxSizeKb = 480 },
        new GrammarInfo { Id = "java", LanguageId = "java", DisplayName = "Java", ApproxSizeKb = 428 },
        new GrammarInfo { Id = "go", LanguageId = "go", DisplayName = "Go", ApproxSizeKb = 236 },
        new GrammarInfo { Id = "rust", LanguageId = "rust", DisplayName = "Rust", ApproxSizeKb = 1120 },
    };

    /// <summary>
    /// First case-insensitive match, or null when none exists.
    /// </summary>
    public static GrammarInfo? ById(string id) =>
        All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));

    public static GrammarInfo? ForLanguage(string languageId) =>
        All.FirstOrDefault(g => string.Equals(g.LanguageId, languageId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The exception message lists every allowed id, in catalogue order.
    /// </summary>
    public static GrammarInfo Require(string id) =>
        ById(id) ?? throw new InvalidOperationException(UiText.Say(
            $"Grammatica '{id}' sconosciuta. Ammesse: {string.Join(", ", All.Select(g => g.Id))}",
            $"Unknown grammar '{id}'. Allowed: {string.Join(", ", All.Select(g => g.Id))}"));

    /// <summary>
    /// The architecture is lowercased, so X64 on Windows gives "win-x64" and Arm64 on macOS gives
    /// "osx-arm64"; any other system throws.
    /// </summary>
    public static string CurrentRid()
    {
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) return $"win-{arch}";
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) return $"linux-{arch}";
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) return $"osx-{arch}";
        throw new PlatformNotSupportedException(UiText.Say(
            "Piattaforma non supportata per le grammatiche tree-sitter.", "Platform not supported for tree-sitter grammars."));
    }
}
