/*
 * Builds a new doc-kind CodeScript for one source file by combining an existing doc script with
 * one edit, taking hashes from the AST rather than from the writer. EditFile sets the file
 * description. EditSymbol checks the symbol against both the AST and the planner's candidates,
 * then either hands parameters-only candidates to EditScript or replaces that symbol's entry.
 * Every successful path starts from Copy, which carries over earlier entries, adjusts their
 * authorship and drops entries for symbols the AST no longer has, before applying the change. Any
 * rejected input ends in a CodeDocEditException carrying bilingual text from UiText.Say.
 */
using System.Text.Json.Nodes;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed class CodeDocEditException : Exception
{
    public CodeDocEditException(string message) : base(message)
    {
    }
}

/// <summary>
/// Scrittura di un a-passo per <c>rewrite_code_doc</c>.
///
/// La descrizione ha un referente, non un contenuto testuale da completare:
/// <c>signatureHash</c> e <c>bodyHash</c> li scrive il tool dall'AST del file, non li
/// compila chi scrive. Così una descrizione scritta sulla firma di ieri non può risultare «completa e
/// fresca». Due forme: un simbolo (metodi, tipi, props) o lo script stesso (<c>module</c>/<c>file</c>) —
/// dove i parametri dello script stanno in <c>parameters</c>, perché il file non ha un simbolo suo.
/// </summary>
public static class CodeDocEditor
{
    /// <summary>La descrizione del file (CodeScript.FileDoc) è una forma a parte: non c'è firma
    /// né corpo, e <c>summary</c> è obbligatorio.</summary>
    public static CodeScript EditFile(CodeScript ast, CodeScript? existing, string summary, string writtenBy)
    {
        // Whitespace-only text is rejected as well, because the file description has no earlier
        // value to fall back on.
        if (string.IsNullOrWhiteSpace(summary))
        {
            throw new CodeDocEditException(UiText.Say(
                "summary è obbligatorio: a che cosa serve il file, in 1-2 frasi.",
                "summary is required: what the file is for, in 1-2 sentences."));
        }

        // Copy runs first so that existing symbol and parameter descriptions survive; the file
        // description it carried over is then replaced.
        var doc = Copy(ast, existing, writtenBy);
        doc.FileDoc = new ScriptFileDoc { Summary = summary.Trim() };
        return doc;
    }

