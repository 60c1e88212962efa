using MdExplorer.Features.Services.AI.ChatHistory;
using Microsoft.AspNetCore.SignalR;

namespace MdExplorer.Services.ChatHistory;

/// <summary>
/// Racconta a <see cref="ChatTurnRecording"/> ogni evento mandato al browser. Quando il turno
/// aspetta il blocco della chat, lo toglie dal flusso della risposta e, a risposta finita,
/// lo applica alla registrazione; un fallimento della cronologia si dice al browser una volta.
/// </summary>
public sealed class RecordingClientProxy : IClientProxy
{
    private readonly IClientProxy _inner;
    private readonly ChatTurnRecording _recording;
    private readonly string _channel;
    private bool _blockApplied;
    private readonly ChatThreadBlock.StreamFilter _filter = new();

    public RecordingClientProxy(IClientProxy inner, ChatTurnRecording recording, string channel)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _recording = recording ?? throw new ArgumentNullException(nameof(recording));
        _channel = channel;
    }

    public async Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        if (_recording.ExpectsThreadBlock && method == "ReceiveStreamChunk" && args is { Length: > 0 })
        {
            // Il blocco della chat non arriva al browser: passa solo il resto del testo.
            if (args[0] is string chunk)
            {
                var passed = _filter.Feed(chunk);
                // A chunk that falls entirely inside the block is neither sent nor recorded.
                if (passed.Length == 0) return;

                // Cloned so the caller's array is left unchanged.
                args = (object[])args.Clone();
                args[0] = passed;
            }
        }

        if (_recording.ExpectsThreadBlock && method == "StreamComplete" && !_blockApplied)
        {
            // Set before the sends below, so the block is applied only once per proxy.
            _blockApplied = true;
            var tail = _filter.Flush();
            if (tail.Length > 0)
            {
                var tailArgs = new object?[] { tail, _channel };
                await _inner.SendCoreAsync("ReceiveStreamChunk", tailArgs, cancellationToken);
                _recording.OnClientEvent("ReceiveStreamChunk", tailArgs);
            }

            var problem = _recording.ApplyThreadBlock(_filter.Block, _filter.Unclosed);
            if (problem is not null)
                await SendCoreAsync("ReceiveMessage", new object?[] { "system", problem }, cancellationToken);
        }

        await _inner.SendCoreAsync(method, args, cancellationToken);
        // Recorded after sending, with the filtered arguments.
        _recording.OnClientEvent(method, args);

        // Se la cronologia ha smesso di scrivere, lo si dice al browser una sola volta.
        var announced = _recording.TakeFailureToTell();
        if (announced is not null)
            await _inner.SendCoreAsync("ReceiveError", new object?[] { announced, _channel }, cancellationToken);
    }
}
