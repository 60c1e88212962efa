using Markdig;

namespace MdExplorer.Features.Services.SourceMapping;

/// <summary>
/// I cambiamenti fra due versioni di un documento Markdown, per blocchi top-level: i
/// blocchi le cui righe si accoppiano tutte fra le due versioni restano fermi, gli elenchi
/// si scompongono nelle loro voci, e ogni tratto fra due blocchi accoppiati diventa una
/// zona cambiata. Un elenco le cui voci cambiate non si possono collocare viene trattato
/// come blocco intero. Restituisce righe, e chi chiede decide cosa farne. Le righe sono
/// quelle della rappresentazione interna del lettore (LF al posto di CRLF), come nel resto
/// del motore di mappatura.
/// </summary>
public static class MarkdownChangeRegions
{
    /// <summary>
    /// Throws InvalidOperationException when either version is over 20000 lines or when Myers
    /// matching returns null. A null text counts as empty.
    /// </summary>
    public static MarkdownChanges Compute(string oldText, string newText, MarkdownPipeline pipeline)
    {
        if (pipeline is null)
        {
            throw new ArgumentNullException(nameof(pipeline));
        }

        var srcOld = Normalize(oldText);
        var srcNew = Normalize(newText);
        var oldLines = srcOld.Split('\n');
        var newLines = srcNew.Split('\n');

        // This check runs before any parsing or matching, so oversized input costs only the split.
        // A trailing newline adds one empty final line to the count.
        if (oldLines.Length > 20000 ||
            newLines.Length > 20000)
        {
            throw new InvalidOperationException(UiText.Say(
                "Il documento supera le 20000 righe: le parti cambiate non si calcolano. Usa la vista testuale.",
                "The document is over 20000 lines: the changed parts cannot be computed. Use the text view."));
        }

        // toNew[i] is the new line matched to old line i, or -1 when it has no match. toOld is the
        // inverse map.
        var (toNew, toOld) = MatchLines(oldLines, newLines);

        var docOld = Markdown.Parse(srcOld, pipeline);
        var docNew = Markdown.Parse(srcNew, pipeline);
        var startsOld = LineStarts(srcOld);
        var startsNew = LineStarts(srcNew);
        var touchedLists = new HashSet<Markdig.Syntax.Block>();

        List<Unit> unitsOld;
        List<Unit> unitsNew;
        List<MarkdownChangeRegion> regions;

        // Each pass rebuilds the units, keeping the lists collected so far as whole blocks. A pass
        // that collapses anything has its regions discarded. The loop ends because a whole list
        // yields a unit with no List, so collapse only ever holds lists not yet in touchedLists.
        while (true)
        {
            unitsOld = Units(docOld, startsOld, touchedLists);
            unitsNew = Units(docNew, startsNew, touchedLists);
            Pair(unitsOld, unitsNew, toNew, toOld);
            regions = Walk(unitsOld, unitsNew, newLines.Length, out var collapse);
            if (collapse.Count == 0)
            {
                break;
            }

            foreach (var list in collapse)
            {
                touchedLists.Add(list);
            }
        }

        return new MarkdownChanges
        {
            Regions = regions,
            HiddenChanges = HasHiddenChanges(unitsOld, toNew, oldLines) ||
                            HasHiddenChanges(unitsNew, toOld, newLines),
            OldLines = oldLines,
            NewLines = newLines
        };
    }

    private static string Normalize(string text)
    {
        // CRLF must be replaced before a lone CR. The other order would turn each CRLF into two
        // line breaks.
        return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>Offset di inizio di ogni riga.</summary>
    private static int[] LineStarts(string text)
    {
        var list = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                list.Add(i + 1);
            }
        }

