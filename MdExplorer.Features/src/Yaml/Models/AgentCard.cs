using System.Collections.Generic;

namespace MdExplorer.Features.Yaml.Models
{
  /// <summary>The <c>a2a:</c> block of an agent card (<c>&lt;agent&gt;.agent.md</c>): its name, skills and replies.</summary>
  public class AgentCard
  {
    public string Name { get; set; }

    public IList<AgentCardSkill> Skills { get; set; }

    public IList<AgentCardReply> Replies { get; set; }
  }

  /// <summary>An agent card as read: the card when it can be registered, else why not, and the prompt below the front matter.</summary>
  public class AgentCardParseResult
  {
    public bool IsValid { get; set; }

    public AgentCard Card { get; set; }

    /// <summary>Why the card cannot be registered; null when it has no <c>a2a:</c> block at all.</summary>
    public string RegistrationError { get; set; }

    public string Prompt { get; set; }
  }
}
