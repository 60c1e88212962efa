using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Il Diario (ADR-0014 §10) trasformato in TESTO da dare in pasto al raffinatore
/// delle chat AUTOMATICHE: senza questo la raffinatura leggerebbe una domanda a una
/// domanda e riempirebbe la memoria di chiacchiere del modello (ADR-0014 §1).
///
/// Da una finestra sola il deposito ha già netto dove finisce «il farsi chiaro» (§19.7), ma NON
/// cosa contraddice cosa — quello lo decide chi ricorda, con l'intero Diario davanti. Per questo
/// ha bisogno di vedere anche ciò che quella finestra esclude: i passi intermedi degli strumenti
/// in ogni forma (§10), le risposte che valgono una memoria a parte (un report), gli errori, e il
/// fatto che un prompt sia stato MODIFICATO a posteriori — ricordare cosa l'utente ha chiesto di
/// ricordare non significa averlo ricordato.
///
/// È solo una vista leggibile (§12 punto 8): la tabella non le somiglia e non nasce da qui.
/// </summary>
public static class ChatActivityView
{
    /// <summary>Testo del modello: ne basta l'inizio, il resto è indicato solo come numero di caratteri.</summary>
    public const int AnswerMax = 600;
    /// <summary>Argomenti di un passo dello strumento: base del nome, non il suo contenuto.</summary>
    public const int ToolArgsMax = 160;
    /// <summary>Motivo di un errore basta dirlo e fermarsi.</summary>
    public const int ErrorMax = 400;

    /// <summary>
    /// Produces one line per kept event, prefixed with its Seq, for example "[12] utente: ciao".
    /// Events that return no line are dropped, so the Seq numbers skip. A null sequence gives an
    /// empty string. The final newline is trimmed so the text ends on the last event.
    /// </summary>
    public static string Compact(IEnumerable<ChatRecordEvent> events)
    {
        var lines = new StringBuilder();
        foreach (var e in events ?? Enumerable.Empty<ChatRecordEvent>())
        {
            var line = Line(e);
            if (line != null) lines.Append('[').Append(e.Seq).Append("] ").Append(line).Append('\n');
        }
        return lines.ToString().TrimEnd('\n');
    }

    private static string? Line(ChatRecordEvent e)
    {
        // Events on the default channel, or with no channel, get no prefix. Any other channel
        // shows as "(name) " before the line.
        var scope = string.IsNullOrEmpty(e.Channel) || e.Channel == ChatRecordEvent.DefaultChannel
            ? string.Empty
            : "(" + e.Channel + ") ";
        switch (e.Kind)
        {
            case ChatRecordEvent.KindUserPrompt:
                // The user's prompt is only trimmed and never shortened, because it is what the
                // reader must see in full.
                return scope + "utente: " + (e.Content ?? string.Empty).Trim();
            case ChatRecordEvent.KindText:
                return scope + "risposta: " + Short(e.Content, AnswerMax);
            case ChatRecordEvent.KindToolCall:
                return scope + "strumento " + (e.Tool ?? "?") + ": "
                       + Short(e.Json.HasValue ? e.Json.Value.GetRawText() : e.Content, ToolArgsMax);
            // Only failed tool results are shown. A successful one falls through to the default
            // branch and yields no line.
            case ChatRecordEvent.KindToolResult when e.IsError:
                return scope + "↳ errore di " + (e.Tool ?? "?") + ": " + Short(e.Content, ErrorMax);
            case ChatRecordEvent.KindError:
                return scope + "errore: " + Short(e.Content, ErrorMax);
            case ChatRecordEvent.KindMeta:
                switch (EventName(e))
                {
                    case "ReceiveMessage":
                        return scope + "avviso: " + Short(e.Content, ErrorMax);
                    case "EditAndRegenerateFromMessage":
                        return scope + "l'utente ha modificato una domanda precedente";
                }
                return null; // il resto dei meta sono rumore di processo
            default:
                return null; // context/thinking/tool_result ok/usage: nella tabella, non per chi legge
        }
    }

    /// <summary>
    /// A meta event is named by the string "event" property of its Json object. If there is no such
    /// property, or it is not a string, Content is used instead.
    /// </summary>
    private static string? EventName(ChatRecordEvent e) =>
        e.Json.HasValue && e.Json.Value.ValueKind == JsonValueKind.Object
        && e.Json.Value.TryGetProperty("event", out var name) && name.ValueKind == JsonValueKind.String
            ? name.GetString()! : e.Content;

    private static string Short(string? text, int max)
    {
        // Trimming happens before measuring. A 700-character text with max 600 becomes its first
        // 600 characters plus "… (+100 caratteri)", so the result is longer than max.
        var t = (text ?? string.Empty).Trim();
        return t.Length > max ? t[..max] + $"… (+{t.Length - max} caratteri)" : t;
    }
}
