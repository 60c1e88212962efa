using System.IO;
using System.Text;

namespace MdExplorer.RemoteProtocol;

/// <summary>
/// Mixed decoding: text files almost always live in UTF-8, but can also hold single
/// 8-bit bytes left over from cp850/cp1252 legacy content. A valid UTF-8 sequence that reads
/// as a plausible character wins over the 8-bit reading; every other byte is read in the
/// 8-bit encoding.
/// </summary>
public static class TextDecoding
{
    public const string Utf8 = "utf-8";
    public const string Ibm850 = "ibm850";
    public const string Windows1252 = "windows-1252";
    static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    /// <summary>
    /// throwOnInvalidBytes makes every GetString below throw DecoderFallbackException instead of
    /// substituting U+FFFD, and every try/catch here relies on that. The false first argument
    /// leaves GetPreamble empty, so Encode adds the UTF-8 byte order mark by hand.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>What a file's RULE (extension → single encoding) may use; never "mixed" —
    /// a rule is ONE encoding end to end.</summary>
    public static readonly string[] Assignable = [Utf8, Ibm850, Windows1252, "utf-16", "utf-16BE"];

    /// <summary>"mixed-&lt;8-bit&gt;": a way of READING (plausible UTF-8 sequences as UTF-8,
    /// every other byte as the 8-bit encoding). Never a rule and never saved: a file is
    /// written in ONE encoding.</summary>
    public const string MixedPrefix = "mixed-";

    /// <summary>
    /// Runs before any member is used, so ibm850 and windows-1252 resolve in Get.
    /// </summary>
    static TextDecoding()
    {
        // cp850/cp1252 are not built into .NET; the code pages provider makes them available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Does this look like text, so decoding is worth attempting? UTF-16 with a
    /// byte order mark, or no NUL byte.</summary>
    public static bool LooksLikeText(ReadOnlySpan<byte> head)
        => Utf16Bom(head) is not null || !head.Contains((byte)0);

    /// <summary>
    /// Decode raw bytes as text: UTF-16 (byte order mark), else UTF-8 (strict, with or without
    /// byte order mark), else one of the two 8-bit guesses. Null if it is not text
    /// (no UTF-16 byte order mark and a NUL byte) — then the caller treats it as binary.
    /// </summary>
    public static DecodedText? Decode(byte[] bytes)
    {
        ReadOnlySpan<byte> head = bytes;
        // Checked before the NUL test: UTF-16 text of ASCII characters is full of NUL bytes. Any
        // file starting FF FE or FE FF is read as UTF-16, and the two mark bytes are skipped.
        if (Utf16Bom(head) is { } utf16)
            return new(utf16.GetString(bytes, 2, bytes.Length - 2), utf16.WebName, Bom: true);

        if (head.Contains((byte)0)) return null;

        // Strict UTF-8 first; with a UTF-8 byte order mark a failure is not retried as 8-bit.
        var utf8Bom = head.StartsWith(Utf8Bom);
        var start = utf8Bom ? 3 : 0;
        try
        {
            // With a UTF-8 byte order mark the when filter lets the DecoderFallbackException leave
            // Decode.
            return new(StrictUtf8.GetString(bytes, start, bytes.Length - start), Utf8, utf8Bom);
        }
        catch (DecoderFallbackException) when (!utf8Bom)
        {
            // Not UTF-8: an 8-bit file.
        }

        var guess = Guess8Bit(bytes);
        // Only an 8-bit result carries the letter count. UTF-8 and UTF-16 results leave it at the
        // record's default.
        return new(Get(guess).GetString(bytes), guess, false, null, CountUtf8Letters(bytes));
    }

    /// <summary>
    /// Decode with the encoding assigned by the file's extension rule. UTF-16, UTF-8 and mixed
    /// rules decode exactly as assigned. For an 8-bit rule, bytes that are valid UTF-8 whose
    /// non-ASCII characters are all plausible read as UTF-8; otherwise the rule's encoding
    /// decodes, along with the count of plausible UTF-8 letters in the bytes.
    /// </summary>
    public static DecodedText DecodeWithRule(byte[] bytes, string rule)
    {
        // These rules decode exactly as named, with no UTF-8 check.
        if (rule.StartsWith("utf-16", StringComparison.Ordinal) || rule == Utf8
            || rule.StartsWith(MixedPrefix, StringComparison.Ordinal))
        {
            return DecodeAs(bytes, rule);
        }

        string? utf8;
        try { utf8 = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { utf8 = null; }

        // Valid UTF-8 with at least one non-ASCII character, all of them plausible: UTF-8 wins.
        if (utf8 is not null && HasOnlyPlausibleNonAscii(utf8, out var any) && any)
        {
            // The whole file is UTF-8, so there are no stray UTF-8 letters to count.
            return new(utf8, Utf8, false, rule, 0);
        }

        return new(Get(rule).GetString(bytes), rule, false, rule, CountUtf8Letters(bytes));
    }

    /// <summary>Every non-ASCII character of the decode is one the mixed reading would keep.</summary>
    static bool HasOnlyPlausibleNonAscii(string text, out bool any)
    {
        any = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c < 0x80) continue;
            any = true;
            // A surrogate pair is checked as one character, and i++ skips its low half.
            var added = char.IsHighSurrogate(c) && i + 1 < text.Length
                ? text.Substring(i++, 2)
                : c.ToString();
            if (!PlausibleAdded(added)) return false;
        }
        return true;
    }

