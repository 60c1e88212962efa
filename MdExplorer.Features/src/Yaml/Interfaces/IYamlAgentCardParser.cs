using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Yaml.Interfaces;

/// <summary>
/// Parser per documenti agent-card.
/// </summary>
public interface IYamlAgentCardParser
{
    /// <summary>
    /// Returns an AgentCardParseResult built from the raw markdown text.
    /// </summary>
    AgentCardParseResult GetDescriptor(string markdown);
}
