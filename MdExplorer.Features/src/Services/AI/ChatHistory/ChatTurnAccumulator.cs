using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// L'accumulatore di un turno: trasforma il flusso del client e gli strumenti in eventi numerati del registro.
/// </summary>
/// <remarks>
/// Riceve il flusso del client (pezzo di testo, pensiero, attività di strumento, errore, utilizzo, fine) e gli strumenti:
/// li mette in ordine in eventi numerati.
///
/// I pezzi di testo consecutivi si saldano in un testo unico, e il pensiero anche; il gruppo prende l'ora del primo pezzo.
/// Le ore vengono da <c>_clock()</c> (null: <c>DateTime.UtcNow</c>).
///
/// Ogni evento non di testo (strumento, attività, errore, messaggio, utilizzo, meta) chiude il gruppo aperto: il testo prima
/// e quello dopo non si saldano.
///
/// - <c>ReceiveMessage</c> diventa una <c>meta</c>: il secondo argomento come contenuto, il primo come ruolo.
/// - I metodi che finiscono in <c>Usage</c> diventano eventi <c>usage</c>; gli altri <c>Receive…</c> e <c>TruncateMessagesAfter</c>
///   diventano <c>meta</c> col primo argomento; il resto si ignora.
/// - Dopo <see cref="Complete"/> ciò che arriva è perso, in silenzio.
/// </remarks>
public sealed class ChatTurnAccumulator
{
    public const string KindActivity = "activity";

    private readonly int _turn;
    private readonly string _channel;
    private readonly string _engine;
    private readonly Func<DateTime> _clock;
    private readonly StringBuilder _open = new();
    private string _openKind;        // null mentre non c'è un gruppo di testo aperto
    private DateTime _openAt;
    private bool _completed;

