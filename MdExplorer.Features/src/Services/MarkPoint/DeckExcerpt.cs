using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.MarkPoint;

/// <summary>
/// The part of a deck a courier can actually use. A whole deck can be an order of magnitude longer
/// than what the target point refers to. The slide with the given title comes first, then the
/// slides around it, nearest first, as long as they fit. When that slide cannot be found, the deck
/// is cut at the limit.
/// </summary>
public static class DeckExcerpt
{
    private static readonly Regex Fence = new(@"^\s*(```|~~~)");
    private static readonly Regex Heading = new(@"^\s*#{1,6}\s+(.*?)\s*#*\s*$");

    public static string Take(string deck, string slideTitle, int maxChars, out bool truncated)
    {
        // Truncated is true whenever the deck is longer than the limit, even when the excerpt
        // happens to fit.
        truncated = deck.Length > maxChars;
        if (!truncated) return deck;
        var slides = Split(deck);
        var center = FindSlide(slides, slideTitle);
        // With no matching slide the cut is blind and can end mid-slide.
        if (center < 0) return deck[..maxChars];
        var lo = center;
        var hi = center;
        // The found slide is always kept whole, so alone it can exceed maxChars.
        var length = slides[center].Length;
        bool grew;
        do
        {
            grew = false;
            // Each round tries the next slide after, then the one before. A side that no longer
            // fits stops growing while the other may go on.
            foreach (var candidate in new[] { hi + 1, lo - 1 })
            {
                if (candidate < 0 || candidate >= slides.Count) continue;
                if (length + slides[candidate].Length > maxChars) continue;
                length += slides[candidate].Length;
                if (candidate > hi) hi = candidate; else lo = candidate;
                grew = true;
            }
        } while (grew);
        // The kept slides form one run in deck order.
        return string.Concat(slides.Skip(lo).Take(hi - lo + 1));
    }

    /// <summary>
    /// One segment per slide, delimiters included: the first body line starts right after the
    /// previous delimiter, trailing blank lines travel with the slide they follow. Fences protect a
    /// `---` shown as an example.
    /// </summary>
    internal static List<string> Split(string deck)
    {
        var lines = deck.Replace("\r\n", "\n").Split('\n');
        var slides = new List<string>();
        var current = new List<string>();
        var inFence = false;
        // A deck opening with `---` starts with front matter: everything up to the closing `---`
        // is one segment of its own.
        var metadataOpen = lines.Length > 0 && lines[0].Trim() == "---";
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (metadataOpen)
            {
                current.Add(line);
                // From the second line on, so the opening "---" does not close the front matter
                // itself.
                if (i > 0 && line.Trim() == "---")
                {
                    metadataOpen = false;
                    slides.Add(string.Join("\n", current) + "\n");
                    current.Clear();
                }
                continue;
            }
            if (Fence.IsMatch(line)) inFence = !inFence;
            // Both "---" and "--" end a slide. The delimiter line stays with the slide it closes.
            if (!inFence && (line.Trim() == "---" || line.Trim() == "--"))
            {
                current.Add(line);
                slides.Add(string.Join("\n", current) + "\n");
                current.Clear();
            }
            else current.Add(line);
        }
        // Every segment but the last ends with "\n". Joining them all gives back the deck with
        // "\n" line endings.
        if (current.Count > 0) slides.Add(string.Join("\n", current));
        return slides;
    }

    private static int FindSlide(IReadOnlyList<string> slides, string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return -1;
        var wanted = Normalize(title);
        for (var i = 0; i < slides.Count; i++)
        {
            var inFence = false;
            foreach (var line in slides[i].Split('\n'))
            {
                // A fence line toggles the state and is never taken for a heading.
                if (Fence.IsMatch(line)) { inFence = !inFence; continue; }
                if (inFence) continue;
                var heading = Heading.Match(line);
                if (heading.Success && Normalize(heading.Groups[1].Value) == wanted) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Emphasis marks go, whitespace collapses and case is dropped: "**Our  Plan**" and "our plan"
    /// match.
    /// </summary>
    private static string Normalize(string s) =>
        Regex.Replace(Regex.Replace(s, @"[*_`]", ""), @"\s+", " ").Trim().ToLowerInvariant();
}
