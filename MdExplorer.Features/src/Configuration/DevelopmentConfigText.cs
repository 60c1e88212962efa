namespace MdExplorer.Features.Configuration;

using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

/// <summary>
/// The <c>.development.yml</c> text after the schema gate's pruning, and the writer
/// it is saved through.
///
/// Retired keys are removed first and the schema check runs on what is left. The
/// check and the text come out of one read. The text then drops the flagged records
/// whole, together with any entries left empty.
///
/// The same pass owns the way the text is <b>saved</b>: empty entries are written
/// back as a bare key.
/// </summary>
public static class DevelopmentConfigText
{
    public const string FileName = ".development.yml";

    /// <summary>
    /// An emptied entry is marked as <c>key: ~</c> before it is written. The saved
    /// text carries it as a bare <c>key:</c>.
    /// </summary>
    private static readonly Regex EmptyValue = new(@"(?m): ~$", RegexOptions.Compiled);

    public sealed record Usable(string Text, DevelopmentSchemaCheck Check);

    /// <summary>
    /// Reads the file's text and pruned result in one pass.
    /// <paramref name="path"/> is the full path of the file.
    /// </summary>
    public static Usable ReadFile(string path) =>
        System.IO.File.Exists(path)
            ? Prune(System.IO.File.ReadAllText(path))
            : new Usable(string.Empty, DevelopmentSchemaCheck.Run(string.Empty));

    public static Usable Prune(string text) => Prune(text, DevelopmentSchemaSnapshots.All);

    public static Usable Prune(string text, IReadOnlyList<SchemaSnapshot> snapshots)
    {
        string pruned;
        DevelopmentSchemaCheck check;
        try
        {
            IReadOnlyList<string> retired;
            pruned = RetiredConfigKeys.Remove(text ?? string.Empty, out retired);
        }
        catch (InvalidOperationException e)
        {
            return new Usable(string.Empty, DevelopmentSchemaCheck.Broken(text, 0, e.Message));
        }

        check = DevelopmentSchemaCheck.Run(pruned, snapshots);

        // Unreadable text gives no usable text; the check carries the reason.
        if (check.Unreadable is not null)
            return new Usable(string.Empty, check);

        var stream = new YamlStream();
        stream.Load(new StringReader(pruned));
        // An empty stream, or a root that is not a map such as a top-level list, gives empty text
        // with the check kept.
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
            return new Usable(string.Empty, check);

        // A file with nothing the pruning touches goes through untouched: the trip
        // through the emitter would reflow its text.
        if (check.SwitchedOff.Count == 0 && !HasEmpty(root))
            return new Usable(pruned, check);

        // Switched-off regions go first, so empty entries inside them are removed with their
        // region.
        Remove(root, check.SwitchedOff.Select(o => o.Path));
        DropEmpty(root);

        return new Usable(Save(root), check);
    }

    /// <summary>
    /// Writes a loaded document. Empty entries are marked as <c>~</c> and written
    /// back as a bare key, and the emitter's document terminator is dropped.
    /// </summary>
    public static string Save(YamlMappingNode? root)
    {
        // Pruning emptied the map — the result is an empty file.
        if (root is null || root.Children.Count == 0)
            return string.Empty;

        MarkEmpty(root);

        using var w = new StringWriter();
        new YamlStream(new YamlDocument(root)).Save(w, assignAnchors: false);
        // Line endings become "\n" so the terminator test and the multiline "$" in EmptyValue
        // match on every platform.
        var text = w.ToString().Replace("\r\n", "\n");
        // A document emitted on its own gets a trailing document terminator.
        if (text.EndsWith("...\n", StringComparison.Ordinal))
            text = text[..^4];

        return EmptyValue.Replace(text, ":");
    }

    /// <summary>
    /// Sets each empty entry to an explicit <c>~</c>, so the emitter writes it as a
    /// scalar; <see cref="Save"/> turns it back into a bare key.
    /// </summary>
    private static void MarkEmpty(YamlNode node)
    {
        if (node is YamlMappingNode map)
        {
            // Keys are copied to a list first, since the map cannot change while it is being
            // enumerated.
            foreach (var key in map.Children.Where(c => IsEmpty(c.Value)).Select(c => c.Key).ToList())
                map.Children[key] = new YamlScalarNode("~");

            foreach (var child in map.Children.Values)
                MarkEmpty(child);
        }
        else if (node is YamlSequenceNode seq)
        {
            foreach (var child in seq.Children)
                MarkEmpty(child);
        }
    }