    public ChatTurnAccumulator(long nextSeq, int turn, string channel, string engine, Func<DateTime> clock = null)
    {
        // Numbering continues from the caller: a turn starting at 41 that emits 3 events leaves
        // NextSeq at 44.
        if (nextSeq < 1) throw new ArgumentOutOfRangeException(nameof(nextSeq), "Il progressivo parte da 1.");
        NextSeq = nextSeq;
        _turn = turn;
        _channel = string.IsNullOrEmpty(channel) ? "default" : channel;
        _engine = engine;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Il progressivo che prenderà il prossimo evento del turno.</summary>
    public long NextSeq { get; private set; }

    /// <summary>La domanda, la prima cosa del turno.</summary>
    public IReadOnlyList<ChatRecordEvent> UserPrompt(string text)
    {
        var done = new List<ChatRecordEvent>();
        // Unlike OnClientEvent and Tool, this does not check _completed, so it still emits after
        // Complete.
        CloseOpen(done);
        done.Add(Make("user_prompt", text ?? string.Empty, jsonOrNull: null));
        return done;
    }

    /// <summary>Un'informazione di sistema, con i suoi dati.</summary>
    public IReadOnlyList<ChatRecordEvent> Meta(string what, object data)
    {
        var done = new List<ChatRecordEvent>();
        CloseOpen(done);
        done.Add(Make("meta", what, ToJson(new { @event = what, data })));
        return done;
    }

    /// <summary>
    /// Chi legge il flusso lo chiama a ogni metodo del client che passa — <c>method</c> col nome di arrivo e <c>args</c> con
    /// gli argomenti così come vengono — e riceve gli eventi compiuti, in ordine, dal più vecchio.
    /// </summary>
    public IReadOnlyList<ChatRecordEvent> OnClientEvent(string method, object[] args)
    {
        var done = new List<ChatRecordEvent>();
        if (_completed || string.IsNullOrEmpty(method)) return done;
        args ??= [];
        var first = args.Length > 0 ? args[0] : null;
        switch (method)
        {
            case "ReceiveStreamChunk":
                // An argument that is not a string counts as null, and Grow ignores it.
                Grow("text", first as string, done);
                break;
            case "ReceiveThinking":
                Grow("thinking", first as string, done);
                break;
            case "ReceiveToolActivity":
                CloseOpen(done);
                done.Add(Make(KindActivity, first as string ?? string.Empty, jsonOrNull: null));
                break;
            case "ReceiveError":
                CloseOpen(done);
                var err = Make("error", first as string ?? string.Empty, jsonOrNull: null);
                err.IsError = true;
                done.Add(err);
                break;
            case "ReceiveMessage":                  // il messaggio intero: la sua parte di testo è già arrivata a pezzi
                CloseOpen(done);
                // Content is the second argument and the role is the first. A missing second
                // argument gives null content.
                done.Add(Make("meta", args.Length > 1 ? args[1] as string : null, ToJson(new { @event = method, role = first as string })));
                break;
            // This only closes the open group. The turn stays open until Complete is called.
            case "StreamComplete":
                CloseOpen(done);
                break;
            default:
                // The Usage test runs before the Receive test, so "ReceiveUsage" becomes usage,
                // not meta.
                if (method.EndsWith("Usage", StringComparison.Ordinal))
                {
                    CloseOpen(done);
                    done.Add(Make("usage", null, ToJson(new { @event = method, data = first })));
                }
                else if (method.StartsWith("Receive", StringComparison.Ordinal) || method == "TruncateMessagesAfter")
                {
                    CloseOpen(done);
                    done.Add(Make("meta", null, ToJson(new { @event = method, data = first })));
                }
                // Unrecognized methods emit nothing and leave the open group open, so text on
                // either side of them still merges.
                break;
        }
        return done;
    }

    /// <summary>
    /// Una chiamata (<c>tool_call</c>) o un risultato (<c>tool_result</c>) di strumento, così come li ha chi legge il flusso.
    /// Chiude il gruppo di testo aperto, come ogni evento non di testo: la posizione sta
    /// dove lo strumento la ha messa nel flusso.
    /// </summary>
    public IReadOnlyList<ChatRecordEvent> Tool(ChatToolRecord record)
    {
        var done = new List<ChatRecordEvent>();
        if (_completed || record is null) return done;
        // The kind check comes after the null and completed checks, so after Complete a bad kind
        // is dropped without throwing.
        if (record.Kind != "tool_call" && record.Kind != "tool_result")
            throw new ArgumentException($"Tipo di strumento sconosciuto: «{record.Kind}».", nameof(record));
        CloseOpen(done);
        var entry = Make(record.Kind, record.Content, record.Json);
        entry.Tool = record.Tool;
        entry.CallId = record.CallId;
        entry.IsError = record.IsError;
        done.Add(entry);
        return done;
    }

    /// <summary>
    /// Chiude il turno: rende il gruppo di testo ancora aperto.
    ///
    /// Ciò che arriva più tardi è perso in silenzio da <see cref="OnClientEvent"/> e da <see cref="Tool"/>.
    /// </summary>
    public IReadOnlyList<ChatRecordEvent> Complete()
    {
        var done = new List<ChatRecordEvent>();
        if (_completed) return done;
        CloseOpen(done);
        _completed = true;
        return done;
    }

    private void Grow(string kind, string piece, List<ChatRecordEvent> done)
    {
        if (string.IsNullOrEmpty(piece)) return;
        // Switching between text and thinking closes the group, so alternating pieces give
        // separate events.
        if (_openKind != kind)
        {
            CloseOpen(done);
            _openKind = kind;
            _openAt = _clock();
        }
        _open.Append(piece);
    }

    private void CloseOpen(List<ChatRecordEvent> done)
    {
        if (_openKind is null) return;
        var entry = Make(_openKind, _open.ToString(), jsonOrNull: null);
        // Make already read the clock; the group keeps the time of its first piece, while Seq
        // reflects when it was closed.
        entry.At = _openAt;
        done.Add(entry);
        _openKind = null;
        _open.Clear();
    }

    private ChatRecordEvent Make(string kind, string content, JsonElement? jsonOrNull) =>
        new()
        {
            Seq = NextSeq++,
            Turn = _turn,
            At = _clock(),
            Channel = _channel,
            Kind = kind,
            Engine = _engine,
            Content = content,
            Json = jsonOrNull
        };

    private static JsonElement? ToJson(object value)
    {
        try
        {
            return JsonSerializer.SerializeToElement(value);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or JsonException)
        {
            // Instead of throwing, the event records the value's type name and the reason. The
            // replacement holds only strings.
            return JsonSerializer.SerializeToElement(new { unserializable = value?.GetType().FullName, reason = ex.Message });
        }
    }
}
