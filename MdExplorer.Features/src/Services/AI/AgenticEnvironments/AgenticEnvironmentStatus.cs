namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>Pronto a prendere turni? <c>Reason</c> è il nome stabile dell'ostacolo, <c>Detail</c> la frase da mostrare.</summary>
public sealed class AgenticEnvironmentUsability
{
    public bool Usable { get; private set; }
    public string Reason { get; private set; }
    public string Detail { get; private set; }

    /// <summary>
    /// Ok leaves Reason null, so a null Reason goes with Usable true.
    /// </summary>
    public static AgenticEnvironmentUsability Ok(string detail) => new() { Usable = true, Detail = detail };
    /// <summary>
    /// No always sets Usable to false. Reason is the stable name and Detail is the text to show.
    /// </summary>
    public static AgenticEnvironmentUsability No(string reason, string detail) => new() { Usable = false, Reason = reason, Detail = detail };
}

/// <summary>
/// L'esito tecnico dell'ambiente al momento della richiesta: se è installato, dove, se è usabile, perché no e quanto è durato il controllo.
/// </summary>
public sealed class AgenticEnvironmentStatus
{
    public string Id { get; set; }
    public bool Installed { get; set; }
    public string Path { get; set; }
    public bool Usable { get; set; }
    public string Reason { get; set; }
    public string Detail { get; set; }
    public long ElapsedMs { get; set; }
}
