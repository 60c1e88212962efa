/*
 * Request bodies for three agent messaging actions; every property is nullable, so nothing here
 * requires any field to be sent.
 */
namespace MdExplorer.Controllers.A2A;

public class RequestInterventionRequest
{
    public string? Scope { get; set; }
    public string? Message { get; set; }
    public string? PreferredAgent { get; set; }
    public string? Owner { get; set; }
    public List<string>? Topics { get; set; }
}

public class FederationResultRequest
{
    public string? Verdict { get; set; }
    public string? Reason { get; set; }
    public List<string>? Topics { get; set; }
}

public class SendAgentMessageRequest
{
    public string? ToAgent { get; set; }
    public string? Message { get; set; }
    public List<string>? Topics { get; set; }
    /// <summary>
    /// Each reply is a dictionary of string keys to string values, and both the list and any entry
    /// in it may be null.
    /// </summary>
    public List<Dictionary<string, string>?>? Replies { get; set; }
}
