/*
 * Holds a template check's result: severity-tagged issues and the examined branches, with Ok,
 * Errors and Warnings recomputed from Issues on every read.
 */
namespace MdExplorer.Services.Templates;

public sealed class TemplateCheckIssue
{
    public const string Error = "error";
    public const string Warning = "warning";
    public string? Severity { get; init; }
    public string? Branch { get; init; }
    public string? File { get; init; }
    public string? Message { get; init; }
    public string? Fix { get; init; }
}

public sealed class TemplateCheckedBranch
{
    public string? Branch { get; init; }
    public string? From { get; init; }
    public int Files { get; init; }
}

public sealed class TemplateCheckReport
{
    /// <summary>
    /// True unless some issue has error severity, so an empty list or warnings alone pass; a null
    /// or other severity counts toward neither Errors nor Warnings.
    /// </summary>
    public bool Ok => Issues.All(i => i.Severity != TemplateCheckIssue.Error);
    public string? Id { get; init; }
    public string? Kind { get; init; }
    public string? Version { get; init; }
    public int Errors => Issues.Count(i => i.Severity == TemplateCheckIssue.Error);
    public int Warnings => Issues.Count(i => i.Severity == TemplateCheckIssue.Warning);
    public List<TemplateCheckedBranch> Branches { get; } = [];
    public List<TemplateCheckIssue> Issues { get; } = [];
}
