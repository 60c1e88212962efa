using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Yaml.Interfaces;

/// <summary>
/// Genera un frontmatter YAML di default.
/// </summary>
public interface IYamlDefaultGenerator
{
    /// <summary>
    /// Genera il frontmatter di default come stringa YAML.
    /// </summary>
    string GenerateDefaultYaml(string projectPath = null);

    /// <summary>
    /// Genera il frontmatter di default come descrittore tipizzato.
    /// </summary>
    MdExplorerDocumentDescriptor GenerateDefaultDescriptor(string projectPath = null);
}
