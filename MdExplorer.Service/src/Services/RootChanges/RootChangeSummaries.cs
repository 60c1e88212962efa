using MdExplorer.Features.Services.RootChanges;

namespace MdExplorer.Services.RootChanges;

/// <summary>One pending change, reduced to plain values.</summary>
public sealed class RootChangeSummary
{
    public required string Alias { get; init; }
    public required string Relative { get; init; }

    /// <summary>alias:path, the same form the explorer uses everywhere else.</summary>
    public required string LogicalPath { get; init; }

    /// <summary>
    /// Added, Removed and Hunks are counts; the detail carries the hunks themselves, so both sides
    /// and the hunks come from the same change.
    /// </summary>
    public required string Status { get; init; }
    public int Added { get; init; }
    public int Removed { get; init; }
    public int Hunks { get; init; }

    public bool ChangedOutside { get; init; }
    public required DateTime UpdatedAt { get; init; }
}

/// <summary>The full detail of one change: both sides, so the UI can draw its own diff.</summary>
public sealed class RootChangeDetail
{
    public required RootChangeSummary Summary { get; init; }
    public required string? OriginalText { get; init; }
    public required string? CurrentText { get; init; }
    public required string Encoding { get; init; }
    public required IReadOnlyList<ChangeHunk> Hunks { get; init; }
}
