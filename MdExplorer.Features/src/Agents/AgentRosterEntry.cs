/*
 * A lighter view of an agent: its name, role and skill names as plain strings.
 */
namespace MdExplorer.Features.Agents;

public class AgentRosterEntry
{
    public string Name { get; set; }

    public string Role { get; set; }

    public IList<string> Skills { get; set; } = new List<string>();
}
