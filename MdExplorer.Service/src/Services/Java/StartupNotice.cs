namespace MdExplorer.Services.Java;

/// <summary>
/// Un avviso emesso all'avvio del processo.
///
/// <para>
/// Resta nella memoria del processo e basta: non sopravvive al riavvio.
/// </para>
/// </summary>
public sealed class StartupNotice
{
    /// <summary>Chiave con cui l'avviso si chiude.</summary>
    public string Id { get; init; }

    /// <summary><c>info</c>, <c>warning</c>, <c>error</c>.</summary>
    public string Level { get; init; }

    /// <summary>Famiglia di codici: ne resta al più un avviso per famiglia.</summary>
    public string Kind { get; init; }

    /// <summary>
    /// Numeri già in forma stampabile. Una mappa di stringhe: tenerli qui con
    /// il loro tipo obbligherebbe ogni chiamata a ripeterli come testo.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Params
    {
        // Every notice from one health run gets the same map of printable values, with the same
        // keys.
        get; init;
    }

    /// <summary>
    /// Publishers set this in UTC, and All() sorts on it, so all notices are compared on one clock.
    /// </summary>
    public System.DateTime At { get; init; }
}
