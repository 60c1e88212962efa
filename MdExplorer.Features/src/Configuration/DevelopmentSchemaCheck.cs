using YamlDotNet.RepresentationModel;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Configuration;

/// <summary>
/// One .development.yml, checked against the schema snapshots this MDE knows:
/// a block that fits none of them switches off only itself, with the line that
/// does not fit; a file that cannot be read switches everything off.
/// </summary>
public sealed class DevelopmentSchemaCheck
{
    /// <summary>The version this MDE knows: the highest known snapshot.</summary>
    public int Current { get; private set; } = 8;
    /// <summary>The version the file declares.</summary>
    public int FileSchema { get; private set; } = 1;
    /// <summary>The file declares a version newer than the one this MDE knows;
    /// an untagged file counts as version 1.</summary>
    public bool WrittenByNewerMde => FileSchema > Current;
    /// <summary>The group of the agent city and the chat: in a file from a newer
    /// version it is reported on its own.</summary>
    public const string CityGroup = "agentCity";
    /// <summary>
    /// Multiline lets ^ and $ anchor at every line, so the first "# mde-schema: N" comment line
    /// anywhere in the text is taken, not only the first line.
    /// </summary>
    static readonly Regex Number = new(@"^#\s*mde-schema:\s*(?<n>\d+)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>The schema number the text declares at its head, if it has one.</summary>
    public static int? SchemaNumberOf(string? text) => Number.Match(text ?? string.Empty) is { Success: true } m
        && int.TryParse(m.Groups["n"].Value, out var n) ? n : null;
    /// <summary>A .development.yml that cannot be checked as yaml: everything
    /// goes off with a single message.</summary>
    public static DevelopmentSchemaCheck Broken(string? text, int line, string detail) => new()
    {
        FileSchema = SchemaNumberOf(text) ?? 1,
        Unreadable = new("", line, SchemaMismatchKind.WrongType, detail),
    };
    public static DevelopmentSchemaCheck Run(string? text) => Run(text, DevelopmentSchemaSnapshots.All);
    public static DevelopmentSchemaCheck Run(string? text, IReadOnlyList<SchemaSnapshot> snapshots)
    {
        // An untagged file, or a number too large for int, counts as version 1.
        var check = new DevelopmentSchemaCheck { FileSchema = SchemaNumberOf(text) ?? 1 };
        YamlNode root;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(text ?? string.Empty));
            // A file with no documents is treated as an empty mapping, so empty text checks as all
            // good.
            root = stream.Documents.Count == 0 ? new YamlMappingNode() : stream.Documents[0].RootNode;
        }
        catch (YamlDotNet.Core.YamlException e)
        {
            // The empty path marks the whole file; the inner exception's message is used when
            // there is one.
            check.Unreadable = new("", (int)e.Start.Line, SchemaMismatchKind.WrongType, (e.InnerException ?? e).Message);
            return check;
        }
        // A document that is only a plain empty, "~" or "null" scalar counts as an empty file; a
        // quoted one does not.
        if (root is YamlScalarNode s && IsEmpty(s)) root = new YamlMappingNode();
        if (root is not YamlMappingNode top)
        {
            check.Unreadable = new("", Line(root), SchemaMismatchKind.WrongType, "il file non è un elenco di voci / the file is not a list of entries");
            return check;
        }
        var retired = new HashSet<string>(
            RetiredConfigKeys.All.Select(r => r.Group + "." + r.Key)
                .Concat(RetiredConfigKeys.BecameList.Select(r => r.Group + "." + r.Key)),
            StringComparer.Ordinal);
        // Newest first: when several versions fit, the newest one owns the block.
        var candidates = snapshots.OrderByDescending(x => x.Version).ToList();
        // Max throws on an empty list, so at least one snapshot is required.
        var highest = snapshots.Max(x => x.Version);
        foreach (var entry in top.Children)
        {
            var (keyNode, block) = (entry.Key, entry.Value);
            var key = ((YamlScalarNode)keyNode).Value!;
            var per = candidates.Select(x => (
                Snapshot: x,
                Schema: x.Root.Keys is not null && x.Root.Keys.TryGetValue(key, out var n) ? n : null)).ToList();
            // A group that no version knows goes off whole, and its content is not examined.
            if (per.All(c => c.Schema is null))
                check._off.Add(new SwitchedOffGroup(key, null, [new SchemaMismatch(key, Line(keyNode), SchemaMismatchKind.UnknownGroup)]));
            else check.Unit(block, key, per, retired);
        }
        // A file from a newer version that carries the city: the city is reported on its own.
        if (check.FileSchema > highest && top.Children.TryGetValue(new YamlScalarNode(CityGroup), out var city) && !check.IsOff(CityGroup))
            check._off.Add(new SwitchedOffGroup(CityGroup, null, [new SchemaMismatch(CityGroup, Line(city), SchemaMismatchKind.NewerVersion)]));
        // Replaces the default with the highest given snapshot, so WrittenByNewerMde compares
        // against the snapshots actually used.
        check.Current = highest;
        return check;
    }
    /// <summary>The node meets one of the versions this MDE knows, or its group
    /// goes off with the mismatches of the version that came closest.</summary>
    void Unit(YamlNode node, string path, IReadOnlyList<(SchemaSnapshot Snapshot, SchemaNode? Schema)> candidates, HashSet<string> retired)
    {
        // Keeps the version with the fewest mismatches; the strict < keeps the newer one on a tie.
        List<SchemaMismatch>? closest = null;
        (SchemaSnapshot Snapshot, SchemaNode Schema)? own = null;
        foreach (var c in candidates.Where(c => c.Schema is not null))
        {
            var found = new List<SchemaMismatch>();
            // Each version applies its own rule on missing keys.
            Own(node, c.Schema!, path, c.Snapshot.MissingKeysAllowed, retired, found);
            if (closest is null || found.Count < closest.Count) closest = found;
            if (found.Count == 0) { own = (c.Snapshot, c.Schema!); break; }
        }
        if (own is null)
        {
            // The item's label is taken from the newest version that knows this path.
            _off.Add(new SwitchedOffGroup(path, ItemKeyValue(node,
                candidates.First(c => c.Schema is not null).Schema!), closest));
            return;
        }
        // A list of groups: each item is read on its own, so one bad item switches off only itself.
        if (node is YamlSequenceNode list && own.Value.Schema is { Kind: SchemaKind.List, Item.Kind: SchemaKind.Group })
        {
            // Versions where this node is not a list get a null item schema and are skipped for
            // the items.
            var items = candidates.Select(c => (c.Snapshot,
                Schema: c.Schema is { Kind: SchemaKind.List } l ? l.Item : null)).ToList();
            var i = 0;
            // Item paths such as "folders[2]" are matched by IsOff through the "[" prefix.
            foreach (var item in list.Children) Unit(item, $"{path}[{i++}]", items, retired);
            return;
        }
        // A group that fits: the lists of groups inside it are read item by item,
        // so each item can switch off on its own.
        foreach (var (childKey, child, groupCandidates) in GroupLists(node, path, candidates))
        {
            var i = 0;
            // childKey already holds the full dotted path built by GroupLists.
            foreach (var item in ((YamlSequenceNode)child).Children) Unit(item, $"{childKey}[{i++}]", groupCandidates, retired);
        }
    }
    static void Own(YamlNode node, SchemaNode schema, string path, bool missingAllowed, HashSet<string> retired, List<SchemaMismatch> found)
    {
        // An empty node fits any kind, including a group, so no missing keys are reported under
        // it.
        if (node is YamlScalarNode empty && IsEmpty(empty)) return; // a node left empty: the same as not being there
        switch (schema.Kind)
        {
            case SchemaKind.Group:
                if (node is not YamlMappingNode map) { found.Add(new(path, Line(node), SchemaMismatchKind.WrongType, "atteso un gruppo di voci / expected a group of entries")); return; }
                var present = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in map.Children)
                {
                    var key = ((YamlScalarNode)entry.Key).Value!;
                    // A retired key is still counted as present, so it is never reported as
                    // missing.
                    present.Add(key);
                    var part = path + "." + key;
                    // Retired names are "group.key", so they match only where the path has that
                    // exact form.
                    if (retired.Contains(part)) continue; // stated: may linger in old files
                    if (schema.Keys is null || !schema.Keys.TryGetValue(key, out var child))
                    {
                        found.Add(new(part, Line(entry.Key), SchemaMismatchKind.UnknownKey));
                        continue;
                    }
                    Own(entry.Value, child, part, missingAllowed, retired, found);
                }
                // Missing keys are reported at the line of the group that lacks them.
                if (!missingAllowed && schema.Keys is not null)
                    foreach (var k in schema.Keys.Keys.Where(k => !present.Contains(k)))
                        found.Add(new(path + "." + k, Line(node), SchemaMismatchKind.MissingKey));
                return;
            case SchemaKind.List:
                if (node is not YamlSequenceNode list) { found.Add(new(path, Line(node), SchemaMismatchKind.WrongType, "attesa una lista / expected a list")); return; }
                // Items of a list of groups are checked one by one elsewhere, so a bad item does
                // not make the enclosing group fail.
                if (schema.Item.Kind == SchemaKind.Group) return; // a list of groups: its items are read one by one
                var i = 0;
                foreach (var item in list.Children) Own(item, schema.Item, $"{path}[{i++}]", missingAllowed, retired, found);
                return;
            default:
                if (node is not YamlScalarNode value) { found.Add(new(path, Line(node), SchemaMismatchKind.WrongType, "atteso un valore / expected a value")); return; }
                var text = value.Value;
                // bool.TryParse takes only true or false, in any case; "yes" or "1" is a mismatch.
                if (schema.Kind == SchemaKind.Flag && !bool.TryParse(text, out _)) { found.Add(new(path, Line(node), SchemaMismatchKind.WrongType, "«" + text + "»: atteso true o false / expected true or false")); return; }
                // long.TryParse rejects decimals, so 1.5 is not a number here.
                if (schema.Kind == SchemaKind.Number && !long.TryParse(text, out _)) { found.Add(new(path, Line(node), SchemaMismatchKind.WrongType, "«" + text + "»: atteso un numero / expected a number")); return; }
                // Choices are compared without regard to case.
                if (schema.Choices is not null && !schema.Choices.Contains(text, StringComparer.OrdinalIgnoreCase))
                    found.Add(new(path, Line(node), SchemaMismatchKind.ValueNotAllowed, $"«{text}» ({string.Join(", ", schema.Choices)})"));
                return;
        }
    }
    /// <summary>The lists of groups inside a group, found at any depth, each with
    /// every version's schema for its items.</summary>
    static IEnumerable<(string Path, YamlSequenceNode List, IReadOnlyList<(SchemaSnapshot Snapshot, SchemaNode? Schema)> ItemCandidates)> GroupLists(
        YamlNode node, string path, IReadOnlyList<(SchemaSnapshot Snapshot, SchemaNode? Schema)> candidates)
    {
        if (node is not YamlMappingNode map) yield break;
        foreach (var entry in map.Children)
        {
            var (key, child) = (((YamlScalarNode)entry.Key).Value!, entry.Value);
            var childCandidates = candidates.Select(c => (c.Snapshot,
                Schema: c.Schema is { Kind: SchemaKind.Group } g && g.Keys is not null && g.Keys.TryGetValue(key, out var k) ? k : null)).ToList();
            // The newest version that knows the key decides whether it is a list of groups or a
            // group to descend into; keys no version knows are skipped.
            var root = childCandidates.FirstOrDefault(c => c.Schema is not null).Schema;
            if (root is null) continue;
            if (root.Kind == SchemaKind.List && root.Item.Kind == SchemaKind.Group &&
                child is YamlSequenceNode list) { yield return (path + "." + key, list, childCandidates.Select(c => (c.Snapshot, Schema: c.Schema is { Kind: SchemaKind.List } l ? l.Item : null)).ToList()); continue; }
            if (root.Kind == SchemaKind.Group) foreach (var g in GroupLists(child, path + "." + key, childCandidates)) yield return g;
        }
    }
    static string? ItemKeyValue(YamlNode node, SchemaNode schema)
        => schema.ItemKey is not null
            && node is YamlMappingNode map && map.Children.TryGetValue(new YamlScalarNode(schema.ItemKey), out var id)
            && id is YamlScalarNode s ? s.Value : null;
    /// <summary>
    /// Only plain scalars can be empty: a quoted '' or "null" is a real value.
    /// </summary>
    static bool IsEmpty(YamlScalarNode s)
        => s.Style == YamlDotNet.Core.ScalarStyle.Plain && (string.IsNullOrEmpty(s.Value) || s.Value == "~" || s.Value == "null");
    /// <summary>
    /// 0 stands for a missing node.
    /// </summary>
    static int Line(YamlNode? node) => (int)(node?.Start.Line ?? 0);
    public bool AllGood => Unreadable is null && _off.Count == 0;
    /// <summary>True when the path, or the group or list item that holds it, is off;
    /// everything is off when the file cannot be read.</summary>
    public bool IsOff(string path)
        => Unreadable is not null || _off.Any(o => path == o.Path || path.StartsWith(o.Path + ".", StringComparison.Ordinal) || path.StartsWith(o.Path + "[", StringComparison.Ordinal));
    public IReadOnlyList<SwitchedOffGroup> SwitchedOff => _off;
    readonly List<SwitchedOffGroup> _off = [];
    public SchemaMismatch? Unreadable { get; private set; }
    /// <summary>The one line the user sees: empty will be if everything matches this MDE.</summary>
    public string Describe(Func<string, string, string> say)
    {
        // With everything matching, the message is the empty string.
        if (AllGood) return string.Empty;
        if (Unreadable is not null)
            return say($".development.yml non si legge (riga {Unreadable.Line}: {Unreadable.Detail}): MDE non usa e non scrive niente del file finché non è corretto.",
                $".development.yml cannot be read (line {Unreadable.Line}: {Unreadable.Detail}): MDE neither uses nor writes anything in the file until it is fixed.");
        var it = string.Join(", ", _off.Select(o => Label(o, true)));
        var en = string.Join(", ", _off.Select(o => Label(o, false)));
        if (WrittenByNewerMde)
        {
            // The city is reported either by the newer-version entry or by its own mismatches;
            // both use the bare group path.
            var hasCity = _off.Any(o => o.Path == CityGroup);
            return say($"Questo progetto usa la versione {FileSchema} di .development.yml, il tuo MDE gestisce fino alla {Current}: {(
                    hasCity ? "per lavorare nella città degli agenti aggiorna MDE all'ultima versione. " : "aggiorna MDE all'ultima versione. ")}Restano spenti: {it}. Il resto funziona.",
                $"This project uses version {FileSchema} of .development.yml, your MDE handles up to {Current}: {(
                    hasCity ? "to work in the agent city, update MDE to the latest version. " : "update MDE to the latest version. ")}Still off: {en}. The rest works.");
        }
        // Not all good and readable means at least one group is off, and every off group carries
        // at least one mismatch, so First always finds one.
        var first = _off.SelectMany(o => o.Mismatches).First();
        return say($"In .development.yml {it} non combaciano con lo schema di questo MDE (riga {first.Line}, «{first.Path}»: {Kind(first.Kind, true)}{Detail(first)}): restano spenti. Se un collega usa un MDE più nuovo, aggiorna MDE.",
            $"In .development.yml {en} do not match the schema of this MDE (line {first.Line}, «{first.Path}»: {Kind(first.Kind, false)}{Detail(first)}): they stay off. If a colleague uses a newer MDE, update MDE.");
    }
    public static string Label(SwitchedOffGroup o, bool it)
    {
        // The first path segment names the feature: "folders[2]" gives "folders",
        // "project.participants[0]" gives "project".
        var group = o.Path.Split('.', '[')[0];
        var item = o.ItemKey is null ? "" : " «" + o.ItemKey + "»";
        var thing = group switch
        {
            "project" when o.Path.Contains("participants[") => it ? "il partecipante" + item : "the participant" + item,
            "project" => it ? "i dati del progetto" : "the project data",
            "harness" => it ? "l'ambiente agentico" : "the agent environment",
            CityGroup => it ? "la città degli agenti e la chat" : "the agent city and the chat",
            "atlassian" => "Jira/Confluence",
            "redmine" => "Redmine",
            "codeRoots" => it ? "la radice di codice" + item : "the code root" + item,
            "folders" => it ? "la cartella" + item : "the folder" + item,
            "templates" => it ? "il template" + item : "the template" + item,
            "compatibility" => it ? "la compatibilità del markdown" : "the markdown compatibility",
            "yamlAutoGeneration" => it ? "il front matter automatico" : "the automatic front matter",
            "externalBrowser" => it ? "il browser esterno" : "the external browser",
            _ => it ? "una funzione che questo MDE non conosce" : "a feature this MDE does not know",
        };
        return thing + $" ({o.Path})";
    }
    static string Detail(SchemaMismatch m) => string.IsNullOrEmpty(m.Detail) ? "" : " " + m.Detail;
    static string Kind(SchemaMismatchKind kind, bool it) => kind switch
    {
        SchemaMismatchKind.UnknownGroup => it ? "funzione che questo MDE non conosce" : "feature this MDE does not know",
        SchemaMismatchKind.UnknownKey => it ? "voce che questo MDE non conosce" : "entry this MDE does not know",
        SchemaMismatchKind.MissingKey => (it ? "voce mancante" : "missing entry"),
        SchemaMismatchKind.ValueNotAllowed => it ? "valore che questo MDE non conosce" : "value this MDE does not know",
        SchemaMismatchKind.NewerVersion => it ? "versione di .development.yml più alta di quella che questo MDE gestisce" : "version of .development.yml higher than this MDE handles",
        _ => it ? "tipo diverso" : "different type",
    };
}
