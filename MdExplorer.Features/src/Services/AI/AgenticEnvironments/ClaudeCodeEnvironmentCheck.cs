namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>
/// Claude Code: of its check only the text helper the other checks share is here.
/// </summary>
public sealed class ClaudeCodeEnvironmentCheck
{
    /// <summary>La prima riga non vuota, senza spazi ai lati; vuota se il testo non ne ha.</summary>
    public static string FirstLine(string text)
        => (text ?? string.Empty).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
}