        return list.ToArray();
    }

    private static int LineOf(int[] starts, int offset)
    {
        var found = Array.BinarySearch(starts, offset);
        return found < 0 ? ~found - 1 : found;
    }

    /// <summary>
    /// Accoppia le righe uguali delle due versioni: prima il prefisso e il suffisso comuni,
    /// poi il tratto centrale con l'algoritmo di Myers; se le due versioni divergono troppo
    /// il calcolo si rifiuta.
    /// </summary>
    private static (int[] ToNew, int[] ToOld) MatchLines(string[] a, string[] b)
    {
        var toNew = Enumerable.Repeat(-1, a.Length).ToArray();
        var toOld = Enumerable.Repeat(-1, b.Length).ToArray();

        var pre = 0;
        while (pre < a.Length && pre < b.Length && a[pre] == b[pre])
        {
            toNew[pre] = pre;
            toOld[pre] = pre;
            pre++;
        }

        var post = 0;
        // The bound on post stops the suffix from overlapping lines the prefix already took. For
        // example, "a","a" against "a" matches only once.
        while (post < a.Length - pre && post < b.Length - pre &&
               a[a.Length - 1 - post] == b[b.Length - 1 - post])
        {
            toNew[a.Length - 1 - post] = b.Length - 1 - post;
            toOld[b.Length - 1 - post] = a.Length - 1 - post;
            post++;
        }

        var aLen = a.Length - pre - post;
        var bLen = b.Length - pre - post;
        // A middle that is empty on one side is a pure insertion or removal, so its lines stay at
        // -1.
        if (aLen == 0 || bLen == 0)
        {
            return (toNew, toOld);
        }

        var matched = MarkdownSourceMapService.MyersMatch(a, pre, aLen, b, pre, bLen);
        if (matched == null)
        {
            throw new InvalidOperationException(UiText.Say(
                "Le due versioni differiscono per più di 2000 righe: le parti cambiate non si calcolano. Usa la vista testuale.",
                "The two versions differ by more than 2000 lines: the changed parts cannot be computed. Use the text view."));
        }

        // Pairs carry absolute indices: Key indexes a and Value indexes b.
        foreach (var pair in matched)
        {
            toNew[pair.Key] = pair.Value;
            toOld[pair.Value] = pair.Key;
        }

        return (toNew, toOld);
    }

    /// <summary>
    /// Start and End are zero-based inclusive line indices. List is the enclosing list for an item
    /// and null for a whole block. Peer indexes the paired unit in the other sequence.
    /// </summary>
    private sealed class Unit
    {
        public int Start;
        public int End;
        public Markdig.Syntax.Block List;
        public bool Touched;
        public int Peer = -1;
    }

    private static List<Unit> Units(
        Markdig.Syntax.MarkdownDocument document, int[] starts, HashSet<Markdig.Syntax.Block> whole)
    {
        var list = new List<Unit>();
        foreach (var block in document)
        {
            // These blocks never become units. Their changed lines are reported only through
            // HiddenChanges.
            if (block is Markdig.Extensions.Yaml.YamlFrontMatterBlock or
                Markdig.Syntax.LinkReferenceDefinitionGroup or
                Markdig.Extensions.Footnotes.FootnoteGroup or
                Markdig.Syntax.BlankLineBlock)
            {
                continue;
            }

            // An empty list falls through and is kept as one block.
            if (block is Markdig.Syntax.ListBlock ul && !whole.Contains(ul) && ul.Count > 0)
            {
                foreach (var item in ul)
                {
                    list.Add(UnitOf(item, starts, ul));
                }

                continue;
            }

            list.Add(UnitOf(block, starts, null));
        }

        return list;
    }

    private static Unit UnitOf(Markdig.Syntax.Block block, int[] starts, Markdig.Syntax.Block list)
    {
        var start = block.Line;
        // Span.End is inclusive, so its line is the block's last line. A negative end leaves a
        // one-line unit.
        var end = block.Span.End >= 0 ? LineOf(starts, block.Span.End) : start;
        return new Unit { Start = start, End = Math.Max(start, end), List = list };
    }

    private static void Pair(List<Unit> oldUnits, List<Unit> newUnits, int[] oldToNew, int[] newToOld)
    {
        foreach (var unit in oldUnits)
        {
            // Every unit starts as touched, and only an exact line-by-line match below clears it.
            unit.Touched = true;
            unit.Peer = -1;
        }

        foreach (var unit in newUnits)
        {
            unit.Touched = true;
            unit.Peer = -1;
        }

        var newByStart = new Dictionary<int, int>();
        for (var i = 0; i < newUnits.Count; i++)
        {
            newByStart[newUnits[i].Start] = i;
        }

        for (var i = 0; i < oldUnits.Count; i++)
        {
            var unit = oldUnits[i];
            var mapped = oldToNew[unit.Start];
            if (mapped < 0 || !newByStart.TryGetValue(mapped, out var j))
            {
                continue;
            }

            var other = newUnits[j];
            // Both units need the same length and kind, so an item never pairs with a whole block.
            if (other.End - other.Start != unit.End - unit.Start ||
                (unit.List == null) != (other.List == null))
            {
                continue;
            }

            var same = true;
            for (var k = 0; k <= unit.End - unit.Start && same; k++)
            {
                same = oldToNew[unit.Start + k] == other.Start + k;
            }

            if (!same)
            {
                continue;
            }

            unit.Touched = false;
            unit.Peer = j;
            other.Touched = false;
            other.Peer = i;
        }
    }

    /// <summary>
    /// Cammina le due sequenze: le unità accoppiate avanzano tutte e due, ogni tratto fra
    /// l'una e l'altra diventa una zona. Un tratto fatto solo di voci, al più di un elenco
    /// per versione, diventa una zona di voci ancorata alla coppia precedente o successiva
    /// di quegli elenchi; altrimenti gli elenchi coinvolti finiscono in
    /// <paramref name="toCollapse"/>, per ripetere il calcolo trattandoli come blocchi interi.
    /// </summary>
    private static List<MarkdownChangeRegion> Walk(
        List<Unit> oldUnits, List<Unit> newUnits, int newLineCount, out HashSet<Markdig.Syntax.Block> toCollapse)
    {
        toCollapse = new HashSet<Markdig.Syntax.Block>();
        var regions = new List<MarkdownChangeRegion>();
        var i = 0;
        var j = 0;
        while (i < oldUnits.Count || j < newUnits.Count)
        {
            var oldStable = i < oldUnits.Count && !oldUnits[i].Touched;
            var newStable = j < newUnits.Count && !newUnits[j].Touched;
            if (oldStable && newStable)
            {
                // Paired units must meet in step; a mismatch here is treated as an internal error.
                if (oldUnits[i].Peer != j)
                {
                    throw new InvalidOperationException(
                        "MarkdownChangeRegions: blocchi uguali fuori passo fra le due versioni (errore interno).");
                }

                i++;
                j++;
                continue;
            }

            var oldRun = new List<Unit>();
            while (i < oldUnits.Count && oldUnits[i].Touched)
            {
                oldRun.Add(oldUnits[i++]);
            }

            var newRun = new List<Unit>();
            while (j < newUnits.Count && newUnits[j].Touched)
            {
                newRun.Add(newUnits[j++]);
            }

            // Reaching this point means one side is stable and the other is exhausted, which
            // consistent pairing rules out.
            if (oldRun.Count == 0 && newRun.Count == 0)
            {
                throw new InvalidOperationException(
                    "MarkdownChangeRegions: blocchi uguali fuori passo fra le due versioni (errore interno).");
            }

            // Runs are always separated by a stable pair, so these neighbours, when present, are
            // paired units.
            var prevPair = i - oldRun.Count - 1 >= 0 && j - newRun.Count - 1 >= 0
                ? (oldUnits[i - oldRun.Count - 1], newUnits[j - newRun.Count - 1])
                : ((Unit, Unit)?)null;
            var nextPair = i < oldUnits.Count && j < newUnits.Count
                ? (oldUnits[i], newUnits[j])
                : ((Unit, Unit)?)null;
            // A removal at the end is placed at the line count, one past the last new line.
            var nextNewStart = j < newUnits.Count ? newUnits[j].Start : newLineCount;

            var liStrands = oldRun.Concat(newRun).Where(u => u.List != null).ToList();
            if (liStrands.Count == 0)
            {
                regions.Add(BlockRegion(oldRun, newRun, nextNewStart));
                continue;
            }

            var oldLists = oldRun.Select(u => u.List).Distinct().ToList();
            var newLists = newRun.Select(u => u.List).Distinct().ToList();

            // Un tratto di sole voci, al più di un elenco per versione, si ancora alla
            // coppia di voci vicina (prima la precedente, poi la successiva) di quegli elenchi.
            var whole = liStrands.Count == oldRun.Count + newRun.Count &&
                        oldLists.Count <= 1 && newLists.Count <= 1;
            (Unit, Unit)? anchor = null;
            if (whole)
            {
                foreach (var context in new[] { prevPair, nextPair })
                {
                    if (context is { Item1.List: { } lOld, Item2.List: { } lNew } &&
                        (oldLists.Count != 1 || ReferenceEquals(oldLists[0], lOld)) &&
                        (newLists.Count != 1 || ReferenceEquals(newLists[0], lNew)))
                    {
                        anchor = context;
                        break;
                    }
                }
            }

            // Without an anchor, the lists are recorded and the pass continues, so a single repeat
            // collapses every list found.
            if (!anchor.HasValue)
            {
                foreach (var unit in liStrands)
                {
                    toCollapse.Add(unit.List);
                }

                continue;
            }

            // Se le voci sono solo tolte, si segna dove stavano nella versione nuova:
            // prima della voce successiva dello stesso elenco, o dopo la precedente.
            var note = new MarkdownChangeRegion
            {
                ListItems = true,
                OldItemLines = oldRun.Select(u => u.Start).ToList(),
                NewItemLines = newRun.Select(u => u.Start).ToList()
            };
            Span(note, oldRun, newRun);
            if (newRun.Count == 0)
            {
                var (wo, wn) = anchor.Value;
                if (nextPair.HasValue && ReferenceEquals(nextPair.Value.Item2.List, wn.List))
                {
                    note.NewBefore = nextPair.Value.Item2.Start;
                }
                else
                {
                    // This branch is reached only when the anchor is prevPair, because an anchor
                    // taken from nextPair always passes the first test. That guarantees prevPair
                    // is set.
                    note.NewAfterItem = prevPair!.Value.Item2.Start;
                }
            }

            regions.Add(note);
        }

        return regions;
    }

    private static MarkdownChangeRegion BlockRegion(List<Unit> oldRun, List<Unit> newRun, int nextNewStart)
    {
        var region = new MarkdownChangeRegion();
        Span(region, oldRun, newRun);
        if (newRun.Count == 0)
        {
            region.NewBefore = nextNewStart;
        }

        return region;
    }

    private static void Span(MarkdownChangeRegion region, List<Unit> oldRun, List<Unit> newRun)
    {
        // Runs are in document order, so the region spans from the first start to the last end,
        // including blank lines between.
        if (oldRun.Count > 0)
        {
            region.OldStart = oldRun[0].Start;
            region.OldEnd = oldRun[^1].End;
        }

        if (newRun.Count > 0)
        {
            region.NewStart = newRun[0].Start;
            region.NewEnd = newRun[^1].End;
        }
    }

    /// <summary>
    /// Una riga non coperta da un blocco è un frontmatter, un link di riferimento o una
    /// nota: righe che nessuna zona mostra. Se una di esse non vuota non ha la sua pari
    /// nell'altra versione, la vista deve dirlo.
    /// </summary>
    private static bool HasHiddenChanges(List<Unit> units, int[] toOther, string[] lines)
    {
        var covered = new bool[lines.Length];
        foreach (var unit in units)
        {
            for (var row = unit.Start; row <= unit.End && row < covered.Length; row++)
            {
                covered[row] = true;
            }
        }

        for (var i = 0; i < lines.Length; i++)
        {
            // Uncovered lines include the blank lines between blocks, which the Trim test ignores.
            if (covered[i] || toOther[i] >= 0)
            {
                continue;
            }

            if (lines[i].Trim().Length > 0)
            {
                return true;
            }
        }

        return false;
    }
}
