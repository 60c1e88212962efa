namespace MdExplorer.RemoteProtocol;

/// One decoded file: the text, whether it carries a byte order mark and the encoding used, so a save can
/// keep the file's own encoding.
public sealed class DecodedText (string text, string encoding, bool Bom = false, string? ruleEncoding = null, int utf8Letters = 0)
{
    public string Text { get; } = text;
    /// <summary>
    /// Write saves in this encoding when the request names none. A name starting "utf-16" always
    /// gets a mark.
    /// </summary>
    public string Encoding { get; } = encoding;
    public bool Bom { get; } = Bom;
    /// The encoding the file's extension rule asks for; null when no rule matched.
    public string? RuleEncoding { get; } = ruleEncoding;
    /// Letter count reported by the decoding.
    public int Utf8Letters { get; } = utf8Letters;
}
