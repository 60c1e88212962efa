using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.ChatHistory;
using MdExplorer.Services.ChatHistory;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.AI;

/// <summary>
/// The chat history: the chat thread index in the user settings database with its per-thread file.
/// List/Events read from both; Delete also stops recording that thread and removes both — the index
/// and its points, in one transaction, then the file.
/// </summary>
[ApiController]
[Route("api/chats")]
public class ChatHistoryController : ControllerBase
{
    /// <summary>
    /// Page size cap in characters of each event's serialized JSON. It applies whenever maxChars,
    /// from or to is given.
    /// </summary>
    public const int DefaultMaxChars = 60000;

    private readonly IUserSettingsDB _userSettingsDB;
    private readonly IChatFileStore _files;
    private readonly ChatHistoryRecorder _recorder;
    private readonly ILogger<ChatHistoryController> _logger;

    public ChatHistoryController(IUserSettingsDB userSettingsDB, IChatFileStore files,
        ChatHistoryRecorder recorder, ILogger<ChatHistoryController> logger)
    {
        _userSettingsDB = userSettingsDB;
        _files = files;
        _recorder = recorder;
        _logger = logger;
    }

    /// <summary>The project's chats (from the ChatThread index), most recent first — each
    /// one with its points (point, date, branch).</summary>
    [HttpGet]
    public IActionResult List([FromQuery] string projectPath)
    {
        // Whitespace counts as missing. Without this filter every project's chats would be listed.
        if (string.IsNullOrWhiteSpace(projectPath))
            return BadRequest(new { error = UiText.Say("Manca il progetto delle chat (projectPath).",
                                                       "The chats' project is missing (projectPath).") });

        var threads = _userSettingsDB.GetDal<ChatThread>().GetList()
            .Where(t => t.ProjectPath == projectPath)
            .OrderByDescending(t => t.LastActivityAt)
            .ToList();

        // Points are sorted by time, then by Id to settle ties, before grouping, so each chat's
        // list comes out in order.
        var points = _userSettingsDB.GetDal<ChatThreadPoint>().GetList()
            .Where(p => p.ProjectPath == projectPath)
            .ToList()
            .OrderBy(p => p.At)
            .ThenBy(p => p.Id)
            .GroupBy(p => p.ThreadId)
            .ToDictionary(g => g.Key, g => g.Select(p => new { point = p.Point, at = p.At, branch = p.Branch }).ToList());

        // A chat with no points gets null, not an empty list.
        return Ok(threads.Select(t => new
        {
            id = t.Id,
            title = t.Title,
            detail = t.Detail,
            points = points.TryGetValue(t.Id, out var list) ? list : null,
            engine = t.Engine,
            modelId = t.ModelId,
            startedAt = t.StartedAt,
            lastActivityAt = t.LastActivityAt,
            // false = the file is gone
            fileExists = _files.Read(t.FilePath).Exists
        }));
    }

