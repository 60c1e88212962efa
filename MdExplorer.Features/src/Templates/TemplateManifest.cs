namespace MdExplorer.Features.Templates;

/// <summary>
/// <para>IT – Il manifesto di un template (<c>mde-template.yml</c>) vive nel repo del template,
/// sotto <c>.mde-template/{id}/</c>, insieme alle sue sorgenti: il template è una zona, il
/// manifesto è il puntatore che dice dove sta e cos'è. Forma concordata dal Consiglio e
/// firmata dal Trono (Decisione 2 di MDE_TEMPLATES.md): .mde-template/{id}/mde-template.yml.</para>
/// <para>I template sono la piazza di scrittori esterni (MDE_SCRITTORI.md): il manifesto non
/// parla solo di metodologia — dice anche che sapere aggiunge questo template e di che lingua
/// sono i suoi sorgenti.</para>
/// <para>Forma 2 (enzima agent-cities + scrittori, progetto enzimi): lo stesso manifesto serve
/// anche ai template-enzima. Le parti di città — ruoli, workflow, skill — si leggono per
/// nome: per i metodologia sono l'intero contenuto (ciò che entrava in chiaro), per gli
/// enzima stanno in <c>agent_city</c> e valgono solo con city agents acceso (il flag del
/// progetto). <c>Kind</c> resta <c>method</c> per scrittura e lettura (Decisione D1):
/// sono i file a dirci se c'è la zona città.</para>
/// <para>EN – A template manifest (<c>mde-template.yml</c>) lives in the template repo, under
/// <c>.mde-template/{id}/</c>, together with its sources: the template is a zone, the manifest
/// is the pointer that says where it is and what it is. Form agreed by the Council and signed
/// by the Throne (Decision 2 of MDE_TEMPLATES.md): .mde-template/{id}/mde-template.yml.</para>
/// <para>Templates are the square of external writers (MDE_SCRITTORI.md): the manifest does
/// not only talk about methodology — it also says which knowledge this template adds and in
/// which language its sources are.</para>
/// <para>Form 2 (enzyme agent-cities + writers, project enzimi): the same manifest serves the
/// enzyme-templates too. The parts of the city — roles, workflows, skills — are read by name:
/// for the methodologies they are the whole content (what entered in cleartext), for the
/// enzymes they live in <c>agent_city</c> and hold only with city agents on (the flag of the
/// project). <c>Kind</c> stays <c>method</c> for writing and reading (Decision D1): it is
/// the files that tell us about the city zone.</para>
/// </summary>
public sealed class TemplateManifest
{
    /// <summary>
    /// <para>IT – La cartella del repo del template che contiene le zone dei template.</para>
    /// <para>EN – The folder of the template repo that holds the template zones.</para>
    /// </summary>
    public const string Folder = ".mde-template";

    /// <summary>
    /// <para>IT – Il nome del manifesto: sta vicino alle sorgenti, dentro la zona.</para>
    /// <para>EN – The manifest name: it lives next to the sources, inside the zone.</para>
    /// </summary>
    public const string FileName = "mde-template.yml";

    /// <summary>
    /// The kind values. IsMethod, IsFoundation and IsZoned compare them ordinally and
    /// case-sensitively, so "Method" matches none of them.
    /// </summary>
    public const string Method = "method";
    public const string Project = "project";
    public const string Foundation = "foundation";

    /// <summary>
    /// <para>IT – La lingua dove "slides" non ha una voce per la lingua di lavoro: si ripiega
    /// sull'inglese.</para>
    /// <para>EN – The language where "slides" has no entry for the working language: it falls
    /// back to English.</para>
    /// </summary>
    public const string SlidesFallbackLanguage = "en";

    /// <summary>
    /// <para>IT – Sempre 1 in questa forma del manifesto: serve a scoprire un manifesto scritto
    /// per più tardi, non a migrarlo.</para>
    /// <para>EN – Always 1 in this form of the manifest: it is there to detect a manifest
    /// written for later, not to migrate it.</para>
    /// </summary>
    public int MdeTemplate { get; set; }

