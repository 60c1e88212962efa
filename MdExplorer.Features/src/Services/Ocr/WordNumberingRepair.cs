using System.IO.Compression;
using System.Xml.Linq;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Makes the numbering of the styles a document uses certain before a converter reads it.
///
/// A numbering-list level can also say which paragraph style it numbers (<c>w:pStyle</c>). When several
/// levels claim the same style, the converter cannot tell which of them the style uses. The level that the
/// style itself points to, through its own numbering properties or those of the styles it is based on,
/// keeps the claim, and the other levels lose it.
///
/// The document on disk is never changed: only an in-memory copy that the converter reads.
/// </summary>
public static class WordNumberingRepair
{
    /// <summary>
    /// A stream over a byte-for-byte copy of the document, except that the numbering definition no longer has
    /// a level of its list claiming the same style as one of the others — the level the style points to
    /// keeps it, and the others lose their style — or <c>null</c> when there is nothing to repair.
    /// </summary>
    public static MemoryStream? RepairedCopy(string docxPath)
    {
        // Declared outside the block so the numbering part can be written after the package read
        // here is closed.
        string numberingUri;
        XDocument numbering;
        using (var document = ZipFile.OpenRead(docxPath))
        {
            // An empty source part reads the package's own _rels/.rels, which names the main
            // document.
            var mainUri = RelatedPart(document, string.Empty, "/officeDocument");
            if (mainUri is null) return null;

            numberingUri = RelatedPart(document, mainUri, "/numbering");
            var numberingEntry = numberingUri is null ? null : document.GetEntry(numberingUri);
            if (numberingEntry is null) return null;

            numbering = Load(numberingEntry);
            // Taken from the root so that every lookup uses the part's own namespace.
            XNamespace w = numbering.Root!.Name.Namespace;
            // Collects every pStyle claim of every level in every abstractNum, grouped by style
            // id. Only styles claimed more than once are kept.
            var withOwnStyle = numbering.Root.Elements(w + "abstractNum")
                .SelectMany(a => a.Elements(w + "lvl")).Select(level => level.Element(w + "pStyle"))
                .Where(link => link?.Attribute(w + "val") is not null)
                .GroupBy(link => link!.Attribute(w + "val")!.Value, link => link)
                .Where(links => links.Count() > 1).ToList();
            if (withOwnStyle.Count == 0) return null; // nothing to resolve, and the converter's own handling stands

            var stylesUri = RelatedPart(document, mainUri, "/styles");
            var stylesEntry = stylesUri is null ? null : document.GetEntry(stylesUri);
            // Without a styles part no style can name a level, so every contested style ends in
            // Ambiguous.
            var styles = stylesEntry is null ? null : Load(stylesEntry);

            foreach (var links in withOwnStyle)
            {
                var ownLevel = LevelOf(links.Key, styles, numbering, w);
                // When the style's level is not among the claimants, nothing is removed. The
                // document is refused rather than guessed at.
                if (!links.Any(link => link.Parent == ownLevel))
                    throw Ambiguous(links.Key);
                // Only the pStyle of the other levels goes; the levels themselves stay. The list
                // is copied because removal changes the tree being enumerated.
                foreach (var claimant in links.Where(link => link.Parent != ownLevel).ToList())
                    claimant.Remove();
            }
        }

        var repaired = new MemoryStream();
        // The file is copied byte for byte; only the numbering entry is replaced.
        using (var source = File.OpenRead(docxPath)) source.CopyTo(repaired);
        // leaveOpen keeps the stream usable after the archive is disposed, which is when Update
        // mode writes the changes out.
        using (var archive = new ZipArchive(repaired, ZipArchiveMode.Update, leaveOpen: true))
        {
            archive.GetEntry(numberingUri!)!.Delete();
            // Declared inside the block so the entry stream closes before the archive is disposed.
            using var stream = archive.CreateEntry(numberingUri!).Open();
            numbering.Save(stream);
        }
        repaired.Position = 0;
        return repaired;
    }

