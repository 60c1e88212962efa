namespace MdExplorer.Features.Services.Ocr;

using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.IO.Compression;

/// <summary>
/// Takes the OLE objects embedded in a Word document (<c>w:object</c> with an
/// <c>o:OLEObject</c> of type Embed) out of the package, saves each as a file
/// in a folder, and leaves a token in the document that FinishMarkdown turns
/// into a link to that file once the document has been converted.
/// </summary>
public sealed class WordAttachments
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
    private static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly Regex Token = new Regex(@"MDEATTACH(\d{4})X", RegexOptions.Compiled);

    private readonly List<WordAttachmentFile> _links = new List<WordAttachmentFile>();

    /// <summary>How many attachments Extract took out of the document.</summary>
    public int Count => _links.Count;

    /// <summary>The attachments Extract took out of the document, numbered from 1.</summary>
    public IReadOnlyList<WordAttachmentFile> Files => _links;

    /// <summary>
    /// Returns a copy of the package where each embedded object is replaced by
    /// a token that FinishMarkdown will turn into its link; the attachments are
    /// saved in <paramref name="directory"/>. Null when nothing was extracted;
    /// an object that cannot be extracted is reported through warnings, and its
    /// icon stays where it was.
    /// </summary>
    public MemoryStream? Extract(Stream docx, string directory, string linkPrefix, List<string> warnings)
    {
        // Works on a copy so the caller's stream is left as it is. Position is reset so that a
        // stream already read is copied whole.
        var copy = new MemoryStream();
        docx.Position = 0;
        docx.CopyTo(copy);

        var unreadable = 0;
        string? unreadableBecause = null;
        using (var zip = new ZipArchive(copy, ZipArchiveMode.Update, leaveOpen: true))
        {
            var documentEntry = zip.GetEntry("word/document.xml");
            var relationshipEntry = zip.GetEntry("word/_rels/document.xml.rels");
            if (documentEntry == null || relationshipEntry == null)
            {
                return null;
            }

            XDocument document;
            XDocument relationships;
            using (var stream = documentEntry.Open())
            {
                document = XDocument.Load(stream);
            }
            using (var stream = relationshipEntry.Open())
            {
                relationships = XDocument.Load(stream);
            }

            // External relationships point outside the package, so they can never name an embedded
            // part.
            var targets = relationships.Root!
                .Elements(Rel + "Relationship")
                .Where(relationship => (string?)relationship.Attribute("TargetMode") != "External")
                .ToDictionary(
                    relationship => (string?)relationship.Attribute("Id")!,
                    relationship => (string?)relationship.Attribute("Target")!);

            // ToList takes a snapshot, because ReplaceWith changes the tree during the loop.
            foreach (var picture in document.Descendants(W + "object").ToList())
            {
                var oleObject = picture.Element(O + "OLEObject");
                // Only embedded objects carry their content in the package; linked ones are left
                // in place.
                if (oleObject == null || (string?)oleObject.Attribute("Type") != "Embed")
                {
                    continue;
                }

                var progId = (string?)oleObject.Attribute("ProgID") ?? string.Empty;
                var imageData = picture.Descendants(V + "imagedata").FirstOrDefault();
                var title = ((string?)imageData?.Attribute(O + "title") ?? string.Empty).Trim();
                try
                {
                    if (!targets.TryGetValue((string?)oleObject.Attribute(R + "id") ?? string.Empty, out var target))
                    {
                        throw new InvalidDataException("il docx non dice dove sta");
                    }
                    byte[] content;
                    // A target starting with "/" is relative to the package root; any other target
                    // is relative to word/, the folder of document.xml. For example,
                    // "embeddings/oleObject1.bin" becomes "word/embeddings/oleObject1.bin".
                    using (var stream = (zip.GetEntry(target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "word/" + target)
                        ?? throw new InvalidDataException("nel docx il file dell'allegato non c'è")).Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        content = memory.ToArray();
                    }

                    var (bytes, extension, storedName) = Unwrap(content, progId);
                    // Counts only objects saved so far, so numbers stay consecutive from 1 even
                    // when an earlier object failed.
                    var index = _links.Count + 1;
                    var fileName = "attach" + index + extension;
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(Path.Combine(directory, fileName), bytes);
                    var icon = IconLabel(zip, targets, (string?)imageData?.Attribute(R + "id"));
                    // The name comes from the first source that has one: the image title, then the
                    // text drawn in the icon, then the name stored in the object. Failing all
                    // three, it is "Attachment n".
                    var given = title.Length > 0 ? title : icon.Length > 0 ? icon : !string.IsNullOrWhiteSpace(storedName) ? storedName : string.Empty;
                    var name = given.Length > 0
                        ? given
                        : UiText.Say("Allegato " + index, "Attachment " + index);
                    // A name that already ends where the extension would go must not get a second one after it.
                    var extensionText = name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? string.Empty : " (" + extension.TrimStart('.').ToUpperInvariant() + ")";
                    var markdown = "📎 " + name + extensionText;
                    // Backslashes are escaped first, so the backslashes added before brackets are
                    // not doubled.
                    markdown = markdown
                        .Replace(@"\", @"\\")
                        .Replace("[", @"\[")
                        .Replace("]", @"\]");
                    _links.Add(new WordAttachmentFile
                    {
                        Number = index,
                        Name = name,
                        Extension = extension,
                        FullPath = Path.Combine(directory, fileName),
                        Link = linkPrefix + "/" + fileName,
                        LinkText = markdown,
                    });
                    // w:object sits inside a run, so a w:t in its place reads as text of that run.
                    // The spaces keep the token apart from the text around it. The four-digit form
                    // is what Token matches.
                    picture.ReplaceWith(new XElement(W + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"),
                        $" MDEATTACH{index:0000}X "));
                }
                catch (InvalidDataException cannot)
                {
                    // Only the last reason is kept, and the warning reports it for all failed
                    // objects. Exceptions other than InvalidDataException, such as a failed file
                    // write, are not caught here.
                    unreadable++;
                    unreadableBecause = cannot.Message;
                }
            }

            if (unreadable > 0)
            {
                warnings.Add(UiText.Say(unreadable + " allegati incorporati nel Word non sono stati estratti, nel documento resta la loro icona: " + unreadableBecause + ".", unreadable + " attachments embedded in the Word document were not extracted, their icon stays in the document: " + unreadableBecause + "."));
            }

            // With nothing extracted, the caller gets null rather than an unchanged copy.
            if (_links.Count == 0)
            {
                return null;
            }

            // The entry is deleted and created again, so the new XML is written with no tail left
            // over from the old one.
            documentEntry.Delete();
            using (var stream = zip.CreateEntry("word/document.xml").Open())
            {
                document.Save(stream);
            }
        }
        // The archive writes its changes into copy only when it is disposed, so the rewind must
        // come after the using block.
        copy.Position = 0;
        return copy;
    }

    /// <summary>
    /// Text drawn into the object's icon image, with the part found the same way as the object's
    /// own target. Empty when there is no icon relationship or no such part.
    /// </summary>
    private static string IconLabel(ZipArchive zip, Dictionary<string, string> targets, string? iconRelationship)
    {
        if (iconRelationship == null || !targets.TryGetValue(iconRelationship, out var target))
        {
            return string.Empty;
        }
        var entry = zip.GetEntry(target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "word/" + target);
        if (entry == null)
        {
            return string.Empty;
        }
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return MetafileLabel(memory.ToArray());
    }

    /// <summary>
    /// The text drawn into an enhanced metafile, read from its
    /// EMR_EXTTEXTOUTW records (record type 84). Empty when this is not an
    /// emf or it carries no text.
    /// </summary>
    internal static string MetafileLabel(byte[] emf)
    {
        // 88 bytes is the shortest header read here. The first record must be the header (type 1)
        // with the enhanced-metafile signature at offset 40.
        if (emf == null || emf.Length < 88 || BitConverter.ToUInt32(emf, 0) != 1u || BitConverter.ToUInt32(emf, 40) != 0x464D4520u)
        {
            return string.Empty;
        }
        var text = new StringBuilder();
        long position = 0;
        // Walks the records by their declared size. A size under 8, or one that runs past the end,
        // stops the walk; this also keeps a zero size from looping forever.
        while (position + 8 <= emf.Length)
        {
            var type = BitConverter.ToUInt32(emf, (int)position);
            var length = BitConverter.ToUInt32(emf, (int)position + 4);
            if (length < 8 || position + length > emf.Length)
            {
                break;
            }
            if (type == 84 && length >= 52)
            {
                // type and size(8), rclBounds(16), iGraphicsMode(4), exScale(4), eyScale(4), then EMRTEXT:
                // ptlReference(8), nChars at 44, offString at 48.
                var count = BitConverter.ToUInt32(emf, (int)position + 44);
                var offset = BitConverter.ToUInt32(emf, (int)position + 48);
                // Characters are UTF-16, two bytes each, and must lie inside the record. For
                // example, 5 characters at offset 76 need a record length of at least 86. The
                // ulong arithmetic keeps a huge count from wrapping.
                if (offset + 2ul * count <= length)
                {
                    text.Append(System.Text.Encoding.Unicode.GetString(emf, (int)(position + offset), (int)(2 * count)));
                }
            }
            position += length;
        }
        // Text from separate records is joined with no separator, then runs of whitespace collapse
        // to one space.
        return Regex.Replace(text.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Must run on the instance that did Extract. Token n becomes the link of Files[n - 1], and a
    /// number with no attachment is left as it is.
    /// </summary>
    public string FinishMarkdown(string markdown)
    {
        return Token.Replace(markdown, match =>
        {
            var index = int.Parse(match.Groups[1].Value) - 1;
            return index >= 0 && index < _links.Count ? _links[index].MarkdownLink : match.Value;
        });
    }

    /// <summary>
    /// The file inside an embedded object, its extension and, when the object
    /// carries one, its original name: an OPC package, directly or in the
    /// <c>Package</c> stream of a compound file; a pdf in the <c>CONTENTS</c>
    /// stream; a packaged file in the <c>Ole10Native</c> stream; or a legacy
    /// Office compound document recognised by its streams.
    /// </summary>
    internal static (byte[] Bytes, string Extension, string? Name) Unwrap(byte[] bytes, string progId)
    {
        // An object that is itself a zip is taken whole. Only after that is it read as a compound
        // file.
        if (IsZip(bytes))
        {
            return (bytes, OfficeExtension(bytes, progId), null);
        }
        if (!CompoundFile.LooksLikeOne(bytes))
        {
            throw new InvalidDataException("un allegato di tipo «" + progId + "» è in un formato che MdExplorer non sa aprire");
        }
        var compound = new CompoundFile(bytes);
        var inner = compound.Stream("Package");
        if (inner != null && IsZip(inner))
        {
            return (inner, OfficeExtension(inner, progId), null);
        }
        var contents = compound.Stream("CONTENTS");
        if (contents != null && StartsWith(contents, "%PDF"))
        {
            return (contents, ".pdf", null);
        }
        // The stream name really begins with the control character U+0001.
        var native = compound.Stream("\u0001Ole10Native");
        if (native != null)
        {
            return Ole10Native(native);
        }
        // Stream names are compared without regard to case.
        var streams = new HashSet<string>(compound.StreamNames, StringComparer.OrdinalIgnoreCase);
        if (streams.Contains("WordDocument"))
        {
            return (bytes, ".doc", null);
        }
        if (streams.Contains("Workbook") || streams.Contains("Book"))
        {
            return (bytes, ".xls", null);
        }
        if (streams.Contains("PowerPoint Document"))
        {
            return (bytes, ".ppt", null);
        }
        if (streams.Contains("VisioDocument"))
        {
            return (bytes, ".vsd", null);
        }
        throw new InvalidDataException("in un allegato di tipo «" + progId + "» non c'è un file che MdExplorer sappia riconoscere");
    }

    /// <summary>
    /// The name and the content of a file packaged in an OLE native object.
    /// </summary>
    private static (byte[] Bytes, string Extension, string? Name) Ole10Native(byte[] native)
    {
        try
        {
            // Layout as read here: 6 header bytes, then a null-terminated label and a
            // null-terminated path, then 4 bytes skipped, a length-prefixed temporary path, and
            // finally the length-prefixed data.
            var position = 6;
            var label = ReadText(native, ref position);
            var path = ReadText(native, ref position);
            position += 4;
            var temporary = BitConverter.ToInt32(native, position);
            position += 4 + temporary;
            var length = BitConverter.ToInt32(native, position);
            position += 4;
            // Sizes that still do not fit make BitConverter or Array.Copy throw an
            // ArgumentException. The catch below turns it into InvalidDataException.
            if (length < 0 || position + length > native.Length)
            {
                throw new InvalidDataException("un allegato generico dichiara una misura che non torna");
            }
            // The path is preferred to the label. Backslashes become slashes so Windows paths
            // split on any platform; "C:\Temp\Notes.TXT" gives ".txt" and the name "Notes.TXT".
            var extension = Path.GetExtension((path.Length > 0 ? path : label).Replace('\\', '/')).ToLowerInvariant();
            // Anything but a dot followed by 1 to 8 lowercase letters or digits is saved as
            // ".bin".
            if (!Regex.IsMatch(extension, @"^\.[a-z0-9]{1,8}$"))
            {
                extension = ".bin";
            }
            var result = new byte[length];
            Array.Copy(native, position, result, 0, length);
            return (result, extension, Path.GetFileName((path.Length > 0 ? path : label).Replace('\\', '/')));
        }
        catch (Exception cannot) when (cannot is ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("un allegato generico ha un'intestazione che non si legge");
        }
    }

    private static string ReadText(byte[] bytes, ref int position)
    {
        // Strings are null-terminated and read one byte per character; position ends just past the
        // zero byte.
        var end = Array.IndexOf<byte>(bytes, 0, position);
        if (end < 0)
        {
            throw new InvalidDataException("un allegato generico ha un'intestazione che non si legge");
        }
        var text = System.Text.Encoding.Latin1.GetString(bytes, position, end - position);
        position = end + 1;
        return text;
    }

    /// <summary>
    /// The extension an OPC package kept inside an OLE object is saved
    /// under, by the kind of document it is; a vbaProject.bin part marks
    /// the macro-enabled variants.
    /// </summary>
    private static string OfficeExtension(byte[] zipBytes, string progId)
    {
        // The first match wins, in this order: word/, xl/, ppt/, visio/. A vbaProject.bin anywhere
        // in the package picks the macro variant.
        using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
        var macros = zip.Entries.Any(entry => entry.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase));
        if (zip.Entries.Any(entry => entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase)))
        {
            return macros ? ".docm" : ".docx";
        }
        if (zip.Entries.Any(entry => entry.FullName.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)))
        {
            return macros ? ".xlsm" : ".xlsx";
        }
        if (zip.Entries.Any(entry => entry.FullName.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)))
        {
            return macros ? ".pptm" : ".pptx";
        }
        if (zip.Entries.Any(entry => entry.FullName.StartsWith("visio/", StringComparison.OrdinalIgnoreCase)))
        {
            return ".vsdx";
        }
        return ".zip";
    }

    private static bool IsZip(byte[] bytes)
    {
        // Matches the signature of a zip local file header.
        return bytes.Length > 4 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K' && bytes[2] == 0x03 && bytes[3] == 0x04;
    }

    private static bool StartsWith(byte[] bytes, string text)
    {
        return bytes.Length >= text.Length && System.Text.Encoding.ASCII.GetString(bytes, 0, text.Length) == text;
    }
}