    /// <summary>
    /// <para>IT – Stabile e slug: lo usa l'utente sulla riga di comando
    /// (<c>/mde-template set &lt;id&gt;</c>), e da lì cresce.</para>
    /// <para>EN – Stable and a slug: the user types it on the command line
    /// (<c>/mde-template set &lt;id&gt;</c>), and from there the rest grows.</para>
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// <para>IT – Cosa è il template: oggi <c>method</c>, <c>project</c> o
    /// <c>foundation</c>.</para>
    /// <para>EN – What the template is: today <c>method</c>, <c>project</c> or
    /// <c>foundation</c>.</para>
    /// </summary>
    public string Kind { get; set; }

    /// <summary>
    /// Quoted in the TheoryFor and BranchFor messages, so the reader sees which template lacks the
    /// language.
    /// </summary>
    public string Title { get; set; }
    public string? Description { get; set; }
    public string Version { get; set; }

    public TemplateRequires? Requires { get; set; }

    /// <summary>
    /// <para>IT – Le lingue del template, chiave = codice lingua (la stessa voce cercata per il
    /// programma). Ogni lingua porta <c>structure:</c> e, quando c'è, <c>example:</c>.</para>
    /// <para>EN – The languages of the template, key = language code (the same entry looked
    /// up for the program). Each language carries <c>structure:</c> and, when there is one,
    /// <c>example:</c>.</para>
    /// </summary>
    public Dictionary<string, TemplateLanguage>? Languages { get; set; }

    /// <summary>
    /// <para>IT – I ruoli del task-force indicati da questo template (progetto agent-cities,
    /// Decisioni AS1/AS5 — idea: Consiglio/IDEA_AGENT_CITIES.md): gli agenti che servono nel
    /// nucleo <c>.claude/agents/</c>, presi dal catalogo dei ruoli.</para>
    /// <para>EN – The roles of the task-force indicated by this template (project agent-cities,
    /// Decisions AS1/AS5 — idea: Consiglio/IDEA_AGENT_CITIES.md): the agents that the
    /// <c>.claude/agents/</c> nucleus needs, taken from the roles catalog.</para>
    /// </summary>
    public List<TemplateRole>? Roles { get; set; }

    /// <summary>
    /// <para>IT – I workflow indicati da questo template: il MOLD del Framework (stigmergia) o
    /// la ricetta di Loom, per nome.</para>
    /// <para>EN – The workflows indicated by this template: the Framework (stigmergy) MOLD or
    /// the Loom recipe, by name.</para>
    /// </summary>
    public List<string>? Workflows { get; set; }

    /// <summary>
    /// <para>IT – Le skill da installare nel progetto, per nome (progetto agent-cities).</para>
    /// <para>EN – The skills to install into the project, by name (project agent-cities).</para>
    /// </summary>
    public List<string>? Skills { get; set; }

    /// <summary>
    /// <para>IT – La zona delle NUOVE forme del manifesto (progetto enzimi, Decisioni D2/D3):
    /// le parti di città del template-enzima — ruoli, workflow, skill del kit — che valgono
    /// solo con city agents acceso. Per un metodologia sta assente (la forma 1 le scrive al
    /// livello radice, dove sono l'intero contenuto).</para>
    /// <para>EN – The zone of the NEW forms of the manifest (project enzimi, Decisions D2/D3):
    /// the city parts of the enzyme-template — roles, workflows, skills of the kit — that
    /// hold only with city agents on. Absent for a methodology (form 1 writes them at the
    /// root level, where they are the whole content).</para>
    /// </summary>
    public TemplateAgentCity? AgentCity { get; set; }

    /// <summary>
    /// <para>IT – Il blocco markdown della metodologia che va nel CLAUDE.md del progetto.</para>
    /// <para>EN – The markdown block of the methodology that goes into the project
    /// CLAUDE.md.</para>
    /// </summary>
    public string? Instructions { get; set; }

