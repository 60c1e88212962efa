/*
 * Turns a YAML language definition into a validated, immutable DeclarativeLanguage, or throws a
 * LanguageDefinitionException that carries the definition path and both an Italian and an English
 * message. Parse deserializes the text into the loose Yaml mirror classes, which use camel-case
 * keys and leave missing sections null. It then gives the result to a Builder, which checks the
 * top-level fields, compiles every pattern with shared options and a timeout, and cross-checks
 * rule ids in a fixed order. Blocks, labels and declarations are built first because the
 * container, completes, fragments, comments and references checks all need their ids. A definition
 * is either line-based, or it uses the xml form or the template form; those two forms exclude the
 * line-based sections and each other. Load reads the file first, so the path reaches the Builder
 * both for error messages and for the check that the id matches the package folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Una definizione di linguaggio, validata e pronta alla rivelazione.
/// </summary>
public sealed class DeclarativeLanguage {
    /// <summary>
    /// The folder that FolderOf joins to a project path.
    /// </summary>
    public const string FolderName = ".mde-languages";

    public const string LegacyFileSuffix = ".lang.yml";

    /// <summary>The code: namespace a language package's TBox is written in.</summary>
    public const string NamespaceUri = CodeOntology.Namespace;

    /// <summary>L'unico schema che questo motore sa leggere.</summary>
    public const int CurrentSchema = 1;

    /// <summary>Gli id di regola riservati.</summary>
    public const string ModuleRule = "module";
    /// <summary>
    /// Both reserved ids are put into the rule id set before any user rule is added, so no block,
    /// label or declaration can take them; IsPseudoKind also refuses them as symbol kinds.
    /// </summary>
    public const string FragmentsRule = "fragment";

    /// <summary>
    /// Same text as FragmentsRule; kept as a separate constant for its use as a kind.
    /// </summary>
    public const string FragmentKind = "fragment";

    /// <summary>
    /// References may not use this relation; BuildReference rejects it together with "contains".
    /// </summary>
    public const string JumpsRelation = "jumps";

    /// <summary>
    /// Together with ElementClose, one of the literal close values a template recognizer accepts;
    /// TemplateRecognizer.Brace and Element compare Close against these constants.
    /// </summary>
    public const string BraceClose = "brace";

    public const string ElementClose = "element";

    /// <summary>
    /// Validated to start with a lowercase letter followed by lowercase letters, digits or dashes,
    /// and to equal the name of the folder that holds the definition file.
    /// </summary>
    public string Id { get; private init; }
    public string DisplayName { get; private init; }
    public int Version { get; private init; }
    /// <summary>
    /// Lowercased and deduplicated when built: [".TOY", ".toy"] becomes [".toy"].
    /// </summary>
    public IReadOnlyList<string> Extensions { get; private init; }

    /// <summary>
    /// Adds RegexOptions.IgnoreCase to every pattern compiled through Rx, and selects the
    /// case-insensitive comparer for template keywords, parameter directions and reference ignore
    /// sets; Types always uses ordinal comparison.
    /// </summary>
    public bool IgnoreCase { get; private init; }

    public bool Database { get; private init; }
    public bool FileNameWithoutExtension { get; private init; }

    /// <summary>Il percorso sul disco e la firma (le prime otto cifre esadecimali dello sha256 del
    /// testo).</summary>
    public string DefinitionPath { get; private init; }
    /// <summary>
    /// Computed over the raw YAML string, so any change to the text, even whitespace, gives a
    /// different value.
    /// </summary>
    public string DefinitionHash { get; private init; }

    /// <summary>Il confronto dei nomi: con ignoreCase senza distinzione fra maiuscole.</summary>
    public StringComparer NameComparer =>
        IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Null when lexical.lineComment is missing or empty; BlockCommentOpen and BlockCommentClose
    /// are both set or both null, because Build accepts a blockComment list only with exactly two
    /// non-empty texts.
    /// </summary>
    public string? LineComment { get; private init; }
    public string? BlockCommentOpen { get; private init; }
    public string? BlockCommentClose { get; private init; }
    public bool MultilineString { get; private init; }
    /// <summary>
    /// The first and only character of lexical.string; Build rejects strings of any other length.
    /// </summary>
    public char? StringDelimiter { get; private init; }

    /// <summary>
    /// Continuation needs no named group; ModuleName needs a group named "name".
    /// </summary>
    public Regex? Continuation { get; private init; }
    public Regex? ModuleName { get; private init; }

    public IReadOnlyList<BlockRule> Blocks { get; private init; }

    public IReadOnlyList<LabelRule> Labels { get; private init; }

    public IReadOnlyList<DeclarationRule> Declarations { get; private init; }

    public ParameterRule? Parameters { get; private init; }

    /// <summary>
    /// Copied into a new ordinal dictionary, so later changes to the deserialized definition cannot
    /// reach it; empty when the YAML has no types section.
    /// </summary>
    public IReadOnlyDictionary<string, string> Types { get; private init; }

    public IReadOnlyList<ReferenceRule> References { get; private init; }

    public FragmentRule? Fragments { get; private init; }

    public CommentRule? Comments { get; private init; }

    public TemplateRule? Template { get; private init; }

    public XmlRule? Xml { get; private init; }

    /// <summary>
    /// Passed to every Regex built here, so a match on any rule pattern that runs past two seconds
    /// throws RegexMatchTimeoutException instead of hanging the scan.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    // ------------------------------------------------------------------- letture

    public static string FolderOf(string projectPath) => Path.Combine(projectPath, FolderName);
    /// <summary>
    /// Reads the whole file as UTF-8 and passes the same path on, which Build uses for the
    /// folder-name check and which every error reports.
    /// </summary>
    public static DeclarativeLanguage Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8), path);

    /// <summary>Parsa e convalida una definizione.</summary>
    public static DeclarativeLanguage Parse(string yaml, string path) {
        // Camel-case naming maps YAML keys such as lineComment or multilineString onto the
        // PascalCase properties of the Yaml classes.
        IDeserializer deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
        Yaml.Definition? d;
        // Only YamlException is turned into a definition error here; any other exception from
        // deserialization propagates unchanged.
        try { d = deserializer.Deserialize<Yaml.Definition>(yaml); }
        catch (YamlException y) {
            // The inner exception message is preferred when present, and the line number comes
            // from the exception's start mark, so the message points at the offending line of the
            // YAML.
            string reason = y.InnerException?.Message ?? y.Message;
            throw new LanguageDefinitionException(path,
                UiText.Say($"riga {y.Start.Line}: {reason}", $"line {y.Start.Line}: {reason}"), y);
        }
        // The deserializer returns null for an empty document, which is reported as an empty file
        // rather than as a missing schema.
        if (d is null) throw new LanguageDefinitionException(path, UiText.Say("il file è vuoto", "the file is empty"), inner: null);
        // The hash is taken from the original text, not from the deserialized object, so two files
        // that parse the same but differ in layout get different hashes.
        return new Builder(path, d).Build(Hash(yaml));
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as 64 uppercase hex characters, cut to the first 8 and
    /// lowercased, giving an eight-character lowercase hex signature.
    /// </summary>
    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8].ToLowerInvariant();

    // ------------------------------------------------------- validazione

    private sealed class Builder(string path, Yaml.Definition d) {
        /// <summary>
        /// Holds one definition's path and raw data; one Builder is used for one Build call.
        /// </summary>
        private readonly string _path = path;
        private readonly Yaml.Definition _d = d;
        /// <summary>
        /// Set in Build before any Rx call; every Rx compile reads it, so it must be assigned
        /// before blocks, labels or declarations are built, or their patterns would ignore
        /// ignoreCase.
        /// </summary>
        private RegexOptions _options;

        /// <summary>
        /// Returns the exception instead of throwing it, so callers can write throw Fail(...) in
        /// statements and in throw expressions such as the branches check.
        /// </summary>
        private LanguageDefinitionException Fail(string italian, string english)
            => new(_path, UiText.Say(italian, english), inner: null);

        public DeclarativeLanguage Build(string hash) {
            // A missing schema key deserializes as 0 and fails here, before any other field is
            // examined.
            if (_d.Schema != CurrentSchema)
                throw Fail($"schema: {_d.Schema} non è uno schema che questo MdExplorer sa leggere (atteso {CurrentSchema})",
                    $"schema: {_d.Schema} is not a schema this MdExplorer can read (expected {CurrentSchema})");
            // For a path like project/.mde-languages/toy/toy.yml this gives "toy"; a path with no
            // directory gives an empty string, which no valid id can equal.
            string folder = Path.GetFileName(Path.GetDirectoryName(_path) ?? string.Empty);
            if (string.IsNullOrWhiteSpace(_d.Id))
                throw Fail("id: obbligatorio", "id: required");
            // "my-lang2" passes; "2lang", "My" and "my_lang" fail.
            if (!Regex.IsMatch(_d.Id, "^[a-z][a-z0-9-]*$"))
                throw Fail($"id: '{_d.Id}' — solo minuscole, cifre e trattini, e comincia con una lettera",
                    $"id: '{_d.Id}' — lowercase letters, digits and dashes only, starting with a letter");
            if (!string.Equals(_d.Id, folder, StringComparison.Ordinal))
                throw Fail($"id: '{_d.Id}' deve essere uguale al nome della cartella del pacchetto ('{folder}')",
                    $"id: '{_d.Id}' must match the package folder name ('{folder}')");
            // A missing version deserializes as 0 and is rejected, so every loaded language has a
            // version of 1 or more.
            if (_d.Version < 1) throw Fail("version: obbligatoria, intero da 1 in su", "version: required, an integer from 1 up");
            if (_d.Extensions is null || _d.Extensions.Count == 0)
                throw Fail("extensions: almeno una (es. .toy)", "extensions: at least one (e.g. .toy)");
            // "." fails the length check and "toy" fails the dot check; ".toy" passes.
            foreach (string extension in _d.Extensions)
                if (string.IsNullOrWhiteSpace(extension) || !extension.StartsWith('.') || extension.Length < 2)
                    throw Fail($"extensions: '{extension}' — un'estensione comincia col punto",
                        $"extensions: '{extension}' — an extension starts with a dot");
            // CultureInvariant always, plus IgnoreCase when the definition asks for it;
            // RxIgnoreCase does not use these options.
            _options = RegexOptions.CultureInvariant | (_d.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);

            // A missing lexical section is replaced by an empty one so the checks and defaults
            // below run the same way; BuildXml and BuildTemplate still look at the raw _d.Lexical
            // to tell whether the section was written.
            Yaml.Lexical lexical = _d.Lexical ?? new Yaml.Lexical();
            // The property pattern matches only a non-null string, so an absent string is allowed
            // and "'" passes while "''" or "" fails.
            if (lexical.String is { Length: not 1 })
                throw Fail($"lexical.string: '{lexical.String}' — un solo carattere", $"lexical.string: '{lexical.String}' — a single character");
            if (lexical.BlockComment is not null && (lexical.BlockComment.Count != 2 || lexical.BlockComment.Any(string.IsNullOrEmpty)))
                throw Fail("lexical.blockComment: due testi, l'apertura e la chiusura (es. ['/*', '*/'])",
                    "lexical.blockComment: two texts, the opening and the closing (e.g. ['/*', '*/'])");
            // Multiline strings are only meaningful with a delimiter, so the flag alone is
            // rejected.
            if (lexical.MultilineString && lexical.String is null)
                throw Fail("lexical.multilineString: serve anche lexical.string", "lexical.multilineString: lexical.string is needed too");

            // The method groups take the item and its index, so Select uses its indexed overload
            // and error messages can say blocks[2] before the id is known.
            List<BlockRule> blocks = (_d.Blocks ?? []).Select(BuildBlock).ToList();
            List<LabelRule> labels = (_d.Labels ?? []).Select(BuildLabel).ToList();
            List<DeclarationRule> declarations = (_d.Declarations ?? []).Select(BuildDeclaration).ToList();

            // Seeded with the reserved ids, so a user rule named "module" or "fragment" fails the
            // Add below as a repeat.
            HashSet<string> ruleIds = new(StringComparer.Ordinal) { ModuleRule, FragmentsRule };
            // Ids share one namespace across blocks, labels and declarations in that order: a
            // block "x" and a label "x" fail on the label.
            foreach (string id in blocks.Select(b => b.Id).Concat(labels.Select(l => l.Id)).Concat(declarations.Select(x => x.Id))) {
                if (!ruleIds.Add(id)) throw Fail($"id di regola ripetuto o riservato: '{id}'", $"rule id repeated or reserved: '{id}'");
            }
            // Only block rules and the module can contain other rules; a label or declaration id
            // in any in list is rejected by CheckIn.
            HashSet<string> containers = new(blocks.Select(b => b.Id).Append(ModuleRule), StringComparer.Ordinal);
            foreach (BlockRule block in blocks) CheckIn($"blocks[{block.Id}].in", block.In, containers);
            // Completes must name a different block that itself completes nothing, so chains are
            // one step long: if A completes B and B completes C, A fails because B has Completes
            // set.
            foreach (BlockRule block in blocks.Where(b => b.Completes is not null))
                if (block.Completes == block.Id
                    || !blocks.Any(o => o.Id == block.Completes && o.Completes is null))
                    throw Fail($"blocks[{block.Id}].completes: '{block.Completes}' non è un altro blocco (che non ne completa a sua volta un altro)",
                        $"blocks[{block.Id}].completes: '{block.Completes}' is not another block (one that does not complete a block itself)");
            foreach (LabelRule label in labels) CheckIn($"labels[{label.Id}].in", label.In, containers);
            foreach (DeclarationRule x in declarations) CheckIn($"declarations[{x.Id}].in", x.In, containers);

            // These builders run after the ids are checked because fragments look up block ids and
            // comments need the set of symbol-producing rules.
            FragmentRule? fragments = BuildFragments(blocks);
            CommentRule? comments = BuildComments(lexical, blocks, labels, declarations);
            TemplateRule? template = BuildTemplate();
            XmlRule? xml = BuildXml();
            // Each of the two forms already rejects the line-based sections on its own; this adds
            // that they cannot appear together.
            if (xml is not null && template is not null)
                throw Fail("xml e template: uno solo dei due", "xml and template: only one of the two");

            // DisplayName falls back to the id when name is missing or blank; Parameters and
            // References are built inside the initializer, after the checks above have passed.
            return new DeclarativeLanguage {
                Id = _d.Id,
                DisplayName = string.IsNullOrWhiteSpace(_d.Name) ? _d.Id : _d.Name,
                Version = _d.Version,
                Extensions = [.. _d.Extensions.Select(e => e.ToLowerInvariant()).Distinct()],
                IgnoreCase = _d.IgnoreCase,
                Database = _d.Database,
                FileNameWithoutExtension = _d.FileNameWithoutExtension,
                DefinitionPath = _path,
                DefinitionHash = hash,
                LineComment = string.IsNullOrEmpty(lexical.LineComment) ? null : lexical.LineComment,
                BlockCommentOpen = lexical.BlockComment?[0],
                BlockCommentClose = lexical.BlockComment?[1],
                MultilineString = lexical.MultilineString,
                StringDelimiter = lexical.String?[0],
                Continuation = lexical.Continuation is null ? null : Rx("lexical.continuation", lexical.Continuation),
                ModuleName = _d.Module?.Name is null ? null : Rx("module.name", _d.Module.Name, "name"),
                Blocks = blocks,
                Labels = labels,
                Declarations = declarations,
                Parameters = BuildParameters(),
                Types = new Dictionary<string, string>(_d.Types ?? new Dictionary<string, string>(), StringComparer.Ordinal),
                References = [.. (_d.References ?? []).Select((r, i) => BuildReference(r, i, ruleIds, declarations))],
                Fragments = fragments,
                Comments = comments,
                Template = template,
                Xml = xml,
            };
        }

        /// <summary>
        /// Returns null when the definition has no comments section; otherwise it needs line
        /// comments and at least one of the four options.
        /// </summary>
        private CommentRule? BuildComments(Yaml.Lexical lexical, List<BlockRule> blocks, List<LabelRule> labels,
            List<DeclarationRule> declarations) {
            Yaml.Comments? c = _d.Comments;
            if (c is null) return null;
            // Comment capture works only on line comments, so a comments section without
            // lexical.lineComment is refused even if block comments are defined.
            if (string.IsNullOrEmpty(lexical.LineComment))
                throw Fail("comments: serve lexical.lineComment (si leggono i commenti di riga)",
                    "comments: lexical.lineComment is required (line comments are read)");
            // Header is a plain bool, so header: false together with no lists and no module
            // pattern counts as an empty section.
            if (c.Trailing is null && c.Leading is null && c.Module is null && !c.Header)
                throw Fail("comments: serve almeno uno fra trailing, leading, header e module",
                    "comments: at least one of trailing, leading, header and module is required");
            // Every block and label produces symbols, but a declaration does so only when Emit is
            // true, so a declaration with emit: false cannot be named in trailing or leading.
            HashSet<string> emitting = new(blocks.Select(b => b.Id).Concat(labels.Select(l => l.Id))
                .Concat(declarations.Where(x => x.Emit).Select(x => x.Id)), StringComparer.Ordinal);
            // Builds an ordinal set from a rule id list, failing on the first id that is not in
            // emitting; a missing list gives an empty set and repeated ids collapse into one.
            ISet<string> Rules(string where, List<string>? ids) {
                HashSet<string> set = new(StringComparer.Ordinal);
                foreach (string id in ids ?? []) {
                    if (!emitting.Contains(id))
                        throw Fail($"{where}: '{id}' non è una regola che produce simboli (un blocco, un'etichetta, una dichiarazione senza emit: false)",
                            $"{where}: '{id}' is not a rule that produces symbols (a block, a label, a declaration without emit: false)");
                    set.Add(id);
                }
                return set;
            }
            return new CommentRule {
                Trailing = Rules("comments.trailing", c.Trailing),
                Leading = Rules("comments.leading", c.Leading),
                Header = c.Header,
                Module = c.Module is null ? null : Rx("comments.module", c.Module, "text"),
            };
        }

        /// <summary>
        /// Returns null without an xml section; with one, the definition must contain no line-based
        /// section at all.
        /// </summary>
        private XmlRule? BuildXml() {
            Yaml.Xml? x = _d.Xml;
            if (x is null) return null;
            // The test is whether the key was written in the YAML, so even an empty lexical or
            // blocks entry next to xml is refused.
            foreach (var marker in new[] { ("lexical", _d.Lexical is not null), ("module", _d.Module is not null),
                ("blocks", _d.Blocks is not null), ("labels", _d.Labels is not null),
                ("declarations", _d.Declarations is not null), ("parameters", _d.Parameters is not null),
                ("types", _d.Types is not null), ("references", _d.References is not null),
                ("fragments", _d.Fragments is not null), ("comments", _d.Comments is not null) })
                if (marker.Item2)
                    throw Fail($"{marker.Item1}: con xml non vale (è dei linguaggi a righe); togli una delle due sezioni",
                        $"{marker.Item1}: does not apply with xml (it is for line-based languages); remove one of the two sections");
            // At least one query is required; loaders are optional and default to an empty list.
            if (x.Queries is null || x.Queries.Count == 0)
                throw Fail("xml.queries: almeno una", "xml.queries: at least one");
            // Match and Name must be non-blank XPath expressions that compile; Group and Fragments
            // may be blank and then stay null. MatchText keeps the source string of the match
            // expression.
            List<XmlQueryRule> queries = [.. x.Queries.Select((q, i) => new XmlQueryRule {
                Match = CompileXPath($"xml.queries[{i}].match", q.Match, required: true),
                MatchText = q.Match,
                Name = CompileXPath($"xml.queries[{i}].name", q.Name, required: true),
                Group = CompileXPath($"xml.queries[{i}].group", q.Group, required: false),
                Fragments = CompileXPath($"xml.queries[{i}].fragments", q.Fragments, required: false),
            })];
            List<XmlLoaderRule> loaders = [.. (x.Loaders ?? []).Select((l, i) => {
                string where = $"xml.loaders[{i}]";
                if (string.IsNullOrWhiteSpace(l.Method))
                    throw Fail($"{where}.method: obbligatorio", $"{where}.method: required");
                // True when both are missing or both are given: Name = 1 with NameValue "q" gives
                // false == false and fails, and so does no name at all; exactly one of them
                // passes.
                if ((l.Name is null) == string.IsNullOrWhiteSpace(l.NameValue))
                    throw Fail($"{where}.name: uno fra name (la posizione dell'argomento col nome della query, da 0) e nameValue (il nome scritto dentro il lettore)",
                        $"{where}.name: one of name (the position of the argument with the query name, from 0) and nameValue (the name written inside the reader)");
                // Unlike name, group may be absent in both forms; only giving both fails.
                if (l.Group is not null && !string.IsNullOrWhiteSpace(l.GroupValue))
                    throw Fail($"{where}: group oppure groupValue, non tutti e due", $"{where}: group or groupValue, not both");
                // A single fragment position is put in front of the list: fragment 2 with
                // fragments [4, 5] gives [2, 4, 5].
                List<int> fragments = l.Fragments ?? [];
                if (l.Fragment is not null) fragments = [l.Fragment.Value, .. fragments];
                // Null positions are skipped; any written position below zero fails, since
                // argument positions count from 0.
                foreach (int? position in (int?[])[l.File, l.Group, l.Name, .. fragments.Select(f => (int?)f)])
                    if (position.HasValue && position.Value < 0)
                        throw Fail($"{where}: le posizioni degli argomenti partono da 0", $"{where}: argument positions start at 0");
                // A default fragment is only allowed when the loader gives no fragment positions.
                if (fragments.Count > 0 && l.DefaultFragment is not null)
                    throw Fail($"{where}: defaultFragment vale solo senza fragment/fragments", $"{where}: defaultFragment only applies without fragment/fragments");
                return new XmlLoaderRule {
                    Method = l.Method.Trim(),
                    Receiver = string.IsNullOrWhiteSpace(l.Receiver) ? null : l.Receiver.Trim(),
                    Class = string.IsNullOrWhiteSpace(l.Class) ? null : l.Class.Trim(),
                    File = l.File,
                    Group = l.Group,
                    Name = l.Name,
                    Fragments = fragments,
                    DefaultFragment = l.DefaultFragment,
                    GroupValue = string.IsNullOrWhiteSpace(l.GroupValue) ? null : l.GroupValue.Trim(),
                    NameValue = string.IsNullOrWhiteSpace(l.NameValue) ? null : l.NameValue.Trim(),
                };
            })];
            // Without a placeholder the default pattern matches a brace-wrapped number such as
            // "{0}" or "{12}"; it is compiled through Rx, so ignoreCase applies.
            return new XmlRule { Queries = queries, Loaders = loaders, Placeholder = Rx("xml.placeholder", x.Placeholder ?? @"\{\d+\}") };
        }

        /// <summary>
        /// Returns null without a template section. Two forms are validated: the directive form
        /// (directive with include words and blocks) and the recognizer form; at least one must be
        /// present, and dynamic falls back to the directive regex.
        /// </summary>
        private TemplateRule? BuildTemplate() {
            Yaml.Template? tf = _d.Template;
            if (tf is null) return null;
            // As in BuildXml, any line-based key written next to template is refused, even when
            // empty.
            foreach (var marker in new[] { ("lexical", _d.Lexical is not null), ("module", _d.Module is not null),
                ("blocks", _d.Blocks is not null), ("labels", _d.Labels is not null),
                ("declarations", _d.Declarations is not null), ("parameters", _d.Parameters is not null),
                ("types", _d.Types is not null), ("references", _d.References is not null),
                ("fragments", _d.Fragments is not null), ("comments", _d.Comments is not null) })
                if (marker.Item2)
                    throw Fail($"{marker.Item1}: con template non vale (è dei linguaggi a righe); togli una delle due sezioni",
                        $"{marker.Item1}: does not apply with template (it is for line-based languages); remove one of the two sections");
            // Keyword uniqueness follows ignoreCase: with it, "If" and "if" are the same word and
            // the second one fails.
            StringComparer comparer = _d.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            Regex? directive = null;
            List<TemplateBlock> blocks = [];
            Dictionary<string, string> meaning = new(comparer);
            // Records where each word was first seen, so the error for a repeated word names both
            // locations; blank words fail.
            void Keyword(string where, string word) {
                if (string.IsNullOrWhiteSpace(word)) throw Fail($"{where}: parola vuota", $"{where}: empty word");
                if (!meaning.TryAdd(word, where))
                    throw Fail($"{where}: '{word}' è già in {meaning[word]}: una parola ha un solo significato",
                        $"{where}: '{word}' is already in {meaning[word]}: a word has one meaning only");
            }
            // Without a directive, include and blocks have nothing to attach to and are refused.
            if (string.IsNullOrWhiteSpace(tf.Directive)) {
                if (tf.Include is not null || tf.Blocks is not null)
                    throw Fail("template.include e template.blocks sono della forma a direttive: serve anche template.directive",
                        "template.include and template.blocks belong to the directive form: template.directive is needed too");
            } else {
                // The directive regex must define a group named "word".
                directive = Rx("template.directive", tf.Directive, "word");
                foreach (string word in tf.Include ?? []) Keyword("template.include", word);
                foreach ((Yaml.TemplateBlock block, int i) in (tf.Blocks ?? []).Select((b, i) => (b, i))) {
                    string where = $"template.blocks[{i}]";
                    if (string.IsNullOrWhiteSpace(block.Open) || string.IsNullOrWhiteSpace(block.Close))
                        throw Fail($"{where}: servono open e close", $"{where}: open and close are required");
                    // Else and cases are allowed only on a guarded block.
                    if ((block.Else is not null || block.Cases is not null) && !block.Guard)
                        throw Fail($"{where}: else e cases valgono solo con guard: true", $"{where}: else and cases only apply with guard: true");
                    Keyword($"{where}.open", block.Open);
                    Keyword($"{where}.close", block.Close);
                    foreach (string word in block.Else ?? []) Keyword($"{where}.else", word);
                    foreach (string word in block.Cases ?? []) Keyword($"{where}.cases", word);
                    blocks.Add(new TemplateBlock { Open = block.Open, Close = block.Close, Else = block.Else ?? [], Cases = block.Cases ?? [], Guard = block.Guard });
                }
                // A directive with no include words and no block words recognizes nothing, so it
                // is refused.
                if (meaning.Count == 0)
                    throw Fail("template: con directive serve almeno una parola in include o in blocks",
                        "template: with directive at least one word in include or blocks is needed");
            }
            List<TemplateRecognizer> recognizers = [];
            HashSet<string> ids = new(StringComparer.Ordinal);
            List<Yaml.TemplateRecognizer> raw = tf.Recognizers ?? [];
            // A first pass over all recognizers rejects repeated ids before any role is checked;
            // recognizers without an id are not compared.
            foreach ((Yaml.TemplateRecognizer r, int rp) in raw.Select((r, rp) => (r, rp)))
                if (r.Id is not null && !ids.Add(r.Id))
                    throw Fail($"template.recognizers[{rp}].id: '{r.Id}' ripetuto", $"template.recognizers[{rp}].id: '{r.Id}' repeated");
            // Gli id dei riconoscitori close: un open può chiudersi con uno di questi.
            HashSet<string> closes = [.. raw.Where(r => string.Equals(r.Role, "close", StringComparison.OrdinalIgnoreCase)).Select(r => r.Id)];
            // Checked up front, case-insensitively on the raw role text, so a guarded open
            // recognizer earlier in the list can rely on a named recognizer that appears later.
            bool namesBlocks = raw.Any(r => string.Equals(r.Role, "named", StringComparison.OrdinalIgnoreCase));
            // The second pass validates each recognizer; the closes and namesBlocks values above
            // already cover the whole list, so the order of recognizers does not matter.
            foreach ((Yaml.TemplateRecognizer r, int rp) in raw.Select((r, rp) => (r, rp))) {
                // Messages name the recognizer by its id when it has one, otherwise by its
                // position.
                string where = r.Id is null ? $"template.recognizers[{rp}]" : $"template.recognizers[{r.Id}]";
                // A null fallback makes role required; the text is matched case-insensitively
                // against TemplateRole names, and numeric text is refused.
                TemplateRole role = Enum<TemplateRole>($"{where}.role", r.Role, null);
                if (string.IsNullOrWhiteSpace(r.Match))
                    throw Fail($"{where}.match: obbligatorio", $"{where}.match: required");
                // Include patterns need a group named "arg" and named patterns a group named
                // "name"; other roles need no particular group.
                Regex match = role switch {
                    TemplateRole.Include => Rx($"{where}.match", r.Match, "arg"),
                    TemplateRole.Named => Rx($"{where}.match", r.Match, "name"),
                    _ => Rx($"{where}.match", r.Match),
                };
                // A close recognizer must have an id, since open recognizers refer to it by that
                // id.
                if (role == TemplateRole.Close && r.Id is null)
                    throw Fail($"{where}.id: un riconoscitore close ha un id, quello che gli open scrivono in close",
                        $"{where}.id: a close recognizer has an id, the one open recognizers write in close");
                if (role == TemplateRole.Open && r.Close is null)
                    throw Fail($"{where}.close: obbligatorio per open: {BraceClose}, {ElementClose}, o l'id di un riconoscitore close",
                        $"{where}.close: required for open: {BraceClose}, {ElementClose}, or the id of a close recognizer");
                // The pattern is not (brace or element) also matches null, so a named recognizer
                // without close fails here.
                if (role == TemplateRole.Named && r.Close is not (BraceClose or ElementClose))
                    throw Fail($"{where}.close: obbligatorio per named: brace o element (dove il blocco finisce)",
                        $"{where}.close: required for named: brace or element (where the block ends)");
                // For roles other than named, close is allowed only on open, else and case. Else
                // and case accept only brace; open also accepts element or the id of a close
                // recognizer, so open with close "endif" passes only when some close recognizer
                // has id "endif".
                if (r.Close is not null && role != TemplateRole.Named) {
                    if (role is not (TemplateRole.Open or TemplateRole.Else or TemplateRole.Case))
                        throw Fail($"{where}.close: vale solo per open, else e case",
                            $"{where}.close: only applies to open, else and case");
                    if (r.Close != BraceClose
                        && (role != TemplateRole.Open || (r.Close != ElementClose && !closes.Contains(r.Close))))
                        throw Fail($"{where}.close: '{r.Close}' — brace{(role == TemplateRole.Open ? ", element, o l'id di un riconoscitore close" : "")}",
                            $"{where}.close: '{r.Close}' — brace{(role == TemplateRole.Open ? ", element, or the id of a close recognizer" : "")}");
                }
                // Guard is allowed only on open recognizers.
                if (r.Guard && role != TemplateRole.Open)
                    throw Fail($"{where}.guard: vale solo per open", $"{where}.guard: only applies to open");
                // A group named then or else in the match pattern marks a guarded open that names
                // its branch blocks, which needs a named recognizer somewhere in the list.
                bool hasThenGroup = match.GetGroupNames().Any(g => g is "then" or "else");
                if (hasThenGroup) {
                    if (role != TemplateRole.Open || !r.Guard)
                        throw Fail($"{where}: i gruppi then ed else valgono solo per open con guard: true",
                            $"{where}: the groups then and else only apply to open with guard: true");
                    if (!namesBlocks)
                        throw Fail($"{where}: i gruppi then ed else nominano un blocco, ma nessun riconoscitore ha role: named",
                            $"{where}: the groups then and else name a block, but no recognizer has role: named");
                }
                // Lists which of the groups a0 to a9 the pattern defines, in order: a pattern with
                // a0 and a2 gives [0, 2]; a group named a10 is not considered.
                List<int> argGroups = [.. Enumerable.Range(0, 10).Where(k => match.GetGroupNames().Contains("a" + k))];
                // A call must get its callee name either from the callee text or from a group
                // named "callee"; other roles may have neither.
                if (role == TemplateRole.Call) {
                    if (string.IsNullOrWhiteSpace(r.Callee) && !match.GetGroupNames().Contains("callee"))
                        throw Fail($"{where}: una chiamata ha un nome, in callee o nel gruppo (?<callee>…)",
                            $"{where}: a call has a name, in callee or in the group (?<callee>…)");
                } else if (r.Callee is not null || argGroups.Count > 0) {
                    throw Fail($"{where}: callee e i gruppi a0…a9 valgono solo per call",
                        $"{where}: callee and the groups a0…a9 only apply to call");
                }
                // Recognizers without an id get the lowercased role and their position, for
                // example "call#3"; an explicit id can never contain a generated one because ids
                // were checked as unique only among written ids.
                recognizers.Add(new TemplateRecognizer {
                    Id = r.Id ?? $"{role.ToString().ToLowerInvariant()}#{rp}",
                    Role = role,
                    Match = match,
                    Close = r.Close,
                    Guard = r.Guard,
                    Callee = string.IsNullOrWhiteSpace(r.Callee) ? null : r.Callee.Trim(),
                    ArgGroups = argGroups,
                    NamesBlocks = hasThenGroup,
                    Markup = r.Markup,
                });
            }
            // Neither form present means nothing to recognize.
            if (directive is null && recognizers.Count == 0)
                throw Fail("template: serve directive (forma a direttive) o recognizers (forma a riconoscitori)",
                    "template: directive (directive form) or recognizers (recognizer form) is needed");
            // Event patterns are compiled case-insensitively whatever ignoreCase says; without
            // events the default "^on.+$" matches attribute names such as "onClick" or "ONLOAD".
            List<Regex> events = [.. (tf.Events ?? ["^on.+$"]).Select((e, i) => RxIgnoreCase($"template.events[{i}]", e))];
            // Dynamic falls back to the directive regex; in the recognizer form without a dynamic
            // pattern it is null.
            Regex dynamic = tf.Dynamic is not null ? Rx("template.dynamic", tf.Dynamic) : directive!;
            return new TemplateRule {
                Directive = directive,
                Include = new HashSet<string>(tf.Include ?? [], comparer),
                Blocks = blocks,
                Recognizers = recognizers,
                Events = events,
                Dynamic = dynamic,
                Inline = BuildTemplateInline(tf.Inline),
                Controls = BuildTemplateControls(tf.Controls),
            };
        }

        /// <summary>
        /// Returns null without an inline section. Extensions are trimmed, lowercased and
        /// deduplicated; a null entry becomes an empty string and then fails the extension check.
        /// </summary>
        private TemplateInline? BuildTemplateInline(Yaml.TemplateInline? i) {
            if (i is null) return null;
            List<string> extensions = [.. (i.Extensions ?? [])
                .Select(e => (e ?? string.Empty).Trim().ToLowerInvariant()).Distinct()];
            // At least one inline extension is required after deduplication.
            if (extensions.Count == 0)
                throw Fail("template.inline.extensions: almeno una (es. .ts): i file che contengono le pagine",
                    "template.inline.extensions: at least one (e.g. .ts): the files that contain the pages");
            foreach (string extension in extensions) {
                if (!extension.StartsWith('.') || extension.Length < 2)
                    throw Fail($"template.inline.extensions: '{extension}' non è un'estensione (es. .ts)",
                        $"template.inline.extensions: '{extension}' is not an extension (e.g. .ts)");
                // _d.Extensions is known to be non-null here because Build checked it first. An
                // inline extension may not also be a page extension: ".html" in both lists fails.
                if (_d.Extensions!.Any(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase)))
                    throw Fail($"template.inline.extensions: '{extension}' è già fra le extensions del dialetto: i suoi file sono pagine intere",
                        $"template.inline.extensions: '{extension}' is already among the dialect's extensions: its files are whole pages");
            }
            // A missing match becomes an empty pattern, which has no group named "body" and so
            // fails inside Rx with that message.
            return new TemplateInline { Extensions = extensions, Match = Rx("template.inline.match", i.Match ?? string.Empty, "body") };
        }

        /// <summary>I controlli degli attributi, compilati senza distinzione fra maiuscole.</summary>
        private List<(string Attribute, Regex Pattern)> BuildTemplateControls(Dictionary<string, string>? controls)
            => [.. (controls ?? []).Select(kv => {
                // Keys must be non-blank; they are trimmed before being stored and used in the
                // error location.
                if (string.IsNullOrWhiteSpace(kv.Key)) throw Fail("template.controls: un attributo senza nome", "template.controls: an attribute without a name");
                // A null value compiles as the empty pattern, which matches any text; patterns
                // ignore case regardless of ignoreCase.
                return (kv.Key.Trim(), RxIgnoreCase($"template.controls.{kv.Key.Trim()}", kv.Value ?? string.Empty));
            })];

        /// <summary>
        /// Always IgnoreCase and CultureInvariant, ignoring _options, with the same timeout; no
        /// named groups are required.
        /// </summary>
        private Regex RxIgnoreCase(string where, string pattern) {
            try { return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout); }
            catch (ArgumentException e) { throw Fail($"{where}: l'espressione regolare non compila ({e.Message})", $"{where}: the regular expression does not compile ({e.Message})"); }
        }

        /// <summary>
        /// Every parent in an in list must be a block id or "module", compared ordinally.
        /// </summary>
        private void CheckIn(string where, IReadOnlyList<string> parents, HashSet<string> containers) {
            foreach (string parent in parents)
                if (!containers.Contains(parent))
                    throw Fail($"{where}: '{parent}' non è una regola di blocco né 'module'",
                        $"{where}: '{parent}' is neither a block rule nor 'module'");
        }

        /// <summary>
        /// The kind must be non-blank, one of the known symbol kinds, and not a pseudo kind; the
        /// error lists every allowed kind.
        /// </summary>
        private string Kind(string where, string? kind) {
            if (string.IsNullOrWhiteSpace(kind) || IsPseudoKind(kind) || !CodeScriptParser.SymbolKinds.Contains(kind))
                throw Fail($"{where}.kind: '{kind}' — ammessi: {string.Join(", ", CodeScriptParser.SymbolKinds.Where(k => !IsPseudoKind(k)))}",
                    $"{where}.kind: '{kind}' — allowed: {string.Join(", ", CodeScriptParser.SymbolKinds.Where(k => !IsPseudoKind(k)))}");
            return kind!;
        }

        /// <summary>
        /// "external", "module" and "fragment" are kinds the parser assigns itself, so rule
        /// definitions may not claim them.
        /// </summary>
        internal static bool IsPseudoKind(string k) => k is "external" or ModuleRule or FragmentsRule;

        /// <summary>
        /// Error locations use the position until the id is known, then switch to the id, so later
        /// messages read blocks[name].
        /// </summary>
        private BlockRule BuildBlock(Yaml.Block b, int i) {
            string where = $"blocks[{i}]";
            if (string.IsNullOrWhiteSpace(b.Id)) throw Fail($"{where}.id: obbligatorio", $"{where}.id: required");
            where = $"blocks[{b.Id}]";
            // Begin is required and must define a group named "name".
            if (b.Begin is null) throw Fail($"{where}: serve begin", $"{where}: begin is required");
            // The cast makes the array hold objects so the regex strings and the nesting object
            // can be counted together; zero or two of the three fail.
            if (new[] { b.End, (object?)b.Nesting, b.Until }.Count(x => x is not null) != 1)
                throw Fail($"{where}: serve uno solo fra end, nesting e until", $"{where}: exactly one of end, nesting and until is required");

            // Nesting needs open and close; body, header and declaration are optional, and
            // declaration only makes sense with header.
            NestingRule? nesting = null;
            if (b.Nesting is { } n) {
                if (n.Open is null || n.Close is null) throw Fail($"{where}.nesting: servono open e close", $"{where}.nesting: open and close are required");
                if (n.Declaration is not null && n.Header is null)
                    throw Fail($"{where}.nesting.declaration: vale solo con header", $"{where}.nesting.declaration: only with header");
                nesting = new NestingRule {
                    Open = Rx($"{where}.nesting.open", n.Open), Close = Rx($"{where}.nesting.close", n.Close),
                    Body = n.Body is null ? null : Rx($"{where}.nesting.body", n.Body),
                    Header = n.Header is null ? null : Rx($"{where}.nesting.header", n.Header),
                    Declaration = n.Declaration is null ? null : Rx($"{where}.nesting.declaration", n.Declaration),
                };
            }
            // Without in, a block belongs to the module; the name template defaults to "{name}"
            // and completes is trimmed, with blank treated as none.
            return new BlockRule {
                Id = b.Id, Kind = Kind(where, b.Kind),
                Begin = Rx($"{where}.begin", b.Begin, "name"),
                End = b.End is null ? null : Rx($"{where}.end", b.End),
                Nesting = nesting,
                Until = b.Until is null ? null : Rx($"{where}.until", b.Until),
                In = b.In is { Count: > 0 } ? b.In : [ModuleRule],
                NameTemplate = b.Name ?? "{name}",
                SignatureTemplate = b.Signature,
                Completes = string.IsNullOrWhiteSpace(b.Completes) ? null : b.Completes.Trim(),
            };
        }

        /// <summary>
        /// Labels need an at pattern with a group named "name" and default to the module container
        /// and the "{name}" template.
        /// </summary>
        private LabelRule BuildLabel(Yaml.Label l, int i) {
            string where = $"labels[{i}]";
            if (string.IsNullOrWhiteSpace(l.Id)) throw Fail($"{where}.id: obbligatorio", $"{where}.id: required");
            where = $"labels[{l.Id}]";
            if (l.At is null) throw Fail($"{where}.at: obbligatorio", $"{where}.at: required");
            return new LabelRule {
                Id = l.Id, Kind = Kind(where, l.Kind), At = Rx($"{where}.at", l.At, "name"),
                In = l.In is { Count: > 0 } ? l.In : [ModuleRule],
                NameTemplate = l.Name ?? "{name}",
                OnlyIfReferenced = l.OnlyIfReferenced,
            };
        }

        /// <summary>
        /// With each, at must capture the whole list in a group named "list" and each must capture
        /// every item in a group named "name"; without each, at itself captures "name".
        /// </summary>
        private DeclarationRule BuildDeclaration(Yaml.Declaration x, int i) {
            string where = $"declarations[{i}]";
            if (string.IsNullOrWhiteSpace(x.Id)) throw Fail($"{where}.id: obbligatorio", $"{where}.id: required");
            where = $"declarations[{x.Id}]";
            if (x.At is null) throw Fail($"{where}.at: obbligatorio", $"{where}.at: required");
            Regex? each = x.Each is null ? null : Rx($"{where}.each", x.Each, "name");
            Regex at = each is null ? Rx($"{where}.at", x.At, "name") : Rx($"{where}.at", x.At, "list");
            // Emit defaults to true when not written; a non-emitting declaration skips kind
            // validation and defaults to "field", since it produces no symbol.
            bool emit = x.Emit ?? true;
            return new DeclarationRule {
                Id = x.Id, Kind = emit ? Kind(where, x.Kind) : (x.Kind ?? "field"),
                At = at, Each = each,
                In = x.In is { Count: > 0 } ? x.In : [ModuleRule],
                NameTemplate = x.Name ?? "{name}",
                Emit = emit,
            };
        }

        /// <summary>
        /// Returns null without a parameters section; item is required and must define a group
        /// named "name".
        /// </summary>
        private ParameterRule? BuildParameters() {
            Yaml.Parameters? p = _d.Parameters;
            if (p is null) return null;
            if (p.Item is null) throw Fail("parameters.item: obbligatorio", "parameters.item: required");
            // Direction keys follow ignoreCase; every value and the default (which is "in" when
            // missing) must be one of the parser's known directions.
            Dictionary<string, string> directions = new(p.Direction ?? [], _d.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach ((string role, string direction) in directions)
                if (!CodeScriptParser.Directions.Contains(direction))
                    throw Fail($"parameters.direction.{role}: '{direction}' — ammesse: {string.Join(", ", CodeScriptParser.Directions)}",
                        $"parameters.direction.{role}: '{direction}' — allowed: {string.Join(", ", CodeScriptParser.Directions)}");
            string defaultDirection = p.Default ?? "in";
            if (!CodeScriptParser.Directions.Contains(defaultDirection))
                throw Fail($"parameters.default: '{defaultDirection}' — ammesse: {string.Join(", ", CodeScriptParser.Directions)}",
                    $"parameters.default: '{defaultDirection}' — allowed: {string.Join(", ", CodeScriptParser.Directions)}");
            // A written but empty separator is refused, while a missing separator is allowed;
            // optional needs a separator.
            if (p.Separator is { Length: 0 }) throw Fail("parameters.separator: vuoto", "parameters.separator: empty");
            if (p.Optional is not null && p.Separator is null)
                throw Fail("parameters.optional: vale solo con parameters.separator", "parameters.optional: only with parameters.separator");
            return new ParameterRule {
                Item = Rx("parameters.item", p.Item, "name"), Direction = directions, DefaultDirection = defaultDirection,
                Sticky = p.Sticky, Separator = p.Separator, Optional = p.Optional is null ? null : Rx("parameters.optional", p.Optional),
            };
        }

        /// <summary>
        /// Returns null without a fragments section; in must list at least one block id, and at and
        /// jump are required.
        /// </summary>
        private FragmentRule? BuildFragments(List<BlockRule> blocks) {
            Yaml.Fragments? f = _d.Fragments;
            if (f is null) return null;
            if (f.In is not { Count: > 0 }) throw Fail("fragments.in: almeno una regola di blocco", "fragments.in: at least one block rule");
            foreach (string id in f.In)
                if (!blocks.Any(b => b.Id == id)) throw Fail($"fragments.in: '{id}' non è una regola di blocco", $"fragments.in: '{id}' is not a block rule");
            if (f.At is null || f.Jump is null) throw Fail("fragments: servono at e jump", "fragments: at and jump are required");
            // At needs a group named "name" and jump a group named "target". Branches is either
            // absent or has all three of open, case and close; a partial set fails inside the
            // expression.
            return new FragmentRule {
                In = f.In, At = Rx("fragments.at", f.At, "name"), Jump = Rx("fragments.jump", f.Jump, "target"),
                Stop = f.Stop is null ? null : Rx("fragments.stop", f.Stop),
                Branches = f.Branches is null ? null
                    : f.Branches.Open is not null && f.Branches.Case is not null && f.Branches.Close is not null
                        ? new BranchRule { Open = Rx("fragments.branches.open", f.Branches.Open), Case = Rx("fragments.branches.case", f.Branches.Case), Close = Rx("fragments.branches.close", f.Branches.Close) }
                        : throw Fail("fragments.branches: servono open, case e close", "fragments.branches: open, case and close are required"),
            };
        }

        /// <summary>
        /// Validates one reference rule against the rule ids and declarations already built; i is
        /// the reference's position in the list.
        /// </summary>
        private ReferenceRule BuildReference(Yaml.Reference r, int i, HashSet<string> ruleIds, List<DeclarationRule> declarations) {
            string where = $"references[{i}]";
            // A missing relation becomes an empty string and fails; "contains" and "jumps" are
            // refused even if the parser knows them.
            if (!CodeScriptParser.Relations.Contains(r.Relation ?? string.Empty) || r.Relation == "contains" || r.Relation == JumpsRelation)
                throw Fail($"{where}.relation: '{r.Relation}' — ammesse: {string.Join(", ", CodeScriptParser.Relations.Where(x => x != "contains" && x != JumpsRelation))}",
                    $"{where}.relation: '{r.Relation}' — allowed: {string.Join(", ", CodeScriptParser.Relations.Where(x => x != "contains" && x != JumpsRelation))}");
            if (r.Pattern is null) throw Fail($"{where}.pattern: obbligatorio", $"{where}.pattern: required");
            // Resolve has no default and must be written; scope defaults to Perimeter.
            ResolveKind resolve = Enum($"{where}.resolve", r.Resolve, fallback: (ResolveKind?)null);
            ScopeKind scope = Enum($"{where}.scope", r.Scope, ScopeKind.Perimeter);
            if (r.Rule is not null && r.Rules is not null)
                throw Fail($"{where}: rule oppure rules, non tutti e due", $"{where}: rule or rules, not both");
            // Rules accepts either a single rule or a list; neither gives an empty list.
            List<string> rules = r.Rules ?? (r.Rule is null ? [] : [r.Rule]);
            // Symbol resolution needs at least one rule id, and each must be a known rule id other
            // than "module".
            if (resolve == ResolveKind.Symbol) {
                if (rules.Count == 0)
                    throw Fail($"{where}.rule: con resolve: symbol serve l'id di un blocco, di un'etichetta o di una dichiarazione",
                        $"{where}.rule: resolve: symbol needs the id of a block, label or declaration rule");
                foreach (string id in rules)
                    if (!ruleIds.Contains(id) || id == ModuleRule)
                        throw Fail($"{where}.rule: '{id}' — con resolve: symbol serve l'id di un blocco, di un'etichetta o di una dichiarazione",
                            $"{where}.rule: '{id}' — resolve: symbol needs the id of a block, label or declaration rule");
            } else if (rules.Count > 0 || r.Scope is not null) {
                throw Fail($"{where}: rule e scope valgono solo con resolve: symbol", $"{where}: rule and scope only apply to resolve: symbol");
            }
            // Each unless id must be a declaration rule, not a block or label.
            foreach (string id in r.Unless ?? [])
                if (!declarations.Any(x => x.Id == id))
                    throw Fail($"{where}.unless: '{id}' non è una regola di declarations", $"{where}.unless: '{id}' is not a declarations rule");
            if (r.Confidence is not null && !CodeScriptParser.Confidences.Contains(r.Confidence))
                throw Fail($"{where}.confidence: '{r.Confidence}' — ammesse: {string.Join(", ", CodeScriptParser.Confidences)}",
                    $"{where}.confidence: '{r.Confidence}' — allowed: {string.Join(", ", CodeScriptParser.Confidences)}");
            // Unresolved defaults to "ignore"; only "ignore" and "external" are accepted, and
            // "external" sets ExternalWhenUnresolved.
            string unresolved = r.Unresolved ?? "ignore";
            if (unresolved != "ignore" && unresolved != "external")
                throw Fail($"{where}.unresolved: '{unresolved}' — ammessi: ignore, external", $"{where}.unresolved: '{unresolved}' — allowed: ignore, external");
            // An assign template is allowed only with symbol resolution and must contain {var}.
            if (r.Assign is not null) {
                if (resolve != ResolveKind.Symbol)
                    throw Fail($"{where}.assign: vale solo con resolve: symbol", $"{where}.assign: only with resolve: symbol");
                if (!r.Assign.Contains("{var}")) throw Fail($"{where}.assign: manca {{var}}, il posto della variabile", $"{where}.assign: {{var}} is missing, where the variable goes");
                // The template is compiled with {var} replaced by X only to check that it compiles
                // and has a group named "name"; the compiled regex is not kept, and AssignTemplate
                // stores the original text.
                Rx($"{where}.assign", r.Assign.Replace("{var}", "X"), "name");
            }
            // The pattern's required group depends on the form: "var" with assign, none with list
            // (the item pattern captures instead), otherwise "target".
            Regex pattern = r.Assign is not null ? Rx($"{where}.pattern", r.Pattern, "var") : r.List is not null ? Rx($"{where}.pattern", r.Pattern) : Rx($"{where}.pattern", r.Pattern, "target");
            ListRule? list = null;
            // A list needs until, a non-empty separator and an item pattern with a group named
            // "target", and cannot be combined with assign or arguments.
            if (r.List is not null) {
                if (r.Assign is not null || r.Arguments is not null)
                    throw Fail($"{where}.list: non vale con assign né con arguments", $"{where}.list: not with assign or arguments");
                if (string.IsNullOrEmpty(r.List.Separator) || r.List.Item is null || r.List.Until is null)
                    throw Fail($"{where}.list: servono until, separator e item", $"{where}.list: until, separator and item are required");
                list = new ListRule { Until = Rx($"{where}.list.until", r.List.Until), Separator = r.List.Separator, Item = Rx($"{where}.list.item", r.List.Item, "target") };
            }
            ArgumentsRule? arguments = null;
            // Arguments need symbol resolution, no assign and a non-empty separator; named, when
            // given, needs a group named "name".
            if (r.Arguments is not null) {
                if (resolve != ResolveKind.Symbol || r.Assign is not null)
                    throw Fail($"{where}.arguments: vale solo con resolve: symbol (e senza assign)",
                        $"{where}.arguments: only with resolve: symbol (and without assign)");
                if (string.IsNullOrEmpty(r.Arguments.Separator))
                    throw Fail($"{where}.arguments.separator: obbligatorio", $"{where}.arguments.separator: required");
                arguments = new ArgumentsRule {
                    Separator = r.Arguments.Separator, NextLine = r.Arguments.NextLine,
                    Named = r.Arguments.Named is null ? null : Rx($"{where}.arguments.named", r.Arguments.Named, "name"),
                };
            }
            // ByName applies only to file resolution and not to list or assign references.
            if (r.ByName && resolve != ResolveKind.File)
                throw Fail($"{where}.byName: vale solo con resolve: file", $"{where}.byName: only with resolve: file");
            if (r.ByName && (r.List is not null || r.Assign is not null))
                throw Fail($"{where}.byName: non vale con list né con assign", $"{where}.byName: not with list or assign");
            // A group named "owner" in the pattern is allowed only for symbol resolution without
            // assign, and sets HasOwner.
            bool hasOwner = pattern.GetGroupNames().Contains("owner");
            if (hasOwner && (resolve != ResolveKind.Symbol || r.Assign is not null))
                throw Fail($"{where}.pattern: il gruppo owner vale solo con resolve: symbol (e senza assign)",
                    $"{where}.pattern: the owner group only applies to resolve: symbol (and without assign)");
            // Text defaults to Code; the ignore sets follow ignoreCase, and unless defaults to an
            // empty list.
            return new ReferenceRule {
                AssignTemplate = r.Assign, HasOwner = hasOwner, List = list, Arguments = arguments,
                Relation = r.Relation!, Pattern = pattern,
                Text = Enum($"{where}.text", r.Text, TextKind.Code),
                After = r.After is null ? null : Rx($"{where}.after", r.After),
                NotAfter = r.NotAfter is null ? null : Rx($"{where}.notAfter", r.NotAfter),
                Strip = r.Strip is null ? null : Rx($"{where}.strip", r.Strip),
                Resolve = resolve, Rules = rules, Scope = scope,
                Confidence = r.Confidence,
                ExternalWhenUnresolved = unresolved == "external",
                Ignore = new HashSet<string>(r.Ignore ?? [], _d.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal),
                IgnoreUnresolved = new HashSet<string>(r.IgnoreUnresolved ?? [], _d.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal),
                Unless = r.Unless ?? [],
                ByName = r.ByName,
            };
        }

        /// <summary>
        /// A null value returns the fallback, or fails as required when there is none. Parsing
        /// ignores case, so "symbol" and "Symbol" both give ResolveKind.Symbol; numeric text such
        /// as "1" is refused even when the number would be defined.
        /// </summary>
        private T Enum<T>(string where, string? value, T? fallback) where T : struct, Enum {
            if (value is null) return fallback ?? throw Fail($"{where}: obbligatorio ({Names<T>()})", $"{where}: required ({Names<T>()})");
            if (System.Enum.TryParse<T>(value, ignoreCase: true, out T result) && System.Enum.IsDefined(result) && !int.TryParse(value, out _))
                return result;
            throw Fail($"{where}: '{value}' — ammessi: {Names<T>()}", $"{where}: '{value}' — allowed: {Names<T>()}");
        }

        /// <summary>
        /// Wraps a non-null default so a missing value takes it; calls that pass (T?)null bind to
        /// the other overload and make the value required.
        /// </summary>
        private T Enum<T>(string where, string? value, T fallback) where T : struct, Enum
            => Enum(where, value, (T?)fallback);

        /// <summary>
        /// Lists enum names with the first letter lowercased, such as "file, module, symbol",
        /// matching how values are written in the YAML.
        /// </summary>
        private static string Names<T>() where T : struct, Enum
            => string.Join(", ", System.Enum.GetNames<T>().Select(n => char.ToLowerInvariant(n[0]) + n[1..]));

        /// <summary>
        /// Compiles with the builder's options and timeout, then requires each named group in
        /// requiredGroups; a compile error is reported with the location and the regex engine's
        /// message.
        /// </summary>
        private Regex Rx(string where, string pattern, params string[] requiredGroups) {
            Regex regex;
            try { regex = new Regex(pattern, _options, RegexTimeout); }
            catch (ArgumentException e) { throw Fail($"{where}: l'espressione regolare non compila ({e.Message})", $"{where}: the regular expression does not compile ({e.Message})"); }
            foreach (string group in requiredGroups)
                if (!regex.GetGroupNames().Contains(group))
                    throw Fail($"{where}: manca il gruppo (?<{group}>…)", $"{where}: the group (?<{group}>…) is missing");
            return regex;
        }

        /// <summary>
        /// A blank expression returns null when optional and fails when required; otherwise it is
        /// compiled once here so later evaluation reuses it.
        /// </summary>
        private XPathExpression? CompileXPath(string where, string? expr, bool required) {
            if (string.IsNullOrWhiteSpace(expr)) { if (required) throw Fail($"{where}: obbligatorio", $"{where}: required"); return null; }
            try { return XPathExpression.Compile(expr); }
            catch (XPathException e) { throw Fail($"{where}: '{expr}' non è un XPath valido ({e.Message})", $"{where}: '{expr}' is not a valid XPath ({e.Message})"); }
        }
    }

    // --------------------------------------------------------- il file così com'è

    private static class Yaml {
        /// <summary>
        /// Missing keys leave reference properties null, ints 0 and bools false; Build relies on
        /// those defaults to detect required fields.
        /// </summary>
        public sealed class Definition {
            public int Schema { get; set; }
            public string? Id { get; set; }
            public string? Name { get; set; }
            public int Version { get; set; }
            public List<string>? Extensions { get; set; }
            public bool IgnoreCase { get; set; }
            public bool Database { get; set; }
            public bool FileNameWithoutExtension { get; set; }
            public Lexical? Lexical { get; set; }
            public Module? Module { get; set; }
            public List<Block>? Blocks { get; set; }
            public List<Label>? Labels { get; set; }
            public List<Declaration>? Declarations { get; set; }
            public Parameters? Parameters { get; set; }
            public Dictionary<string, string>? Types { get; set; }
            public List<Reference>? References { get; set; }
            public Fragments? Fragments { get; set; }
            public Comments? Comments { get; set; }
            public Template? Template { get; set; }
            public Xml? Xml { get; set; }
        }

        /// <summary>
        /// Raw xml section; queries are required and the placeholder defaults in BuildXml.
        /// </summary>
        public sealed class Xml {
            public List<XmlQuery>? Queries { get; set; }
            public List<XmlLoader>? Loaders { get; set; }
            public string? Placeholder { get; set; }
        }

        public sealed class XmlQuery {
            public string? Match { get; set; }
            public string? Name { get; set; }
            public string? Group { get; set; }
            public string? Fragments { get; set; }
        }

        /// <summary>
        /// Positions are argument indexes counted from 0; the name and group fields pair with
        /// NameValue and GroupValue, which give the text directly instead.
        /// </summary>
        public sealed class XmlLoader {
            public string? Method { get; set; }
            public string? Receiver { get; set; }
            public string? Class { get; set; }
            public int? File { get; set; }
            public int? Group { get; set; }
            public int? Name { get; set; }
            public string? GroupValue { get; set; }
            public string? NameValue { get; set; }
            public int? Fragment { get; set; }
            public List<int>? Fragments { get; set; }
            public string? DefaultFragment { get; set; }
        }

        /// <summary>
        /// Raw template section; Builder decides between the directive and recognizer forms from
        /// which keys are present.
        /// </summary>
        public sealed class Template {
            /// <summary>La forma a direttive: la parola iniziale, e le keyword nominate.</summary>
            public string? Directive { get; set; }
            public List<string>? Include { get; set; }
            public List<TemplateBlock>? Blocks { get; set; }
            /// <summary>La forma a riconoscitori.</summary>
            public List<TemplateRecognizer>? Recognizers { get; set; }
            public List<string>? Events { get; set; }
            public string? Dynamic { get; set; }
            public TemplateInline? Inline { get; set; }
            public Dictionary<string, string>? Controls { get; set; }
        }

        public sealed class TemplateInline {
            public List<string>? Extensions { get; set; }
            public string? Match { get; set; }
        }

        /// <summary>
        /// Role is kept as text here and parsed into TemplateRole by the builder.
        /// </summary>
        public sealed class TemplateRecognizer {
            public string? Id { get; set; }
            public string? Role { get; set; }
            public string? Match { get; set; }
            public string? Close { get; set; }
            public bool Guard { get; set; }
            public string? Callee { get; set; }
            public bool Markup { get; set; }
        }

        public sealed class TemplateBlock {
            public string? Open { get; set; }
            public string? Close { get; set; }
            public List<string>? Else { get; set; }
            public List<string>? Cases { get; set; }
            public bool Guard { get; set; }
        }

        /// <summary>
        /// Raw fragments section; Branches must give all three patterns when present.
        /// </summary>
        public sealed class Fragments {
            public List<string>? In { get; set; }
            public string? At { get; set; }
            public string? Jump { get; set; }
            public string? Stop { get; set; }
            public Branches? Branches { get; set; }
        }

        public sealed class Branches {
            public string? Open { get; set; }
            public string? Case { get; set; }
            public string? Close { get; set; }
        }

        /// <summary>
        /// Raw lexical settings; BlockComment is a two-item list of opening and closing text.
        /// </summary>
        public sealed class Lexical {
            public string? LineComment { get; set; }
            public List<string>? BlockComment { get; set; }
            public string? String { get; set; }
            public bool MultilineString { get; set; }
            public string? Continuation { get; set; }
        }

        public sealed class Nesting {
            public string? Open { get; set; }
            public string? Close { get; set; }
            public string? Body { get; set; }
            public string? Header { get; set; }
            public string? Declaration { get; set; }
        }

        public sealed class Module { public string? Name { get; set; } }

        public sealed class Comments {
            public List<string>? Trailing { get; set; }
            public List<string>? Leading { get; set; }
            public bool Header { get; set; }
            public string? Module { get; set; }
        }

        /// <summary>
        /// Exactly one of End, Nesting and Until must be written for a block.
        /// </summary>
        public sealed class Block {
            public string? Id { get; set; }
            public string? Kind { get; set; }
            public string? Begin { get; set; }
            public string? End { get; set; }
            public Nesting? Nesting { get; set; }
            public string? Until { get; set; }
            public List<string>? In { get; set; }
            public string? Name { get; set; }
            public string? Signature { get; set; }
            public string? Completes { get; set; }
        }

        public sealed class Label {
            public string? Id { get; set; }
            public string? Kind { get; set; }
            public string? At { get; set; }
            public List<string>? In { get; set; }
            public string? Name { get; set; }
            public bool OnlyIfReferenced { get; set; }
        }

        /// <summary>
        /// Emit is nullable so an absent key can default to true instead of false.
        /// </summary>
        public sealed class Declaration {
            public string? Id { get; set; }
            public string? Kind { get; set; }
            public string? At { get; set; }
            public string? Each { get; set; }
            public List<string>? In { get; set; }
            public string? Name { get; set; }
            public bool? Emit { get; set; }
        }

        /// <summary>
        /// Raw parameters section; Direction maps a role word to a direction name.
        /// </summary>
        public sealed class Parameters {
            public string? Item { get; set; }
            public Dictionary<string, string>? Direction { get; set; }
            public string? Default { get; set; }
            public bool Sticky { get; set; }
            public string? Separator { get; set; }
            public string? Optional { get; set; }
        }

        /// <summary>
        /// Raw list form of a reference; all three fields are required when the list key appears.
        /// </summary>
        public sealed class List {
            public string? Until { get; set; }
            public string? Separator { get; set; }
            public string? Item { get; set; }
        }

        public sealed class Arguments {
            public string? Separator { get; set; }
            public string? Named { get; set; }
            public bool NextLine { get; set; }
        }

        /// <summary>
        /// Raw reference; Rule and Rules are alternatives, and Resolve must be written.
        /// </summary>
        public sealed class Reference {
            public string? Relation { get; set; }
            public string? Pattern { get; set; }
            public string? Text { get; set; }
            public string? After { get; set; }
            public string? NotAfter { get; set; }
            public string? Strip { get; set; }
            public string? Resolve { get; set; }
            public string? Rule { get; set; }
            public List<string>? Rules { get; set; }
            public List<string>? Ignore { get; set; }
            public List<string>? IgnoreUnresolved { get; set; }
            public List? List { get; set; }
            public Arguments? Arguments { get; set; }
            public List<string>? Unless { get; set; }
            public string? Scope { get; set; }
            public string? Confidence { get; set; }
            public string? Unresolved { get; set; }
            public string? Assign { get; set; }
            public bool ByName { get; set; }
        }
    }

    // ------------------------------------------------------------------- il modello

    public enum ResolveKind { File, Module, Symbol }
    /// <summary>
    /// Perimeter is the scope a reference gets when scope is not written.
    /// </summary>
    public enum ScopeKind { Block, Module, Perimeter }
    /// <summary>
    /// Code is the text kind a reference gets when text is not written.
    /// </summary>
    public enum TextKind { Code, Raw }

    /// <summary>
    /// Parsed case-insensitively from recognizer role text, which also decides the required regex
    /// groups and which close values are allowed.
    /// </summary>
    public enum TemplateRole { Include, Open, Else, Case, Close, Call, Named }

    /// <summary>
    /// Built only for xml definitions; the placeholder regex always exists, either written or the
    /// default.
    /// </summary>
    public sealed class XmlRule {
        public IReadOnlyList<XmlQueryRule> Queries { get; init; }
        public IReadOnlyList<XmlLoaderRule> Loaders { get; init; }
        public Regex Placeholder { get; init; }
    }

    /// <summary>
    /// Match and Name are always set after validation; Group and Fragments may be null.
    /// </summary>
    public sealed class XmlQueryRule {
        public XPathExpression? Match { get; init; }
        public string? MatchText { get; init; }
        public XPathExpression? Name { get; init; }
        public XPathExpression? Group { get; init; }
        public XPathExpression? Fragments { get; init; }
    }

    /// <summary>
    /// Exactly one of Name and NameValue is set; Method is trimmed and never blank.
    /// </summary>
    public sealed class XmlLoaderRule {
        public string Method { get; init; }
        public string? Receiver { get; init; }
        public string? Class { get; init; }
        public int? File { get; init; }
        public int? Group { get; init; }
        public int? Name { get; init; }
        public string? GroupValue { get; init; }
        public string? NameValue { get; init; }
        public string? DefaultFragment { get; init; }
        /// <summary>
        /// Single and multiple fragment positions are merged into this list, single first.
        /// </summary>
        public IReadOnlyList<int> Fragments { get; init; } = [];
    }

    /// <summary>
    /// In the directive form Directive is set; in the recognizer form Recognizers is non-empty.
    /// Both may be present.
    /// </summary>
    public sealed class TemplateRule {
        public Regex? Directive { get; init; }
        public ISet<string> Include { get; init; }
        public IReadOnlyList<TemplateBlock> Blocks { get; init; }
        public IReadOnlyList<TemplateRecognizer> Recognizers { get; init; }
        public IReadOnlyList<Regex> Events { get; init; }
        /// <summary>
        /// Either the written dynamic pattern or the directive regex; null in the recognizer form
        /// when no dynamic pattern is written.
        /// </summary>
        public Regex? Dynamic { get; init; }
        public TemplateInline? Inline { get; init; }
        /// <summary>
        /// Attribute names paired with case-insensitive patterns; empty when the definition lists
        /// no controls.
        /// </summary>
        public IReadOnlyList<(string Attribute, Regex Pattern)> Controls { get; init; } = [];
    }

    public sealed class TemplateInline {
        public IReadOnlyList<string> Extensions { get; init; }
        public Regex Match { get; init; }
    }

    /// <summary>
    /// Validated recognizer; Close keeps the raw text, which may be brace, element or a close
    /// recognizer's id.
    /// </summary>
    public sealed class TemplateRecognizer {
        public string Id { get; init; }
        public TemplateRole Role { get; init; }
        public Regex Match { get; init; }
        public string? Close { get; init; }
        /// <summary>
        /// True when this recognizer's block ends at a brace; Element likewise compares against
        /// ElementClose.
        /// </summary>
        public bool Brace => Close == BraceClose;
        public bool Element => Close == ElementClose;
        public bool Guard { get; init; }
        public string? Callee { get; init; }
        /// <summary>
        /// Indexes of the a0 to a9 groups present in Match; non-empty only for call recognizers.
        /// </summary>
        public IReadOnlyList<int> ArgGroups { get; init; }
        /// <summary>
        /// True when Match has a group named then or else, which the builder allows only on guarded
        /// open recognizers.
        /// </summary>
        public bool NamesBlocks { get; init; }
        public bool Markup { get; init; }
    }

    /// <summary>
    /// Directive-form block; Else and Cases are empty lists when not written and non-empty only on
    /// guarded blocks.
    /// </summary>
    public sealed class TemplateBlock {
        public string? Open { get; init; }
        public string? Close { get; init; }
        public IReadOnlyList<string> Else { get; init; }
        public IReadOnlyList<string> Cases { get; init; }
        public bool Guard { get; init; }
    }

    /// <summary>
    /// Exactly one of End, Nesting and Until is set; In is never empty and defaults to the module.
    /// </summary>
    public sealed class BlockRule {
        public string Id { get; init; }
        public string Kind { get; init; }
        public Regex Begin { get; init; }
        public Regex? End { get; init; }
        public NestingRule? Nesting { get; init; }
        public Regex? Until { get; init; }
        public IReadOnlyList<string> In { get; init; }
        public string NameTemplate { get; init; }
        public string? SignatureTemplate { get; init; }
        public string? Completes { get; init; }
    }

    /// <summary>
    /// Open and Close are always set; Declaration is set only together with Header.
    /// </summary>
    public sealed class NestingRule {
        public Regex Open { get; init; }
        public Regex Close { get; init; }
        public Regex? Body { get; init; }
        public Regex? Header { get; init; }
        public Regex? Declaration { get; init; }
    }

    /// <summary>
    /// Trailing and Leading hold only ids of symbol-producing rules and may be empty sets.
    /// </summary>
    public sealed class CommentRule {
        public ISet<string> Trailing { get; init; }
        public ISet<string> Leading { get; init; }
        public bool Header { get; init; }
        public Regex? Module { get; init; }
    }

    /// <summary>
    /// At always defines a group named "name"; In defaults to the module.
    /// </summary>
    public sealed class LabelRule {
        public string Id { get; init; }
        public string Kind { get; init; }
        public Regex At { get; init; }
        public IReadOnlyList<string> In { get; init; }
        public string NameTemplate { get; init; }
        public bool OnlyIfReferenced { get; init; }
    }

    /// <summary>
    /// With Each, At defines "list" and Each defines "name"; without Each, At defines "name". Kind
    /// is validated only when Emit is true.
    /// </summary>
    public sealed class DeclarationRule {
        public string Id { get; init; }
        public string Kind { get; init; }
        public Regex At { get; init; }
        public Regex? Each { get; init; }
        public IReadOnlyList<string> In { get; init; }
        public string NameTemplate { get; init; }
        public bool Emit { get; init; }
    }

    /// <summary>
    /// DefaultDirection is "in" unless written; Optional is set only when Separator is.
    /// </summary>
    public sealed class ParameterRule {
        public Regex Item { get; init; }
        public IReadOnlyDictionary<string, string> Direction { get; init; }
        public string DefaultDirection { get; init; }
        public bool Sticky { get; init; }
        public string? Separator { get; init; }
        public Regex? Optional { get; init; }
    }

    /// <summary>
    /// Item always defines a group named "target"; Separator is never empty.
    /// </summary>
    public sealed class ListRule {
        public const int MaxLines = 1000;
        public Regex Until { get; init; }
        public string Separator { get; init; }
        public Regex Item { get; init; }
    }

    /// <summary>
    /// Separator is never empty; Named, when set, defines a group named "name".
    /// </summary>
    public sealed class ArgumentsRule {
        public string Separator { get; init; }
        public Regex? Named { get; init; }
        public bool NextLine { get; init; }
    }

    /// <summary>
    /// In lists existing block ids; At defines "name" and Jump defines "target".
    /// </summary>
    public sealed class FragmentRule {
        public IReadOnlyList<string> In { get; init; }
        public Regex At { get; init; }
        public Regex Jump { get; init; }
        public Regex? Stop { get; init; }
        public BranchRule? Branches { get; init; }
    }

    /// <summary>
    /// The builder sets all three patterns or none, so a built BranchRule never has a null member.
    /// </summary>
    public sealed class BranchRule {
        public Regex? Open { get; init; }
        public Regex? Case { get; init; }
        public Regex? Close { get; init; }
    }

    /// <summary>
    /// Validated reference; Pattern's named groups depend on the form: "var" with AssignTemplate,
    /// "target" for plain references, none for list references.
    /// </summary>
    public sealed class ReferenceRule {
        public string Relation { get; init; }
        public Regex Pattern { get; init; }
        public TextKind Text { get; init; }
        public Regex? After { get; init; }
        public Regex? NotAfter { get; init; }
        public Regex? Strip { get; init; }
        public ResolveKind Resolve { get; init; }
        public IReadOnlyList<string> Rules { get; init; }
        public ISet<string> Ignore { get; init; }
        public ISet<string> IgnoreUnresolved { get; init; }
        public IReadOnlyList<string> Unless { get; init; }
        public ScopeKind Scope { get; init; }
        public string? Confidence { get; init; }

        /// <summary>true se unresolved: external; altrimenti un riferimento irrisolto va via.</summary>
        public bool ExternalWhenUnresolved { get; init; }
        /// <summary>
        /// Keeps the written template with its {var} marker unchanged; set only for symbol
        /// resolution.
        /// </summary>
        public string? AssignTemplate { get; init; }
        /// <summary>
        /// True when Pattern defines a group named "owner"; only possible for symbol resolution
        /// without assign.
        /// </summary>
        public bool HasOwner { get; init; }
        public ListRule? List { get; init; }
        public ArgumentsRule? Arguments { get; init; }
        public bool ByName { get; init; }
    }
}
