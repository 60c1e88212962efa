using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.ChatHistory;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.ChatHistory;

/// <summary>
/// La registrazione di un turno di chat: gli eventi del turno finiscono nel file della chat
/// in corso. Se la cronologia non può scrivere, il turno prosegue e il motivo si dice una volta.
/// </summary>
public sealed class ChatTurnRecording
{
    private readonly ChatHistoryRecorder? _recorder;
    private readonly ChatHistoryRecorder.ThreadState? _state;
    private readonly ChatTurnAccumulator? _accumulator;
    private readonly string? _engine;
    private readonly string? _modelId;
    private string? _failure;
    private int _told;
    private string? _engineSessionId;
    private string? _newTitle;
    private string? _newDetail;
    private string? _newPoint;
    private readonly object _gate = new();

    internal ChatTurnRecording(
        ChatHistoryRecorder recorder,
        ChatHistoryRecorder.ThreadState state,
        ChatTurnAccumulator accumulator,
        string engine,
        string? modelId)
    {
        _recorder = recorder;
        _state = state;
        _accumulator = accumulator;
        _engine = engine;
        _modelId = modelId;
    }

    private ChatTurnRecording(string failure, bool tell)
    {
        _failure = failure;
        // _told set to 1 means already told, so with tell false the failure is never reported.
        _told = tell ? 0 : 1;
    }

    internal static ChatTurnRecording NotRecorded(string why, bool tell) => new(why, tell);

    public bool IsRecording => _accumulator is not null && _failure is null;

    public Guid? ThreadId => _state?.Id;

    /// <summary>La chat appena aperta, da annunciare al browser una sola volta.</summary>
    public Guid? TakeThreadToAnnounce()
    {
        if (_state is null) return null;

        // The state is shared by every turn of the thread, so the lock lets only one caller take
        // the id.
        lock (_state)
        {
            if (!_state.Announce) return null;
            _state.Announce = false;
            return _state.Id;
        }
    }

    public bool ExpectsThreadBlock { get; private set; }

    /// <summary>
    /// Le istruzioni da aggiungere al turno perché il modello mandi titolo e punto della chat.
    /// </summary>
    public string? ThreadInstruction()
    {
        if (!IsRecording) return null;

        string? title, detail;
        lock (_state!)
        {
            title = _state.Title;
            detail = _state.Detail;
        }

        // Set only when an instruction is actually returned; the proxy then filters the block out
        // of the stream.
        ExpectsThreadBlock = true;
        return ChatThreadBlock.Instruction(ChatHistoryRecorder.ThreadPrompt, title, detail);
    }

    /// <summary>
    /// Legge il blocco mandato dal modello e prepara titolo, dettaglio e punto da salvare
    /// a fine turno. Restituisce il problema da mostrare, se c'è.
    /// </summary>
    public string? ApplyThreadBlock(string? inner, bool unclosed)
    {
        if (!ExpectsThreadBlock || !IsRecording) return null;

        if (inner is null)
        {
            var reason = unclosed
                ? UiText.Say("il blocco è cominciato ma non è stato chiuso", "the block was started but not closed")
                : UiText.Say("il modello non ha mandato il blocco", "the model did not send the block");
            Meta("thread-block-missing", new { reason });
            return UiText.Say(
                "Titolo e dettaglio della chat non aggiornati a questo turno: " + reason + ".",
                "Chat title and detail not updated this turn: " + reason + ".");
        }

        var parsed = ChatThreadBlock.Parse(inner);
        Meta("thread-block", new { raw = inner, title = parsed.Title, point = parsed.Point, problems = parsed.Problems });
        _newTitle = parsed.Title;

        string? detail;
        lock (_state!)
            detail = _state.Detail;

        _newDetail = ChatThreadBlock.AppendPoint(detail, parsed.Point);
        // A point is saved only when AppendPoint produced a detail.
        _newPoint = _newDetail is null ? null : parsed.Point.Trim();

        if (parsed.Problems.Count != 0)
        {
            var problems = string.Join("; ", parsed.Problems);
            return UiText.Say(
                "Titolo o dettaglio della chat non aggiornati: " + problems + ".",
                "Chat title or detail not updated: " + problems + ".");
        }

        return null;
    }

    public void EngineSession(string? engineSessionId)
    {
        // Blank ids are ignored; the last non-blank one is kept.
        if (!string.IsNullOrWhiteSpace(engineSessionId))
            _engineSessionId = engineSessionId;
    }

    public void UserPrompt(string text) => Run(a => a.UserPrompt(text));

    public void Meta(string what, object data) => Run(a => a.Meta(what, data));

    public void OnClientEvent(string method, object?[] args) => Run(a => a.OnClientEvent(method, args));

    public void Tool(ChatToolRecord record) => Run(a => a.Tool(record));

    /// <summary>Chiude il turno e aggiorna la riga della chat.</summary>
    public void Complete()
    {
        // The closing events are written first. If that fails, the row is not updated.
        Run(a => a.Complete());
        if (!IsRecording) return;

        try
        {
            _recorder!.Touch(_state!, _engine!, _modelId, _engineSessionId, _newTitle, _newDetail, _newPoint);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    /// <summary>Il motivo per cui la chat non si salva, una sola volta per registrazione.</summary>
    public string? TakeFailureToTell()
    {
        if (_failure is null) return null;
        // The exchange lets exactly one caller, even on concurrent threads, receive the failure.
        if (Interlocked.Exchange(ref _told, 1) != 0) return null;
        return _failure;
    }

    private void Run(Func<ChatTurnAccumulator, IReadOnlyList<ChatRecordEvent>> step)
    {
        if (!IsRecording) return;

        lock (_gate)
        {
            // Checked again inside the lock because another step may have failed while this one
            // waited.
            if (!IsRecording) return;

            try
            {
                var events = step(_accumulator!);
                // NextSeq is read after the step so the state moves past the events just produced.
                _recorder!.Write(_state!, events, _accumulator!.NextSeq);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }
    }

    private void Fail(Exception ex)
    {
        _recorder!.Logger.LogError(ex, "[ChatHistory] scrittura della chat {ThreadId} fallita", _state?.Id);
        // Only the first failure's message is kept; later ones are just logged. From here
        // IsRecording is false, so nothing more is written.
        _failure ??= ChatHistoryRecorder.Unsaved(ex);
    }
}
