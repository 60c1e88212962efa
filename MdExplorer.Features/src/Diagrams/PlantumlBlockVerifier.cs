using System.Text;
using System.Text.RegularExpressions;
using MdExplorer.Features.Commands;

namespace MdExplorer.Features.Diagrams;

/// <summary>
/// Checks the PlantUML blocks of markdown texts one by one, through the engine the caller hands in (the
/// service's PlantUML check), and reads what the engine said into <see cref="PlantumlCheckReport"/>s.
/// </summary>
public sealed class PlantumlBlockVerifier
{
    // A fenced block tagged plantuml (or puml), closed by the same fence it opened with.
    private static readonly Regex Fence = new(@"^[ \t]*(`{3,}|~{3,})[ \t]*(?:plantuml|puml)\b[^\n]*\n(.*?)\n?^[ \t]*\1[ \t]*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline);
    // "Error line 3 in file: ..." when PlantUML reads a file; "ERROR", the line, the message when it reads a pipe.
    private static readonly Regex ErrorLine = new(@"Error line (\d+)", RegexOptions.IgnoreCase);

    private readonly Func<string, CancellationToken, Task<PlantumlCheckOutcome>> _check;

    public PlantumlBlockVerifier(Func<string, CancellationToken, Task<PlantumlCheckOutcome>> check)
    {
        _check = check ?? throw new ArgumentNullException(nameof(check));
    }

    /// <summary>The PlantUML sources of the blocks of <paramref name="markdown"/>, in order, each one from @start to @end.</summary>
    public static List<string> Blocks(string markdown)
    {
        var blocks = new List<string>();
        if (string.IsNullOrEmpty(markdown)) return blocks;
        foreach (Match m in Fence.Matches(markdown.Replace("\r\n", "\n")))
        {
            var source = m.Groups[2].Value.Trim('\n');
            // A block may leave out the @startuml/@enduml pair the engine needs.
            blocks.Add(source.TrimStart().StartsWith("@start", StringComparison.Ordinal) ? source : "@startuml\n" + source + "\n@enduml");
        }
        return blocks;
    }

    /// <summary>
    /// Checks every PlantUML block of the texts. Once the engine says it is not there, the remaining blocks are
    /// counted but not checked: an unverifiable diagram is never reported as a broken one.
    /// </summary>
    public async Task<PlantumlVerification> VerifyAsync(IEnumerable<(string Display, string Body)> texts, CancellationToken ct)
    {
        var verification = new PlantumlVerification();
        foreach (var (display, body) in texts)
        {
            var number = 0;
            foreach (var source in Blocks(body))
            {
                number++;
                verification.Diagrams++;
                if (verification.ToolUnavailable != null) continue;

                var outcome = await _check(source, ct).ConfigureAwait(false);
                var report = Read(source, outcome);
                if (report.ToolUnavailable != null)
                {
                    verification.ToolUnavailable = report.ToolUnavailable;
                    continue;
                }
                verification.Reports.Add(($"{display}, diagram {number}", report));
            }
        }
        return verification;
    }

    /// <summary>What one check of <paramref name="source"/> said, as a report.</summary>
    public static PlantumlCheckReport Read(string source, PlantumlCheckOutcome outcome)
    {
        if (outcome.ToolUnavailable != null) return new PlantumlCheckReport { ToolUnavailable = outcome.ToolUnavailable };
        if (outcome.Ok) return new PlantumlCheckReport { Ok = true };

        var lines = (outcome.Stderr ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var line = 0;
        var message = new List<string>();
        for (var i = 0; i < lines.Count; i++)
        {
            var fileError = ErrorLine.Match(lines[i]);
            if (fileError.Success) { line = int.Parse(fileError.Groups[1].Value); continue; }
            if (lines[i] == "ERROR")
            {
                if (i + 1 < lines.Count && int.TryParse(lines[i + 1], out var at)) { line = at; i++; }
                continue;
            }
            message.Add(lines[i]);
        }

        var sourceLines = source.Replace("\r\n", "\n").Split('\n');
        return new PlantumlCheckReport
        {
            Ok = false,
            Problems =
            {
                new PlantumlProblem
                {
                    Severity = "error",
                    Line = line,
                    Source = line >= 1 && line <= sourceLines.Length ? sourceLines[line - 1].Trim() : null,
                    Message = message.Count > 0 ? string.Join(" ", message) : $"PlantUML exit code {outcome.ExitCode}",
                }
            }
        };
    }
}

/// <summary>The PlantUML blocks of one or more texts, checked.</summary>
public sealed class PlantumlVerification
{
    /// <summary>How many PlantUML blocks the texts hold.</summary>
    public int Diagrams { get; set; }

    /// <summary>Why the engine could not check them, when it could not; null when it ran.</summary>
    public string? ToolUnavailable { get; set; }

    /// <summary>The checked diagrams, each with where it stands.</summary>
    public List<(string Where, PlantumlCheckReport Report)> Reports { get; } = new();

    public List<PlantumlProblem> Problems => Reports.SelectMany(r => r.Report.Problems).ToList();

    public bool HasProblems => Reports.Any(r => !r.Report.Ok);

    /// <summary>The problems, told to the model that wrote the diagrams so that it can fix them.</summary>
    public string ForModel()
    {
        var text = new StringBuilder("PlantUML does not draw these diagrams:\n");
        foreach (var (where, report) in Reports.Where(r => !r.Report.Ok))
            foreach (var problem in report.Problems)
            {
                text.Append("- ").Append(where);
                if (problem.Line > 0) text.Append(", line ").Append(problem.Line);
                if (!string.IsNullOrEmpty(problem.Source)) text.Append(" (`").Append(problem.Source).Append("`)");
                text.Append(": ").Append(problem.Message).Append('\n');
            }
        return text.Append("Fix them, and change nothing else.").ToString();
    }
}
