using MdExplorer.Features.Services;

namespace MdExplorer.Services.CodeGraph;

/// <summary>I modi di descrizione di una cartella del grafo del codice (<c>codeGraph.describe</c> nel
/// <c>.development.yml</c>): <c>all</c> descrive da solo dopo ogni analisi, <c>onDemand</c> solo a richiesta.</summary>
public static class CodeDescriptionModes
{
    public const string All = "all";
    public const string OnDemand = "onDemand";

    /// <summary>Il modo nella sua grafia: senza valore vale <c>onDemand</c>; uno sconosciuto è un errore
    /// che nomina <paramref name="where"/>.</summary>
    public static string Parse(string? value, string where)
    {
        if (string.IsNullOrWhiteSpace(value)) return OnDemand;
        foreach (var mode in new[] { All, OnDemand })
            if (string.Equals(value.Trim(), mode, StringComparison.OrdinalIgnoreCase)) return mode;
        throw new InvalidOperationException(UiText.Say(
            $"{where}: modo di descrizione «{value}» sconosciuto (ammessi: {All}, {OnDemand})",
            $"{where}: unknown description mode «{value}» (allowed: {All}, {OnDemand})"));
    }
}
