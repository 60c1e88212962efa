/*
 * Turns XML files into code-graph scripts of named queries, driven by the XPath rules of a
 * declarative language package. Extract reads each requested file and hands its text to a fresh
 * FileReader, which adds a module symbol, parses the XML with line info and runs every query rule
 * over the whole document. Matched elements become query symbols, optionally under a per-file
 * group and split into fragments, each joined to its parent by a contains edge. Their SQL text
 * yields external table or procedure symbols linked by reads, writes or calls edges, kept unique
 * within the file.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Builds a catalog of named queries out of XML files.
///
/// The XPath expressions come from <see cref="DeclarativeLanguage.XmlRule"/>: every matched
/// element becomes a query symbol, optionally inside a named group and split into fragments,
/// and the SQL text it holds becomes references to the tables and procedures it uses.
/// </summary>
public sealed class XmlCatalogExtractor : ICodeExtractor
{
    /// <summary>Schema of this extractor's own output. Bump it when the rules or the output change.</summary>
    public const string EngineVersion = "1";

    private readonly DeclarativeLanguage _lang;

    public XmlCatalogExtractor(DeclarativeLanguage language)
    {
        // A package without an xml section is rejected here, so every later use of _lang.Xml can
        // assume it is set.
        _lang = language ?? throw new ArgumentNullException(nameof(language));
        if (language.Xml == null)
            throw new ArgumentException(UiText.Say(language.Id + ": il pacchetto non ha la sezione xml",
                language.Id + ": the package has no xml section"), nameof(language));
    }

    public string LanguageId => _lang.Id;
    public string ExtractorName => "xml-catalog";
    /// <summary>
    /// Changes whenever the engine, the package version or its definition hash changes; for example
    /// engine "1", version "2" and hash "ab" give "1-2.ab".
    /// </summary>
    public string ExtractorVersion => $"{EngineVersion}-{_lang.Version}.{_lang.DefinitionHash}";
    public string Availability => "ready";

    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        var done = 0;
        foreach (var file in request.FilesToEmit)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is 1-based: the third of five files reports 3 of 5, before that file is
            // read.
            request.Report("emit", ++done, request.FilesToEmit.Count);

            string content;
            try
            {
                content = request.ReadText(file);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable",
                    UiText.Say(file.LogicalPath + ": non leggibile (" + ex.Message + ")",
                               file.LogicalPath + ": cannot be read (" + ex.Message + ")"));
                // An unreadable file gets a warning and no script at all, unlike invalid XML,
                // which still yields a script with its module symbol.
                continue;
            }
            // A new reader per file means the duplicate sets and group cache start empty for each
            // file.
            var script = new FileReader(this, file, content, result.Warnings).Read();
            result.Scripts.Add((file, script));
        }
        return result;
    }

    /// <summary>Stable id of a symbol of this language.</summary>
    private string StableId(string kind, string qualifiedName) =>
        RoslynCSharpExtractor.StableId(_lang.Id, kind, qualifiedName);

    // ------------------------------------------------------------------ file

    private sealed class FileReader
    {
        private readonly XmlCatalogExtractor _owner;
        private readonly CodeSourceFile _file;
        private readonly string _text;
        private readonly CodeWarnings _warnings;

        private readonly CodeScript _script = new();
        private readonly HashSet<string> _qualified = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids of external SQL symbols already added to this script, so each table or procedure
        /// appears once per file.
        /// </summary>
        private readonly HashSet<string> _externals = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys "source|target|relation" of edges already added; a second reference with the same
        /// triple is dropped.
        /// </summary>
        private readonly HashSet<string> _edges = new(StringComparer.Ordinal);

        /// <summary>Groups already declared, by name: resolving a query reads its level back from here.</summary>
        private readonly Dictionary<string, string> _groups = new(StringComparer.Ordinal);

        /// <summary>
        /// Set in Read before any query is processed; used as the parent of groups and ungrouped
        /// queries.
        /// </summary>
        private string _moduleId = "";

        /// <summary>
        /// What stands in place of a name in the SQL: the package's placeholder together with
        /// any word characters around it.
        /// </summary>
        private Regex _hole = null!;

        public FileReader(XmlCatalogExtractor owner, CodeSourceFile file, string text, CodeWarnings warnings)
        {
            _owner = owner;
            _file = file;
            _text = text;
            _warnings = warnings;
            // The placeholder is inserted unescaped, so it is itself a regex pattern; matching
            // time is capped at one second, past which Regex throws RegexMatchTimeoutException.
            _hole = new Regex(@"[\w$#]*(?:" + owner._lang.Xml.Placeholder + @")[\w$#]*",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }

        private DeclarativeLanguage.XmlRule Rule => _owner._lang.Xml;

        public CodeScript Read()
        {
            // Counts lines as newlines plus one, so "a\nb" gives 2 and a trailing newline adds an
            // empty last line.
            var lines = _text.Count(c => c == '\n') + 1;
            _script.Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Ast,
                Source = _file.LogicalPath,
                Language = _owner.LanguageId,
                SourceHash = CodeSourceText.Hash(_text),
                Extractor = _owner.ExtractorName,
                ExtractorVersion = _owner.ExtractorVersion,
                GeneratedAt = DateTime.UtcNow.ToString("o"),
            };
            // The module symbol is added before parsing, so even invalid XML leaves a script
            // holding it.
            _moduleId = _owner.StableId("module", _file.LogicalPath);
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = _moduleId,
                Kind = "module",
                Name = Path.GetFileName(_file.LogicalPath),
                QualifiedName = _file.LogicalPath,
                LineStart = 1,
                LineEnd = lines,
                Signature = _file.LogicalPath,
                Visibility = "public",
            });

            XDocument doc;
            try
            {
                // LoadOptions.SetLineInfo is what gives every element its own line.
                doc = XDocument.Parse(_text, LoadOptions.SetLineInfo);
            }
            catch (XmlException ex)
            {
                _warnings.Add("file-unreadable", UiText.Say(
                    $"{_file.LogicalPath}: XML non valido alla riga {ex.LineNumber} ({ex.Message}): nessuna query letta",
                    $"{_file.LogicalPath}: invalid XML at line {ex.LineNumber} ({ex.Message}): no query read"));
                return _script;
            }

            // Each rule searches the whole document; an element matched by two rules is declared
            // twice, the second time under an @line name.
            foreach (var rule in Rule.Queries)
            {
                // Only elements count; attributes or text nodes selected by a match expression are
                // ignored.
                foreach (var element in Select(doc, rule.Match).OfType<XElement>())
                    Query(rule, element);
            }
            return _script;
        }

        // ---------------------------------------------------------------- xpath

        /// <summary>
        /// Runs a compiled selection with the given node as context and hands back the
        /// underlying nodes rather than navigators.
        /// </summary>
        private static IEnumerable<object> Select(XNode node, XPathExpression expression) =>
            node.CreateNavigator().Select(expression).Cast<XPathNavigator>().Select(n => n.UnderlyingObject!);

        /// <summary>Text or attribute value of the first selected node, or null.</summary>
        private static string? Text(XElement element, XPathExpression? expression)
        {
            if (expression == null)
                return null;
            // Evaluate returns either a node iterator or a scalar; only the first node's value is
            // used, and scalars such as numbers are formatted with the invariant culture.
            var value = element.CreateNavigator().Evaluate(expression);
            var s = value is XPathNodeIterator it
                ? (it.MoveNext() ? it.Current!.Value : null)
                : value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            // Empty or whitespace-only results count as absent; otherwise surrounding space is
            // trimmed, so " q1 " becomes "q1".
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static int LineOf(XObject o)
        {
            var info = (IXmlLineInfo)o;
            return info.HasLineInfo() ? info.LineNumber : 1;
        }

        /// <summary>The element ends at the last line where one of its nodes begins.</summary>
        private static int EndOf(XElement element) =>
            element.DescendantNodesAndSelf().Select(LineOf).DefaultIfEmpty(LineOf(element)).Max();

        // ---------------------------------------------------------------- queries

        private void Query(DeclarativeLanguage.XmlQueryRule rule, XElement element)
        {
            var line = LineOf(element);
            var name = Text(element, rule.Name);
            // A nameless match produces no symbol and no SQL references.
            if (name == null)
            {
                _warnings.Add("language-rules", UiText.Say(
                    $"{_file.LogicalPath}:{line}: elemento <{element.Name.LocalName}> preso come query, ma senza nome (xml.queries name): saltato",
                    $"{_file.LogicalPath}:{line}: element <{element.Name.LocalName}> taken as a query, but without a name (xml.queries name): skipped"));
                return;
            }
            var group = Text(element, rule.Group);
            var parentId = group == null ? _moduleId : Group(group, element);

            // Grouped queries are named group.name, for example "orders.find".
            var local = group == null ? name : group + "." + name;
            var symbolId = Declare("query", name, local, parentId, line, EndOf(element), local,
                out var qualified);

            if (rule.Fragments == null)
            {
                // Without a fragment rule, the concatenated text of the element and all its
                // descendants is analysed as one SQL text at the element's line.
                Sql(symbolId, element.Value, line);
                return;
            }
            // With fragments, only text inside fragment elements is analysed; the query itself
            // gets no references.
            foreach (var fragment in Select(element, rule.Fragments).OfType<XElement>())
            {
                var fLine = LineOf(fragment);
                var targetName = fragment.Name.LocalName;
                // Each fragment is named by its tag under the name the query was actually declared
                // as, so "orders.find" with <select> gives "orders.find.select", and a duplicated
                // query's fragments inherit its @line suffix.
                var targetId = Declare("query", targetName, qualified + "." + targetName, symbolId,
                    fLine, EndOf(fragment),
                    local + "." + targetName, out _);
                Sql(targetId, fragment.Value, fLine);
            }
        }

        /// <summary>
        /// Declares a group once per file, spanning the parent element of the query that names
        /// it first, and returns its id.
        /// </summary>
        private string Group(string group, XElement query)
        {
            if (_groups.TryGetValue(group, out var existing))
                return existing;
            // A root element has no ancestor, so it spans itself.
            var anchor = query.Ancestors().FirstOrDefault() ?? query;
            // Groups share the name space of queries, so an ungrouped query with the same name as
            // a group is reported as a duplicate.
            var parent = Declare("namespace", group, group, _moduleId,
                LineOf(anchor), EndOf(anchor), group, out _);
            // Later queries naming the same group reuse this id, even when they sit under a
            // different parent element.
            _groups[group] = parent;
            return parent;
        }

        /// <summary>
        /// Adds a qualified symbol and its containment edge, returning the symbol's id and,
        /// through <paramref name="declared"/>, the name it was declared under:
        /// <paramref name="local"/> when it was free in this file, otherwise
        /// <paramref name="local"/> followed by <c>@</c> and the line.
        /// </summary>
        private string Declare(string kind, string name, string local, string? parentId, int line, int end,
            string signature, out string declared)
        {
            var qualified = _file.LogicalPath + ":" + local;
            declared = local;
            if (!_qualified.Add(qualified))
            {
                _warnings.Add("language-rules", UiText.Say(
                    $"{_file.LogicalPath}:{line}: '{local}' è già dichiarato in questo file",
                    $"{_file.LogicalPath}:{line}: '{local}' is already declared in this file"));
                qualified += "@" + line;
                declared = local + "@" + line;
                _qualified.Add(qualified);
            }
            var id = _owner.StableId(kind, qualified);
            _script.Symbols.Add(new ScriptSymbol
            {
                Id = id,
                Kind = kind,
                Name = name,
                QualifiedName = qualified,
                LineStart = line,
                LineEnd = Math.Max(line, end),
                Signature = signature,
                Visibility = "public",
                ParentId = parentId,
            });
            Edge(parentId, id, "contains", "extracted", line);
            return id;
        }

        /// <summary>Every table or called procedure the text uses, as a reference.</summary>
        private void Sql(string ownerId, string? text, int line)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            // Each placeholder, with the word characters joined to it, is replaced by a single
            // \x01 character before the text is analysed.
            foreach (var reference in EmbeddedSql.Analyze(_hole.Replace(text, "\x01")))
            {
                var name = reference.Dynamic ? "?" : reference.Name;
                // Dynamic references all share one "dynamic:?" symbol; other names are
                // upper-cased, so "dbo.Orders" and "DBO.ORDERS" map to one table id.
                var qualified = reference.Dynamic ? "dynamic:?" : (reference.Access == SqlAccess.Call ? "symbol:" : "table:") + name.ToUpperInvariant();
                // The id uses "sql" rather than the package id, so identical references from any
                // file of this extractor get the same external id.
                var id = RoslynCSharpExtractor.StableId("sql", "external", qualified);
                if (_externals.Add(id))
                {
                    _script.Symbols.Add(new ScriptSymbol
                    {
                        Id = id,
                        Kind = "external",
                        Name = name.Split('.')[^1],
                        QualifiedName = name,
                        Language = "sql",
                    });
                }
                // Any access other than write or call is recorded as a read.
                var relation = reference.Access switch
                {
                    SqlAccess.Write => "writes",
                    SqlAccess.Call => "calls",
                    _ => "reads",
                };
                // Dynamic names are marked ambiguous with a guard explaining the placeholder;
                // resolved names are marked inferred.
                Edge(ownerId, id, relation, reference.Dynamic ? "ambiguous" : "inferred", line,
                    reference.Dynamic ? UiText.Say("il nome è un segnaposto riempito dal codice", "the name is a placeholder filled by the code") : null);
            }
        }

        private void Edge(string? source, string target, string relation, string confidence, int line, string? guard = null)
        {
            // Only the first edge of a triple is kept, with its line; a read and a write of the
            // same table by one query are different relations and both stay.
            if (!_edges.Add($"{source}|{target}|{relation}"))
                return;
            _script.Edges.Add(new ScriptEdge
            {
                SourceId = source,
                TargetId = target,
                Relation = relation,
                Confidence = confidence,
                Line = line,
                Guard = guard,
            });
        }
    }
}
