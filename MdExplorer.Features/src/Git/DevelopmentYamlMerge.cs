using YamlDotNet.RepresentationModel;

namespace MdExplorer.Features.Git;

/// <summary>
/// A three-way merge of <c>.development.yml</c>, key by key: a key that only one side changed takes that
/// side's value, mappings that both changed are merged inside. A key both sides changed in different ways
/// is a conflict.
/// </summary>
public static class DevelopmentYamlMerge
{
    /// <summary>The merged text, or null with <paramref name="conflict"/> naming the key both sides changed.</summary>
    public static string? Merge(string? baseText, string ours, string theirs, ref string? conflict)
    {
        var merged = Merge(Root(baseText), Root(ours), Root(theirs), "", ref conflict);
        if (conflict != null) return null;
        if (merged == null) return "";
        using var writer = new StringWriter();
        new YamlStream(new YamlDocument(merged)).Save(writer, assignAnchors: false);
        // The stream ends its document with "...", which the file does not need.
        var text = writer.ToString().Replace("\r\n", "\n");
        return text.EndsWith("...\n") ? text[..^4] : text;
    }

    private static YamlNode? Root(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        return stream.Documents.Count == 0 ? null : stream.Documents[0].RootNode;
    }

    private static YamlNode? Merge(YamlNode? @base, YamlNode? ours, YamlNode? theirs, string where, ref string? conflict)
    {
        if (Equals(ours, theirs)) return ours;
        if (Equals(@base, ours)) return theirs;
        if (Equals(@base, theirs)) return ours;
        if (ours is YamlMappingNode mine && theirs is YamlMappingNode other)
        {
            var before = @base as YamlMappingNode;
            var result = new YamlMappingNode();
            foreach (var key in mine.Children.Keys.Concat(other.Children.Keys).Distinct())
            {
                var value = Merge(Child(before, key), Child(mine, key), Child(other, key), where + "." + key, ref conflict);
                if (conflict != null) return null;
                if (value != null) result.Add(key, value);
            }
            return result;
        }
        conflict = where.TrimStart('.');
        return null;
    }

    private static YamlNode? Child(YamlMappingNode? map, YamlNode key) =>
        map != null && map.Children.TryGetValue(key, out var value) ? value : null;

    private static bool Equals(YamlNode? a, YamlNode? b) => a == null ? b == null : a.Equals(b);
}
