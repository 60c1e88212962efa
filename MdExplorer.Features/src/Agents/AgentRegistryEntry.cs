/*
 * Holds one registered agent's details: runtime settings, skills, tools, messaging rules, replies
 * and trust flags. Citizenship is derived rather than stored, and it follows RegistrationError
 * alone, so clearing that string admits the entry.
 */
namespace MdExplorer.Features.Agents;

public class AgentRegistryEntry
{
    public string Name { get; set; }
    public string Kind { get; set; }
    public string AgentFilePath { get; set; }

    public string Role { get; set; }

    public string RuntimeProvider { get; set; }
    public string RuntimeModel { get; set; }

    public int? MaxHops { get; set; }
    public string Summary { get; set; }
    public bool DeclaresReplies { get; set; }

    public IList<AgentRegistrySkill> Skills { get; set; } = new List<AgentRegistrySkill>();

    /// <summary>What the tools let them do, derived from the tools.</summary>
    public IList<AgentEffect> Effects
        => AgentEffects.For(Tools);

    public bool Trusted { get; set; }

    public bool Enabled { get; set; }
    public string A2ABlockHash { get; set; }

    public string CurrentA2ABlockHash { get; set; }

    public bool TrustDecayed { get; set; }

    /// <summary>Why this entry is not a citizen; null for a citizen.</summary>
    public string RegistrationError { get; set; }

    public Guid? IdentityId { get; set; }

    /// <summary>
    /// Null and empty both count as no error, so an entry whose RegistrationError is an empty
    /// string is a citizen; IsExcluded is always the opposite.
    /// </summary>
    public bool IsCitizen => string.IsNullOrEmpty(RegistrationError);
    public bool IsExcluded => !IsCitizen;
    public IList<string> AcceptsMessagesFrom { get; set; } = new List<string>();
    public IList<AgentRegistryReply> Replies { get; set; } = new List<AgentRegistryReply>();

    public IList<string> OnApprovalNotify { get; set; } = new List<string>();

    /// <summary>
    /// Effects is recomputed from this list on every read, so changing Tools changes the reported
    /// effects.
    /// </summary>
    public IList<string> Tools { get; set; } = new List<string>();
}