    /// <summary>How many valid UTF-8 sequences reading as plausible characters the bytes hold
    /// (0 = none: a pure 8-bit text).</summary>
    public static int CountUtf8Letters(byte[] bytes)
    {
        var letters = 0;
        var i = 0;
        while (i < bytes.Length)
        {
            var lead = bytes[i];
            // C0/C1 would only start overlong forms, and F5 and above exceed U+10FFFF, so those
            // leads count as no sequence.
            var len = lead is >= 0xC2 and <= 0xDF ? 2
                : lead is >= 0xE0 and <= 0xEF ? 3
                : lead is >= 0xF0 and <= 0xF4 ? 4
                : 0;
            // A sequence cut off by the end of the bytes is not counted.
            if (len > 0 && i + len <= bytes.Length)
            {
                try
                {
                    // Skipping the whole sequence keeps its continuation bytes from being read as
                    // leads. Continuation bytes 80–BF get len 0, so a failed lead advances one
                    // byte.
                    if (PlausibleAdded(StrictUtf8.GetString(bytes, i, len))) { letters++; i += len; continue; }
                }
                catch (DecoderFallbackException) { }
            }
            i++;
        }
        return letters;
    }

    /// <summary>
    /// The extension rule for a file as it IS BEING READ: null without rules, with a Unicode
    /// byte order mark, or when the rule is UTF-8; else the rule for the lower-cased extension.
    /// </summary>
    public static string? ForExtension(string path, ReadOnlySpan<byte> head,
        IReadOnlyDictionary<string, string>? rules)
    {
        if (rules is null || rules.Count == 0) return null;
        // A Unicode byte order mark outranks any extension rule.
        if (Utf16Bom(head) is not null || head.StartsWith(Utf8Bom)) return null;

        // GetExtension keeps the dot, so "A.TXT" looks up ".txt". Rule keys must be lower case and
        // include the dot. A UTF-8 rule gives null because Decode already tries strict UTF-8
        // first.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension.Length > 0 && rules.TryGetValue(extension, out var rule) && rule != Utf8
            ? rule : null;
    }

