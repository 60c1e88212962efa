namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Una cosa che dovresti decidere del giro.
/// </summary>
public sealed class StructureFile
{
    /// <summary>Il percorso, da oggi al posto di origine.</summary>
    public string Path { get; init; }

    /// <summary>
    /// «file» (<c>~/.dek</c>) oppure «agent» — la struttura.
    /// </summary>
    public string Kind { get; init; }

    /// <summary>
    /// «add» (nuovo), «modify» (cambiato) o «delete» (rimosso).
    /// </summary>
    public string Change { get; init; }

    /// <summary>
    /// Esiste anche nel branch della struttura. Se lì ha un altro
    /// contenuto chiede di scegliere quale tenere: overwrite, e il
    /// giro non parte finché non si è scelto per tutti.
    /// </summary>
    public bool ChangedInTarget { get; init; }

    /// <summary>
    /// La scelta fatta: «overwrite» (il tuo, sopra la copia) o
    /// «keep» (la struttura lo scarica, agendo lei da padrone).
    /// In «keep» lo elimini dal giro e, se mancava nella struttura,
    /// resta tuo e parte da subito.
    /// </summary>
    public bool Checked { get; init; }
}