    /// <summary>
    /// <para>IT – I file che il prime del Loom porta nel progetto: percorso + provenienza nel
    /// template.</para>
    /// <para>EN – The files the Loom prime brings into the project: path + origin in the
    /// template.</para>
    /// </summary>
    public List<TemplateSeed>? Seeds { get; set; }

    /// <summary>
    /// <para>IT – I programmi che il template insegna, con una traduzione per lingua: <c>path</c>
    /// non va tradotto, <c>languages</c> sì (MDE_SCRITTORI.md, Decisione 5 del Consiglio).</para>
    /// <para>EN – The programs the template teaches, with a translation per language: <c>path</c>
    /// does not get translated, <c>languages</c> does (MDE_SCRITTORI.md, Decision 5 of the
    /// Council).</para>
    /// </summary>
    public List<TemplateProgram>? Programs { get; set; }

    /// <summary>
    /// <para>IT – La diapositiva, con una voce per lingua e la stessa regola di
    /// <c>programs.languages</c>: si sceglie la lingua di lavoro, e dove non c'è si ripiega
    /// su <c>en</c> (MDE_SCRITTORI.md, Decisione 4 del Consiglio).</para>
    /// <para>EN – The slide, with one entry per language and the same rule of
    /// <c>programs.languages</c>: the working language is chosen, and where there is none
    /// it falls back to <c>en</c> (MDE_SCRITTORI.md, Decision 4 of the Council).</para>
    /// </summary>
    public Dictionary<string, string>? Slides { get; set; }

    /// <summary>
    /// <para>IT – La teoria del template, con una voce per lingua.</para>
    /// <para>EN – The theory of the template, with one entry per language.</para>
    /// </summary>
    public Dictionary<string, TemplateTheory>? Theory { get; set; }

    /// <summary>
    /// <para>IT – La diapositiva nella lingua di lavoro, col ripiego su
    /// <see cref="SlidesFallbackLanguage"/>: <c>null</c> se non c'è né l'una né l'altro.</para>
    /// <para>EN – The slide in the working language, with the fallback to
    /// <see cref="SlidesFallbackLanguage"/>: <c>null</c> if there is neither.</para>
    /// </summary>
    public (string language, string file)? SlidesFor(string language)
    {
        // With no Slides at all, the result is null straight away and the fallback is not tried.
        if (Slides == null) return null;
        // The returned language is the one actually found: the requested one here, "en" on the
        // next line. This lets the caller tell that the fallback was taken. A null language looks
        // up the empty key.
        if (Slides.TryGetValue(language ?? string.Empty, out var hit)) return (language, hit);
        // "en" is tried only after the requested language, so asking for "en" is already answered
        // on the line above.
        if (Slides.TryGetValue(SlidesFallbackLanguage, out var fallback)) return (SlidesFallbackLanguage, fallback);
        return null;
    }

    public bool IsMethod => Kind == Method;

    /// <summary>
    /// <para>IT – <c>true</c> per la forma del progetto enzimi (città fissa +
    /// <see cref="AgentCity"/>).</para>
    /// <para>EN – <c>true</c> for the project-enzimi form (fixed city +
    /// <see cref="AgentCity"/>).</para>
    /// </summary>
    public bool IsFormat2 => MdeTemplate >= 2;

    /// <summary>
    /// <para>IT – I ruoli del template effettivamente applicabili col flag city agents del
    /// progetto corrente: per un metodologia (forma 1, senza zone) la lista radice è l'intero
    /// contenuto; per un enzima (forma 2) senza il flag non porta alcun ruolo. Il flag è del
    /// progetto, non del template.</para>
    /// <para>EN – The roles of the template effectively applicable with the city agents flag
    /// of the current project: for a methodology (form 1, no zones) the root list is the whole
    /// content; for an enzyme (form 2) without the flag it brings no role. The flag is on the
    /// project's side, not on the template's.</para>
    /// </summary>
    public List<TemplateRole> RolesFor(bool cityOn)
    {
        // The city zone applies only to a form 2 manifest of a zoned kind. Form 1, or kind
        // project, gets the root list whatever the flag.
        if (IsFormat2 && IsZoned)
        {
            // In the zoned form 2 case the root Roles list is ignored even with the flag on: only
            // AgentCity.Roles counts.
            if (!cityOn) return new();
            return AgentCity?.Roles ?? new();
        }
        // A null list becomes a new empty one, so callers never receive null.
        return Roles ?? new();
    }

