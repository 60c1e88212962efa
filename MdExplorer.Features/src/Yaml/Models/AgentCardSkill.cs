using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace MdExplorer.Features.Yaml.Models
{
  public class AgentCardSkill
  {
    public string Id { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Every list on a skill is left out of the written YAML while null, so a skill with nothing
    /// but an id and description serializes as just those two keys.
    /// </summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<AgentCardInput> Inputs { get; set; }

    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<AgentCardRead> Reads { get; set; }

    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<AgentCardOutput> Outputs { get; set; }

    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<string> Replies { get; set; }

    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public IList<AgentCardValue> Values { get; set; }
  }

  public class AgentCardValue
  {
    public string Id { get; set; }

    public string Description { get; set; }
  }

  public class AgentCardInput
  {
    public string Id { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// An input without a Type writes no type key.
    /// </summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public string Type { get; set; }
  }

  public class AgentCardRead
  {
    public string Path { get; set; }

    /// <summary>
    /// Section and Note are both omitted while null, so a read can be just a path.
    /// </summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public string Section { get; set; }

    /// <summary>Why read this source — shown to the reasoning pass so it can use the document wisely.</summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public string Note { get; set; }
  }

  public class AgentCardOutput
  {
    /// <summary>
    /// The Action values the Action comment describes; the Action setter itself accepts any string.
    /// </summary>
    public static readonly string[] Actions = { "writes", "updates", "downloads" };

    public string Id { get; set; }

    public string Path { get; set; }

    /// <summary>What the run leaves in this file — shown to the reasoning pass.</summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public string Note { get; set; }

    /// <summary>writes (replaces the file) · updates (appends) · downloads (the model supplies the content, e.g. a table of results from the data-analysis tools), so an Agent card can name the files its run produces.</summary>
    [YamlMember(DefaultValuesHandling = DefaultValuesHandling.OmitDefaults)]
    public string Action { get; set; }
  }
}
