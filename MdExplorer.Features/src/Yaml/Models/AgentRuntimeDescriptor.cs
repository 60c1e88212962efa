/*
 * Names the provider and model an agent runs on; either may be blank, meaning the default one.
 */
namespace MdExplorer.Features.Yaml.Models
{
  public class AgentRuntimeDescriptor
  {
    public string Provider { get; set; }

    public string Model { get; set; }

    /// <summary>
    /// True only when both parts are blank or whitespace.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(this.Provider) && string.IsNullOrWhiteSpace(this.Model);

    /// <summary>
    /// Blank parts print as Italian default placeholders, e.g. provider "x" with no model gives
    /// "x/(modello predefinito)".
    /// </summary>
    public override string ToString()
    {
      string provider = string.IsNullOrWhiteSpace(this.Provider) ? "(provider predefinito)" : this.Provider.Trim();
      string model = string.IsNullOrWhiteSpace(this.Model) ? "(modello predefinito)" : this.Model.Trim();

      return provider + "/" + model;
    }
  }
}
