using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Condensa richiesta e risposta di un turno in una riga: un punto «titolo + dettaglio centrale» che ricostruisce il percorso a posteriori.
///
/// Il modello mette dentro la risposta, alla fine, un blocco scritto da lui stesso: il suo modo di dire il punto.
/// <c>StreamFilter</c> lo toglie dal testo mentre il testo arriva.
///
/// Il blocco racconta solo quel turno. Il punto si aggiunge ai precedenti nel <c>log</c> (<see cref="AppendPoint"/>), e il percorso cresce un punto alla volta.
/// </summary>
public static class ChatThreadBlock
{
    /// Apertura: deve essere all'inizio di una riga, da sola.
    public const string Start = "<<<mde-thread";
    /// Chiusura: deve essere all'inizio di una riga, su una riga nuova; dopo può esserci qualche spazio.
    public const string End = "mde-thread>>>";

    /// I punti del percorso che entrano nelle istruzioni: gli ultimi, che sono quelli che contano.
    public const int PromptPoints = 5;
    /// Titolo: corto, su una riga sola.
    public const int MaxTitleLength = 120;
    /// Il punto da aggiungere: su una riga sola.
    public const int MaxPointLength = 200;

    /// <summary>Controlla il blocco: punto (titolo ed eventuale dettaglio) valido, o i problemi.</summary>
    public static Parsed Parse(string inner)
    {
        var problems = new List<string>();
        JsonDocument doc;
        try
        {
            // A null block is read as empty text, which the JSON parser rejects. It then comes
            // back as a problem instead of an exception.
            doc = JsonDocument.Parse(inner ?? string.Empty);
        }
        catch (JsonException ex)
        {
            return new Parsed { Problems = new[] { UiText.Say($"il blocco non è JSON valido ({ex.Message})", $"the block is not valid JSON ({ex.Message})") } };
        }

        // Disposing the document returns its buffers, so only strings copied out by GetString may
        // outlive this block.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new Parsed { Problems = new[] { UiText.Say("il blocco non è un oggetto JSON", "the block is not a JSON object") } };

            string title = null, point = null;

            // A missing "title" or "point" adds no problem. An empty object gives no problems and
            // a null Title and Point, so callers must check Point as well as Problems.
            if (doc.RootElement.TryGetProperty("title", out var t))
            {
                // A value that is not a string becomes null and is reported like an empty one.
                var v = t.ValueKind == JsonValueKind.String ? t.GetString()?.Trim() : null;
                if (string.IsNullOrEmpty(v)) problems.Add(UiText.Say("titolo vuoto o non testo", "title empty or not text"));
                else if (v.Contains('\n')) problems.Add(UiText.Say("il titolo va su una riga sola", "the title must be on one line"));
                else if (v.Length > MaxTitleLength) problems.Add(UiText.Say($"titolo di {v.Length} caratteri invece di {MaxTitleLength} al massimo", $"title of {v.Length} characters instead of at most {MaxTitleLength}"));
                else title = v;
            }

            if (doc.RootElement.TryGetProperty("point", out var p))
            {
                var v = p.ValueKind == JsonValueKind.String ? p.GetString()?.Trim() : null;
                // One list marker is removed so that AppendPoint, which adds its own "- ", never
                // stores "- - x". The length limit is checked after removal, so "- Fixed parser"
                // counts as "Fixed parser".
                if (v is not null && (v.StartsWith("- ") || v.StartsWith("* "))) v = v[2..].Trim();
                if (string.IsNullOrEmpty(v)) problems.Add(UiText.Say("punto vuoto o non testo", "point empty or not text"));
                else if (v.Contains('\n')) problems.Add(UiText.Say("il punto va su una riga sola", "the point must be on one line"));
                else if (v.Length > MaxPointLength) problems.Add(UiText.Say($"punto di {v.Length} caratteri invece di {MaxPointLength} al massimo", $"point of {v.Length} characters instead of at most {MaxPointLength}"));
                else point = v;
            }

            // A "detail" key is a problem even when title and point are valid. Those are still
            // returned alongside it.
            if (doc.RootElement.TryGetProperty("detail", out _))
                problems.Add(UiText.Say("l'elenco intero non si manda più: solo il punto nuovo («point»)", "the whole list is no longer sent: only the new point («point»)"));

            // Title and Point are checked separately, so either can be set while Problems is not
            // empty.
            return new Parsed { Title = title, Point = point, Problems = problems };
        }
    }

    /// <summary>I punti del percorso (il <c>log</c>, un punto per riga, <c>- </c> in testa).</summary>
    public static IReadOnlyList<string> Points(string log) =>
        [.. (log ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("- ") || l.StartsWith("* "))
            .Select(l => l[2..].Trim())
            .Where(l => l.Length > 0)];

    /// <summary>
    /// Aggiunge il punto al <c>log</c>, dopo i precedenti, un punto per riga.
    ///
    /// Null se il punto è vuoto o uguale all'ultimo.
    /// </summary>
    public static string AppendPoint(string log, string point)
    {
        // The new point is compared only with the last point, ignoring case. An earlier equal
        // point does not stop it.
        if (string.IsNullOrWhiteSpace(point)) return null;
        var current = Points(log);
        if (current.Count > 0 && string.Equals(current[^1], point.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        // The whole log is rewritten from Points. Lines without a marker are dropped and "* "
        // becomes "- ": log "- a\nnote" plus "b" gives "- a\n- b".
        return string.Join("\n", current.Append(point.Trim()).Select(p => "- " + p));
    }

    // Rende corto un punto: tronca a 60 caratteri.
    private static string Short(string s) =>
        s.Length > 60 ? s[..60] + "…" : s;

    /// <summary>
    /// Compone le istruzioni del blocco a partire dal modello di testo.
    ///
    /// <c>{{title}}</c> è il titolo come sta finora (vuoto al primo turno) e <c>{{detail}}</c> i punti di percorso come stanno (gli ultimi <see cref="PromptPoints"/>):
    /// il modello si regola sulla lunghezza degli esempi che ha davanti.
    ///
    /// Senza testo delle istruzioni è un errore.
    /// </summary>
    public static string Instruction(string template, string currentTitle, string log)
    {
        if (string.IsNullOrWhiteSpace(template)) throw new ArgumentException("Manca il testo delle istruzioni del blocco.", nameof(template));
        // Only the newest points go into the prompt: a log of 8 points sends points 4 to 8.
        var points = Points(log).TakeLast(PromptPoints).ToList();
        return template
            .Replace("{{title}}", string.IsNullOrWhiteSpace(currentTitle) ? UiText.Say("(nessuno: è il primo turno)", "(none: this is the first turn)") : currentTitle)
            .Replace("{{detail}}", points.Count == 0 ? UiText.Say("(nessuno)", "(none)") : string.Join("\n", points.Select(p => "- " + p)));
    }

    /// <summary>Risultato del controllo: titolo e punto, oppure i problemi. <c>Point</c> è l'aggiunta del turno, non l'elenco intero.</summary>
    public sealed class Parsed
    {
        public string Title { get; init; }
        public string Point { get; init; }
        public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Il filtro di flusso: riceve i frammenti di testo come arrivano dal motore, rende a chi chiama solo la parte
    /// visibile e tiene da parte il blocco alla fine,
    /// quando è completo.
    ///
    /// Il marcatore di apertura è <see cref="Start"/> (<c>&lt;&lt;&lt;mde-thread</c>). Si trattiene il testo là dove
    /// può ancora rivelarsi un'apertura.
    ///
    /// Il testo può arrivare a pezzi qualunque, e un marcatore può essere spezzato fra due pezzi: per questo si esamina un carattere alla volta.
    /// </summary>
    public sealed class StreamFilter
    {
        // Il testo trattenuto perché può ancora essere l'inizio del marcatore.
        private readonly StringBuilder _held = new();
        /// <summary>
        /// After the opening marker, text collects here up to and including the closing marker.
        /// </summary>
        private readonly StringBuilder _inside = new();
        private bool _inBlock;

        /// <summary>Il blocco scritto da lui, interno ai marcatori, un JSON da controllare con <see cref="Parse"/>. Pieno solo se il blocco c'è ed è chiuso.</summary>
        public string Block { get; private set; }

        /// <summary>Un pezzo in arrivo: rende ciò che è visibile e fuori dal marcatore.</summary>
        public string Feed(string piece)
        {
            // An empty piece changes no state.
            if (string.IsNullOrEmpty(piece)) return string.Empty;
            var output = new StringBuilder();
            foreach (var c in piece) Step(c, output);
            return output.ToString();
        }

        /// <summary>Alla fine del flusso: ciò che resta trattenuto diventa uscita, poi si verifica se un blocco è rimasto aperto.</summary>
        public string Flush()
        {
            // Whatever was held back as a possible marker start is released, since no more text
            // can complete it.
            var output = _held.ToString();
            _held.Clear();
            if (_inBlock && Block is null)
            {
                // Un blocco senza chiusura prima del fine flusso: lo si rende come testo, e si segna il problema.
                Unclosed = true;
                // The opening marker was removed from the output when it matched, so it is put
                // back in front of the unclosed text.
                output += Start + _inside;
                _inside.Clear();
                _inBlock = false;
            }
            return output;
        }

        /// <summary>Il blocco non si è chiuso prima del fine flusso: il chiamante lo segnala.</summary>
        public bool Unclosed { get; private set; }

        // Un carattere. Dopo il blocco chiuso tutto passa; dentro il blocco tutto va da parte fino alla chiusura.
        private void Step(char c, StringBuilder output)
        {
            // Only the first block is taken. Any later marker passes through as ordinary text.
            if (Block is not null)
            {
                output.Append(c);
                return;
            }
            if (_inBlock)
            {
                _inside.Append(c);
                var inside = _inside.ToString();
                if (inside.EndsWith(End, StringComparison.Ordinal))
                {
                    // The closing marker is recognized wherever its last character arrives, and
                    // the text inside is trimmed before Parse.
                    Block = inside[..^End.Length].Trim();
                    _inside.Clear();
                    _inBlock = false;
                }
                return;
            }
            _held.Append(c);
            var whole = _held.ToString();
            // The opening marker also matches wherever its last character arrives, not only at the
            // start of a line.
            if (whole.EndsWith(Start, StringComparison.Ordinal))
            {
                // Il testo prima (e gli a-capo prima del marcatore) è della risposta: si rende, e via il marcatore.
                output.Append(whole[..^Start.Length].TrimEnd('\n', '\r', ' '));
                _held.Clear();
                _inBlock = true;
                return;
            }
            // Si trattiene la coda che può ancora diventare il marcatore, con gli spazi e gli a-capo che la precedono
            // (se il marcatore arriva, vanno tolti); il resto si rende subito.
            var kept = LongestMarkerPrefixSuffix(whole);
            while (kept < whole.Length && IsBlank(whole[whole.Length - kept - 1])) kept++;
            // When everything could still be a marker start or blanks, nothing is emitted for this
            // character.
            if (kept < whole.Length)
            {
                output.Append(whole, 0, whole.Length - kept);
                _held.Remove(0, whole.Length - kept);
            }
        }

        private static bool IsBlank(char c) => c is '\n' or '\r' or ' ' or '\t';

        // La coda più lunga del testo che è un inizio del marcatore.
        private static int LongestMarkerPrefixSuffix(string s)
        {
            // k stops at Start.Length - 1 because a full match was already handled above.
            for (var k = Math.Min(s.Length, Start.Length - 1); k > 0; k--)
                if (string.CompareOrdinal(s, s.Length - k, Start, 0, k) == 0) return k;
            return 0;
        }
    }
}
