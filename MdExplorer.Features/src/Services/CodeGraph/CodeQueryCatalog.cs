/*
 * Holds the fixed list of canned graph queries an assistant can choose from: a name constant per
 * query, and for each an entry in All with its question text and a map of parameter names to
 * one-line descriptions. The entries carry text only; nothing here runs a query or checks a range,
 * so the ranges and defaults written in the descriptions must be kept wherever the queries run.
 * All is in catalog order, which is not the order of the constants: ProgramOutline comes before
 * EntryPoints there.
 */
using System.Collections.Generic;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// One canned query: its name, the question it answers, and its parameters.
/// </summary>
public sealed class CodeQueryInfo
{
    /// <summary>
    /// Set to one of the name constants in every entry of All; the string identifies the query, so
    /// changing a constant changes the name the assistant sees.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Free text shown to the assistant; it states the outcomes, limits and caveats the query's
    /// results are expected to honour.
    /// </summary>
    public string Question { get; init; }

    /// <summary>Parameter name → one-line description, readable: <c>symbol : symbol id or qualified name</c>.</summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// The repository graph's canned queries: one projection of the graph per question, with the
/// questions and their parameters laid out for the assistant that picks which one to run.
/// This catalog states names, questions and parameters, not how the queries run.
/// </summary>
public static class CodeQueryCatalog
{
    /// <summary>
    /// Externals known only by name, grouped by type and package, most used first; takes folder,
    /// limit (types, 1-200, default 30) and members (1-2000, default 10), with ? standing for calls
    /// whose type is not known.
    /// </summary>
    public const string UnknownExternals = "unknown-externals";
    /// <summary>
    /// Searches the repository for where an unanalysed external type is, with a remedy; without
    /// type it takes the most used unknown externals, up to limit (1-50, default 10).
    /// </summary>
    public const string WhereIsIt = "where-is-it";
    /// <summary>
    /// Per program folder, the files on disk missing from the graph, by extension, and the symbols
    /// still without a description; its only parameter is the shared folder entry, as the very same
    /// dictionary instance.
    /// </summary>
    public const string NotAnalyzed = "not-analyzed";
    /// <summary>
    /// Public methods nothing in the graph calls, biggest flow first; folder plus limit 1-200,
    /// default 30.
    /// </summary>
    public const string EntryPoints = "entry-points";
    /// <summary>
    /// Outline of one program folder from its file and type descriptions; unlike the other
    /// structure queries its folder is required and it does not copy the shared folder entry. limit
    /// is 1-200 files, default 40.
    /// </summary>
    public const string ProgramOutline = "program-outline";
    /// <summary>
    /// Forward flow from one symbol level by level over calls, dispatches, resolvesTo and
    /// instantiates; depth 1-5, default 3, and limit of steps 1-300, default 80. Shallower than
    /// DataReach, whose depth goes up to 100.
    /// </summary>
    public const string FlowFrom = "flow-from";
    /// <summary>
    /// Symbols with the most incoming edges from distinct symbols; folder plus limit 1-200, default
    /// 20.
    /// </summary>
    public const string Hotspots = "hotspots";
    /// <summary>
    /// Use between program folders and external roots, by relation; the only entry with an
    /// explicitly empty parameter map, so it takes no folder either.
    /// </summary>
    public const string CrossProgram = "cross-program";
    /// <summary>
    /// File-level circular dependencies over calls, references and inheritance, each cycle with its
    /// files; folder plus limit 1-100, default 20. UnitMap reports cycles between units rather than
    /// files.
    /// </summary>
    public const string Cycles = "cycles";
    /// <summary>
    /// Dead-code candidates: non-public methods nobody calls and types nobody uses, tests excluded;
    /// folder plus limit 1-300, default 50. The question tells the assistant they are candidates
    /// only.
    /// </summary>
    public const string Unused = "unused";
    /// <summary>
    /// Symbols with calls resolved as inferred, ambiguous or llm-resolved, most first; folder plus
    /// limit 1-200, default 30. These are the same three kinds DataReach reports as uncertain edges
    /// crossed.
    /// </summary>
    public const string Uncertain = "uncertain";
    /// <summary>
    /// Forward execution closure from a page, control or method down to the tables it reads and
    /// writes, with the SQL and one shortest chain per table, then where the walk stops; depth
    /// 1-100, default 50, limit per group 1-500, default 50, while counts stay complete. unexplored
    /// above zero means the depth cut the walk.
    /// </summary>
    public const string DataReach = "data-reach";
    /// <summary>
    /// The reverse of DataReach: from a table, query, procedure or method back over the same
    /// relations to the entry points, one shortest chain each; a table is named as code_find_symbol
    /// returns it. depth 1-100, default 50, limit 1-500, default 50, with entries always the full
    /// count.
    /// </summary>
    public const string WhoReaches = "who-reaches";
    /// <summary>
    /// Share of a layer's methods and queries under to reached from the pages and controls under
    /// from, falling back to uncalled methods when there are no pages, with a reason for each
    /// unreached one; to is required. It lists every unreached symbol, which is why the
    /// UnreachedCode question recommends that query instead.
    /// </summary>
    public const string Reachability = "reachability";
    /// <summary>
    /// Aggregate over every page, or every control with unit=control, under from, counted into
    /// eight outcomes from data to no-data-in-graph; support moves declared tables out of data,
    /// sample and seed give repeatable cases per outcome, and limit caps the two external lists at
    /// 1-100, default 10. Counts cover the whole closure.
    /// </summary>
    public const string PagesToData = "pages-to-data";
    /// <summary>
    /// Checks up to 100 claims in one call, each of the forms exists, calls, reads, writes, touches
    /// or file, answering true, false or undetermined; folder narrows name resolution when one name
    /// exists in several programs. It checks links, not meaning.
    /// </summary>
    public const string CheckClaims = "check-claims";
    /// <summary>
    /// Counts of code under to not reached from pages under from, by five causes, by kind and by
    /// first-level folder; sample 0-50 and seed give repeatable cases per cause, and limit covers
    /// 1-200 folders, default 30.
    /// </summary>
    public const string UnreachedCode = "unreached-code";
    /// <summary>
    /// Sums the execution and data edges between units that are projects or folders 1-10 levels
    /// deep; a project is the nearest project file going up the folders, described in the same
    /// terms as the climb in CodeProjectFiles.Of. pair with sample (default 10) and seed draws
    /// edges of one row; limit 1-500, default 50. Its question recommends it over CrossProgram.
    /// </summary>
    public const string UnitMap = "unit-map";

