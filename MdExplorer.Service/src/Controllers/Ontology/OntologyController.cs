/*
 * Takes a JSON body with a project path and lists of data, shape and query strings, hands them to
 * RdfCheck.Check, and returns its result with 200.
 */
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.Ontology;

[ApiController]
[Route("api/ontology")]
public class OntologyController : ControllerBase
{
    [HttpPost("check")]
    public IActionResult Check([FromBody] RdfCheckRequest request)
    {
        // A missing body also lands here because request?.ProjectPath is then null. Empty or
        // whitespace-only paths are refused in the same way.
        if (string.IsNullOrWhiteSpace(request?.ProjectPath))
        {
            return BadRequest(new { error = Features.Services.UiText.Say("projectPath è obbligatorio.", "projectPath is required.") });
        }

        try
        {
            return Ok(Features.Ontology.RdfCheck.Check(request.ProjectPath, request.Data, request.Shapes, request.Queries));
        }
        catch (ArgumentException ex)
        {
            // Only an ArgumentException from the check becomes a 400 carrying its message; any
            // other exception propagates unhandled.
            return BadRequest(new { error = ex.Message });
        }
    }
}

public class RdfCheckRequest
{
    public string ProjectPath { get; set; }
    public System.Collections.Generic.List<string> Data { get; set; }
    public System.Collections.Generic.List<string> Shapes { get; set; }
    public System.Collections.Generic.List<string> Queries { get; set; }
}
