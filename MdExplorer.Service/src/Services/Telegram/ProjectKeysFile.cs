using MdExplorer.Features.Services;
using YamlDotNet.RepresentationModel;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// The project's own secrets file: `.mde-keys.yml` at the project root. It holds the project
/// bot's token and the project channel.
///
/// Reading is tolerant (the whole file is parsed, an absent `telegram` key is just an empty
/// section), but WRITING touches one entry only: <see cref="WriteProjectBot"/> round-trips the
/// existing file and adds/replaces ONLY the telegram.projectBot entry, leaving every other entry
/// untouched.
/// </summary>
public static class ProjectKeysFile
{
    public const string FileName = ".mde-keys.yml";
    private const string Header =
        "# Segreti condivisi del progetto, scritti da MdExplorer. Non modificarli a mano e non copiarli in altri progetti.\n" +
        "# Shared project secrets, written by MdExplorer. Do not edit them by hand or copy them to other projects.\n";

    /// <summary>The project file path for a project root.</summary>
    public static string PathOf(string projectRoot) => Path.Combine(projectRoot, FileName);

    /// <summary>
    /// The project's bot keys, or null when the project has none (or the file does not exist).
    /// Throws when the file is present but its section is incomplete or the YAML does not parse,
    /// so a broken file surfaces as an error.
    /// </summary>
    public static ProjectBotKeys? ReadProjectBot(string projectRoot)
    {
        var path = PathOf(projectRoot);
        return File.Exists(path) ? ParseProjectBot(File.ReadAllText(path), path) : null;
    }

    /// <summary>As <see cref="ReadProjectBot"/>, over the file TEXT (unit-testable).</summary>
    public static ProjectBotKeys? ParseProjectBot(string? text, string where)
    {
        var root = Load(text, where);
        if (Child(root, "telegram") is not YamlMappingNode tg || Child(tg, "projectBot") is not YamlMappingNode m)
        {
            return null; // no telegram.projectBot entry
        }

        var token = Scalar(m, "token");
        var username = Scalar(m, "botUsername");
        var idText = Scalar(m, "channelId");
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(username)
            || !long.TryParse(idText, out var channelId))
        {
            throw new InvalidOperationException(UiText.Say(
                where + ": la voce telegram.projectBot è incompleta (servono token, botUsername e channelId).",
                where + ": the telegram.projectBot entry is incomplete (token, botUsername and channelId are required)."));
        }

        return new ProjectBotKeys(token, username, channelId, Scalar(m, "channelTitle"));
    }

    /// <summary>
    /// Writes ONLY telegram.projectBot into the root, preserving every other entry. Creates the
    /// file (with the comment header) when missing. A file that exists but does not parse as a
    /// mapping is left alone and reported: never overwrite what you could not read.
    /// </summary>
    public static void WriteProjectBot(string projectRoot, ProjectBotKeys keys)
    {
        var path = PathOf(projectRoot);
        var root = File.Exists(path) ? Load(File.ReadAllText(path), path) : new YamlMappingNode();
        if (Child(root, "telegram") is not YamlMappingNode tg)
        {
            tg = new YamlMappingNode();
            root.Children[new YamlScalarNode("telegram")] = tg;
        }

        // Replace wholesale rather than patch: the block is fully known here, and rebuilding it
        // keeps the key order (token, botUsername, channelId, channelTitle) stable.
        tg.Children[new YamlScalarNode("projectBot")] = new YamlMappingNode(
            new YamlScalarNode("token"), Quoted(keys.Token),
            new YamlScalarNode("botUsername"), new YamlScalarNode(keys.BotUsername),
            new YamlScalarNode("channelId"), new YamlScalarNode(keys.ChannelId.ToString()),
            new YamlScalarNode("channelTitle"), Quoted(keys.ChannelTitle ?? ""));

        using var sw = new StringWriter();
        new YamlStream(new YamlDocument(root)).Save(sw, assignAnchors: false);
        // Drop the document-end marker the serializer appends.
        var body = sw.ToString().Replace("\r\n", "\n");
        if (body.EndsWith("...\n"))
        {
            body = body[..^4];
        }

        File.WriteAllText(path, Header + body);
    }

    private static YamlMappingNode Load(string? text, string where)
    {
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(text ?? ""));
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            throw new InvalidOperationException(UiText.Say(
                $"{where} non è YAML valido (riga {ex.Start.Line}: {ex.Message}): correggilo o recuperalo da git, MDE non lo riscrive da solo.",
                $"{where} is not valid YAML (line {ex.Start.Line}: {ex.Message}): fix it or restore it from git, MDE will not rewrite it by itself."), ex);
        }

        if (stream.Documents.Count == 0)
        {
            return new YamlMappingNode();
        }

        return stream.Documents[0].RootNode as YamlMappingNode
            ?? throw new InvalidOperationException(UiText.Say(
                where + ": il file deve essere un elenco di voci YAML.",
                where + ": the file must be a YAML mapping."));
    }

    private static YamlNode? Child(YamlMappingNode node, string key) =>
        node.Children.FirstOrDefault(kv => kv.Key is YamlScalarNode ks && ks.Value == key).Value;

    private static string? Scalar(YamlMappingNode node, string key) =>
        (Child(node, key) as YamlScalarNode)?.Value;

    private static YamlScalarNode Quoted(string value) =>
        new(value) { Style = YamlDotNet.Core.ScalarStyle.DoubleQuoted };
}
