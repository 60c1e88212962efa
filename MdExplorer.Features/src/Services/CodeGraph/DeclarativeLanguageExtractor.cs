using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Structural extraction for the languages described by a definition file.
/// The engine holds no language name: every keyword, block, declaration,
/// label and reference is data in the definition.
/// </summary>
public sealed class DeclarativeLanguageExtractor : ICodeExtractor
{
    /// <summary>
    /// The version of the reader itself, bumped when its behaviour changes.
    /// The extractor's version, which tells the two apart for incremental
    /// reuse (§20), is this one and the definition's together.
    /// </summary>
    public const string EngineVersion = "12";

    /// <summary>
    /// How many candidates a reference may have after the criteria are applied;
    /// above it the reference becomes one ambiguous external.
    /// </summary>
    public const int MaxAmbiguousCandidates = 5;

    /// <summary>How many logical lines a bracket or a list may run across.</summary>
    internal const int MaxSpanLines = 1000;

    private readonly DeclarativeLanguage _lang;

    public DeclarativeLanguageExtractor(DeclarativeLanguage language,
        int fragmentAbove = 60000)
    {
        _lang = language ?? throw new ArgumentNullException(nameof(language));
        // The budget is in characters, 60000 by default; zero or less is rejected.
        if (fragmentAbove < 1)
            throw new ArgumentOutOfRangeException(nameof(fragmentAbove));
        _fragmentAbove = fragmentAbove;
    }

    /// <summary>The content budget this instance works against: a body larger
    /// than this is split into fragments.</summary>
    private readonly int _fragmentAbove;

    public DeclarativeLanguage Language => _lang;
    public string LanguageId => _lang.Id;
    public string ExtractorName => "declarative";

    /// <summary>
    /// The engine version and the definition's: editing the definition
    /// invalidates what an earlier one produced (§20).
    /// </summary>
    public string ExtractorVersion =>
        $"{DeclarativeLanguageExtractor.EngineVersion}-{_lang.Version}.{_lang.DefinitionHash}";

    public string Availability => "ready";

    public CodeExtractionResult Extract(CodeExtractionRequest request,
        CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        // All the closure is read — a called paragraph lives in another file —
        // but a file is emitted only when the batch asked for it.
        if (request.FilesToEmit.Count == 0)
            return result;

        var models = new List<FileModel>();
        var progress = 0;
        foreach (var file in request.AllFiles)
        {
            ct.ThrowIfCancellationRequested();
            request.Report("read", ++progress, request.AllFiles.Count);

            string text;
            try
            {
                text = request.ReadText(file);
            }
            catch (Exception e)
            {
                // Any exception from ReadText skips just that file, with a warning.
                result.Warnings.Add("file-unreadable", UiText.Say(
                    $"{file.LogicalPath}: non leggibile ({e.Message})",
                    $"{file.LogicalPath}: cannot be read ({e.Message})"));
                continue;
            }

            try
            {
                // Only a regex timeout is caught; any other exception while reading ends the whole
                // extraction. A file skipped here is left out of the perimeter, so no reference
                // resolves into it.
                models.Add(new StructureReader(_lang, file, text, _fragmentAbove).Read());
            }
            catch (RegexMatchTimeoutException e)
            {
                // One pathological line must not hang the whole sweep; the rest
                // of the project matters more.
                result.Warnings.Add("language-rules", UiText.Say(
                    $"{file.LogicalPath}: una regola di {_lang.DefinitionPath} impiega troppo ({e.Pattern}); file saltato",
                    $"{file.LogicalPath}: a rule of {_lang.DefinitionPath} takes too long ({e.Pattern}); file skipped"));
            }
        }

        var index = new PerimeterIndex(_lang, models);
        var toEmit = new HashSet<string>(request.FilesToEmit.Select(f => f.LogicalPath),
            StringComparer.Ordinal);
        var done = 0;
        foreach (var model in models)
        {
            ct.ThrowIfCancellationRequested();
            if (!toEmit.Contains(model.File.LogicalPath)) continue;
            request.Report("emit", ++done, toEmit.Count);

            try
            {
                var script = new FileEmitter(this, model, index).Emit(CodeSourceText.Hash(model.Text));
                result.Scripts.Add((model.File, script));
            }
            catch (RegexMatchTimeoutException e)
            {
                result.Warnings.Add("language-rules", UiText.Say(
                    $"{model.File.LogicalPath}: una regola di {_lang.DefinitionPath} impiega troppo ({e.Pattern}); file saltato",
                    $"{model.File.LogicalPath}: a rule of {_lang.DefinitionPath} takes too long ({e.Pattern}); file skipped"));
            }
            // This runs after the emit, so warnings raised during emission are included, since
            // they go to the model. Warnings of files read only for context are never reported.
            result.Warnings.AddRange(model.Warnings);
        }

        return result;
    }

    private string StableId(string kind, string qualifiedName) =>
        RoslynCSharpExtractor.StableId(_lang.Id, kind, qualifiedName);

    // -------------------- text: physical lines --> logical --------------------

    internal sealed record LogicalLine(int Start, int End, string Code, string Raw);

    /// <summary>
    /// Joins the physical lines into logical statements. A line whose code
    /// matches the continuation pattern is cut there and joined to the next
    /// one with a single space.
    /// </summary>
    internal static List<LogicalLine> LogicalLines(DeclarativeLanguage lang, string text) =>
        LogicalLines(lang, text, null);

    /// <summary>
    /// As above, and fills <paramref name="physicalLines"/>, when given, with
    /// each physical line's comment and whether anything besides comments is
    /// written on it.
    /// </summary>
    internal static List<LogicalLine> LogicalLines(DeclarativeLanguage lang, string text,
        List<PhysicalLine>? physicalLines)
    {
        var out_ = new List<LogicalLine>();
        var physical = text.Split('\n');
        StringBuilder? code = null, raw = null;
        int start = 0;
        var state = new LexState();

        for (int i = 0; i < physical.Length; i++)
        {
            var (code_, raw_, comment) = Strip(lang, physical[i].TrimEnd('\r'), state);
            physicalLines?.Add(new PhysicalLine(comment, !string.IsNullOrWhiteSpace(raw_)));
            code ??= new StringBuilder();
            raw ??= new StringBuilder();
            // Start is the 1-based number of the statement's first physical line; it is set only
            // while nothing is pending.
            if (code.Length == 0)
                start = i + 1;

            var continues = lang.Continuation?.Match(code_);
            if (continues != null && continues.Success && i < physical.Length - 1)
            {
                code.Append(code_, 0, continues.Index).Append(' ');
                raw.Append(raw_, 0, continues.Index).Append(' ');
                continue;
            }

            code.Append(code_);
            raw.Append(raw_);
            out_.Add(new LogicalLine(start, i + 1, code.ToString(), raw.ToString()));
            code = null;
            raw = null;
        }
        return out_;
    }

    private sealed class LexState
    {
        public bool InString;
        public bool InBlockComment;
    }