    /// <summary>The one parameter every structure question takes.</summary>
    private static readonly Dictionary<string, string> FolderParam = new Dictionary<string, string>
    {
        ["folder"] = "optional: a program folder or path prefix (program/, @core/app); empty = the whole graph",
    };

    /// <summary>Every canned query, in catalog order.</summary>
    public static readonly List<CodeQueryInfo> All = new()
    {
        new CodeQueryInfo
        {
            // Parameter maps built as new Dictionary(FolderParam) copy the folder entry, so keys
            // added in each initializer never reach the shared map; NotAnalyzed alone uses
            // FolderParam itself. Parameters defaults to an empty map, so an entry that sets none
            // still never exposes null.
            Name = UnknownExternals,
            Question = "Which external types/calls does the code use that the graph knows only by name (libraries, programs not scanned)? Grouped by type and package, most used first, with the members called and an example point. `?` = calls whose type is not even known.",
            Parameters = new Dictionary<string, string>(FolderParam)
            {
                ["limit"] = "optional: how many types (1-200, default 30)",
                ["members"] = "optional: how many members (called names) per type (1-2000, default 10); `membersTotal` says how many there are. Raise it for a language without types, where every external call is a member of `?`",
            },
        },
        new CodeQueryInfo
        {
            Name = WhereIsIt,
            Question = "For external types: WHERE in the repository is the information that was NOT analyzed — a source outside the program folders (or inside, with its language not chosen), a compiled .class, a jar that contains the class, a configuration file that names it — with the remedy. Without `type`, the most used unknown externals.",
            Parameters = new Dictionary<string, string>(FolderParam)
            {
                ["type"] = "optional: one qualified type name (com.acme.lib.Session)",
                ["limit"] = "optional: how many types to search when `type` is empty (1-50, default 10)",
            },
        },
        new CodeQueryInfo
        {
            Name = NotAnalyzed,
            Question = "For each program folder: which files are on disk but NOT in the graph (no parser, language not chosen, not extracted) by extension with examples, and how many symbols have no LLM description yet.",
            Parameters = FolderParam,
        },
        new CodeQueryInfo
        {
            Name = ProgramOutline,
            Question = "The skeleton of a functional analysis of a program folder: its files with what each is for (file descriptions), the main types with their summary grouped by file, how much is described.",
            Parameters = new Dictionary<string, string>
            {
                ["folder"] = "required: the program folder or a sub-folder",
                ["limit"] = "optional: how many files (1-200, default 40)",
            },
        },
        new CodeQueryInfo
        {
            Name = EntryPoints,
            Question = "Where does the code start? Public methods/functions nobody in the graph calls (called by a framework, a UI, a job, main), biggest flow first, with their summary.",
            Parameters = new Dictionary<string, string>(FolderParam) { ["limit"] = "optional: 1-200, default 30" },
        },
        new CodeQueryInfo
        {
            Name = FlowFrom,
            Question = "What happens when this runs? The flow from one symbol, level by level, following calls, dispatches, resolvesTo (registered implementations), instantiates, with each step's summary and the link descriptions of the rules.",
            Parameters = new Dictionary<string, string>
            {
                ["symbol"] = "required: symbol id or exact qualified name",
                ["depth"] = "optional: 1-5, default 3",
                ["limit"] = "optional: steps, 1-300, default 80",
            },
        },
        new CodeQueryInfo
        {
            Name = DataReach,
            Question = "Which data does this reach, and how? From a page, a control or a method, the WHOLE execution closure (calls, dispatches, resolvesTo, instantiates, includes, page → its controls) down to the tables it reads and writes: for each table the method/query/procedure with the SQL and one shortest chain with file:line of every step and its weakest confidence. Then where the walk STOPS before data, all counted: externals (library, program not analysed, unresolved name) and leaves (calls nothing, no SQL), each with its chain; and the uncertain edges crossed (inferred, ambiguous, llm-resolved). `unexplored` > 0 = the depth limit cut the walk.",
            Parameters = new Dictionary<string, string>
            {
                ["symbol"] = "required: symbol id or exact qualified name (a page module, a control, a method)",
                ["depth"] = "optional: max hops, 1-100, default 50",
                ["limit"] = "optional: max stops/examples listed per group, 1-500, default 50 (counts are always complete)",
            },
        },
        new CodeQueryInfo
        {
            Name = WhoReaches,
            Question = "Who reaches this? From a table, a catalog query, a procedure or a method, backwards over the same relations to the ENTRY points (nodes nothing in the graph executes: page controls, page modules, methods called by a framework), each with one shortest chain entry → … → symbol. Answers «which pages read/write table X», «which screens end up in this procedure».",
            Parameters = new Dictionary<string, string>
            {
                ["symbol"] = "required: symbol id or exact qualified name (a table is an external node: use its name as code_find_symbol returns it)",
                ["depth"] = "optional: max hops, 1-100, default 50",
                ["limit"] = "optional: entries listed, 1-500, default 50 (`entries` is always the full count)",
            },
        },
        new CodeQueryInfo
        {
            Name = CheckClaims,
            Question = "CHECK A DOCUMENT, many claims in ONE call: is each of these statements true in the graph? One claim per line (or separated by `;`), up to 100. Forms: `exists: Symbol` — the symbol is in the graph; `calls: A -> B` — executing A reaches B, directly or through other methods; `reads: A -> TABLE`, `writes: A -> TABLE`, `touches: A -> TABLE` (either) — executing A reaches a read/write of that table or procedure; `file: path/to/File.ext` — the file is in the graph, and whether it has symbols (no symbols = excluded from its project's compilation, or unreadable). A symbol is a qualified name, a simple name or an id; a page is its path. Each answer has a `verdict`: `true` (with the shortest chain and its `path:line`), `false` (not in the graph; `caveat` says when roads from A end on unresolved names, so a call the graph does not see is possible) or `undetermined` (the name matches several symbols — the candidates are listed, ask again with the id or with `folder`; the symbol is not in the graph; the only road passes an ambiguous edge). It checks LINKS, not meaning: «this procedure computes VAT» is not a claim it can check — read the source for that. `undetermined` is not `false`: report it as such.",
            Parameters = new Dictionary<string, string>
            {
                ["claims"] = "required: the claims, one per line or separated by `;` — e.g. `exists: Acme.Bl.Orders; calls: web/Orders.aspx -> Acme.Dl.Orders.Insert; writes: Acme.Bl.Orders.Save -> ORDERS; file: web/Old.aspx.vb`",
                ["folder"] = "optional: resolve the symbol names only under this folder (a program), when the same name exists in several programs",
            },
        },
        new CodeQueryInfo
        {
            Name = Reachability,
            Question = "How navigable is a layer? From every page and page control under `from` — a page also runs its life-cycle events (Page_Load…) and its includes — (or, without pages there, every method nobody calls) forward over the execution relations: how many methods/queries under `to` are reached, and for the others why — no-callers (nothing in the graph calls them: framework, reflection, dead code, check) or callers-not-reached (called only by code that is not reached itself, with an example caller).",
            Parameters = new Dictionary<string, string>
            {
                ["from"] = "optional: path prefix of the entries (e.g. the web folder); empty = the whole graph",
                ["to"] = "required: path prefix of the layer to measure (e.g. the data layer folder)",
                ["depth"] = "optional: max hops, 1-100, default 50",
                ["limit"] = "optional: unreached listed, 1-500, default 50",
            },
        },
        new CodeQueryInfo
        {
            Name = PagesToData,
            Question = "QUALITY, aggregated: how many screens reach the database? Every page under `from` (a page = its controls + its life-cycle events + its includes; or every single control with unit=control), by outcome, counts only: data (reaches a table without ambiguous edges), data-only-through-deduced-starts (reaches a table without ambiguous edges, but only through a deduced start: an object created whose methods the library calls by itself, or a handler registered to an event in code — it CAN run; open the source before stating it does), data-only-through-ambiguous, data-only-support-tables (only when you pass `support`: it reaches nothing but the tables you declared as support), page-class-not-in-graph (no table, and the page declares a code-behind class that is not in the graph — its file is excluded from the project's compilation or is not among the sources: neither a gap of the graph nor a page without data; pages that execute nothing without their class are counted here too), stops-at-unresolved-name (no table, and a road ends on a name the compiler could not resolve — a missing project or library: a GAP of the graph), stops-at-library (no table; the roads that leave the graph end on resolved library members), no-data-in-graph (no table, nothing leaves the graph: it does not touch data). `byFileType` splits the total by file extension (.aspx pages, .ascx user controls, .master…): a «page» here is any of them, so compare like with like. Plus the externals that stop the entries WITHOUT data, by how many they stop, in two lists: `topUnresolvedNames` (the gaps) and `topLibraryStops` (an entry can stop at several: do not add them up). Counts are over the whole closure, never cut. Ask a SAMPLE only for the outcome you want to check: `sample` cases per outcome, the same ones for the same `seed`, each with its numbers and one chain (to the nearest table, or to the nearest external). Then data-reach on a single case.",
            Parameters = new Dictionary<string, string>
            {
                ["from"] = "optional: path prefix of the pages (the web folder); empty = the whole graph",
                ["unit"] = "optional: page (default) or control",
                ["outcome"] = "optional: sample only this outcome (data, data-only-through-deduced-starts, data-only-through-ambiguous, data-only-support-tables, page-class-not-in-graph, stops-at-unresolved-name, stops-at-library, no-data-in-graph)",
                ["support"] = "optional: comma-separated names of SUPPORT tables, written as in `topTables` (configuration, translation, log tables that nearly every page reaches through shared helpers): they no longer count as data, and the pages that reach only them are counted as data-only-support-tables. «Reaches data» is NOT «the business function is reconstructed»: read `topTables` (table, pages that reach it, percent) first, decide with the source which ones are support, then ask again",
                ["sample"] = "optional: how many cases per outcome, 0-50, default 0 (counts only)",
                ["seed"] = "optional: any text; the same seed gives the same sample (default 1). Write it in your report so the sample can be checked again",
                ["limit"] = "optional: how many externals in each of the two lists, 1-100, default 10 (`unresolvedNames` and `libraryStops` say how many there are)",
            },
        },
        new CodeQueryInfo
        {
            Name = UnreachedCode,
            Question = "QUALITY, aggregated: which code of a layer do the pages NOT reach, and why? Methods, constructors and queries under `to`, starting from the pages and controls under `from`: counts by cause — no-callers (nothing in the graph runs it: framework, reflection, code no longer used — check), started-by-other-pages (reached by pages or controls outside `from`), started-by-external (the road starts at an external: a framework event, a library calling back — the graph does not know who raises it), started-by-uncalled-code (the road starts at code nobody calls), only-in-a-cycle — by cause and kind, and by first-level folder under `to` (targets, reached). Counts are complete. Ask a SAMPLE only for the cause you want to check: `sample` cases per cause, the same ones for the same `seed`, each with an example caller and the root where its road starts. Prefer it to `reachability`, which lists every unreached symbol.",
            Parameters = new Dictionary<string, string>
            {
                ["to"] = "required: path prefix of the layer to measure (e.g. the data layer folder)",
                ["from"] = "optional: path prefix of the pages; empty = the whole graph",
                ["cause"] = "optional: sample only this cause (no-callers, started-by-other-pages, started-by-external, started-by-uncalled-code, only-in-a-cycle)",
                ["sample"] = "optional: how many cases per cause, 0-50, default 0 (counts only)",
                ["seed"] = "optional: any text; the same seed gives the same sample (default 1)",
                ["limit"] = "optional: how many folders, 1-200, default 30 (`folderCount` says how many there are)",
            },
        },
        new CodeQueryInfo
        {
            Name = UnitMap,
            Question = "ARCHITECTURE, aggregated: which part of the program calls which other part, and how many times? A unit is a PROJECT (the project file each source belongs to: .vbproj/.csproj, pom.xml/build.gradle, package.json, pyproject.toml — the nearest one going up the folders) or a FOLDER at a chosen depth. It only ADDS UP the execution and data edges of the graph, it interprets nothing: layers and responsibilities are yours to state, with the source. `rows`: one per pair of units that are linked — `Edges` (all), `Ambiguous` (the part the compiler did not resolve to one target: do not count it as certain), `Callers`/`Called` (distinct symbols on each side), `Relations`. `units`: for each unit its files, the edges inside it, out of it and into it, and what leaves the graph from it — `Tables` (distinct tables/procedures it reads or writes directly), `LibraryCalls`, `UnresolvedCalls`/`UnresolvedNames` (gaps of the graph), `StartedByExternal`. `cycles`: groups of units that call each other in a circle over certain edges (`cyclesCountingAmbiguous` = how many with the ambiguous ones too). `totals` places every edge in exactly one bucket, so the sums can be checked. Units in brackets are not projects: `(no project file above)`, `(project not recorded)` — the scripts were written before this was recorded: extract the structure again —, `(outside from)`. A row that surprises you (a page project calling the data project directly, a cycle): ask a SAMPLE of its edges with `pair` + `sample`, the same ones for the same `seed`, then read the source. Prefer it to cross-program.",
            Parameters = new Dictionary<string, string>
            {
                ["unit"] = "optional: project (default) or folder",
                ["from"] = "optional: path prefix; what is outside becomes the single unit `(outside from)`",
                ["depth"] = "optional, unit=folder only: how many folder levels below `from` (or below the root) make a unit, 1-10, default 1",
                ["pair"] = "optional: `UnitA -> UnitB`, written exactly as in `rows`: sample the edges of that row",
                ["sample"] = "optional, with `pair`: how many edges, 0-50, default 10",
                ["seed"] = "optional: any text; the same seed gives the same sample (default 1)",
                ["limit"] = "optional: how many rows, units and cycles are listed, 1-500, default 50 (`rowCount`, `unitCount`, `cycleCount` say how many there are)",
            },
        },
        new CodeQueryInfo
        {
            Name = Hotspots,
            Question = "Where does a change weigh most? The symbols the most others depend on (incoming edges from distinct symbols).",
            Parameters = new Dictionary<string, string>(FolderParam) { ["limit"] = "optional: 1-200, default 20" },
        },
        new CodeQueryInfo
        {
            Name = CrossProgram,
            Question = "Who uses whom between program folders (and external roots): the boundaries, by relation, with the most used files.",
            Parameters = new Dictionary<string, string>(),
        },
        new CodeQueryInfo
        {
            Name = Cycles,
            Question = "Which files depend on each other in a circle (calls, references, inheritance)? Each cycle with its files.",
            Parameters = new Dictionary<string, string>(FolderParam) { ["limit"] = "optional: how many cycles, 1-100, default 20" },
        },
        new CodeQueryInfo
        {
            Name = Unused,
            Question = "Candidates for dead code: non-public methods nobody calls and types nobody uses (tests excluded). Candidates only: reflection, configuration and frameworks can use them — check before saying it.",
            Parameters = new Dictionary<string, string>(FolderParam) { ["limit"] = "optional: 1-300, default 50" },
        },
        new CodeQueryInfo
        {
            Name = Uncertain,
            Question = "Where is the graph not sure? Symbols with calls resolved by name (inferred), not chosen (ambiguous) or chosen by the LLM (llm-resolved), most first: read the source there.",
            Parameters = new Dictionary<string, string>(FolderParam) { ["limit"] = "optional: 1-200, default 30" },
        },
    };
}