    public static CodeScript EditSymbol(
        CodeScript ast,
        CodeScript? existing,
        string symbolId,
        string? summary,
        string? returnsDescription,
        string? remarks,
        IReadOnlyDictionary<string, string>? parameters,
        string writtenBy)
    {
        // The AST lookup supplies the name, kind and BodyHash; the planner candidate found next
        // supplies SignatureHash, Parameters and ParametersOnly.
        var symbol = ast.Symbols.FirstOrDefault(s => s.Id == symbolId)
            ?? throw new CodeDocEditException(UiText.Say(
                $"il simbolo '{symbolId}' non è nel file del grafo (AST) di {ast.Header.Source}: rianalizza il codice.",
                $"symbol '{symbolId}' is not in the graph file (AST) of {ast.Header.Source}: analyze the code again."));

        // A symbol present in the AST but not among the planner's candidates is refused; the
        // message depends on Kind, and "module" is redirected to the file description.
        var target = CodeDocPlanner.Select(ast, null, true).FirstOrDefault(c => c.Symbol.Id == symbolId)
            ?? throw new CodeDocEditException(symbol.Kind == "module"
                ? UiText.Say(
                    $"«{symbol.Name}» è lo script stesso e non ha parametri: per dire a che cosa serve usa la descrizione del file (file = {ast.Header.Source}).",
                    $"«{symbol.Name}» is the script itself and has no parameters: to say what it is for, use the file description (file = {ast.Header.Source}).")
                : UiText.Say(
                    $"«{symbol.Name}» è un {symbol.Kind}: i campi e i simboli esterni non si descrivono.",
                    $"«{symbol.Name}» is a {symbol.Kind}: fields and external symbols are not described."));

        // Null means keep the current summary, so an empty or blank string is rejected instead of
        // being read as "clear it".
        if (summary is not null && summary.Trim().Length == 0)
        {
            throw new CodeDocEditException(UiText.Say(
                "summary non può essere vuoto: ometti il campo per lasciarlo com'è.",
                "summary cannot be empty: leave the field out to keep it as it is."));
        }

        // Every key must be a parameter name of the candidate, compared exactly; for parameters
        // (path, force) and keys {path, mode}, unknown is [mode] and the error lists "path,
        // force".
        var unknown = (parameters ?? new Dictionary<string, string>())
            .Keys.Where(n => !target.Parameters.Any(p => p.Name == n)).ToList();
        if (unknown.Count > 0)
        {
            var known = target.Parameters.Count == 0
                ? UiText.Say("nessuno", "none")
                : string.Join(", ", target.Parameters.Select(p => p.Name));
            throw new CodeDocEditException(UiText.Say(
                $"parametri che {symbol.QualifiedName} non ha: {string.Join(", ", unknown)}. Parametri: {known}.",
                $"parameters that {symbol.QualifiedName} does not have: {string.Join(", ", unknown)}. Parameters: {known}."));
        }

        // forma script: module/file non hanno un simbolo suo — l'entry è lo script (CodeScript.FileDoc).
        if (target.ParametersOnly)
        {
            return EditScript(ast, existing, target, summary, returnsDescription, remarks, parameters, writtenBy);
        }

        var doc = Copy(ast, existing, writtenBy);
        var old = doc.SymbolDocs.FirstOrDefault(d => d.SymbolId == symbolId);
        // If the summary is being kept but the stored signature hash differs (ignoring case) from
        // the current one, the edit is refused; giving a new summary is what accepts the new
        // signature.
        if (old is not null && summary is null
            && !string.Equals(old.SignatureHash, target.SignatureHash, StringComparison.OrdinalIgnoreCase))
        {
            // altrimenti la descrizione di una firma vecchia risulterebbe «completa e fresca».
            throw new CodeDocEditException(UiText.Say(
                $"la descrizione di {symbol.QualifiedName} è di una firma vecchia: riscrivi anche summary.",
                $"the description of {symbol.QualifiedName} is for an old signature: rewrite summary too."));
        }

        // Without an existing entry there is no summary to fall back on.
        if (old is null && summary is null)
        {
            throw new CodeDocEditException(UiText.Say(
                $"{symbol.QualifiedName} non ha ancora una descrizione: summary è obbligatorio.",
                $"{symbol.QualifiedName} has no description yet: summary is required."));
        }

        // Summary falls back to old.Summary, which the checks above guarantee is non-null here;
        // both hashes always come from the AST, never from the caller.
        var entry = new ScriptSymbolDoc
        {
            SymbolId = symbolId,
            Summary = summary?.Trim() ?? old!.Summary,
            ReturnsDescription = Field(returnsDescription, old?.ReturnsDescription),
            Remarks = Field(remarks, old?.Remarks),
            SignatureHash = target.SignatureHash,
            BodyHash = symbol.BodyHash,
            PromptVersion = "edit",
        };
        // Removing before adding keeps at most one entry per symbol id; the rewritten entry ends
        // up last in the list.
        doc.SymbolDocs.RemoveAll(d => d.SymbolId == symbolId);
        doc.SymbolDocs.Add(entry);

        // Parameter keys were already checked against the candidate, so only valid names reach
        // SetParameters.
        SetParameters(doc, symbolId, parameters);
        return doc;
    }

