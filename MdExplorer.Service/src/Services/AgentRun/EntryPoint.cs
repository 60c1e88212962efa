namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un valore da dare al lancio.
/// </summary>
public sealed class EntryPoint
{
    /// <summary>La chiave del valore.</summary>
    public string Id { get; init; }

    /// <summary>Il nome per mostrarlo.</summary>
    public string Label { get; init; }

    /// <summary>Va riempito per forza.</summary>
    public bool Required { get; init; }

    /// <summary>Il valore.</summary>
    public string Value { get; init; }
}