    /// <summary>
    /// One physical line in two views — <c>Code</c> keeps the quotes but blanks
    /// what is between them, <c>Raw</c> keeps every character — both without
    /// comments, and the trimmed text of its line comment, if any.
    /// </summary>
    private static (string code, string raw, string? comment) Strip(
        DeclarativeLanguage lang, string line, LexState state)
    {
        string? comment = null;

        char? quote = lang.StringDelimiter;
        string? open = lang.LineComment;
        string? block = lang.BlockCommentOpen;
        string? close = lang.BlockCommentClose;
        // Block comments always carry over to the next physical line through state. A string
        // carries over only when the language allows multiline strings; otherwise every line
        // starts outside one.
        if (!lang.MultilineString) state.InString = false;
        // Code and Raw are the same walk over one text: every character that
        // affects the structure (a comment, a block delimiter, a quote) is
        // treated identically in both, so indices line up. The inner text of a
        // string differs — Code blanks it, Raw keeps it.
        var code = new StringBuilder(line.Length);
        var raw = new StringBuilder(line.Length);
        // Example: with the quote ", the line x = "a;b" gives Code x = "   " and Raw as written,
        // both 9 characters long.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (state.InBlockComment)
            {
                if (string.CompareOrdinal(line, i, close, 0, close!.Length) == 0)
                {
                    code.Append(' ', close.Length);
                    raw.Append(' ', close.Length);
                    i += close.Length - 1;
                    state.InBlockComment = false;
                    continue;
                }
                code.Append(' ');
                raw.Append(' ');
                continue;
            }
            // The quote is checked before the comment markers, so a comment marker between quotes
            // stays text. A quote inside a block comment never reaches this check.
            if (quote != null && c == quote.Value)
            {
                state.InString = !state.InString;
                code.Append(c);
                raw.Append(c);
                continue;
            }
            if (!state.InString &&
                open != null && string.CompareOrdinal(line, i, open, 0, open.Length) == 0)
            {
                comment = line.Substring(i + open.Length).Trim();
                break;
            }
            if (!state.InString && block != null &&
                string.CompareOrdinal(line, i, block, 0, block.Length) == 0)
            {
                code.Append(' ', block.Length);
                raw.Append(' ', block.Length);
                i += block.Length - 1;
                state.InBlockComment = true;
                continue;
            }
            code.Append(state.InString ? ' ' : c);
            raw.Append(c);
        }
        return (code.ToString(), raw.ToString(), comment);
    }

    /// <summary>
    /// Whether <paramref name="c"/> can be part of a name.
    /// </summary>
    private static bool IsWordChar(char c) =>
        char.IsLetterOrDigit(c) || c == '#' || c == '$' || c == '_';

    /// <summary>
    /// The text between the opening bracket at <paramref name="open"/> and its
    /// closing one, read over <see cref="LogicalLine.Code"/> and over the line
    /// as written, balancing <c>(</c> and <c>)</c> and crossing lines. Null
    /// when it never closes within <see cref="MaxSpanLines"/> lines. The second
    /// text is what a value is read from: a literal's text cannot be read out
    /// of <see cref="LogicalLine.Code"/>, which blanks what is between the
    /// quotes, and <see cref="Strip"/> keeps both texts at the same indices.
    /// </summary>
    internal static string? Balanced(List<LogicalLine> lines, int lineIndex, int open, out int lastLine) =>
        Balanced(lines, lineIndex, open, out lastLine, out _);

    internal static string? Balanced(List<LogicalLine> lines, int lineIndex, int open,
        out int lastLine, out string? raw)
    {
        lastLine = lineIndex;
        raw = null;
        var body = new StringBuilder();
        var rawBody = new StringBuilder();
        int depth = 0;
        for (int j = lineIndex; j < lines.Count && j < lineIndex + MaxSpanLines; j++)
        {
            var text = lines[j].Code;
            var rawText = lines[j].Raw ?? text;
            for (int k = j == lineIndex ? open : 0; k < text.Length; k++)
            {
                char c = text[k];
                // The bracket that takes depth from 0 to 1 is left out, and so is the one that
                // brings it back. Example: on f(a, (b)) with open at 1 the result is a, (b). Only
                // Code is scanned, so brackets between quotes are never counted.
                if (c == '(')
                {
                    if (depth++ == 0) continue;
                }
                else if (c == ')' && --depth == 0)
                {
                    lastLine = j;
                    raw = rawBody.ToString();
                    return body.ToString();
                }
                body.Append(c);
                // Both builders take one character per step, so raw and body always have the same
                // length.
                rawBody.Append(k < rawText.Length ? rawText[k] : c);
            }
            body.Append('\n');
            rawBody.Append('\n');
        }
        return null;
    }

    /// <summary>
    /// The pieces of <paramref name="text"/> between the separators that stand
    /// outside every bracket.
    /// </summary>
    internal static List<string> SplitTop(string text, string separator) =>
        SplitSpans(text, separator).Select(r => text.Substring(r.Start, r.Length)).ToList();

    /// <summary>
    /// The spans of <paramref name="text"/> cut at every separator <em>outside</em>
    /// every bracket. Indices are into <paramref name="text"/>, so a span selects
    /// the same characters in another text of the same shape. Once the brackets
    /// lose their balance nothing more is split.
    /// </summary>
    internal static List<(int Start, int Length)> SplitSpans(string text, string separator)
    {
        var spans = new List<(int Start, int Length)>();
        int depth = 0;
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
            {
                spans.Add((start, i - start));
                start = i + separator.Length;
                // Setting i to start - 1 lets the loop's increment resume just after the
                // separator. Example: a,f(b,c),d split at , gives a, f(b,c) and d. Text with no
                // separator at depth zero gives one span, and an empty text gives one empty span.
                i = start - 1;
            }
        }
        spans.Add((start, text.Length - start));
        return spans;
    }

    /// <summary>
    /// The shape a call was written with: how many arguments came by position
    /// and which came by name. <see cref="Written"/> is the form carried on the
    /// edge of each calling site (§12.6).
    /// </summary>
    internal sealed record CallArguments(
        int Positional,
        IReadOnlyList<string> Named)
    {
        /// <summary>Positional, then <c>';'</c>, then the names — or the count alone.</summary>
        public string Written => Named.Count == 0
            ? Positional.ToString(CultureInfo.InvariantCulture)
            : Positional.ToString(CultureInfo.InvariantCulture) + ';' + string.Join(",", Named);

        /// <summary>Null for a <see cref="Written"/> this engine did not write.</summary>
        public static CallArguments? Parse(string? written)
        {
            // Example: 2;x,y reads as two positional arguments and the names x and y, and 2; gives
            // 2 with no names. NumberStyles.None rejects a sign or a space, so such text gives
            // null.
            if (string.IsNullOrEmpty(written)) return null;
            var semi = written.IndexOf(';');
            return int.TryParse(semi < 0 ? written : written[..semi],
                    NumberStyles.None, CultureInfo.InvariantCulture, out var positional)
                ? new CallArguments(positional, semi < 0 ? Array.Empty<string>()
                    : written[(semi + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
                : null;
        }

        /// <summary>
        /// Whether these arguments could form a call to a definition carrying
        /// <paramref name="parameters"/>: every positional one has a parameter,
        /// every name exists and is given once, and every parameter left unfilled
        /// is optional (has a default).
        /// </summary>
        public bool Fits(IReadOnlyList<(string Name, bool Optional)> parameters,
            StringComparer names)
        {
            // Example: for parameters a, b and an optional c, the call 1;c fills a and c but
            // leaves b, so it does not fit. The call 2 fills a and b, and c may stay empty, so it
            // fits. Naming a parameter already filled by position fails the Add below.
            if (Positional > parameters.Count) return false;
            var filled = new HashSet<string>(names);
            for (int i = 0; i < Positional; i++) filled.Add(parameters[i].Name);
            foreach (var n in Named)
            {
                if (!parameters.Any(p => names.Equals(p.Name, n))) return false;
                if (!filled.Add(n)) return false;          // given twice
            }
            return parameters.All(p => p.Optional || filled.Contains(p.Name));
        }
    }

    /// <summary>
    /// One physical line as the comment readers need it: the text of its line
    /// comment, and whether anything besides comments is written on it.
    /// </summary>
    internal readonly record struct PhysicalLine(string? Comment, bool HasCode);

    /// <summary>
    /// Example: "  a \t b " becomes "a b".
    /// </summary>
    private static string Collapse(string s) => Regex.Replace(s.Trim(), @"\s+", " ");

    // -------------------- structure: module and perimeter --------------------

    /// <summary>
    /// One symbol while the file is read, before it has an id: the nesting
    /// above decides its qualified name, and a label's range is not final
    /// until the next label is seen.
    /// </summary>
    private sealed class Sym
    {
        public string RuleId = null!, Kind = null!, Key = null!, Name = null!, QualifiedName = null!;
        public string Id = null!;
        public int Start, End;
        public Sym Parent = null!;
        public string? Signature, ReturnType;
        public string? Comment;
        public bool OnlyIfReferenced;
        public string? ProgramName;
        public FileModel File = null!;
        public Sym? OpenLabel;
        public readonly List<ScriptParameter> Parameters = new();
        public string? FragmentKey;
        public List<Sym>? Fragments;            // blocks that are split
        public List<Sym>? Branches;             // fragments that are split further
        public Sym? DispatchedBy;               // what gives control to a branch
        public int StartIndex;                  // line index where it opens
        public bool NestHeader;                 // next line may be {
        public int NestDepth;                   // unbalanced { seen inside it
        public bool NestStarted;                // its own { has been seen
        public string? Local;                           // name within the file
        public List<(Sym Spec, string Confidence)>? Implements;
        public List<Sym>? ImplementedBy;
        public bool ParamsKnown;                // definition came with a list
    }

    private sealed class FileModel
    {
        public CodeSourceFile File = null!;
        public string Text = null!;
        public Sym Module = null!;
        public List<LogicalLine> Lines = null!;
        public Sym[] Owner = null!;             // what each line belongs to
        public Sym[] Block = null!;             // innermost block, excluding any label scope
        public readonly List<Sym> Symbols = new();
        public readonly List<Sym> Hidden = new();
        /// <summary>The comment of each physical line of the source, however
        /// the text was joined into logical statements.</summary>
        public readonly List<PhysicalLine> Physical = new();
        public readonly CodeWarnings Warnings = new();

        /// <summary>Where the names declared on a line stand, keyed by the
        /// line's start: recorded for blocks and for declaration rules (not for
        /// their list form), so that a reference pattern matching the very
        /// name being declared is not read as a reference to it.</summary>
        public readonly Dictionary<int, List<(int Index, int Length)>> DeclaredNames = new();
    }

    private sealed class StructureReader
    {
        private readonly DeclarativeLanguage _lang;
        private readonly FileModel _m;
        private readonly HashSet<string> _qualified;
        private readonly int _fragmentAbove;
        /// <summary>The index of the logical line being read, where
        /// <see cref="Signature"/> looks for a parameter list that runs on
        /// across lines.</summary>
        private int _current;

        public StructureReader(DeclarativeLanguage lang, CodeSourceFile file, string text,
            int fragmentAbove)
        {
            _lang = lang;
            _m = new FileModel { File = file, Text = text };
            _m.Lines = DeclarativeLanguageExtractor.LogicalLines(lang, text,
                lang.Comments == null ? null : _m.Physical);
            // The qualified names declared so far in this file.
            _qualified = new HashSet<string>(lang.NameComparer);
            _fragmentAbove = fragmentAbove;
        }

        public FileModel Read()
        {
            var lines = _m.Lines;
            var lastLine = lines.Count == 0 ? 1 : lines[^1].End;

            // The file's own name, read from the first line that matches the
            // language's ModuleName rule; the module's identity stays the file.
            string? fileModuleName = null;
            if (_lang.ModuleName != null)
                foreach (var line in lines)
                {
                    // The rule is matched over Raw, so a name written between quotes is read, and
                    // the first matching line wins. ProgramName comes only from such a name, so
                    // Programs finds only modules that declare one.
                    var m = _lang.ModuleName.Match(line.Raw);
                    if (m.Success) { fileModuleName = m.Groups["name"].Value.Trim(); break; }
                }

            var module = new Sym
            {
                RuleId = "module",
                Kind = "module",
                Key = _m.File.LogicalPath,
                Name = string.IsNullOrEmpty(fileModuleName) ? Path.GetFileName(_m.File.LogicalPath) : fileModuleName,
                QualifiedName = _m.File.LogicalPath,
                Start = 1,
                End = lastLine,
                Signature = _m.File.LogicalPath,
                File = _m,
                ProgramName = string.IsNullOrEmpty(fileModuleName) ? null : fileModuleName,
            };
            _m.Module = module;
            _m.Owner = new Sym[lines.Count];
            _m.Block = new Sym[lines.Count];

            var stack = new List<Sym> { module };
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                _current = i;
                var top = stack[^1];

                // A block whose rule has an Until pattern ends before the line
                // that matches it, or before the line that ends its parent; that
                // line is read again for the owner.
                var until = top == module ? null : BlockRule(top).Until;
                // The parenthesised test pops this block on its own Until match, or on the End of
                // a parent that is not the module, because the line that closes the parent also
                // closes an open-ended child. Each re-read pops one block and the module has no
                // rule, so the re-reads always stop.
                if (until != null && (until.IsMatch(line.Code)
                        || top.Parent != module && BlockRule(top.Parent).End is { } byEnd
                        && byEnd.IsMatch(line.Code)))
                {
                    CloseOpenEnded(top, i - 1);
                    stack.RemoveAt(stack.Count - 1);
                    i--;        // the terminator belongs to its owner
                    continue;
                }

                var nestRule = top == module ? null : BlockRule(top).Nesting;
                if (nestRule == null)
                {
                    // Closed by the first line that matches the block's end.
                    if (top != module && until == null && BlockRule(top).End.IsMatch(line.Code))
                    {
                        // Unlike an Until terminator, the line that matches End belongs to the
                        // block itself.
                        CloseLabel(top, line.Start - 1);
                        top.End = line.End;
                        stack.RemoveAt(stack.Count - 1);
                        _m.Owner[i] = top;
                        _m.Block[i] = top;
                        continue;
                    }
                    if (TryOpen(stack, top, line, i)) continue;
                }
                else
                {
                    // A block still waiting for its header opens nothing inside.
                    if (!top.NestHeader && TryOpen(stack, top, line, i)) continue;

                    var outcome = Nest(top, nestRule, line.Code, 0);
                    if (outcome == NestOutcome.Closed)
                    {
                        CloseLabel(top, line.Start - 1);
                        top.End = line.End;
                        stack.RemoveAt(stack.Count - 1);
                        _m.Owner[i] = top;
                        _m.Block[i] = top;
                        continue;
                    }
                    if (outcome == NestOutcome.Declaration)
                    {
                        Cancel(stack, top, i);
                        top = stack[^1];
                        _m.Owner[i] = top.OpenLabel ?? top;
                        _m.Block[i] = top;
                        continue;
                    }
                    if (top.NestHeader)
                    {
                        // A header whose body has not begun yet is the block's
                        // own head.
                        _m.Owner[i] = top;
                        _m.Block[i] = top;
                        continue;
                    }
                }

                // Declarations are tried before labels, so a line that declares never opens a
                // label.
                var declared = DeclareOnLine(top, line);
                if (declared != null)
                {
                    _m.Owner[i] = declared;
                    _m.Block[i] = top;
                    continue;
                }

                OpenLabel(top, line);
                _m.Owner[i] = top.OpenLabel ?? top;
                _m.Block[i] = top;
            }

            // End of file: whatever is still open ends here. A block still open
            // at the end of the file is closed at the last line and warned about.
            for (int i = stack.Count - 1; i >= 1; i--)
            {
                // Index 0 is the module; only its open label is closed, below.
                var open = stack[i];
                if (BlockRule(open).Until != null)
                {
                    // An open-ended body closes at the file's last content.
                    CloseOpenEnded(open, lines.Count - 1);
                    continue;
                }
                CloseLabel(open, lastLine);
                open.End = lastLine;
                _m.Warnings.Add("language-rules", UiText.Say(
                    $"{_m.File.LogicalPath}: il blocco '{open.RuleId}' {open.Name} aperto alla riga {open.Start} non si chiude",
                    $"{_m.File.LogicalPath}: the '{open.RuleId}' block {open.Name} opened at line {open.Start} is never closed"));
            }
            CloseLabel(module, lastLine);

            ReadComments();
            if (_lang.Fragments != null)
            {
                var physical = _m.Text.Split('\n');
                // ToList is needed because Fragment and SplitBranches declare new symbols into
                // _m.Symbols while this loop runs. Comments were read above, so fragments and
                // branches declared here carry none; a label turned into a fragment keeps its own.
                foreach (var s in _m.Symbols.Where(s => _lang.Fragments.In.Contains(s.RuleId)).ToList())
                    if (Chars(physical, s) > _fragmentAbove)
                        Fragment(s, physical);
            }
            return _m;
        }

        /// <summary>
        /// Closes an open-ended block at its last non-blank line up to
        /// <paramref name="lastIndex"/>; the blank lines after it go back to
        /// the parent.
        /// </summary>
        private void CloseOpenEnded(Sym block, int lastIndex)
        {
            var index = lastIndex;
            while (index >= 0 && _m.Lines[index].Start > block.Start &&
                   string.IsNullOrWhiteSpace(_m.Lines[index].Raw))
                index--;
            var end = index >= 0 ? Math.Max(block.Start, _m.Lines[index].End) : block.Start;
            CloseLabel(block, end);
            block.End = end;
            for (var i = lastIndex; i > index && i >= 0; i--)
                if (_m.Block[i] == block)
                {
                    _m.Block[i] = block.Parent;
                    _m.Owner[i] = block.Parent.OpenLabel ?? block.Parent;
                }
        }

        /// <summary>
        /// The file's comments, read by the language's
        /// <see cref="DeclarativeLanguage.CommentRule"/> and paired: the header
        /// on the module, each statement's trailing comments with the
        /// declaration on it, and the leading comment lines with the
        /// declaration right below.
        /// </summary>
        private void ReadComments()
        {
            // A comment with no letter or digit, such as a ruler of dashes, says nothing and is
            // skipped.
            static bool Says(string? comment) =>
                !string.IsNullOrEmpty(comment) && comment.Any(char.IsLetterOrDigit);
            var rule = _lang.Comments;

            // What the comment is recognised as by the rule's Module pattern,
            // prefixed by its tag when one was captured, and null where it
            // recognises nothing.
            string? Recognized(string comment)
            {
                if (rule!.Module == null) return null;
                var m = rule.Module.Match(comment);
                if (!m.Success) return null;
                var body = m.Groups["text"].Value.Trim();
                var tag = m.Groups["tag"].Success ? m.Groups["tag"].Value.Trim() : null;
                if (body.Length == 0 && string.IsNullOrEmpty(tag)) return null;
                return string.IsNullOrEmpty(tag) ? body
                    : body.Length == 0 ? tag
                    : $"{tag}: {body}";
            }

            if (rule == null) return;
            var physical = _m.Physical;
            if (rule.Header || rule.Module != null)
            {
                var header = new List<string>();
                int leading = 0;
                // leading counts the physical lines before the first one with code. Unrecognised
                // comments there are taken only with Header.
                if (rule.Header)
                    while (leading < physical.Count && !physical[leading].HasCode)
                        leading++;
                for (int i = 0; i < physical.Count; i++)
                {
                    var comment = physical[i].Comment;
                    if (!Says(comment)) continue;
                    // A recognised comment is the module's wherever it stands;
                    // anything else only within the leading comment block.
                    var recognized = Recognized(comment!);
                    if (recognized != null) header.Add(recognized);
                    else if (i < leading) header.Add(comment!);
                }
                if (header.Count > 0)
                    _m.Module.Comment = string.Join("\n", header);
            }

            // A statement can run over several physical lines: the comment of
            // any of them describes the declaration on it.
            if (rule.Trailing.Count == 0 && rule.Leading.Count == 0) return;
            var byStart = new Dictionary<int, LogicalLine>();
            foreach (var line in _m.Lines) byStart[line.Start] = line;
            foreach (var sym in _m.Symbols)
            {
                var texts = new List<string>();

                if (rule.Leading.Contains(sym.RuleId))
                {
                    // The run of comment-only lines directly above the statement.
                    var start = sym.Start - 1;
                    // The walk goes up over lines that have a comment and no code; a blank line
                    // without a comment ends the run. physical is 0-based and Start is 1-based,
                    // hence the k - 1.
                    while (start >= 1 && physical[start - 1].Comment != null
                                      && !physical[start - 1].HasCode)
                        start--;
                    for (var k = start + 1; k < sym.Start; k++)
                        if (Says(physical[k - 1].Comment))
                            texts.Add(physical[k - 1].Comment!);
                }

                // Every physical line of the statement starting on the symbol's line is read.
                // Leading texts come before trailing ones in the joined comment.
                if (rule.Trailing.Contains(sym.RuleId) && byStart.TryGetValue(sym.Start, out var statement))
                    for (var k = statement.Start; k <= statement.End && k <= physical.Count; k++)
                        if (Says(physical[k - 1].Comment))
                            texts.Add(physical[k - 1].Comment!);

                if (texts.Count > 0)
                    sym.Comment = string.Join("\n", texts);
            }
        }

        /// <summary>
        /// Characters the physical lines of <paramref name="s"/> weigh, counting
        /// each one's line ending.
        /// </summary>
        private static long Chars(string[] physical, Sym s)
        {
            long n = 0;
            // Example: two physical lines of 10 and 20 characters weigh 32. A carriage return left
            // on a line counts as well.
            for (int k = Math.Max(1, s.Start); k <= Math.Min(physical.Length, s.End); k++)
                n += physical[k - 1].Length + 1;
            return n;
        }

        /// <summary>
        /// Reads a body's fragments (§27.3): the boundaries the
        /// <see cref="DeclarativeLanguage.FragmentRule"/> declares, each one's
        /// extent and name, and — further down — any fragment over the content
        /// budget split into its control flow's branches.
        /// </summary>
        private void Fragment(Sym block, string[] physical)
        {
            var rule = _lang.Fragments!;
            var lines = _m.Lines;

            // Boundaries: a line that matches the boundary rule, or one where a
            // label of the block starts.
            var fragments = new List<Sym>();
            // Every label directly in the body, by the line each starts on.
            var labelAt = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(_m.Symbols.Where(s =>
                    s.Parent == block && _lang.Labels.Any(l => l.Id == s.RuleId)), s => s.Start),
                g => g.Key, g => g.First());
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // A boundary is never the block's first or last line. Only lines directly in the
                // block count, not those of a nested block.
                if (_m.Block[i] != block || line.Start == block.Start || line.End == block.End)
                    continue;
                var match = rule.At.Match(line.Code);
                labelAt.TryGetValue(line.Start, out var label);
                if (!match.Success && label == null) continue;
                var symbol = label ?? Declare("fragment", "fragment", match.Groups["name"].Value.Trim(), match, line, block);
                // A label at a boundary becomes the fragment itself: its kind changes, and it is
                // emitted whatever its rule said.
                symbol.Kind = "fragment";
                symbol.OnlyIfReferenced = false;
                symbol.FragmentKey = match.Success ? match.Groups["name"].Value.Trim() : label!.Name;
                symbol.Signature = Collapse(line.Raw);
                symbol.StartIndex = i;
                fragments.Add(symbol);
            }

            // The extent gathers all the lines until the next boundary, or until
            // the line before the block's end.
            for (int f = 0; f < fragments.Count; f++)
                fragments[f].End = Math.Max(fragments[f].Start, f + 1 < fragments.Count
                    ? fragments[f + 1].Start - 1 : block.End - 1);
            block.Fragments = fragments;
            // Branches is set even when the rule has no branch part, because CollectJumps walks it
            // for every fragmented body.
            block.Branches = new List<Sym>();

            // The body's own lines, and the lines of its labels, belong to the
            // fragment they fall in.
            var own = -1;
            for (int i = 0; i < lines.Count && fragments.Count > 0; i++)
            {
                if (_m.Block[i] != block || lines[i].End == block.End) continue;
                while (own + 1 < fragments.Count && lines[i].Start >= fragments[own + 1].Start) own++;
                // Lines before the first boundary stay with the block. Declarations keep their
                // owner; only the block's own lines and those of its direct labels move.
                if (own < 0) continue;
                var owner = _m.Owner[i];
                if (owner == block || owner.Parent == block &&
                    _lang.Labels.Any(l => l.Id == owner.RuleId))
                    _m.Owner[i] = fragments[own];
            }

            if (rule.Branches != null)
                foreach (var s in fragments.Prepend(block).ToList())
                    SplitBranches(block, s, physical);
        }

        /// <summary>
        /// The physical-line characters of the lines of <paramref name="block"/>
        /// that <paramref name="piece"/> owns, so each piece is split against its
        /// own size, not its parent's.
        /// </summary>
        private long OwnChars(Sym block, Sym piece, string[] physical)
        {
            long n = 0;
            for (int i = 0; i < _m.Lines.Count; i++)
                if (_m.Block[i] == block && _m.Owner[i] == piece)
                    for (int k = _m.Lines[i].Start; k <= Math.Min(physical.Length, _m.Lines[i].End); k++)
                        n += physical[k - 1].Length + 1;
            return n;
        }

        /// <summary>
        /// Splits a piece over the budget at its case lines on the first nesting
        /// level — recursively, with the same budget, since a case of a big
        /// dispatcher can itself be long.
        /// </summary>
        private void SplitBranches(Sym block, Sym piece, string[] physical)
        {
            // Recursion stops once a piece owns no more than the budget.
            if (OwnChars(block, piece, physical) <= _fragmentAbove) return;
            var branches = _lang.Fragments!.Branches!;
            var lines = _m.Lines;
            int depth = 0;
            Sym? current = null;
            // The cases found here; each recurses over its own lines only.
            var pieces = new List<Sym>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (_m.Block[i] != block || _m.Owner[i] != piece) continue;
                var text = lines[i].Code;
                // Cases are recognised only at depth 1, inside the first structure opened in the
                // piece. A close at depth 1 ends the last case and drops back to 0, so a later
                // opening can start a new series. Close is tested before Case, and Open only when
                // neither applies.
                if (depth == 1 && branches.Close.IsMatch(text))
                {
                    if (current != null)
                        current.End = Math.Max(current.Start, lines[i].Start - 1);
                    current = null;
                    depth = 0;
                }
                else if (depth == 1 && branches.Case.IsMatch(text))
                {
                    if (current != null)
                        current.End = Math.Max(current.Start, lines[i].Start - 1);
                    var raw = Collapse(lines[i].Raw);
                    // Example: a collapsed case line of 55 characters is named by its first 40
                    // characters followed by ….
                    current = Declare("fragment", "fragment",
                        raw.Length > 40 ? raw[..40] + "…" : raw,
                        branches.Case.Match(text), lines[i], piece);
                    current.Signature = raw;
                    current.DispatchedBy = piece;
                    current.StartIndex = i;
                    pieces.Add(current);
                    block.Branches!.Add(current);
                    _m.Owner[i] = current;
                }
                else
                {
                    if (branches.Open.IsMatch(text)) depth++;
                    else if (depth > 1 && branches.Close.IsMatch(text)) depth--;
                    if (current != null)
                        _m.Owner[i] = current;
                }
            }
            // The last case runs to the end of the piece.
            if (current != null)
                current.End = Math.Max(current.Start, piece.End);
            foreach (var p in pieces)
                SplitBranches(block, p, physical);
        }

        private DeclarativeLanguage.BlockRule BlockRule(Sym s) => _lang.Blocks.First(b => b.Id == s.RuleId);

        /// <summary>
        /// Tries every block rule allowed inside <paramref name="top"/>.
        /// </summary>
        private bool TryOpen(List<Sym> stack, Sym top, LogicalLine line, int i)
        {
            var child = OpenBlock(top, line, out var match, out var rule);
            if (child == null) return false;

            CloseLabel(top, line.Start - 1);
            stack.Add(child);
            _m.Owner[i] = child;
            _m.Block[i] = child;
            if (rule.Nesting == null) return true;

            child.NestHeader = rule.Nesting.Header != null;
            // Braces are counted only after the opening match, so the text that opened the block
            // is not scanned again.
            var outcome = Nest(child, rule.Nesting, line.Code, match.Index + match.Length);
            if (outcome == NestOutcome.Closed)
            {
                child.End = line.End;
                stack.RemoveAt(stack.Count - 1);
            }
            else if (outcome == NestOutcome.Declaration)
            {
                Cancel(stack, child, i);
                _m.Owner[i] = top.OpenLabel ?? top;
                _m.Block[i] = top;
            }
            // The line counts as handled even when the block is cancelled, so no declaration or
            // label rule runs on it.
            return true;
        }

        private enum NestOutcome { Open, Closed, Declaration }

        /// <summary>
        /// Follows the braces of a nesting block over one line. While the
        /// header is awaited, a declaration that comes before it means the
        /// block was only a declaration.
        /// </summary>
        private static NestOutcome Nest(Sym s, DeclarativeLanguage.NestingRule rule, string code, int from)
        {
            int i = from;
            if (s.NestHeader)
            {
                var header = rule.Header!.Match(code, i);
                var decl = rule.Declaration?.Match(code, i);
                // Example: if the declaration pattern matches at index 12 and the header at 20, or
                // the header not at all, the block was only a declaration.
                if (decl is { Success: true } && (!header.Success || decl.Index < header.Index))
                    return NestOutcome.Declaration;
                if (!header.Success) return NestOutcome.Open;
                s.NestHeader = false;
                i = header.Index + header.Length;
            }

            // The <= lets a pattern match an empty string at the line's end.
            while (i <= code.Length)
            {
                var open = rule.Open.Match(code, i);
                var close = rule.Close.Match(code, i);
                if (!open.Success && !close.Success) return NestOutcome.Open;

                if (open.Success && (!close.Success || open.Index < close.Index))
                {
                    // Body decides whether the first opening at depth 0 starts the body. If it
                    // does not, a return to depth 0 does not close the block, and the next opening
                    // at depth 0 is tested again.
                    if (s.NestDepth == 0 && (rule.Body == null || At(rule.Body, code, open.Index)))
                        s.NestStarted = true;
                    s.NestDepth++;
                    // Math.Max(1, ...) keeps an empty match from matching again at the same index
                    // forever.
                    i = open.Index + Math.Max(1, open.Length);
                    continue;
                }

                // A closing with nothing open closes the block at once, and so does a return to
                // depth 0 after the body has begun. Example: { {} on one line and } on the next
                // leave depth 1, then 0, so the block closes on the second line.
                if (s.NestDepth == 0) return NestOutcome.Closed;
                s.NestDepth--;
                if (s.NestDepth == 0 && s.NestStarted) return NestOutcome.Closed;
                i = close.Index + Math.Max(1, close.Length);
            }
            return NestOutcome.Open;
        }

        private static bool At(Regex rx, string code, int index)
        {
            // A match from an index finds the next match at or after it; only one starting exactly
            // there counts.
            var m = rx.Match(code, index);
            return m.Success && m.Index == index;
        }

        /// <summary>
        /// Removes a block that turned out to be a declaration.
        /// </summary>
        private void Cancel(List<Sym> stack, Sym s, int lineIndex)
        {
            stack.Remove(s);
            _m.Symbols.Remove(s);
            // Dropping the qualified name lets a later declaration reuse it without a collision
            // warning. Lines are handed back from lineIndex upward for as long as s is still their
            // block.
            _qualified.Remove(s.QualifiedName);
            var parent = s.Parent;
            for (int i = lineIndex; i >= 0 && _m.Block[i] == s; i--)
            {
                _m.Block[i] = parent;
                _m.Owner[i] = parent.OpenLabel ?? parent;
            }
        }

        // -------------------- block openings --------------------

        /// <summary>
        /// Tries every block rule allowed inside <paramref name="parent"/>
        /// against a logical line. The first match wins: rule order is chosen
        /// by the definition.
        /// </summary>
        private Sym? OpenBlock(Sym parent, LogicalLine line, out Match match, out DeclarativeLanguage.BlockRule opened)
        {
            foreach (var rule in _lang.Blocks)
            {
                if (!rule.In.Contains(parent.RuleId)) continue;
                var m = rule.Begin.Match(line.Code);
                if (!m.Success) continue;

                var name = Template(rule.NameTemplate, m, line);
                var sym = Declare(rule.Id, rule.Kind, name, m, line, parent);
                DeclaredName(line, m.Groups["name"]);
                sym.Signature = rule.SignatureTemplate != null
                    ? Template(rule.SignatureTemplate, m, line)
                    : Collapse(line.Raw);
                sym.ReturnType = TypeOf(m);
                Signature(sym, m, rule.Begin, line);
                match = m;
                opened = rule;
                return sym;
            }
            match = null!;
            opened = null!;
            return null;
        }

        /// <summary>
        /// Tries every declaration rule against a line that opens no block.
        /// </summary>
        private Sym? DeclareOnLine(Sym parent, LogicalLine line)
        {
            foreach (var rule in _lang.Declarations)
            {
                if (!rule.In.Contains(parent.RuleId)) continue;
                var m = rule.At.Match(line.Code);
                if (!m.Success) continue;

                // The list form has no single name position to record.
                if (rule.Each == null) DeclaredName(line, m.Groups["name"]);

                // A declaration that is not emitted is kept hidden: the
                // perimeter still resolves references to it.
                if (!rule.Emit)
                {
                    foreach (var name in Names(rule, m, line))
                        _m.Hidden.Add(new Sym
                        {
                            RuleId = rule.Id,
                            Kind = rule.Kind,
                            Key = name,
                            Name = name,
                            QualifiedName = name,
                            Start = line.Start,
                            End = line.End,
                            Parent = parent,
                            File = _m,
                        });
                    // A hidden declaration's line stays with the current label or block.
                    return parent.OpenLabel ?? parent;
                }

                Sym? last = null;
                foreach (var name in Names(rule, m, line))
                {
                    // For declarations only {name} is replaced, unlike blocks and labels, whose
                    // templates take any group. Key keeps the bare name.
                    last = Declare(rule.Id, rule.Kind, rule.NameTemplate.Replace("{name}", name), m, line, parent);
                    last.Key = name;
                    last.Signature = Collapse(line.Raw);
                    last.ReturnType = TypeOf(m);
                    Signature(last, m, rule.At, line);
                }
                // A list form that yields no names leaves the line with the current label or
                // block.
                return last ?? parent.OpenLabel ?? parent;
            }
            return null;
        }

        /// <summary>Records where the name group of a declaration stands on
        /// <paramref name="line"/>, so that a reference pattern matching the
        /// declaration's own name is not taken for a reference.</summary>
        private void DeclaredName(LogicalLine line, Group? name)
        {
            if (name is not { Success: true, Length: > 0 }) return;
            if (!_m.DeclaredNames.TryGetValue(line.Start, out var at))
                _m.DeclaredNames[line.Start] = at = new List<(int, int)>();
            at.Add((name.Index, name.Length));
        }

        private static IEnumerable<string> Names(DeclarativeLanguage.DeclarationRule rule, Match m, LogicalLine line)
        {
            if (rule.Each == null)
            {
                yield return m.Groups["name"].Value;
                yield break;
            }
            var list = m.Groups["list"];
            // The names are read from Code, where quoted text is blank.
            foreach (Match mm in rule.Each.Matches(line.Code.Substring(list.Index, list.Length)))
                if (mm.Groups["name"].Length > 0)
                    yield return mm.Groups["name"].Value;
        }

        private void OpenLabel(Sym parent, LogicalLine line)
        {
            foreach (var rule in _lang.Labels)
            {
                if (!rule.In.Contains(parent.RuleId)) continue;
                var m = rule.At.Match(line.Code);
                if (!m.Success) continue;

                // Only one label is open per container; a new one closes the previous one at the
                // line before.
                CloseLabel(parent, line.Start - 1);
                var s = Declare(rule.Id, rule.Kind, Template(rule.NameTemplate, m, line), m, line, parent);
 
                s.Signature = Collapse(line.Raw);
                s.OnlyIfReferenced = rule.OnlyIfReferenced;
                parent.OpenLabel = s;
 
                return;
            }
        }

        private static void CloseLabel(Sym parent, int endLine)
        {
            if (parent.OpenLabel == null) return;
            parent.OpenLabel.End = Math.Max(parent.OpenLabel.Start, endLine);
            parent.OpenLabel = null;
        }

        /// <summary>
        /// Creates a symbol, qualifying it by its container's path. A name
        /// already declared is either a body completing its specification
        /// (then one of the two takes a suffix) or a collision, which is
        /// warned about and suffixed with its line.
        /// </summary>
        private Sym Declare(string ruleId, string kind, string name, Match m, LogicalLine line, Sym parent)
        {
            var local = parent.RuleId == "module"
                ? name
                : $"{LocalPath(parent)}.{name}";
            var qualified = $"{_m.Module.QualifiedName}:{local}";

            var spec = _qualified.Contains(qualified) ? Completed(ruleId, qualified, parent) : null;
            if (spec is { } done && done.Item1 != null)
            {
                // This one completes the symbol already there: that one is
                // pushed down under a suffix, this one keeps the plain name,
                // and no warning is raised.
                Rename(done.Item1, "@" + done.Item1.RuleId);
                // Rename took the plain name out of _qualified, so it is added back here for this
                // symbol.
                _qualified.Add(qualified);
            }
            else if (spec != null)
            {
                // The existing rule completes this one, so this one takes @ and its rule id.
                local = $"{local}@{ruleId}";
                qualified = $"{_m.Module.QualifiedName}:{local}";
                _qualified.Add(qualified);
            }
            else if (!_qualified.Add(qualified))
            {
                _m.Warnings.Add("language-rules", UiText.Say(
                    $"{_m.File.LogicalPath}:{line.Start}: '{name}' è già dichiarato in {(parent == _m.Module ? "questo file" : parent.Name)}",
                    $"{_m.File.LogicalPath}:{line.Start}: '{name}' is already declared in {(parent == _m.Module ? "this file" : parent.Name)}"));
                qualified += $"@{line.Start}";
                _qualified.Add(qualified);
            }

            var sym = new Sym
            {
                RuleId = ruleId,
                Kind = kind,
                Key = m.Groups["name"].Value,
                Name = name,
                QualifiedName = qualified,
                Start = line.Start,
                End = line.End,
                Parent = parent,
                File = _m,
                Local = local,
            };
            _m.Symbols.Add(sym);
            return sym;
        }

        // When a symbol already stands at this name in the same container,
        // whether one of the two completes the other: the new rule completing
        // the existing one gives the existing symbol back (to be pushed down);
        // the existing rule completing the new one gives no symbol (the new one
        // takes the suffix). Two peers of the same kind are a plain collision.
        private (Sym, bool)? Completed(string ruleId, string qualified, Sym parent)
        {
            // LastOrDefault picks the most recent symbol with that qualified name in the same
            // container.
            var existing = _m.Symbols.LastOrDefault(s =>
                s.Parent == parent && _lang.NameComparer.Equals(s.QualifiedName, qualified));
            if (existing == null) return null;
            var rule = _lang.Blocks.FirstOrDefault(b => b.Id == ruleId);
            var previous = _lang.Blocks.FirstOrDefault(b => b.Id == existing.RuleId);
            if (rule?.Completes is not null and var c && c == existing.RuleId) return (existing, true);
            if (previous?.Completes is not null and var p && p == ruleId) return (null!, true);
            return null;
        }

        /// <summary>
        /// Suffixes a symbol and everything within it, so its record does not
        /// collide with the one that takes its name.
        /// </summary>
        private void Rename(Sym spec, string suffix)
        {
            var prefix = $"{_m.Module.QualifiedName}:";
            var local = spec.Local!;
            var q = spec.QualifiedName;
            foreach (var s in _m.Symbols.Where(s => s == spec || IsInside(s, spec)).ToList())
            {
                _qualified.Remove(s.QualifiedName);
                s.Local = local + suffix + s.Local![local.Length..];
                s.QualifiedName = prefix + local + suffix + s.QualifiedName[q.Length..];
                _qualified.Add(s.QualifiedName);
            }
        }

        private static bool IsInside(Sym s, Sym container)
        {
            for (var c = s.Parent; c != null; c = c.Parent)
                if (c == container) return true;
            return false;
        }

        /// <summary>
        /// A symbol's path within its file: its assigned <c>Local</c>, else its
        /// parent's path extended with its own name, or just its name at top
        /// level.
        /// </summary>
        private static string LocalPath(Sym s) =>
            s.Local ?? (s.Parent != null && s.Parent.RuleId != "module"
                ? $"{LocalPath(s.Parent)}.{s.Name}"
                : s.Name);

        /// <summary>
        /// Expands a template: each <c>{group}</c> becomes that group's text in
        /// <see cref="LogicalLine.Raw"/>, trimmed; a group that did not match
        /// becomes empty.
        /// </summary>
        private static string Template(string template, Match m, LogicalLine line) =>
            Regex.Replace(template, @"\{(\w+)\}", t =>
            {
                var g = m.Groups[t.Groups[1].Value];
                // Group positions come from Code and are read in Raw; Strip keeps the two at the
                // same indices, so quoted text comes through as written. A name that is no group
                // of the pattern gives empty.
                return g.Success ? line.Raw.Substring(g.Index, g.Length).Trim() : string.Empty;
            });

        /// <summary>
        /// A declaration's type, mapped through <see cref="DeclarativeLanguage.Types"/>
        /// when listed there, with its length alongside when the pattern
        /// captured one.
        /// </summary>
        private string? TypeOf(Match m)
        {
            var typeGroup = m.Groups["type"];
            if (!typeGroup.Success || typeGroup.Length == 0) return null;
            var type = _lang.Types.TryGetValue(typeGroup.Value, out var canon) ? canon : typeGroup.Value;
            var length = m.Groups["length"];
            // Example: a type group mapped in Types to T, with length 10, gives T(10).
            return length is { Success: true, Length: > 0 }
                ? $"{type}({length.Value.Trim()})"
                : type;
        }

        /// <summary>
        /// Reads the parameters a definition came with, when its pattern has a
        /// <c>params</c> group: the bracketed list is split at depth zero, and
        /// each entry yields a name, type, direction and default under the
        /// rule's item pattern. When no bracket is found, or it never closes,
        /// the group's raw text is read instead.
        /// </summary>
        private void Signature(Sym sym, Match m, Regex blockRule, LogicalLine line)
        {
            var rule = _lang.Parameters;
            // A pattern with no params group leaves ParamsKnown false, which narrowing and
            // SameSignature treat as an unknown list.
            if (rule == null || !blockRule.GetGroupNames().Contains("params")) return;
            var group = m.Groups["params"];

            // Lists read this way never set ParamsKnown.
            if (rule.Separator == null)
            {
                // No separator: the items are read off the group's text one
                // match after another.
                if (group.Success) ReadParameters(sym, line.Raw[group.Index..(group.Index + group.Length)]);
                return;
            }
            if (!group.Success)
            {
                // No list written: the definition is known to take none.
                sym.ParamsKnown = true;
                return;
            }

            // The opening bracket and its closing one, which may be further
            // away than the line.
            var open = line.Code.LastIndexOf('(',
                Math.Max(0, Math.Min(group.Index, line.Code.Length) - 1));
            string? raw = null;
            // Balanced needs the logical line's index, which Read keeps in _current.
            var code = open < 0 ? null : Balanced(_m.Lines, _current, open, out _, out raw);
            if (code == null)
            {
                // This fallback also leaves ParamsKnown false.
                ReadParameters(sym, line.Raw[group.Index..(group.Index + group.Length)]);
                return;
            }

            // Split at depth zero so a default value's own commas stay with
            // their entry.
            int position = 0;
            foreach (var (start, length) in SplitSpans(code, rule.Separator))
            {
                var entry = code.Substring(start, length);
                // The same span as written, for a default value whose text
                // Code has blanked.
                var written = raw != null && raw.Length == code.Length
                    ? raw.Substring(start, length) : entry;
                var match = rule.Item.Match(entry);
                // A skipped entry takes no position, so positions run 0, 1, 2 over the entries
                // that are read.
                if (!match.Success || match.Groups["name"].Length == 0) continue;

                var dir = match.Groups["direction"];
                var defaulted = rule.Optional?.Match(entry);
                sym.Parameters.Add(new ScriptParameter
                {
                    Position = position++,
                    Name = match.Groups["name"].Value,
                    ParameterType = TypeOf(match),
                    Direction = dir.Success && rule.Direction.TryGetValue(
                        Collapse(dir.Value), out var d)
                        ? d : rule.DefaultDirection,
                    DefaultValue = defaulted != null && defaulted.Success
                        ? Collapse(written[(defaulted.Index + defaulted.Length)..])
                        : null,
                });
            }
            sym.ParamsKnown = true;
        }

        /// <summary>
        /// Reads parameters from a text one item match at a time. A direction
        /// not written is the previous parameter's when the rule is
        /// <see cref="DeclarativeLanguage.ParameterRule.Sticky"/>, else the default.
        /// </summary>
        private void ReadParameters(Sym sym, string text)
        {
            var rule = _lang.Parameters!;
            int position = 0;
            foreach (Match m in rule.Item.Matches(text))
            {
                var name = m.Groups["name"].Value;
                if (string.IsNullOrWhiteSpace(name)) continue;
                var dir = m.Groups["direction"];
                // Example: with Sticky, if a has a direction written and b and c have none, b and
                // c take a's direction; without Sticky they take the default.
                var direction = dir.Success && rule.Direction.TryGetValue(dir.Value, out var d)
                    ? d
                    : rule.Sticky && sym.Parameters.Count > 0
                        ? sym.Parameters[^1].Direction
                        : rule.DefaultDirection;
                sym.Parameters.Add(new ScriptParameter
                {
                    SymbolId = null, Position = position++, Name = name,
                    ParameterType = TypeOf(m), Direction = direction,
                });
            }
        }
    }

    // -------------------- perimeter: one unit to another --------------------

    /// <summary>
    /// A reference read by name (<see cref="DeclarativeLanguage.ReferenceRule.ByName"/>):
    /// the names it answers to, the block and logical line it was found on,
    /// and the reference itself.
    /// </summary>
    private sealed record NamedReference(
        string[] Names, Sym Scope, int DeclaredAt,
        DeclarativeLanguage.ReferenceRule Rule, string Target, string? Written);

    /// <summary>
    /// Indexes over the whole perimeter: modules by program name and by file
    /// name, and symbols by rule and key. Also links every body to the
    /// specification it completes.
    /// </summary>
    private sealed class PerimeterIndex
    {
        private readonly Dictionary<string, List<Sym>> _byFileName;
        private readonly Dictionary<string, List<Sym>> _byProgram;
        private readonly Dictionary<string, Dictionary<string, List<Sym>>> _byRule = new(StringComparer.Ordinal);

        public PerimeterIndex(DeclarativeLanguage lang, List<FileModel> models)
        {
            _byFileName = new Dictionary<string, List<Sym>>(lang.NameComparer);
            _byProgram = new Dictionary<string, List<Sym>>(lang.NameComparer);
            foreach (var m in models)
            {
                if (m.Module.ProgramName != null)
                    Add(_byProgram, m.Module.ProgramName, m.Module);

                // Example: lib/util.inc is indexed as util.inc and as util; a name with no
                // extension is indexed once.
                var file = Path.GetFileName(m.File.LogicalPath);
                Add(_byFileName, file, m.Module);
                var stem = Path.GetFileNameWithoutExtension(file);
                if (stem != file) Add(_byFileName, stem, m.Module);

                // Hidden declarations are indexed too, so they resolve even though they are never
                // emitted.
                foreach (var s in m.Symbols.Concat(m.Hidden))
                {
                    if (!_byRule.TryGetValue(s.RuleId, out var byKey))
                        _byRule[s.RuleId] = byKey = new Dictionary<string, List<Sym>>(lang.NameComparer);
                    Add(byKey, s.Key, s);
                }
            }

            // Once every file has been read, each body whose rule completes
            // another is linked to its specification.
            foreach (var rule in lang.Blocks.Where(b => b.Completes != null))
                foreach (var body in models.SelectMany(m => m.Symbols).Where(s => s.RuleId == rule.Id))
                    Complete(lang, body, rule.Completes!);
        }

        private void Complete(DeclarativeLanguage lang, Sym body, string specRule)
        {
            // What the body completes: a specification in the same file is
            // preferred, otherwise any with the same key. More than one makes
            // the link ambiguous.
            var ruleSpecs = Symbols(specRule, body.Key);
            var local = ruleSpecs.Where(s => s.File == body.File).ToList();
            var specs = local.Count > 0 ? local : ruleSpecs.ToList();
            if (specs.Count == 0) return;
            // Several specifications make the link ambiguous. One in the same file gives
            // extracted, and one found only elsewhere gives inferred.
            var confidence = specs.Count > 1 ? "ambiguous" : local.Count > 0 ? "extracted" : "inferred";
            foreach (var s in specs) Link(body, s, confidence);

            // Each member is linked to the specification's members of the same
            // kind and key; when the name is not unique, by parameter names.
            var members = body.File.Symbols.Where(s => s.Parent == body).ToList();
            foreach (var member in members)
            {
                var candidates = specs.SelectMany(spec => spec.File.Symbols.Where(d =>
                    d.Parent == spec && d.Kind == member.Kind &&
                    lang.NameComparer.Equals(d.Key, member.Key))).ToList();
                if (candidates.Count == 0) continue;

                var namesake = members.Count(o => o.Kind == member.Kind &&
                    lang.NameComparer.Equals(o.Key, member.Key));
                // A member unique by kind and key on both sides links directly. Otherwise the
                // candidates are filtered by SameSignature, and none left means no link. Example:
                // two members f in the body and two in the specification pair by parameter names.
                var matched = candidates.Count == 1 && namesake == 1
                    ? candidates
                    : candidates.Where(d => SameSignature(lang, d, member)).ToList();
                foreach (var d in matched)
                    Link(member, d, matched.Count == 1 ? confidence : "ambiguous");
            }
        }

        /// <summary>
        /// Whether two definitions take the same parameters, compared by name;
        /// when either list is unknown, by count.
        /// </summary>
        private static bool SameSignature(DeclarativeLanguage lang, Sym a, Sym b)
        {
            // Example: when one list is unknown, a definition with two parameters matches any
            // other with two, whatever their names.
            if (!a.ParamsKnown || !b.ParamsKnown) return a.Parameters.Count == b.Parameters.Count;
            return a.Parameters.Select(p => p.Name)
                .SequenceEqual(b.Parameters.Select(p => p.Name), lang.NameComparer);
        }

        private static void Link(Sym implementation, Sym declaration, string confidence)
        {
            (implementation.Implements ??= new()).Add((declaration, confidence));
            (declaration.ImplementedBy ??= new()).Add(implementation);
        }

        public IReadOnlyList<Sym> Symbols(string rule, string key) =>
            _byRule.TryGetValue(rule, out var byRule) && byRule.TryGetValue(key, out var found)
                ? found
                : Array.Empty<Sym>();

        public IReadOnlyList<Sym> Programs(string name) =>
            _byProgram.TryGetValue(name, out var found) ? found : Array.Empty<Sym>();

        public IReadOnlyList<Sym> Files(string name) =>
            _byFileName.TryGetValue(name, out var found) ? found.Distinct().ToList() : Array.Empty<Sym>();

        private static void Add(Dictionary<string, List<Sym>> map, string key, Sym s)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<Sym>();
            list.Add(s);
        }
    }

    // -------------------- emission --------------------

    /// <summary>
    /// Turns one file's model into reader records, resolving its references
    /// against the perimeter.
    /// </summary>
    private sealed class FileEmitter
    {
        private readonly DeclarativeLanguageExtractor _owner;
        private readonly FileModel _m;
        private readonly PerimeterIndex _index;
        private readonly CodeScript _script = new();
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ScriptEdge> _edges = new(StringComparer.Ordinal);
        private readonly List<(Sym Source, string Target, string Relation, string Confidence, int Line,
            string? Written)> _pending =
            new();
        /// <summary>
        /// Symbols of this file targeted by a resolved reference, which decide
        /// the emission of those marked <c>OnlyIfReferenced</c> (§11).
        /// </summary>
        private readonly HashSet<Sym> _referenced = new();

        public FileEmitter(DeclarativeLanguageExtractor owner, FileModel model, PerimeterIndex index)
        {
            _owner = owner;
            _m = model;
            _index = index;
        }

        private DeclarativeLanguage Lang => _owner._lang;

        public CodeScript Emit(string sourceHash)
        {
            // Ids are assigned before any reference is read, because Resolve hands out f.Id. A
            // symbol of a file not yet emitted has no Id, and gets StableId of its kind and
            // qualified name, the same value this loop gives.
            _m.Module.Id = _owner.StableId("module", _m.Module.QualifiedName);
            foreach (var s in _m.Symbols)
                s.Id = _owner.StableId(s.Kind, s.QualifiedName);

            _script.Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = _m.File.LogicalPath,
                Language = _owner.LanguageId,
                SourceHash = sourceHash,
                Extractor = _owner.ExtractorName,
                ExtractorVersion = _owner.ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o"),
            };

            CollectReferences();

            // A symbol flagged OnlyIfReferenced is emitted only when referenced;
            // the containing walk below steps through one that was not emitted
            // to the nearest one that was.
            bool Third(Sym s) => !s.OnlyIfReferenced || _referenced.Contains(s);
            var emitted = _m.Symbols.Where(Third).ToHashSet();
            // Third holds for a symbol without OnlyIfReferenced, or one a resolved reference in
            // this file reached. Example: an unreferenced label is dropped, and its contents and
            // edges attach to its block.
            Sym OwnerOf(Sym? s)
            {
                while (s != null && s != _m.Module && !emitted.Contains(s)) s = s.Parent;
                return s ?? _m.Module;
            }

            AddSymbol(_m.Module, null);
            foreach (var s in _m.Symbols.Where(emitted.Contains))
            {
                var container = OwnerOf(s.Parent);
                AddSymbol(s, container.Id);
                Edge(container.Id, s.Id, "contains", "extracted", s.Start);
                // The parameters of a definition, numbered in the order they
                // stand in its list.
                foreach (var p in s.Parameters)
                {
                    p.SymbolId = s.Id;
                    _script.Parameters.Add(p);
                }
            }

            CollectJumps();

            // Contract edges, for the emitted symbols that complete a
            // specification.
            foreach (var s in _m.Symbols.Where(s => s.Implements != null && emitted.Contains(s)))
                foreach (var (declaration, confidence) in s.Implements!)
                    _pending.Add((s, declaration.Id ??
                        _owner.StableId(declaration.Kind, declaration.QualifiedName), "implements",
                        confidence, s.Start, null));

            // Only now, when every reference in the file has been read, is
            // it known which symbols were referenced at all.
            foreach (var e in _pending)
                Edge(OwnerOf(e.Source).Id!, e.Target, e.Relation, e.Confidence, e.Line, e.Written);

            return _script;
        }

        private void AddSymbol(Sym s, string? parentId) => _script.Symbols.Add(new ScriptSymbol
        {
            Id = s.Id,
            Kind = s.Kind,
            Name = s.Name,
            QualifiedName = s.QualifiedName,
            LineStart = s.Start,
            LineEnd = s.End,
            Signature = s.Signature,
            ReturnType = s.ReturnType,
            Visibility = "public",
            ParentId = parentId,
            Comment = s.Comment,
        });

        // -------------------- references --------------------

        /// <summary>
        /// Scans each logical line against the reference rules. A rule may
        /// require (<c>After</c>) or forbid (<c>NotAfter</c>) a pattern on the
        /// previous line that has code.
        /// </summary>
        private void CollectReferences()
        {
            var named = new List<NamedReference>();
            string? previousCode = null;
            for (int i = 0; i < _m.Lines.Count; i++)
            {
                var line = _m.Lines[i];
                if (string.IsNullOrWhiteSpace(line.Code) && string.IsNullOrWhiteSpace(line.Raw)) continue;

                _m.DeclaredNames.TryGetValue(line.Start, out var declared);

                foreach (var rule in Lang.References)
                {
                    // previousCode is the last logical line with code, in any block; blank and
                    // comment-only lines do not replace it. A rule with After never applies on the
                    // file's first code line.
                    if (rule.After != null && (previousCode == null || !rule.After.IsMatch(previousCode))) continue;
                    if (rule.NotAfter != null && previousCode != null && rule.NotAfter.IsMatch(previousCode))
                        continue;
                    // The default value of Text reads Code, where quoted text is blank; any other
                    // value reads Raw. The DeclaredNames indices hold for both, since Strip keeps
                    // the two texts aligned.
                    var text = rule.Text == default ? line.Code : line.Raw;

                    foreach (Match m in rule.Pattern.Matches(text))
                    {
                        // An indirect call: the variable it dispatches on is
                        // followed back to the literal that was stored into it
                        // (§12.6).
                        if (rule.AssignTemplate != null)
                        {
                            Dispatch(rule, m.Groups["var"].Value, i, line);
                            continue;
                        }

                        // An argument list: every separated item is a reference
                        // of the same rule (§12.6).
                        if (rule.List != null)
                        {
                            ListReferences(rule, i, m.Index + m.Length);
                            continue;
                        }

                        var group = m.Groups["target"];
                        // A match at the very place this line declares a name is
                        // the declaration itself, not a reference to it.
                        if (declared is not null && declared.Exists(d => group.Index < d.Index + d.Length
                                                                       && d.Index < group.Index + group.Length))
                            continue;

                        var target = group.Value;
                        if (rule.Strip is { } strip) target = strip.Replace(target, string.Empty);
                        target = target.Trim();
                        if (target.Length == 0) continue;

                        var owner = rule.HasOwner && m.Groups["owner"].Success
                            ? m.Groups["owner"].Value.Trim()
                            : null;
                        if (owner is "") owner = null;

                        // When the rule reads arguments, the call's shape
                        // travels with the site (§12.6); a match that turns out
                        // to be no call is skipped.
                        CallArguments? args = null;
                        // When ArgumentsOf returns false, the match yields neither an edge nor a
                        // by-name entry. A rule without Arguments always passes, with args null.
                        if (rule.Arguments == null || ArgumentsOf(rule.Arguments, i, m, out args))
                        {
                            var written = WrittenOf(rule, target, owner, args, line.Start);
                            foreach (var (id, confidence) in Resolve(rule, target, _m.Block[i], owner, args, line.Start))
                                _pending.Add((_m.Owner[i], id, rule.Relation, Cap(confidence, rule.Confidence), line.Start, written));
                            // The by-name entry is kept even when Resolve found nothing, so later
                            // uses still go through Resolve and may yield an external.
                            if (rule.ByName)
                                named.Add(new NamedReference(NamesOf(target, m), _m.Block[i], i, rule, target, written));
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(line.Code))
                    previousCode = line.Code;
            }
            if (named.Count > 0)
                CollectUsesByName(named);
        }

        /// <summary>
        /// The names a by-name reference answers to: the stem of the target's
        /// last path segment, and the alias the match captured.
        /// </summary>
        private static string[] NamesOf(string target, Match match)
        {
            // Example: target lib\sub/util.inc with alias U answers to util and U.
            var path = target.Replace('\\', '/');
            path = path[(path.LastIndexOf('/') + 1)..];
            var plausible = Path.GetFileNameWithoutExtension(path);
            string? alias = match.Groups["alias"] is { Success: true } g ? g.Value.Trim() : null;
            return new[] { plausible, alias }.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray()!;
        }

        /// <summary>
        /// For rules read by name (<see cref="DeclarativeLanguage.ReferenceRule.ByName"/>):
        /// once a name has been referenced, each later occurrence of it inside
        /// a block, within the scope where it was referenced, is a reference too.
        /// </summary>
        private void CollectUsesByName(List<NamedReference> named)
        {
            // A name may come from several references, and one reference may
            // answer to several names: every spelling is recorded separately.
            var byName = new Dictionary<string, List<NamedReference>>(Lang.NameComparer);
            foreach (var n in named)
                foreach (var name in n.Names)
                {
                    if (!byName.TryGetValue(name, out var list))
                        byName[name] = list = new List<NamedReference>();
                    list.Add(n);
                }

            // Longer names are tried first, so where two names share a prefix the longer one is
            // matched.
            var alternation = string.Join("|", byName.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            // A name counts only where no word character, $, %, # or & touches it on either side.
            // A match running past one second throws RegexMatchTimeoutException, which Extract
            // reports as a skipped file.
            var occurrence = new Regex(@"(?<![\w$%#&])(?:" + alternation + @")(?![\w$%#&])",
                (Lang.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));

            // A reference already recorded for an owner is not recorded again
            // through its bare name.
            var already = _pending.Where(p => p.Written != null)
                .Select(p => (p.Source, p.Relation, p.Written!))
                .ToHashSet();

            for (int i = 0; i < _m.Lines.Count; i++)
            {
                var scope = _m.Block[i];
                // Lines at module level are never scanned: uses by name are looked for only inside
                // blocks.
                if (scope == null || scope == _m.Module) continue;
                var line = _m.Lines[i].Code;
                if (string.IsNullOrWhiteSpace(line)) continue;

                foreach (Match m in occurrence.Matches(line))
                    foreach (var n in byName[m.Value])
                        // After the line of the reference, within its scope,
                        // and once per owner and written form.
                        if (n.DeclaredAt < i && Inside(scope, n.Scope) && already.Add((_m.Owner[i], n.Rule.Relation, n.Written!)))
                            foreach (var (id, confidence) in Resolve(n.Rule, n.Target, scope))
                                _pending.Add((_m.Owner[i], id, n.Rule.Relation,
                                    Cap(Cap(confidence, "inferred"), n.Rule.Confidence), _m.Lines[i].Start, n.Written));
            }
        }

        /// <summary>
        /// Whether <paramref name="block"/> lies within <paramref name="scope"/>;
        /// no scope, or the module, contains everything.
        /// </summary>
        private bool Inside(Sym block, Sym? scope)
        {
            if (scope == null || scope == _m.Module) return true;
            for (var s = block; s != null; s = s.Parent)
                if (s == scope) return true;
            return false;
        }

        /// <summary>
        /// Jumps inside a fragmented body: a jump names a fragment of the same
        /// body, a fragment is reached by the line that falls into it, and a
        /// branch by the piece that dispatches it. Fragment names are resolved
        /// only within their body (§27.3).
        /// </summary>
        private void CollectJumps()
        {
            var rule = Lang.Fragments;
            if (rule == null) return;

            foreach (var host in _m.Symbols.Where(s => s.Fragments != null))
            {
                var byKey = new Dictionary<string, Sym>(Lang.NameComparer);
                // Of two fragments with the same key, jumps always go to the first.
                foreach (var f in host.Fragments!) byKey.TryAdd(f.FragmentKey!, f);

                // Every line of the body but its last.
                for (int i = 0; i < _m.Lines.Count; i++)
                {
                    var line = _m.Lines[i];
                    if (_m.Block[i] != host || line.End == host.End) continue;
                    foreach (Match m in rule.Jump.Matches(line.Code))
                    {
                        var key = m.Groups["target"].Value.Trim();
                        if (byKey.TryGetValue(key, out var target))
                            _pending.Add((_m.Owner[i], target.Id!, "jumps", "extracted", line.Start, null));
                        else
                            _m.Warnings.Add("unresolved-references", UiText.Say(
                                $"{_m.File.LogicalPath}:{line.Start}: salto verso '{key}', che in {host.Name} non c'è",
                                $"{_m.File.LogicalPath}:{line.Start}: jump to '{key}', which is not in {host.Name}"));
                    }
                }

                // What gives control to a fragment is the nearest code line
                // before it (inferred), unless that line ends the flow: an
                // inference across a stop would make up paths that don't exist.
                foreach (var f in host.Fragments!)
                {
                    // The walk may reach the body's header line, whose Block is the host, so the
                    // first fragment can be reached from the header. Lines of nested blocks are
                    // passed over. A Stop match leaves the fragment after it with no fall-through
                    // edge.
                    for (int i = f.StartIndex - 1; i >= 0 && _m.Lines[i].Start >= host.Start; i--)
                    {
                        if (_m.Block[i] != host || string.IsNullOrWhiteSpace(_m.Lines[i].Code)) continue;
                        if (rule.Stop != null && rule.Stop.IsMatch(_m.Lines[i].Code)) break;
                        _pending.Add((_m.Owner[i], f.Id!, "jumps", "inferred", f.Start, null));
                        break;
                    }
                }

                // A body split into cases: the dispatcher reaches each one.
                foreach (var b in host.Branches!)
                    _pending.Add((b.DispatchedBy!, b.Id!, "jumps", "inferred", b.Start, null));
            }
        }

        /// <summary>
        /// Follows an indirect call back to the nearest store into its variable
        /// earlier in the same block (§12.6). A stored literal is resolved as
        /// the callee; a computed value, or no store at all, leaves a dynamic
        /// edge to the variable when the rule asks for externals.
        /// </summary>
        private void Dispatch(DeclarativeLanguage.ReferenceRule rule, string variable, int lineIndex, LogicalLine line)
        {
            if (string.IsNullOrWhiteSpace(variable)) return;
            var store = new Regex(rule.AssignTemplate!.Replace("{var}", Regex.Escape(variable)),
                (Lang.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
            var block = _m.Block[lineIndex];
            // The walk goes back only while the lines stay in the call's own block, and the
            // nearest store wins. A store in an enclosing block, or above a nested block, is never
            // seen.
            for (int j = lineIndex - 1; j >= 0 && _m.Block[j] == block; j--)
            {
                var stored = store.Match(_m.Lines[j].Raw);
                if (!stored.Success) continue;

                var target = stored.Groups["name"].Value.Trim();
                if (target.Length == 0) break;   // a computed value: left dynamic (§12.6)
                // The written form marks the edge as an indirect call found
                // through the store.
                var written = CodeCrossLinker.Written("symbol", target, "inferred");
                foreach (var (id, confidence) in Resolve(rule, target, block))
                    _pending.Add((_m.Owner[lineIndex], id, rule.Relation,
                        Cap(Cap(confidence, rule.Confidence), "inferred"), line.Start, written));
                // A store that is found but resolves to nothing still ends the search here, with
                // no dynamic edge.
                return;
            }
            if (!rule.ExternalWhenUnresolved) return;
            _pending.Add((_m.Owner[lineIndex], External("dynamic", variable), rule.Relation, "ambiguous",
                line.Start, "dynamic:" + variable));
        }

        /// <summary>
        /// One pending edge per separated item of an argument list, every one
        /// resolved as a reference of the same rule.
        /// </summary>
        private void ListReferences(DeclarativeLanguage.ReferenceRule rule, int lineIndex, int start)
        {
            var list = rule.List!;
            var items = new List<(int Line, string Text)>();
            var sb = new StringBuilder();
            int itemLine = -1;
            void Flush()
            {
                // An empty item, such as the one between two adjacent separators, is dropped.
                // itemLine is the line of the item's first non-blank character, or the list's own
                // line when there is none.
                if (sb.Length > 0) items.Add((itemLine < 0 ? lineIndex : itemLine, sb.ToString()));
                sb.Clear();
                itemLine = -1;
            }
            int depth = 0;
            bool done = false;
            for (int j = lineIndex; j < _m.Lines.Count && j < lineIndex + MaxSpanLines && !done; j++)
            {
                var text = _m.Lines[j].Code;
                for (int k = j == lineIndex ? start : 0; k < text.Length; k++)
                {
                    char c = text[k];
                    // The word the list stops short of, only at a word's start
                    // — a name that merely ends with it would stop the scan on
                    // itself.
                    if (depth == 0 && !char.IsWhiteSpace(c) &&
                        (k == 0 || !IsWordChar(text[k - 1])) && list.Until.Match(text, k) is { Success: true } end
                        && end.Index == k) { done = true; break; }
                    // Brackets inside an item stay with it; an unmatched ')'
                    // ends the list.
                    if (c == '(')
                    {
                        depth++;
                    }
                    else if (c == ')')
                    {
                        if (depth == 0) { done = true; break; }
                        depth--;
                    }
                    else if (depth == 0 && string.CompareOrdinal(text, k, list.Separator, 0, list.Separator.Length) == 0)
                    {
                        Flush();
                        k += list.Separator.Length - 1;
                        continue;
                    }
                    if (itemLine < 0 && !char.IsWhiteSpace(c)) itemLine = j;
                    sb.Append(c);
                }
                if (!done) sb.Append('\n');
            }
            // The warning is raised only when the window was cut while lines remain; a list that
            // runs to the end of the file gives none.
            if (!done && lineIndex + MaxSpanLines < _m.Lines.Count)
                _m.Warnings.Add("language-rules", UiText.Say(
                    $"{_m.File.LogicalPath}:{_m.Lines[lineIndex].Start}: l'elenco dopo il modello non finisce entro {MaxSpanLines} righe: letti i primi pezzi",
                    $"{_m.File.LogicalPath}:{_m.Lines[lineIndex].Start}: the list after the pattern does not end within {MaxSpanLines} lines: its first items were read"));
            Flush();
            foreach (var (line, text) in items)
            {
                var m = list.Item.Match(text);
                // An item the pattern matches only further in is dropped.
                if (!m.Success || m.Index != 0) continue;
                var target = m.Groups["target"].Value.Trim();
                if (target.Length == 0) continue;
                // No argument list travels with a list item.
                var written = WrittenOf(rule, target, null);
                foreach (var (id, confidence) in Resolve(rule, target, _m.Block[line]))
                    _pending.Add((_m.Owner[line], id, rule.Relation,
                        Cap(confidence, rule.Confidence), _m.Lines[line].Start, written));
            }
        }

        /// <summary>
        /// Reads the shape a call was written with, per the rule's
        /// <see cref="DeclarativeLanguage.ArgumentsRule"/>: the bracketed list
        /// right after the match (or, when allowed, at the start of the next
        /// code line) split at depth zero, counting positional entries and
        /// collecting named ones. False when what follows is not this call's
        /// argument list.
        /// </summary>
        private bool ArgumentsOf(DeclarativeLanguage.ArgumentsRule rule, int lineIndex, Match match,
            out CallArguments? args)
        {
            args = null;
            var code = _m.Lines[lineIndex].Code;
            int from = match.Index + match.Length;
            var matched = match.Value.TrimEnd();
            int line = lineIndex;
            int bracket;

            // A match ending in ( has its bracket there. Example: a match at index 4 whose trimmed
            // text is 9 characters ending in ( puts the bracket at 12.
            if (matched.EndsWith('('))
                bracket = match.Index + matched.Length - 1;
            else
            {
                // Nothing after the call on its line: when the rule allows it,
                // the next code line may open the call's arguments.
                if (rule.NextLine && (from >= code.Length || code[from..].Trim().Length == 0)
                    && !matched.EndsWith(';'))
                {
                    while (++line < _m.Lines.Count && string.IsNullOrWhiteSpace(_m.Lines[line].Code)) ;
                    if (line >= _m.Lines.Count) return false;
                    // Only a line that opens with a bracket carries this
                    // call's arguments.
                    var next = _m.Lines[line].Code;
                    bracket = next.Length - next.TrimStart().Length;
                    if (bracket >= next.Length || next[bracket] != '(') return false;
                }
                else
                {
                    // With no next-line rule, or with anything else written after the callee, the
                    // match counts as a call with no arguments rather than being rejected.
                    args = new CallArguments(0, Array.Empty<string>());
                    return true;
                }
            }

            // A bracket that never closes within MaxSpanLines keeps the reference but leaves args
            // null, so the candidates are not narrowed by shape.
            var text = Balanced(_m.Lines, line, bracket, out _);
            if (text == null) return true;     // never closes: no shape known
            if (line != lineIndex && text.Trim() == "+") return false;   // a wrap continuing the callee's own line
            if (text.Trim().Length == 0)
            {
                args = new CallArguments(0, Array.Empty<string>());
                return true;
            }

            int positional = 0;
            var named = new List<string>();
            foreach (var whole in SplitTop(text, rule.Separator))
            {
                // An entry the Named pattern matches is a named argument; any
                // other counts by position.
                var entry = rule.Named?.Match(whole);
                // Example: with separator , and a Named pattern for name = value, the list 1, x =
                // 2 gives one positional argument and x by name, written 1;x.
                if (entry != null && entry.Success) named.Add(entry.Groups["name"].Value.Trim());
                else positional++;
            }
            args = new CallArguments(positional, named);
            return true;
        }

        /// <summary>
        /// The written form of a reference for the cross-linker, or null when
        /// the rule writes none.
        /// </summary>
        private static string? WrittenOf(DeclarativeLanguage.ReferenceRule rule, string target, string? owner,
            CallArguments? args = null, int line = 0)
        {
            // A written form exists only for module or file resolution, or for symbols in the
            // perimeter scope. Block- and module-scoped symbol references write none.
            var kind = rule.Resolve switch
            {
                DeclarativeLanguage.ResolveKind.Module => "module",
                DeclarativeLanguage.ResolveKind.File => "file",
                _ when rule.Scope == DeclarativeLanguage.ScopeKind.Perimeter => "symbol",
                _ => null,
            };
            if (kind == null || rule.Ignore.Contains(target)) return null;
            // The call's arguments and line travel at the end of the written
            // reference.
            var reference = owner == null ? target : $"{owner}.{target}";
            if (args != null) reference += "~" + args.Written + "@" +
                line.ToString(CultureInfo.InvariantCulture);
            return CodeCrossLinker.Written(kind, reference, rule.Confidence);
        }

        /// <summary>
        /// Narrows candidates by a written owner: the members of a block of
        /// that name when one exists, otherwise the top-level symbols.
        /// </summary>
        private List<Sym> Owned(List<Sym> all, string owner) =>
            Lang.Blocks.Any(b => _index.Symbols(b.Id, owner).Count > 0)
                ? all.Where(s => s.Parent != null && s.Parent.RuleId != "module"
                                 && Lang.NameComparer.Equals(s.Parent.Key, owner)).ToList()
                : all.Where(s => s.Parent?.RuleId == "module").ToList();

        private static string Describe(CallArguments a) => a.Named.Count > 0
            ? UiText.Say($"{a.Positional} argomenti per posizione e {string.Join(", ", a.Named)} per nome", $"{a.Positional} positional arguments and {string.Join(", ", a.Named)} by name")
            : UiText.Say($"{a.Positional} argomenti", $"{a.Positional} arguments");

        /// <summary>
        /// Candidates for one reference with their confidence, within the
        /// rule's scope; in the perimeter scope the file's own symbols come
        /// first.
        /// </summary>
        private IEnumerable<(string Id, string Confidence)> Resolve(DeclarativeLanguage.ReferenceRule rule, string target,
            Sym? block, string? owner = null, CallArguments? args = null, int line = 0)
        {
            // This is an iterator, so its side effects happen only as the caller enumerates the
            // result: the shape warning, the external node and the entries in _referenced. A call
            // whose result is never walked records nothing.
            if (rule.Ignore.Contains(target)) yield break;

            IReadOnlyList<Sym> found;
            string conf;
            if (rule.Resolve == DeclarativeLanguage.ResolveKind.Module)
            {
                found = _index.Programs(target);
                conf = "extracted";
            }
            else if (rule.Resolve == DeclarativeLanguage.ResolveKind.File)
            {
                var name = target.Replace('\\', '/');
                name = name[(name.LastIndexOf('/') + 1)..];
                found = _index.Files(name);
                conf = "extracted";
            }
            else
            {
                var rules = rule.Rules.SelectMany(r => _index.Symbols(r, target)).ToList();
                if (owner != null) rules = Owned(rules, owner);

                switch (rule.Scope)
                {
                    case DeclarativeLanguage.ScopeKind.Block:
                        found = rules.Where(s => s.Parent == block).ToList();
                        conf = "extracted";
                        break;
                    case DeclarativeLanguage.ScopeKind.Module:
                        found = rules.Where(s => s.File == _m).ToList();
                        conf = "extracted";
                        break;
                    default:
                        var here = rules.Where(s => s.File == _m).ToList();
                        found = here.Count > 0 ? here : rules;
                        conf = here.Count > 0 ? "extracted" : "inferred";
                        break;
                }
            }

            // Several candidates and a known call shape: keep those the call
            // fits; a definition with no known parameter list stays (§12.6).
            if (found.Count > 1 && args != null)
            {
                // A parameter counts as optional when it has a default value text. A definition
                // with no known list is always kept.
                var narrowed = found.Where(s => !s.ParamsKnown || args.Fits(
                    s.Parameters.Select(p => (p.Name, p.DefaultValue != null)).ToList(),
                    Lang.NameComparer)).ToList();
                if (narrowed.Count > 0)
                    found = narrowed;
                else
                    _m.Warnings.Add("unresolved-references", UiText.Say(
                        $"{_m.File.LogicalPath}:{line}: '{target}' chiamato con {Describe(args)}: nessuno dei {found.Count} candidati li accetta, restano tutti (ambiguous)",
                        $"{_m.File.LogicalPath}:{line}: '{target}' called with {Describe(args)}: none of the {found.Count} candidates accepts them, all are kept (ambiguous)"));
            }

            var key = owner != null ? $"{owner}.{target}" : target;

            // A word that a symbol of an <c>Unless</c> rule answers to is not a
            // reference, whatever the pattern says: no lead, no warning, and no
            // external node.
            if (found.Count == 0 && rule.Unless.Any(u => _index.Symbols(u, target).Count > 0))
                yield break;
            if (found.Count == 0 && rule.IgnoreUnresolved.Contains(target)) yield break;

            if (found.Count == 0)
            {
                // An external for an unresolved symbol is inferred, and one for a module or a file
                // is extracted. The key keeps the owner, so P.f and f become separate nodes.
                if (rule.ExternalWhenUnresolved)
                    yield return (External(
                        rule.Resolve == DeclarativeLanguage.ResolveKind.Symbol ? "symbol" : rule.Resolve == DeclarativeLanguage.ResolveKind.File ? "file" : "module",
                        key), rule.Resolve == DeclarativeLanguage.ResolveKind.Symbol ? "inferred" : "extracted");
                yield break;
            }

            // Example: six candidates become one external named ?. followed by the key. Five
            // candidates still give five edges, each ambiguous.
            if (found.Count > MaxAmbiguousCandidates)
            {
                yield return (External("symbol", "?." + key), "ambiguous");
                yield break;
            }

            foreach (var f in found)
            {
                if (f.File == _m) _referenced.Add(f);
                yield return (f.Id ?? _owner.StableId(f.Kind, f.QualifiedName),
                    found.Count == 1 ? conf : "ambiguous");
            }
        }

        private string External(string what, string name)
        {
            // In a case-insensitive language the name is upper-cased for the id only, so foo and
            // FOO share one node, which keeps the spelling seen first. Each id is added to the
            // script once per file.
            var id = _owner.StableId("external", what + ":" + (Lang.IgnoreCase ? name.ToUpperInvariant() : name));
            if (_externals.Add(id))
                _script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = name });
            return id;
        }

        /// <summary>
        /// Lowers a confidence to at most <paramref name="max"/>.
        /// </summary>
        private static string Cap(string confidence, string? max) =>
            max == null || Rank(max) >= Rank(confidence) ? confidence : max;

        /// <summary>
        /// Records an edge; a second scan finding the same triple may only
        /// upgrade its confidence.
        /// </summary>
        private void Edge(string source, string target, string relation, string confidence, int? line,
            string? written = null)
        {
            // A reference attributed to its own target makes no edge.
            if (source == null || target == null || source == target) return;
            var key = $"{source}|{target}|{relation}";
            if (_edges.TryGetValue(key, out var existing))
            {
                // Only a strictly higher rank replaces the confidence and the line; at an equal
                // rank the first site's line stays.
                if (Rank(confidence) > Rank(existing.Confidence))
                {
                    existing.Confidence = confidence;
                    existing.Line = line;
                }
                // The written forms of every site are merged into the one edge.
                existing.Written = existing.Written == null ? written
                    : CodeCrossLinker.MergeArguments(existing.Written, written);
                return;
            }
            _edges[key] = new ScriptEdge
            {
                SourceId = source,
                TargetId = target,
                Relation = relation,
                Confidence = confidence,
                Line = line,
                Written = written,
            };
            _script.Edges.Add(_edges[key]);
        }

        private static int Rank(string confidence) => confidence switch
        {
            "extracted" => 2,
            "inferred" => 1,
            _ => 0,
        };
    }
}
