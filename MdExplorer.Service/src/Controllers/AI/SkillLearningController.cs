/*
 * Exposes four POST endpoints under api/skills/learn that unpack a JSON body and delegate to one
 * injected SkillLearningService. Prepare asks the service for an analysis turn on a chat thread
 * and returns its prompt, event range, harness and skills folder. Approve and reject then act on a
 * stored record by id, and review sends an answer for a thread's event range. Each action turns an
 * InvalidOperationException from the service into a 409 Conflict carrying its message, and other
 * exceptions are not caught here.
 */
using MdExplorer.Services.SkillLearning;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.AI;

/// <summary>
/// Apprendimento da sessione delle skill: prepara il turno di analisi della
/// chat, poi esegue la decisione esplicita dell'utente.
/// </summary>
[Route("api/skills/learn")]
[ApiController]
public class SkillLearningController : ControllerBase
{
    private readonly SkillLearningService _learning;
    private readonly ILogger<SkillLearningController> _logger;

    public SkillLearningController(SkillLearningService learning, ILogger<SkillLearningController> logger)
    {
        _learning = learning;
        _logger = logger;
    }

    public sealed class PrepareRequest
    {
        public string ProjectPath { get; set; }
        public Guid ThreadId { get; set; }
    }

    public sealed class DecisionRequest
    {
        public string ProjectPath { get; set; }
        public Guid RecordId { get; set; }
        public string? Content { get; set; }
    }

    public sealed class ReviewRequest
    {
        public string? ProjectPath { get; set; }
        public Guid ThreadId { get; set; }
        public long From { get; set; }
        public long To { get; set; }
        public string? Answer { get; set; }
    }

    [HttpPost("prepare")]
    public IActionResult Prepare([FromBody] PrepareRequest request)
    {
        try
        {
            // A missing body yields a null path and Guid.Empty, so checking both is left to the
            // service.
            var turn = _learning.Prepare(request?.ProjectPath, request?.ThreadId ?? Guid.Empty);
            _logger.LogInformation("[SkillLearning] prompt per la chat {ThreadId}: eventi {From}-{To}, {Chars} caratteri",
                turn.ThreadId, turn.From, turn.To, turn.Prompt.Length);
            // The channel field is a fixed tag added to the service's turn data, not taken from
            // it.
            return Ok(new
            {
                turn.ThreadId,
                turn.Prompt,
                turn.From,
                turn.To,
                turn.Harness,
                turn.SkillsFolder,
                channel = "learn"
            });
        }
        catch (InvalidOperationException ex) { return Conflict(new { message = ex.Message }); }
    }

    [HttpPost("approve")]
    public IActionResult Approve([FromBody] DecisionRequest request)
    {
        try
        {
            // Content may be null and is passed through unchanged; what a null content means is up
            // to the service.
            var result = _learning.Approve(request?.ProjectPath, request?.RecordId ?? Guid.Empty, request?.Content);
            _logger.LogInformation("[SkillLearning] skill scritta: {Path} versione {Version} ({Outcome})",
                result.TargetPath, result.Version, result.Outcome);
            return Ok(result);
        }
        catch (InvalidOperationException ex) { return Conflict(new { message = ex.Message }); }
    }

    [HttpPost("reject")]
    public IActionResult Reject([FromBody] DecisionRequest request)
    {
        try { return Ok(_learning.Reject(request?.ProjectPath, request?.RecordId ?? Guid.Empty)); }
        catch (InvalidOperationException ex) { return Conflict(new { message = ex.Message }); }
    }

    [HttpPost("review")]
    public IActionResult Review([FromBody] ReviewRequest request)
    {
        // An absent body defaults From and To to 0 before the service sees them.
        try { return Ok(_learning.Review(request?.ProjectPath, request?.ThreadId ?? Guid.Empty, request?.From ?? 0, request?.To ?? 0, request?.Answer)); }
        catch (InvalidOperationException ex) { return Conflict(new { message = ex.Message }); }
    }
}