    /// <summary>
    /// <para>IT – I workflow effettivamente applicabili col flag del progetto: per un enzima
    /// (forma 2) senza il flag non ne porta alcuno.</para>
    /// <para>EN – The workflows effectively applicable with the project flag: for an enzyme
    /// (form 2) without the flag it brings none.</para>
    /// </summary>
    public List<string> WorkflowsFor(bool cityOn)
    {
        // Same split as RolesFor: root Workflows are ignored for a zoned form 2 manifest.
        if (IsFormat2 && IsZoned)
        {
            if (!cityOn) return new();
            return AgentCity?.Workflows ?? new();
        }
        return Workflows ?? new();
    }

    /// <summary>
    /// <para>IT – Le skill effettivamente installabili/exportabili col flag del progetto: la
    /// zona radice del manifesto + quella di città riservata ai progetti col flag.</para>
    /// <para>EN – The skills effectively installable/exportable with the project flag: the
    /// root zone of the manifest + the city one reserved to the projects with the flag.</para>
    /// </summary>
    public List<string> SkillsFor(bool cityOn)
    {
        // Unlike roles and workflows, root skills are kept in every form. City skills are added
        // only with the flag, and a name listed in both zones appears twice.
        var root = Skills ?? new();
        // ?? binds tighter than ?:, so with the flag on a missing city zone adds no skills rather
        // than a null.
        var city = cityOn ? AgentCity?.Skills ?? new() : new();
        return root.Concat(city).ToList();
    }

    /// <summary>
    /// <para>IT – Tutti i ruoli del template, radice + città, senza pretendere il flag — per la
    /// scoperta, l'autovalidazione e il lettore.</para>
    /// <para>EN – All the roles of the template, root + city, without requiring the flag — for
    /// the discovery, the self-validation and the reader.</para>
    /// </summary>
    public List<TemplateRole> AllRoles => (Roles ?? new()).Concat(AgentCity?.Roles ?? new()).ToList();

    /// <summary>
    /// <para>IT – Tutti i workflow del template, radice + città, senza pretendere il flag.</para>
    /// <para>EN – All the workflows of the template, root + city, without requiring the
    /// flag.</para>
    /// </summary>
    public List<string> AllWorkflows => (Workflows ?? new()).Concat(AgentCity?.Workflows ?? new()).ToList();

    /// <summary>
    /// <para>IT – <c>true</c> se c'è almeno un elemento nella zona di città.</para>
    /// <para>EN – <c>true</c> if there is at least one element in the city zone.</para>
    /// </summary>
    public bool HasAgentCityPart => AgentCity is not null
        && ((AgentCity.Roles?.Count ?? 0) + (AgentCity.Workflows?.Count ?? 0) + (AgentCity.Skills?.Count ?? 0)) > 0;

    public bool IsFoundation => Kind == Foundation;

    /// <summary>
    /// <para>IT – I tipi con la zona di città: <c>method</c> e <c>foundation</c>.</para>
    /// <para>EN – The kinds with the city zone: <c>method</c> and <c>foundation</c>.</para>
    /// </summary>
    public bool IsZoned => Kind == Method || Kind == Foundation;

    /// <summary>
    /// <para>IT – La riga <c>kind</c> del template_apply.yaml: <c>null</c> per un
    /// <c>method</c>, se no il tipo del template.</para>
    /// <para>EN – The <c>kind</c> line of template_apply.yaml: <c>null</c> for a
    /// <c>method</c>, otherwise the kind of the template.</para>
    /// </summary>
    public string? RowKind => IsMethod ? null : Kind;

