namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>
/// Un motore di agente che il programma sa controllare: dove sta e se è pronto a prendere turni.
/// </summary>
public interface IAgenticEnvironmentCheck
{
    /// <summary>Nome stabile del motore (per esempio <c>codex</c>).</summary>
    string Id { get; }

    /// <summary>Percorso del programma; null se non è installato.</summary>
    string ResolvePath();

    /// <summary>Chiamato solo quando <see cref="ResolvePath"/> ha trovato il programma.</summary>
    Task<AgenticEnvironmentUsability> CheckUsableAsync(CancellationToken ct);
}
