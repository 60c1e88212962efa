using System.Text.RegularExpressions;
using MdExplorer.Features.Yaml.Interfaces;
using MdExplorer.Features.Yaml.Models;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Features.Yaml;

/// <summary>
/// Reads an agent card: the <c>a2a:</c> block of its front matter is the card, the text below the
/// front matter is the agent's prompt.
/// </summary>
public class YamlAgentCardParser : IYamlAgentCardParser
{
    private static readonly Regex FrontMatter = new(@"\A---\r?\n(?<yaml>.*?)\r?\n---[ \t]*(\r?\n|\z)", RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private sealed class Head
    {
        public AgentCard A2a { get; set; }
    }

    public AgentCardParseResult GetDescriptor(string markdown)
    {
        markdown ??= string.Empty;
        var head = FrontMatter.Match(markdown);
        var result = new AgentCardParseResult { Prompt = (head.Success ? markdown[head.Length..] : markdown).Trim() };
        if (!head.Success) return result;
        try
        {
            result.Card = Deserializer.Deserialize<Head>(head.Groups["yaml"].Value)?.A2a;
        }
        catch (YamlException e)
        {
            result.RegistrationError = (e.InnerException ?? e).Message;
            return result;
        }
        if (result.Card == null) return result;
        if (string.IsNullOrWhiteSpace(result.Card.Name))
            result.RegistrationError = "a2a.name is missing";
        else
            result.IsValid = true;
        return result;
    }

    /// <summary>The input id a parameter of a prompt is asked under.</summary>
    public static string InputId(string name) => name?.Trim();
}
