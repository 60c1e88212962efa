using MdExplorer.Features.Agents;
using MdExplorer.Features.Services;
using MdExplorer.Services.AgentRun;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.A2A;

/// <summary>What the agents shown in the Dashboard are doing right now, and what they did last.
///
///   1. the current picture, straight away (<c>GET /running</c>);
///   2. what a turn did and what the human replied (<c>GET /diary/{id}</c>) and the turns
///      over a whole project (<c>GET /recent</c>).</summary>
[ApiController]
[Route("api/A2A/activity")]
public class AgentActivityController(IAgentActivityBoard board, IAgentTurnDiary diary) : ControllerBase
{
    /// <summary>One turn in full: what it did and what the human wrote to it, each by name and
    /// in order. <c>after</c> means "give me only what comes after this", so an open window can
    /// catch up without reading the whole thing again.</summary>
    [HttpGet("diary/{id}")]
    public IActionResult Diary(Guid id, [FromQuery] long after = 0)
    {
        // With the default after of 0 the whole diary comes back; a larger value returns only what
        // comes after it. Null means there is no diary for this id.
        var view = diary.Read(id, after);
        return view == null
            ? NotFound(UiText.Say(
                $"Nessun diario per il turno {id}: non è mai partito, o è fra quelli più vecchi che non si conservano.",
                $"No diary for turn {id}: it never started, or it is among the older ones that are not kept."))
            : Ok(view);
    }

    /// <summary>Ask a turn that is still happening to stop.</summary>
    [HttpPost("stop/{id}")]
    public IActionResult Stop(Guid id)
        => board.Stop(id)
            ? Ok(new { stopping = true })
            : NotFound(UiText.Say(
                "Questo turno non è più in corso: non c'è niente da fermare.",
                "This turn is no longer running: there is nothing to stop."));

    /// <summary>The recent turns for one project.</summary>
    [HttpGet("recent")]
    public IActionResult Recent([FromQuery] string projectPath, [FromQuery] int max = 20)
    {
        // An empty or whitespace-only path gets a 400 before the diary is queried.
        if (string.IsNullOrWhiteSpace(projectPath))
            return BadRequest(UiText.Say("projectPath è obbligatorio.", "projectPath is required."));
        // max is clamped to 1..100 rather than rejected: 0 or a negative gives 1, 500 gives 100,
        // and the default gives 20.
        return Ok(diary.Recent(projectPath, Math.Clamp(max, 1, 100)));
    }

    /// <summary>Whatever is happening right now for this project, asked at the moment it is
    /// drawn rather than waited for. A live event and this agree on what they send, so the
    /// screen does not have to tell them apart: it just asks, when it has to.</summary>
    [HttpGet("running")]
    public IActionResult Running([FromQuery] string projectPath)
    {
        // Same check as Recent, so both endpoints refuse a blank project the same way.
        if (string.IsNullOrWhiteSpace(projectPath))
            return BadRequest(UiText.Say("projectPath è obbligatorio.", "projectPath is required."));
        return Ok(AgentActivityBroadcaster.Payload(board, projectPath));
    }
}