    /// <summary>
    /// The list level a style numbers with: the one its own properties — or, where those are empty, the
    /// properties inherited through the style it builds on — point to, in the list those properties name.
    /// </summary>
    private static XElement LevelOf(string styleId, XDocument? styles, XDocument numbering, XNamespace w)
    {
        var numId = InheritedNumbering(styleId, "numId", styles, w)
                    ?? throw Ambiguous(styleId);
        // A style that names a list but no level is taken to number with level 0.
        var levelIndex = InheritedNumbering(styleId, "ilvl", styles, w) ?? "0";

        // numId names a num, which points to the abstractNum that holds the levels.
        var abstractNumId = numbering.Root!.Elements(w + "num")
            .Where(num => (string?)num.Attribute(w + "numId") == numId)
            .Select(num => (string?)num.Element(w + "abstractNumId")?.Attribute(w + "val"))
            .FirstOrDefault();
        var abstractNums = numbering.Root.Elements(w + "abstractNum").ToList();
        var definition = abstractNums.FirstOrDefault(a => (string?)a.Attribute(w + "abstractNumId") == abstractNumId);
        if (abstractNumId is null || definition is null) throw Ambiguous(styleId);

        // A list defined by reference to another one keeps its levels in that one.
        var listStyle = (string?)definition.Element(w + "numStyleLink")?.Attribute(w + "val");
        if (listStyle is not null)
        {
            // Followed once: the levels are in the definition whose styleLink matches.
            definition = abstractNums.FirstOrDefault(
                a => (string?)a.Element(w + "styleLink")?.Attribute(w + "val") == listStyle)
                         ?? throw Ambiguous(styleId);
        }

        var levels = definition.Elements(w + "lvl")
            .Where(level => (string?)level.Attribute(w + "ilvl") == levelIndex).ToList();
        // A missing level, or two levels with that index, would leave the claim undecided, so both
        // cases are refused.
        return levels.Count == 1 ? levels[0] : throw Ambiguous(styleId);
    }

    /// <summary>
    /// The value of a numbering property on a style, searching the style and the styles it builds on — the
    /// way Word gives a style one of several heading levels by inheritance.
    /// </summary>
    private static string? InheritedNumbering(string? styleId, string property, XDocument? styles, XNamespace w)
    {
        // Guards against basedOn cycles: A based on B based on A stops and returns null.
        var seen = new HashSet<string>();
        while (styles is not null && styleId is not null && seen.Add(styleId))
        {
            // Only paragraph styles are considered, so a character style with the same id is not
            // read.
            var style = styles.Root!.Elements(w + "style")
                .FirstOrDefault(s => (string?)s.Attribute(w + "styleId") == styleId
                                     && (string?)s.Attribute(w + "type") == "paragraph");
            if (style is null) return null;

            var value = (string?)style.Element(w + "pPr")?.Element(w + "numPr")?.Element(w + property)
                ?.Attribute(w + "val");
            // numId and ilvl are looked up separately and may come from different styles. A style
            // with numId 5, based on one with ilvl 1, numbers with level 1 of list 5.
            if (value is not null) return value;

            styleId = (string?)style.Element(w + "basedOn")?.Attribute(w + "val");
        }
        return null;
    }

    private static InvalidDataException Ambiguous(string styleId) => new(UiText.Say(
        $"Nel Word più livelli di elenco numerato dichiarano lo stile «{styleId}» e lo stile non dice quale usa. " +
        $"Apri il documento in Word, riapplica la numerazione allo stile «{styleId}», salva e riprova.",
        $"In the Word document several numbered list levels claim the style \"{styleId}\" and the style does not say which one it uses. " +
        $"Open the document in Word, apply the numbering to the style \"{styleId}\" again, save and retry."));

    /// <summary>
    /// The part a part was saved with a relationship of the given type to, as the part's path inside
    /// the package — for the main document that is how its numbering and its styles are found.
    /// </summary>
    private static string? RelatedPart(ZipArchive zip, string sourcePart, string typeSuffix)
    {
        // For "word/document.xml" this reads "word/_rels/document.xml.rels"; for an empty source,
        // "_rels/.rels".
        var slash = sourcePart.LastIndexOf('/');
        var folder = slash < 0 ? string.Empty : sourcePart[..(slash + 1)];
        var entry = zip.GetEntry(folder + "_rels/" + sourcePart[(slash + 1)..] + ".rels");
        if (entry is null) return null;

        // The first matching internal relationship wins. Matching only the end of the type accepts
        // it whatever namespace URI precedes it.
        var target = Load(entry).Root!.Elements()
            .Where(r => r.Name.LocalName == "Relationship" &&
                        ((string?)r.Attribute("Type") ?? string.Empty).EndsWith(typeSuffix, StringComparison.Ordinal) &&
                        (string?)r.Attribute("TargetMode") != "External")
            .Select(r => (string?)r.Attribute("Target")).FirstOrDefault();
        if (target is null) return null;

        // A leading slash means the package root, and zip entry names carry no leading slash.
        if (target.StartsWith("/", StringComparison.Ordinal)) return target[1..];

        // Relative targets resolve against the source's folder. From "word/",
        // "../customXml/item1.xml" gives "customXml/item1.xml" and "numbering.xml" gives
        // "word/numbering.xml".
        var parts = new List<string>(folder.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var segment in target.Split('/'))
            switch (segment)
            {
                case "..":
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                    break;
                case ".": break;
                default:
                    if (segment.Length > 0) parts.Add(segment);
                    break;
            }
        return string.Join("/", parts);
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
