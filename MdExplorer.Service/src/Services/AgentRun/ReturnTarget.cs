namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un passo a cui si può riandare con valori nuovi.
/// </summary>
public sealed class ReturnTarget
{
    /// <summary>Il passo, con i suoi vicoli (es. step-3[step-2]).</summary>
    public string Step { get; init; }

    /// <summary>Nome del passo.</summary>
    public string Label { get; init; }

    /// <summary>L'agent.</summary>
    public string Agent { get; init; }

    /// <summary>La owner del passo.</summary>
    public string Owner { get; init; }

    /// <summary>
    /// È di chi sta agendo — e solo questi passi chiede di aprirli
    /// e consegnarli.
    /// </summary>
    public bool Mine { get; init; }
}
