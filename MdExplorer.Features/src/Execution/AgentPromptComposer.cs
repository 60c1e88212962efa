using System.Text.RegularExpressions;

namespace MdExplorer.Features.Execution;

/// <summary>An agent's prompt with its <c>{name}</c> placeholders filled in.</summary>
public static class AgentPromptComposer
{
    private static readonly Regex Placeholder = new(@"\{([^{}\s]+)\}", RegexOptions.Compiled);

    /// <summary>Each placeholder with a value is replaced by it; the others stay as they are.</summary>
    public static string Substitute(string prompt, IReadOnlyDictionary<string, string> values)
        => Placeholder.Replace(prompt ?? string.Empty, m =>
            values != null && values.TryGetValue(m.Groups[1].Value, out var v) && v != null ? v : m.Value);
}

/// <summary>The parameters a prompt names: its <c>{name}</c> placeholders, each once, in order.</summary>
public static class ParameterExtractor
{
    public sealed record Parameter(string Name, string? Description);

    private static readonly Regex Placeholder = new(@"\{([^{}\s]+)\}", RegexOptions.Compiled);

    public static IReadOnlyList<Parameter> Extract(string text, string format)
        => Placeholder.Matches(text ?? string.Empty).Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal).Select(n => new Parameter(n, null)).ToList();
}
