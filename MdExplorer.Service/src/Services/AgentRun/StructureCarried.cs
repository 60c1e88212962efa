namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Quello che sale come giro nuovo.
/// </summary>
public sealed class StructureCarried
{
    /// <summary>Il giro nuovo.</summary>
    public string Target { get; init; }

    /// <summary>Il commit da cui nasce.</summary>
    public string Commit { get; init; }

    /// <summary>Dove sta nel giro nuovo.</summary>
    public string Folder { get; init; }

    /// <summary>Quanti file salgono.</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
}
