namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// Phases of the compaction of a store: the new store is copied, then the old one is removed.
/// Reported so that the pause while the service is stopped says what is happening.
/// </summary>
/// <param name="Stage">A <see cref="Copying"/> or <see cref="RemovingOld"/> constant.</param>
/// <param name="WrittenMb">MB written into the new store: grows while <see cref="Copying"/> and stays at the total while <see cref="RemovingOld"/>.</param>
/// <param name="SourceMb">MB occupied by the store being replaced, fixed across both phases.</param>
public sealed record FusekiCompactProgress(string Stage, long WrittenMb, long SourceMb)
{
    /// <summary>
    /// Stage is a plain string, so compare it with these constants.
    /// </summary>
    public const string Copying = "copying";
    /// <summary>
    /// Reported once the copy is complete, while WrittenMb holds its final total.
    /// </summary>
    public const string RemovingOld = "removing-old";
}