    /// <summary>
    /// Takes each named region out of the document. A keyed region is taken out of
    /// its parent's children. An indexed group comes out of its sequence — the record
    /// the switch sits in is dropped whole, not blanked.
    /// </summary>
    private static void Remove(YamlMappingNode root, IEnumerable<string> paths)
    {
        // Records are only noted here and cut after every path has resolved. Cutting at once would
        // shift later indexes in the same sequence: removing [1] makes [3] point at the old [4].
        var cuts = new List<(YamlSequenceNode Sequence, int Index)>();

        foreach (var path in paths)
        {
            YamlNode? current = root;
            YamlMappingNode? parent = null;
            string? key = null;
            int? index = null;
            YamlSequenceNode? sequence = null;

            foreach (var segment in path.Split('.'))
            {
                var m = Segment.Match(segment);
                if (!m.Success || current is not YamlMappingNode map)
                {
                    current = null;
                    break;
                }

                parent = map;
                key = m.Groups["name"].Value;

                if (!map.Children.TryGetValue(new YamlScalarNode(key), out current))
                {
                    current = null;
                    break;
                }

                // Reset on each segment so only the last segment decides the cut. "a[2].b" removes
                // key b from record 2, while "a[2]" removes the record itself.
                index = null;
                sequence = null;

                if (m.Groups["i"].Success)
                {
                    if (current is not YamlSequenceNode seq)
                    {
                        current = null;
                        break;
                    }

                    var i = int.Parse(m.Groups["i"].Value);
                    // An index past the end counts as not found.
                    if (i >= seq.Children.Count)
                    {
                        current = null;
                        break;
                    }

                    sequence = seq;
                    index = i;
                    current = seq.Children[i];
                }
            }

            // A reported path that does not resolve here means the check and this walk read the
            // file differently, so it fails rather than being skipped.
            if (current is null)
                throw new InvalidOperationException(
                    $"DevelopmentConfigText: il gruppo spento «{path}» non si trova nel file: il controllo e la potatura non vanno d'accordo.");

            if (sequence is not null)
                cuts.Add((sequence, index!.Value));
            else
                parent!.Children.Remove(new YamlScalarNode(key!));
        }

        // Back to front, so a removal never shifts a record waiting for its own turn.
        foreach (var (sequence, index) in cuts.OrderByDescending(c => c.Index))
            sequence.Children.RemoveAt(index);
    }

    /// <summary>An entry nothing was written against — a plain scalar with no value.</summary>
    private static bool IsEmpty(YamlNode n) =>
        n is YamlScalarNode s && s.Style == ScalarStyle.Plain &&
        (string.IsNullOrEmpty(s.Value) || s.Value == "~" || s.Value == "null");

    /// <summary>An empty entry anywhere under the node — the load has to be saved for it to read back.</summary>
    private static bool HasEmpty(YamlNode node) => node switch
    {
        YamlMappingNode m => m.Children.Any(c => IsEmpty(c.Value) || HasEmpty(c.Value)),
        YamlSequenceNode s => s.Children.Any(HasEmpty),
        _ => false
    };

    /// <summary>
    /// Takes the empty entries out — after the switched-off regions, so what is left
    /// over is what the user left behind and never set.
    /// </summary>
    private static void DropEmpty(YamlNode node)
    {
        if (node is YamlMappingNode map)
        {
            foreach (var key in map.Children.Where(c => IsEmpty(c.Value)).Select(c => c.Key).ToList())
                map.Children.Remove(key);

            foreach (var child in map.Children.Values)
                DropEmpty(child);
        }
        else if (node is YamlSequenceNode seq)
        {
            foreach (var child in seq.Children)
                DropEmpty(child);
        }
    }

    /// <summary>A segment of a snapshot path: a key, or a key with one record of its sequence.</summary>
    private static readonly Regex Segment = new(@"^(?<name>[^\[\]]+)(?:\[(?<i>\d+)\])?$", RegexOptions.Compiled);
}
