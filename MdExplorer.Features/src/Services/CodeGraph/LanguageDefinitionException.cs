namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Thrown when a language definition (built-in or user YAML) is structurally
/// invalid: malformed regex, unknown capture name, unknown <c>inside:</c>
/// container k-word, duplicate language name or alias across definitions.
/// Surfaced at registry construction time so misconfiguration is loud
/// at startup rather than silent at first call.
/// </summary>
public sealed class LanguageDefinitionException : System.Exception
{
    /// <summary>Path of the definition file (built-ins use a synthetic <c>builtin/&lt;name&gt;.yaml</c>).</summary>
    public string DefinitionPath { get; }

    /// <summary>What was wrong.</summary>
    public string Reason { get; }

    /// <summary>
    /// Message joins path and reason, so "a.yaml" with "bad regex" reads "a.yaml: bad regex"; inner
    /// stays null when no underlying error caused it.
    /// </summary>
    public LanguageDefinitionException(string path, string message, System.Exception? inner = null)
        : base(path + ": " + message, inner)
    {
        DefinitionPath = path;
        // Reason keeps the text without the path prefix.
        Reason = message;
    }
}