    /// <summary>The chat's events: all of them, or just from <paramref name="from"/> to
    /// <paramref name="to"/>; <paramref name="maxChars"/> (60000 by default) caps the size of the page,
    /// cut at the event boundary, always keeping at least one event. <c>lastSeq</c> is the
    /// whole log's max Seq; <c>nextFrom</c> (null = nothing left in the range) is the seq of the first
    /// event left out, so <c>from = nextFrom</c> picks up from there with no overlap.</summary>
    [HttpGet("{id:guid}/events")]
    public IActionResult Events(Guid id, [FromQuery] long? from = null, [FromQuery] long? to = null,
        [FromQuery] int? maxChars = null, [FromQuery] string projectPath = null)
    {
        var chat = Find(id);
        if (chat is null)
            return NotFound(new { error = NotInHistory(id) });

        // the per-chat URL is scoped to the project that owns the chat — a mismatch is a 400,
        // not a 404 (the chat exists, in another project)
        if (!string.IsNullOrWhiteSpace(projectPath) && !string.Equals(chat.ProjectPath, projectPath, StringComparison.Ordinal))
            return BadRequest(new { error = UiText.Say(
                $"La chat {id} è di un altro progetto ({chat.ProjectPath}).",
                $"The chat {id} belongs to another project ({chat.ProjectPath}).") });

        // The range is inclusive, so from equal to to is allowed and selects that one seq.
        if (from is not null && to is not null && from.Value > to.Value)
            return BadRequest(new { error = UiText.Say(
                $"Intervallo vuoto: from {from} è dopo to {to}.",
                $"Empty range: from {from} is after to {to}.") });

        var content = _files.Read(chat.FilePath);
        if (!content.Exists)
            return NotFound(new { error = UiText.Say(
                $"Il file della chat non c'è più: {chat.FilePath}.",
                $"The chat file is gone: {chat.FilePath}.") });

        var selected = content.Events.Where(e => (from is null || e.Seq >= from) && (to is null || e.Seq <= to)).ToList();
        // the whole log's max (not the page's): the page can say how far its window reaches
        var lastSeq = content.Events.Count == 0 ? 0 : content.Events.Max(e => e.Seq);
        // With no paging parameters the whole log is returned uncapped, so a chat over 60000 chars
        // is still sent whole.
        if (maxChars is null && from is null && to is null)
            return Ok(new { id = chat.Id, title = chat.Title, detail = chat.Detail,
                            events = selected, problems = content.Problems, lastSeq, nextFrom = (long?)null });
        var cap = maxChars ?? DefaultMaxChars;

        var page = new List<ChatRecordEvent>();
        var total = 0;
        long? nextFrom = null;
        foreach (var ev in selected)
        {
            // The length is measured in chars, not bytes.
            var length = System.Text.Json.JsonSerializer.Serialize(ev).Length;
            // The page.Count check always keeps the first event, even one over the cap. With a cap
            // of 60000 and events of 50000 and 20000, the page holds the first and nextFrom is the
            // second's seq.
            if (page.Count > 0 && total + length > cap)
            {
                nextFrom = ev.Seq;
                break;
            }
            page.Add(ev);
            total += length;
        }
        return Ok(new { id = chat.Id, title = chat.Title, detail = chat.Detail,
                        events = page, problems = content.Problems, lastSeq, nextFrom });
    }

    /// <summary>Deletes a chat by its id: stops recording it, drops its file, then its thread — the index
    /// with its points, in one transaction (<c>fileDeleted</c> = whether the file was there; 404 if the
    /// chat is not in the index).</summary>
    [HttpDelete("{id:guid}")]
    public IActionResult Delete(Guid id)
    {
        var chat = Find(id);
        if (chat is null)
            return NotFound(new { error = NotInHistory(id) });

        // Recording stops before the file and index go.
        _recorder.ForgetThread(id);
        // False when the file was already gone; the delete still goes ahead.
        var deleted = _files.Delete(chat.FilePath);

        // the index and its points — one transaction
        _userSettingsDB.BeginTransaction();
        _userSettingsDB.GetDal<ChatThread>().Delete(chat);
        var pointDal = _userSettingsDB.GetDal<ChatThreadPoint>();
        // The list is materialized before deleting, so the enumeration never runs over a
        // collection being changed.
        foreach (var p in pointDal.GetList().Where(p => p.ThreadId == id).ToList())
            pointDal.Delete(p);
        // The file is deleted before this commit. If the transaction fails, the index keeps a chat
        // whose file is gone, and List shows it with fileExists false.
        _userSettingsDB.Commit();

        _logger.LogInformation("[ChatHistory] chat {ThreadId} eliminata (file {State})",
            id, deleted ? "cancellato" : "già assente");
        return Ok(new { deleted = true, fileDeleted = deleted });
    }

    /// <summary>
    /// Every thread is loaded and filtered in memory. SingleOrDefault throws if two threads share
    /// the id.
    /// </summary>
    private ChatThread Find(Guid id)
        => _userSettingsDB.GetDal<ChatThread>().GetList().SingleOrDefault(t => t.Id == id);

    private static string NotInHistory(Guid id)
        => UiText.Say($"La chat {id} non è nella cronologia.", $"The chat {id} is not in the history.");
}
