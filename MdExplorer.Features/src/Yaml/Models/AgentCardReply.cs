/*
 * YAML shape of one reply an Agent card offers.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace MdExplorer.Features.Yaml.Models
{
  public class AgentCardReply
  {
    public string Id { get; set; }

    public string Label { get; set; }

    public string Description { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// A null list is left out of the serialized YAML.
    /// </summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<string> Values { get; set; }
  }
}