    /// <summary>
    /// Decode with exactly that encoding. A mixed encoding reads as <see cref="DecodeMixed"/>;
    /// UTF-8 that is not valid fails with the offset of the bad byte; UTF-16 skips its own byte
    /// order mark when present.
    /// </summary>
    public static DecodedText DecodeAs(byte[] bytes, string encoding)
    {
        if (encoding.StartsWith(MixedPrefix, StringComparison.Ordinal))
        {
            // "mixed-ibm850" decodes with "ibm850" as the 8-bit side.
            return new(DecodeMixed(bytes, encoding[MixedPrefix.Length..]), encoding);
        }

        ReadOnlySpan<byte> head = bytes;
        if (encoding == Utf8)
        {
            var bom = head.StartsWith(Utf8Bom);
            var start = bom ? 3 : 0;
            try
            {
                return new(StrictUtf8.GetString(bytes, start, bytes.Length - start), Utf8, bom);
            }
            catch (DecoderFallbackException e)
            {
                throw new RemoteFailure("not_utf8",
                    $"not valid UTF-8 (byte at {e.Index + start}): choose another encoding");
            }
        }

        if (encoding.StartsWith("utf-16", StringComparison.Ordinal))
        {
            var enc = Get(encoding);
            var preamble = enc.GetPreamble();
            var bom = preamble.Length > 0 && head.StartsWith(preamble);
            var start = bom ? preamble.Length : 0;
            return new(enc.GetString(bytes, start, bytes.Length - start), encoding, Bom: true);
        }

        return new(Get(encoding).GetString(bytes), encoding);
    }

    /// <summary>
    /// Mixed reading, bytes to characters: each sequence that is valid UTF-8 and reads as a
    /// plausible character decodes as UTF-8; every other byte is the 8-bit encoding itself.
    /// </summary>
    public static string DecodeMixed(byte[] bytes, string eightBit)
    {
        var ansi = Get(eightBit);
        // Each input byte yields at most one char (a 4-byte sequence gives 2 chars), so
        // bytes.Length is enough capacity.
        var output = new System.Text.StringBuilder(bytes.Length);
        var i = 0;
        while (i < bytes.Length)
        {
            var byte1 = bytes[i];
            // Bytes below 0x80 are the same character in UTF-8 and both code pages.
            if (byte1 < 0x80) { output.Append((char)byte1); i++; continue; }
            var len = byte1 is >= 0xC2 and <= 0xDF ? 2
                : byte1 is >= 0xE0 and <= 0xEF ? 3
                : byte1 is >= 0xF0 and <= 0xF4 ? 4
                : 0;                                  // 80-BF and C0/C1/F5-FF are never the start of a sequence
            if (len > 0 && i + len <= bytes.Length)
            {
                try
                {
                    // StrictUtf8 rejects overlongs, surrogate code points and truncated sequences.
                    var candidate = StrictUtf8.GetString(bytes, i, len);
                    // Only a plausible character is taken as UTF-8; otherwise the bytes stay 8-bit.
                    if (PlausibleAdded(candidate)) { output.Append(candidate); i += len; continue; }
                }
                catch (DecoderFallbackException) { }
            }
            output.Append(ansi.GetString(bytes, i, 1));   // one stray byte, one 8-bit character
            i++;
        }
        return output.ToString();
    }

    /// <summary>Latin letters, Latin-1 symbols, the euro sign, general punctuation (dashes,
    /// quotes), box drawing and block elements, and characters outside the BMP.</summary>
    static bool PlausibleAdded(string candidate)
    {
        // candidate comes from 2–4 valid bytes, so it is never empty. A leading surrogate means a
        // 4-byte sequence outside the BMP, which is always accepted. C2 80–C2 9F decode to C1
        // controls and are rejected, so those byte pairs stay 8-bit. C3 A9 gives 'é' (U+00E9) and
        // is kept.
        var c = candidate[0];
        return char.IsSurrogate(c)
            || c is >= '\u00C0' and <= '\u024F' && char.IsLetter(c)
            || c is >= '\u00A0' and <= '\u00BF' or '\u20AC' or >= '\u2010' and <= '\u2027'
                or >= '\u2500' and <= '\u259F';
    }

