/*
 * Drives one recorded chat through the chat-history HTTP routes from start to end.
 * ChatRecording.RecordAsync plays two turns over the hub; the test then reads the chat list, reads
 * the events whole and paged, and deletes the chat. The order matters: the list and event checks
 * need the recording first, and the final not-found answers need the delete to have happened. The
 * test makes its own project, so the list for that project holds just this chat.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Chat;

/// A chat recorded through the hub is listed with its points, paged, and deleted.
[Collection("service")]
public class ChatHistoryTests(ServiceFixture service)
{
    [Fact]
    public async Task RecordsListsPagesAndDeletesAChat()
    {
        // The points' branch is checked as main below, so the project is made with git: true. a.md
        // is the file the recorded tool result names.
        var project = await service.NewProjectAsync(git: true, fill: p => File.WriteAllText(Path.Combine(p, "a.md"), "# a"));
        var (id, shown) = await ChatRecording.RecordAsync(service, project.Path);
        Assert.Contains("There is one: a.md.", string.Concat(shown));
        // The thread block the engine appends is kept out of what the hub streams to the client,
        // even though the block was split across two chunks.
        Assert.DoesNotContain(shown, s => s.Contains("mde-thread"));

        var list = await service.Http.GetFromJsonAsync<JsonElement>("/api/chats?projectPath=" + Uri.EscapeDataString(project.Path));
        var chat = Assert.Single(list.EnumerateArray());
        Assert.Equal(id, chat.GetProperty("id").GetGuid());
        Assert.Equal("Markdown files", chat.GetProperty("title").GetString());
        Assert.True(chat.GetProperty("fileExists").GetBoolean());
        var points = chat.GetProperty("points").EnumerateArray().ToList();
        // One point per turn, in turn order, each taken from that turn's thread block.
        Assert.Equal(["listed the markdown files", "sorted the list"], points.Select(p => p.GetProperty("point").GetString()));
        Assert.Equal("main", points[0].GetProperty("branch").GetString());

        var all = await service.Http.GetFromJsonAsync<JsonElement>($"/api/chats/{id}/events");
        var kinds = all.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("kind").GetString()).ToList();
        // There is one user_prompt per BeginChatTurn, so two.
        Assert.Equal(2, kinds.Count(k => k == "user_prompt"));
        Assert.Contains("tool_call", kinds);
        Assert.Contains("tool_result", kinds);
        // With maxChars=1 a page still holds one event, the one at seq 2, and nextFrom is the
        // following seq, 3, where a caller resumes.
        var page = await service.Http.GetFromJsonAsync<JsonElement>($"/api/chats/{id}/events?maxChars=1&from=2");
        Assert.Equal(2, Assert.Single(page.GetProperty("events").EnumerateArray()).GetProperty("seq").GetInt64());
        Assert.Equal(3, page.GetProperty("nextFrom").GetInt64());

        var deleted = await service.Http.DeleteFromJsonAsync<JsonElement>($"/api/chats/{id}");
        Assert.True(deleted.GetProperty("fileDeleted").GetBoolean());
        // The chat's .jsonl file must be gone from every subfolder of the chats folder under the
        // data home.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(service.DataHome, "MdExplorer", "chats"), id + ".jsonl", SearchOption.AllDirectories));
        list = await service.Http.GetFromJsonAsync<JsonElement>("/api/chats?projectPath=" + Uri.EscapeDataString(project.Path));
        Assert.Empty(list.EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync($"/api/chats/{id}/events")).StatusCode);
        // An unknown id gets 404 too, just like the deleted one above.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.DeleteAsync($"/api/chats/{Guid.NewGuid()}")).StatusCode);
    }
}
