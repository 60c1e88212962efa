using MdExplorer.Service.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Utilities;

/// <summary>Reads a project's <c>.development.yml</c> into its model.</summary>
public static class DevelopmentConfigFile
{
    public const string FileName = ".development.yml";

    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    public static string PathIn(string projectPath) => Path.Combine(projectPath, FileName);

    /// <summary>The file's model; an empty file gives an empty model. Text that is not the model's
    /// YAML throws InvalidOperationException with the file and the line.</summary>
    public static DevelopmentConfig Config(string path)
    {
        try
        {
            return Reader.Deserialize<DevelopmentConfig>(File.ReadAllText(path)) ?? new DevelopmentConfig();
        }
        catch (YamlDotNet.Core.YamlException e)
        {
            throw new InvalidOperationException($"{path} ({e.Start.Line}): {(e.InnerException ?? e).Message}", e);
        }
    }
}