    /// <summary>Encode text for writing: the chosen encoding (strictly — a character the
    /// encoding cannot write fails on the spot, never «?»), with a byte order mark when asked.</summary>
    public static byte[] Encode(string text, string encoding, bool bom)
    {
        // «mixed» is only a way of reading: a file is WRITTEN in ONE encoding.
        if (encoding.StartsWith(MixedPrefix, StringComparison.Ordinal))
            throw new RemoteFailure("bad_request",
                "a file is written in ONE encoding: choose UTF-8, CP-850 or CP-1252");

        var enc = Get(encoding);
        byte[] body;
        // Get uses exception fallbacks, so an unwritable character throws here rather than
        // becoming '?'.
        try { body = enc.GetBytes(text); }
        catch (EncoderFallbackException e)
        {
            // CharUnknownHigh is set when a surrogate pair could not be written, so both halves
            // are shown as one character.
            var ch = e.CharUnknownHigh != '\0'
                ? new string([e.CharUnknownHigh, e.CharUnknownLow])
                : e.CharUnknown.ToString();
            throw new RemoteFailure("not_representable",
                $"the file is {DisplayName(encoding)}: the character «{ch}» cannot be written in it");
        }

        if (!bom) return body;

        // StrictUtf8's preamble is empty, so the UTF-8 mark comes from Utf8Bom.
        var preamble = encoding == Utf8 ? Utf8Bom : enc.GetPreamble();
        var result = new byte[preamble.Length + body.Length];
        preamble.CopyTo(result, 0);
        body.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>Nice name for messages.</summary>
    public static string DisplayName(string encoding) => encoding switch
    {
        Utf8 => "UTF-8",
        Ibm850 => "CP-850",
        Windows1252 => "CP-1252",
        "utf-16" => "UTF-16 LE",
        "utf-16BE" => "UTF-16 BE",
        _ when encoding.StartsWith(MixedPrefix, StringComparison.Ordinal)
            => "UTF-8 + " + DisplayName(encoding[MixedPrefix.Length..]),
        _ => encoding,
    };

    /// <summary>
    /// Picks whichever code page's decode scores higher under Score.
    /// </summary>
    public static string Guess8Bit(byte[] bytes)
    {
        // 0x81, 0x8D, 0x8F, 0x90 and 0x9D are undefined in Windows-1252: any of them rules it out.
        if (bytes.Any(b => b is 0x81 or 0x8D or 0x8F or 0x90 or 0x9D)) return Ibm850;
        var ibm = Score(Get(Ibm850).GetString(bytes));
        var ansi = Score(Get(Windows1252).GetString(bytes));
        // Ties go to CP-850.
        return ansi > ibm ? Windows1252 : Ibm850;
    }

    /// <summary>How much a decode of an 8-bit text reads like words: accented letters beside
    /// other letters score; the same letter twice in a row, a capital right after a lower-case
    /// letter, and non-letters outside box drawing count against.</summary>
    internal static int Score(string s)
    {
        int score = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c < 0x80) continue;                   // ASCII neither votes nor penalises
            // Missing neighbours count as spaces, so a letter at either end can still score as
            // isolated.
            var prev = i > 0 ? s[i - 1] : ' ';
            var next = i + 1 < s.Length ? s[i + 1] : ' ';
            if (char.IsLetter(c))
            {
                // Scores: "café" decoded with é after 'f' gives +3. An 'é' between spaces gives
                // +1. "ÃÃ" costs 2 per letter.
                if (c == prev || c == next) score -= 2;      // the same letter twice in a row
                else if (char.IsUpper(c) && char.IsLower(prev)) score -= 3;  // accented in the middle of a word
                else score += char.IsLetter(prev) || char.IsLetter(next) ? 3 : 1;  // an isolated letter scores less
            }
            else if (c is < '\u2500' or > '\u259F') score -= 2;        // non-letters outside box drawing
        }
        return score;
    }

    /// <summary>
    /// Every encoding except UTF-8 is built with exception fallbacks in both directions.
    /// </summary>
    static Encoding Get(string name) => name == Utf8
        ? StrictUtf8
        : Encoding.GetEncoding(name, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    static Encoding? Utf16Bom(ReadOnlySpan<byte> head)
    {
        // UnicodeEncoding(bigEndian, byteOrderMark, throwOnInvalidBytes): FF FE is little-endian
        // and FE FF is big-endian.
        if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) return new UnicodeEncoding(false, true, true);
        if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF) return new UnicodeEncoding(true, true, true);
        return null;
    }
}
