using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.ChatHistory;
using MdExplorer.Services.ChatHistory;
using Microsoft.AspNetCore.SignalR;

namespace MdExplorer.Hubs;

/// The chat of a connection, recorded in the chat history: the engine's side opens a turn with the
/// user's prompt, sends the answer as the client events the window shows (ReceiveStreamChunk,
/// ReceiveMessage, ReceiveError, StreamComplete) and its tool calls; each goes to the caller through
/// the recording, which keeps it in the chat's file and takes the chat's title and point out of the text.
public partial class MonitorMDHub
{
    private const string TurnKey = "chat-turn";
    private readonly ChatHistoryRecorder _recorder;

    public MonitorMDHub(ChatHistoryRecorder recorder) => _recorder = recorder;

    private sealed record ChatTurn(ChatTurnRecording Recording, RecordingClientProxy Client);

    /// Opens a turn of the connection's chat (a new chat when it has none, or another project):
    /// the chat to announce, the instruction to add to the prompt, and why it is not recorded, if so.
    public object BeginChatTurn(string projectPath, string engine, string modelId, string channel, string prompt)
    {
        var recording = _recorder.BeginTurn(Context.ConnectionId, projectPath, engine, modelId, channel);
        recording.UserPrompt(prompt);
        Context.Items[TurnKey] = new ChatTurn(recording, new RecordingClientProxy(Clients.Caller, recording, channel));
        return new
        {
            threadId = recording.TakeThreadToAnnounce(),
            instruction = recording.ThreadInstruction(),
            notRecorded = recording.TakeFailureToTell()
        };
    }

    public Task ReceiveStreamChunk(string chunk, string channel) => Send("ReceiveStreamChunk", chunk, channel);

    public Task ReceiveMessage(string role, string text) => Send("ReceiveMessage", role, text);

    public Task ReceiveError(string text, string channel) => Send("ReceiveError", text, channel);

    /// A tool call or result of the turn's engine.
    public void ChatTool(ChatToolRecord record) => Turn().Recording.Tool(record);

    /// The answer is over: the turn is closed and the chat's row updated.
    public async Task StreamComplete(string channel)
    {
        await Send("StreamComplete", channel);
        var turn = Turn();
        Context.Items.Remove(TurnKey);
        turn.Recording.Complete();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _recorder.Forget(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private Task Send(string method, params object?[] args) => Turn().Client.SendCoreAsync(method, args);

    private ChatTurn Turn() => Context.Items.TryGetValue(TurnKey, out var turn)
        ? (ChatTurn)turn!
        : throw new HubException(UiText.Say("Nessun turno di chat aperto: prima BeginChatTurn.", "No chat turn open: BeginChatTurn first."));
}
