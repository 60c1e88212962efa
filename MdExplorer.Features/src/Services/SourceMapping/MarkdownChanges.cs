namespace MdExplorer.Features.Services.SourceMapping;

/// <summary>
/// Quel che cambia fra le due versioni di un documento, per blocchi: ogni zona diversa,
/// aggiunta o tolta. Le righe sono nella rappresentazione interna del lettore (LF), come
/// nel resto del motore.
/// </summary>
public sealed class MarkdownChanges
{
    /// <summary>
    /// Il documento ha righe cambiate fuori dai blocchi mostrati (frontmatter, link di
    /// riferimento, note), che nessuna zona segna.
    /// </summary>
    public bool HiddenChanges { get; set; }

    /// <summary>Le zone; vuota quando le due versioni coincidono.</summary>
    public List<MarkdownChangeRegion> Regions { get; set; } = new();

    /// <summary>
    /// Le righe dell'una e dell'altra versione.
    /// </summary>
    public string[] OldLines { get; set; }
    /// <summary>
    /// OldLines and NewLines are the normalized texts split on LF, and all region and item line
    /// numbers index into them. An empty text gives one empty line.
    /// </summary>
    public string[] NewLines { get; set; }
}
