using MdExplorer.Features.Services.AI.SkillLearning;

namespace MdExplorer.Services.SkillLearning;

/// The learning turn as prepared: the prompt, the range of the chat's events it covers, and where the
/// project's engine keeps its skills.
public sealed class LearnRequest
{
    public Guid ThreadId { get; init; }
    public string Prompt { get; init; }
    public long From { get; init; }
    public long To { get; init; }
    public string Harness { get; init; }
    public string SkillsFolder { get; init; }
}

/// The answer of a learning turn, read: its prose, why the block is missing or unreadable, the proposals.
public sealed class LearnReview
{
    public string Prose { get; init; }
    public string? BlockProblem { get; init; }
    public IReadOnlyList<ReviewedProposal> Proposals { get; init; } = Array.Empty<ReviewedProposal>();
}

/// One proposal, checked and set against the skill file it would write; RecordId once it is recorded.
public sealed class ReviewedProposal
{
    public int Index { get; init; }
    public string? Action { get; init; }
    public string? Skill { get; init; }
    public string? Why { get; init; }
    public IReadOnlyList<long> Evidence { get; init; } = Array.Empty<long>();
    public string? Content { get; init; }
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();
    public string? TargetPath { get; init; }
    public string? CurrentContent { get; init; }
    public IReadOnlyList<DiffLine> Diff { get; init; } = Array.Empty<DiffLine>();
    public Guid? RecordId { get; init; }
    public bool IsValid => Problems.Count == 0;
}

/// What became of a proposal: approved, corrected or rejected, and the file and version written.
public sealed class LearnDecision
{
    public Guid RecordId { get; init; }
    public string Outcome { get; init; }
    public string? TargetPath { get; init; }
    public int? Version { get; init; }
}
