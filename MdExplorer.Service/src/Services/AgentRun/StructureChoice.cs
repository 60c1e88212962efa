namespace MdExplorer.Services.AgentRun;

/// <summary>
/// <c>overwrite</c> tiene il tuo (e si rimette nella struttura all'arrivo),
/// <c>keep</c> la struttura.
/// </summary>
public sealed class StructureChoice
{
    /// <summary>Il file di cui scegli.</summary>
    public string Path { get; set; }

    /// <summary>
    /// True: decidi tu — la struttura ti carica su.
    /// </summary>
    public bool Overwrite { get; set; }
}
