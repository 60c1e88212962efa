namespace MdExplorer.Features.Agents;

/// <summary>One reply offered to a person, with the message it sends.</summary>
public class ResolvedReply
{
    public string Id { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// FreeReply quotes this beside the label, because a label never names what it sends.
    /// </summary>
    public string Message { get; set; }
    public Dictionary<string, string> Values { get; set; }
}
