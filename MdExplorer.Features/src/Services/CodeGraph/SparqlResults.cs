using System.Globalization;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Parser della risposta SPARQL Results JSON — il formato di
/// <c>application/sparql-results+json</c> (SPARQL 1.1 Query Results JSON
/// Format).
///
/// <see cref="Parse"/> scava fino a <c>results.bindings</c> e per ogni
/// binding legge il campo <c>value</c> di ogni variabile.
///
/// Convenzioni della specifica che qui servono:
/// - un binding assente e' <b>omesso</b> dalla riga (non e' "null"): righe
///   diverse possono avere un numero diverso di colonne;
/// - tutti i valori arrivano come stringa JSON: i numeri si tipizzano a mano.
/// </summary>
public static class SparqlResults
{
    /// <summary>
    /// Le righe di una SELECT: una mappa variabile (senza il <c>?</c>) →
    /// valore, per ogni colonna prodotta da quella riga.
    /// </summary>
    public static List<Dictionary<string, string>> Parse(string json)
    {
        var rows = new List<Dictionary<string, string>>();

        using var doc = JsonDocument.Parse(json);

        // A document without results or bindings yields zero rows instead of an exception.
        if (!doc.RootElement.TryGetProperty("results", out var results)
            || !results.TryGetProperty("bindings", out var bindings))
        {
            return rows;
        }

        foreach (var binding in bindings.EnumerateArray())
        {
            // Ordinal comparison: variable names match case-sensitively, so looking up "X" will
            // not find "x".
            var row = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var column in binding.EnumerateObject())
            {
                // A term without a value field is left out, so it reads the same as an unbound
                // variable.
                if (column.Value.TryGetProperty("value", out var value))
                {
                    // GetString throws if value is neither a JSON string nor null.
                    row[column.Name] = value.GetString()!;
                }
            }

            // Even an empty binding adds a row, so the list length always equals the number of
            // bindings.
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>Il valore di una colonna, <c>null</c> se non legata in quella riga.</summary>
    public static string? Str(Dictionary<string, string> row, string name)
        => row.TryGetValue(name, out var value) ? value : null;

    /// <summary>Il valore di una colonna intera; <c>null</c> se assente o non numerica.</summary>
    public static int? Int(Dictionary<string, string> row, string name)
        => row.TryGetValue(name, out var value)
           && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    /// <summary>
    /// Un conteggio (<c>COUNT(...)</c>); <c>0</c> se la colonna manca o non
    /// e' un intero.
    /// </summary>
    public static int Count(Dictionary<string, string> row, string name)
        => Int(row, name) ?? 0;

    /// <summary>
    /// Un booleano: <c>true</c> se la colonna vale <c>"true"</c> o
    /// <c>"1"</c>, altrimenti <c>false</c>.
    /// </summary>
    public static bool Bool(Dictionary<string, string> row, string name)
        => row.TryGetValue(name, out var value) && (value == "true" || value == "1");
}