    /// <summary>
    /// <para>IT – La teoria nella lingua di lavoro: se il template non la parla manda
    /// un'eccezione che dice dove c'è — il libreto non si compila alla cieca.</para>
    /// <para>EN – The theory in the working language: if the template does not speak it
    /// throws an exception that says where it is — the script is not compiled
    /// blind.</para>
    /// </summary>
    public TemplateTheory TheoryFor(string language)
    {
        // A null language looks up the empty key. The message lists the languages the template
        // does have, or none when Theory is missing or empty.
        if (Theory == null || !Theory.TryGetValue(language ?? string.Empty, out var hit))
        {
            throw new InvalidOperationException(MdExplorer.Features.Services.UiText.Say(
                $"Il template «{Title}» non ha la teoria in '{language}'" +
                (Theory?.Count > 0 ? ": c'è in " + string.Join(", ", Theory.Keys) + "." : "."),
                $"The template «{Title}» has no theory in '{language}'" +
                (Theory?.Count > 0 ? ": there is in " + string.Join(", ", Theory.Keys) + "." : ".")));
        }

        return hit;
    }

    /// <summary>
    /// The id is inserted unchanged, always with forward slashes: "abc" gives ".mde-template/abc/".
    /// </summary>
    public static string ZoneOf(string id) => $".mde-template/{id}/";

    /// <summary>
    /// Same zone plus the manifest name: "abc" gives ".mde-template/abc/mde-template.yml".
    /// </summary>
    public static string PathOf(string id) => $".mde-template/{id}/{FileName}";

    /// <summary>
    /// <para>IT – Il pezzo da prendere per una lingua: la struttura (sempre presente) o l'esempio
    /// (opzionale). Una lingua che il template non parla non è un ripiego silenzioso — si dice.</para>
    /// <para>EN – The piece to take for a language: the structure (always present) or the
    /// example (optional). A language the template does not speak is not a silent fallback —
    /// it is said.</para>
    /// </summary>
    public string BranchFor(string language, bool example)
    {
        // A missing language throws rather than falling back, unlike SlidesFor, and the message
        // lists the languages available.
        if (Languages == null || !Languages.TryGetValue(language ?? string.Empty, out var lang))
            throw new InvalidOperationException(MdExplorer.Features.Services.UiText.Say(
                $"Il template «{Title}» non c'è nella lingua '{language}': ci sono {string.Join(", ", Languages?.Keys ?? Enumerable.Empty<string>())}.",
                $"The template «{Title}» is not available in the language '{language}': there are {string.Join(", ", Languages?.Keys ?? Enumerable.Empty<string>())}."));

        // When only the structure is asked for, the example is not looked at.
        if (!example) return lang.Structure;

        // A whitespace-only example counts as absent.
        if (string.IsNullOrWhiteSpace(lang.Example))
            throw new InvalidOperationException(MdExplorer.Features.Services.UiText.Say(
                $"Il template «{Title}» non ha un esempio in '{language}': si può prendere solo la struttura.",
                $"The template «{Title}» has no example in '{language}': only the structure can be taken."));

        return lang.Example;
    }
}

public sealed class TemplateRequires
{
    public const string Fuseki = "fuseki";
    public const string Code = "code";

    /// <summary>
    /// <para>IT – Ciò che gli stampini possono chiedere (progetto enzimi, forma 2): Fuseki (il
    /// database a grafo) e Code (le mattonelle digitali).</para>
    /// <para>EN – What the moulds can ask for (project enzimi, form 2): Fuseki (the graph
    /// database) and Code (the digital tiles).</para>
    /// </summary>
    public static readonly IReadOnlyList<string> KnownFeatures = [Fuseki, Code];

    public string? Mde { get; set; }
    public List<string>? Templates { get; set; }