    /// <summary>La descrizione di uno script (module/file): il file stesso è l'entry, senza
    /// returnsDescription né remarks.</summary>
    private static CodeScript EditScript(
        CodeScript ast, CodeScript? existing, CodeDocCandidate script,
        string? summary, string? returnsDescription, string? remarks,
        IReadOnlyDictionary<string, string>? parameters, string writtenBy)
    {
        // The script form stores only the file summary and parameter descriptions, so the other
        // two fields are refused rather than dropped.
        if (returnsDescription is not null || remarks is not null)
        {
            throw new CodeDocEditException(UiText.Say(
                $"«{script.Symbol.Name}» è lo script stesso: non ha returnsDescription né remarks. A che cosa serve va in summary (è la descrizione del file), i parametri in parameters.",
                $"«{script.Symbol.Name}» is the script itself: it has no returnsDescription or remarks. What it is for goes in summary (it is the file description), the parameters in parameters."));
        }

        // An empty dictionary counts as nothing to write, the same as null.
        if (summary is null && (parameters is null || parameters.Count == 0))
        {
            throw new CodeDocEditException(UiText.Say(
                $"niente da scrivere per «{script.Symbol.Name}»: dai summary (a che cosa serve lo script) o parameters.",
                $"nothing to write for «{script.Symbol.Name}»: give summary (what the script is for) or parameters."));
        }

        var doc = Copy(ast, existing, writtenBy);
        // With summary null, the FileDoc carried over by Copy stays as it was.
        if (summary is not null)
        {
            doc.FileDoc = new ScriptFileDoc { Summary = summary.Trim() };
        }

        // Parameter descriptions of a script are keyed by the module symbol's id.
        SetParameters(doc, script.Symbol.Id, parameters);
        return doc;
    }

    /// <summary>
    /// For each given name, the old description is removed first and then re-added only if the new
    /// text is not blank; for example {"force": "  "} deletes the description of force.
    /// </summary>
    private static void SetParameters(CodeScript doc, string symbolId, IReadOnlyDictionary<string, string>? parameters)
    {
        foreach (var (name, text) in parameters ?? new Dictionary<string, string>())
        {
            doc.ParameterDocs.RemoveAll(p => p.SymbolId == symbolId && p.ParameterName == name);
            if (!string.IsNullOrWhiteSpace(text))
            {
                doc.ParameterDocs.Add(new ScriptParameterDoc
                {
                    SymbolId = symbolId,
                    ParameterName = name,
                    Description = text.Trim(),
                });
            }
        }
    }

    /// <summary>
    /// Null keeps the old value, blank clears it, anything else is trimmed: (null, "a") gives "a",
    /// ("  ", "a") gives null, (" b ", "a") gives "b".
    /// </summary>
    private static string? Field(string? given, string? old) => given is null ? old : (string.IsNullOrWhiteSpace(given) ? null : given.Trim());

    private static CodeScript Copy(CodeScript ast, CodeScript? existing, string writtenBy)
    {
        // The header is rebuilt on every edit: schema 3, doc kind, source from the AST, the
        // current writer, and the UTC time in round-trip "o" format.
        var doc = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Doc,
                Source = ast.Header.Source,
                WrittenBy = writtenBy,
                WrittenAt = DateTime.UtcNow.ToString("o"),
            },
            FileDoc = existing?.FileDoc,
        };

        // With no existing script, the result starts with no symbol or parameter entries, and
        // FileDoc is null.
        if (existing is not null)
        {
            // le entry senza WrittenBy prendono l'autore del file esistente; quelle dell'autore
            // di adesso lo lasciano all'intestazione.
            foreach (var old in existing.SymbolDocs)
            {
                // Entries of the existing script are changed in place: an unset author takes the
                // old header's author, then an author equal to the current writer is cleared so
                // the new header covers it; with old header "a", writer "a" gives null, writer "b"
                // keeps "a".
                old.WrittenBy ??= existing.Header?.WrittenBy;
                if (old.WrittenBy == writtenBy)
                {
                    old.WrittenBy = null;
                }
            }

            // The adjusted entries are carried over as they are; parameter descriptions get no
            // authorship handling.
            doc.SymbolDocs.AddRange(existing.SymbolDocs);
            doc.ParameterDocs.AddRange(existing.ParameterDocs);
        }

        // le descrizioni dei simboli che l'AST non ha più si scartano.
        CodeDocPlanner.DropOrphans(doc, ast);
        return doc;
    }
}
