/*
 * Plays a two-turn chat into the service over its SignalR hub and collects every chunk the hub
 * streams back, so tests can check both what was stored and what was shown. The first turn carries
 * a shell tool call and its result, and its answer's thread block is split across two chunks. The
 * second turn keeps the same title and adds a new point. Callers get the first turn's thread id,
 * because the second turn returns none.
 */
using System.Text.Json;
using MdExplorer.Features.Services.AI.ChatHistory;
using MdExplorer.Tests.Service;
using Microsoft.AspNetCore.SignalR.Client;

namespace MdExplorer.Tests.Chat;

/// Records a chat through the service's hub as an engine does: two turns, the first with a tool call.
static class ChatRecording
{
    public static async Task<(Guid ThreadId, List<string> Shown)> RecordAsync(ServiceFixture service, string projectPath)
    {
        var shown = new List<string>();
        await using var hub = new HubConnectionBuilder().WithUrl(service.BaseUrl + "/monitormdhub").Build();
        // Chunks can arrive on another thread while the calls below run, hence the lock; the list
        // is read by the caller after this method returns.
        hub.On<string, string>("ReceiveStreamChunk", (chunk, _) => { lock (shown) shown.Add(chunk); });
        await hub.StartAsync();

        var first = await hub.InvokeAsync<JsonElement>("BeginChatTurn", projectPath, "codex", "gpt-test", "default", "List the markdown files");
        Assert.Contains("<<<mde-thread", first.GetProperty("instruction").GetString());
        var args = JsonSerializer.SerializeToElement(new { command = "ls *.md" });
        await hub.InvokeAsync("ChatTool", ChatToolRecord.Call("shell", "c1", args));
        await hub.InvokeAsync("ChatTool", ChatToolRecord.Result("shell", "c1", "a.md", null, false));
        // The marker is cut mid-word here and finished by the next chunk, so the service has to
        // join the chunks before it can find the block.
        await hub.InvokeAsync("ReceiveStreamChunk", "There is one: a.md.\n<<<mde-th", "default");
        await hub.InvokeAsync("ReceiveStreamChunk", "read\n{\"title\":\"Markdown files\",\"point\":\"listed the markdown files\"}\nmde-thread>>>", "default");
        await hub.InvokeAsync("StreamComplete", "default");

        var second = await hub.InvokeAsync<JsonElement>("BeginChatTurn", projectPath, "codex", "gpt-test", "default", "Always list them sorted");
        Assert.Equal(JsonValueKind.Null, second.GetProperty("threadId").ValueKind);
        await hub.InvokeAsync("ReceiveStreamChunk", "Sorted: a.md.\n<<<mde-thread\n{\"title\":\"Markdown files\",\"point\":\"sorted the list\"}\nmde-thread>>>", "default");
        await hub.InvokeAsync("StreamComplete", "default");
        return (first.GetProperty("threadId").GetGuid(), shown);
    }
}