    /// <summary>
    /// <para>IT – Le feature chieste dagli stampini (enzimi, forma 2).</para>
    /// <para>EN – Features requested by the moulds (enzimi, form 2).</para>
    /// </summary>
    public List<string>? Features { get; set; }
}

/// <summary>
/// One entry of Languages: BranchFor returns Structure when no example is asked for, and Example
/// otherwise.
/// </summary>
public sealed class TemplateLanguage
{
    public string? Structure { get; set; }
    public string? Example { get; set; }
}

public sealed class TemplateProgram
{
    public string Path { get; set; }
    public List<string>? Languages { get; set; }
}

/// <summary>
/// <para>IT – La zona delle parti di città di un template-enzima (progetto enzimi, Decisione
/// D3).</para>
/// <para>EN – The zone of the city parts of an enzyme-template (project enzimi, Decision D3).</para>
/// </summary>
public sealed class TemplateAgentCity
{
    /// <summary>
    /// Each list may be null; every manifest helper above treats null as empty.
    /// </summary>
    public List<TemplateRole>? Roles { get; set; }
    public List<string>? Workflows { get; set; }
    public List<string>? Skills { get; set; }
}

/// <summary>
/// <para>IT – Una traduzione della teoria: di dove viene la diapositiva nel sorgente del
/// template. La copia vera — nel repo locale del libreto — la fa il passo di compilazione,
/// non i checkout (MDE_SCRITTORI.md Decisione 8).</para>
/// <para>EN – One translation of the theory: where the slide comes from in the template
/// source. The actual copy — into the local script repo — is done by the compile step, not
/// the checkouts (MDE_SCRITTORI.md Decision 8).</para>
/// </summary>
public sealed class TemplateTheory
{
    public string From { get; set; }

    /// <summary>
    /// <para>IT – Dove va la diapositiva copiata nel repo del libreto: con la compilazione dei
    /// libretti il nome è unico (<c>{Repo}_THE{n}_{Cliché}.html</c>), e dentro
    /// <see cref="From"/> resta com'è. <c>null</c> = sta dov'è (letto per percorso).</para>
    /// <para>EN – Where the copied slide goes in the script repo: with the compilation of the
    /// scripts the name is unique (<c>{Repo}_THE{n}_{Cliché}.html</c>), and
    /// <see cref="From"/> keeps it as is. <c>null</c> = it stays where it is (read by
    /// path).</para>
    /// </summary>
    public string? To { get; set; }
}

/// <summary>
/// <para>IT – Un seme che il prime porta nel progetto insieme al mold (Decisione 5 di
/// MDE_TEMPLATES.md): <c>from</c> è nel repo del template (provenienza), <c>to</c> è nel
/// progetto (destinazione). Sono stampi vivi — un percorso inesistente non è un gradino muto
/// ma contraddizione (Decisione 10 del Consiglio).</para>
/// <para>EN – A seed that prime brings into the project together with the mold (Decision 5 of
/// MDE_TEMPLATES.md): <c>from</c> is in the template repo (origin), <c>to</c> is in the
/// project (destination). They are living moulds — a missing path is not a mute step but a
/// contradiction (Decision 10 of the Council).</para>
/// </summary>
public sealed class TemplateSeed
{
    public string From { get; set; }
    public string To { get; set; }
}

/// <summary>
/// <para>IT – La voce dei ruoli del manifesto: il nome usato nel suggerimento (da validare),
/// la descrizione di che cosa fa quel soggetto in questa metodologia e, quando ci sono, gli
/// <c>agents</c> per il ruolo.</para>
/// <para>EN – The roles entry of the manifest: the name used in the suggestion (to be
/// validated), the description of what that subject does in this methodology and, when
/// there are any, the <c>agents</c> for the role.</para>
/// </summary>
public sealed class TemplateRole
{
    public string Role { get; set; }
    public string? Description { get; set; }
    public List<string>? Agents { get; set; }
}
