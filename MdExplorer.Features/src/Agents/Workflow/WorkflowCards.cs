using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MdExplorer.Features.Yaml;
using MdExplorer.Features.Yaml.Models;
using static MdExplorer.Features.Services.UiText;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// <para>
/// Le <b>schede</b> degli agenti del giro: la scheda dice quali richieste un
/// agente accetta e senza quali parti non sa lavorare. È la cura contro il
/// vizio di far ripartire un agente inattivo "perché lavori" e di mandarli
/// entrambi sullo stesso turno quando <i>identifier</i> cerca il giro.
/// </para>
/// <para>
/// Il <b>giro</b> non rilegge le schede dal progetto a metà corsa: le prende
/// una volta, all'avvio, e le tiene col giro. Se il progetto le cambia mentre
/// il giro gira, vale come l'avvio — e nella pagina il giro lo si ferma prima.
/// </para>
/// </summary>
public class WorkflowCardSet
{
    /// <summary>Le schede che presiedono alla fase in corso, per nome dell'agente.</summary>
    public Dictionary<string, WorkflowCard> Agents { get; set; } =
        new Dictionary<string, WorkflowCard>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gli agenti senza scheda utilizzabile, col motivo.</summary>
    public Dictionary<string, string> Problems { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>La serie delle schede, da salvare col giro per riprenderlo tale qual era.</summary>
    public string ToJson()
        => JsonSerializer.Serialize(this, Json);

    /// <summary>Le opzioni con cui le schede si salvano col giro e si rileggono.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>L'inverso di <see cref="ToJson"/>: le schede quali erano al momento della pausa.</summary>
    public static WorkflowCardSet FromJson(string json)
    {
        // The JSON text "null" gives no object and is reported as empty cards.
        var raw = JsonSerializer.Deserialize<WorkflowCardSet>(json, Json)
                  ?? throw new InvalidOperationException(Say("le schede salvate nel giro sono vuote.",
                                                            "the cards saved in the round are empty."));
        // The dictionaries are rebuilt because deserialization does not keep the case-insensitive
        // comparer. Missing maps become empty ones.
        return new WorkflowCardSet
        {
            Agents = new Dictionary<string, WorkflowCard>(
                raw.Agents ?? new Dictionary<string, WorkflowCard>(), StringComparer.OrdinalIgnoreCase),
            Problems = new Dictionary<string, string>(
                raw.Problems ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        };
    }

    public static WorkflowCardSet Load(string projectRoot, IEnumerable<string> agents)
        => Load(ProjectFiles.Disk(projectRoot), agents);

    /// <summary>
    /// Le schede del giro, dove stanno i suoi file — il disco o un commit del progetto.
    /// </summary>
    public static WorkflowCardSet Load(ProjectFiles files, IEnumerable<string> agents)
    {
        var result = new WorkflowCardSet();
        var parser = new YamlAgentCardParser();
        // Blank names are dropped. Names differing only in case are loaded once, keyed by the
        // first spelling.
        foreach (var agent in agents.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each agent ends up in exactly one of Agents or Problems.
            var path = FindCard(files, agent, out var problem);
            if (path == null) { result.Problems[agent] = problem; continue; }

            var parsed = parser.GetDescriptor(files.ReadText(path));
            if (!parsed.IsValid || parsed.Card == null)
            {
                result.Problems[agent] = Say($"la scheda '{path}' non si legge: {parsed.RegistrationError ?? "manca il blocco a2a:"}",
                                             $"the card '{path}' cannot be read: {parsed.RegistrationError ?? "the a2a: block is missing"}");
                continue;
            }
            // A card found under this agent's file name but declaring another name is rejected,
            // case aside.
            if (!string.Equals(parsed.Card.Name, agent, StringComparison.OrdinalIgnoreCase))
            {
                result.Problems[agent] = Say($"la scheda '{path}' si chiama '{parsed.Card.Name}', non '{agent}'.",
                                             $"the card '{path}' is named '{parsed.Card.Name}', not '{agent}'.");
                continue;
            }
            result.Agents[agent] = new WorkflowCard
            {
                Path = path,
                Skills = parsed.Card.Skills?.ToList() ?? new List<AgentCardSkill>(),
                Replies = parsed.Card.Replies?.ToList() ?? new List<AgentCardReply>(),
                Prompt = parsed.Prompt
            };
        }
        return result;
    }

    /// <summary>
    /// La scheda di un agente, cercata nel progetto come sta sul disco.
    /// </summary>
    public static string FindCard(string projectRoot, string agent, out string problem)
        => FindCard(ProjectFiles.Disk(projectRoot), agent, out problem);

    /// <summary>
    /// Cuce il percorso stabile: <c>&lt;agente&gt;.agent.md</c> dove il progetto
    /// tiene le schede (hanno sempre quel suffisso). <b>Dove non sta, si cerca</b>
    /// — <c>code_round.cs</c> e <c>Apps/MdExplorer/.github/</c> stanno fuori
    /// della convenzione ma hanno la loro scheda. Due copie omonime sono un
    /// errore: tra le due non posso scegliere io.
    /// </summary>
    public static string FindCard(ProjectFiles files, string agent, out string problem)
    {
        problem = null;
        // For a commit the root always exists. On disk a missing folder is reported, not thrown.
        if (!files.DirectoryExists(""))
        { problem = Say($"la cartella del progetto '{files.Where}' non esiste.",
                        $"the project folder '{files.Where}' does not exist."); return null; }
        var name = agent + ".agent.md";
        // The conventional place wins even if copies exist elsewhere. The search runs only when it
        // is empty.
        if (files.FileExists(".github/agents/" + name)) return ".github/agents/" + name;
        // Asking for two is enough to tell one card from many. The skip names apply to folders at
        // any depth.
        var hits = files.FindByName(name, new[] { ".git", ".worktrees", "node_modules", ".md" }, 2);
        if (hits.Count == 1) return hits[0];
        // Two or more copies are ambiguous: none is picked.
        problem = hits.Count == 0
            ? Say($"nel progetto non c'è la scheda '{name}'.", $"the project has no card '{name}'.")
            : Say($"nel progetto ci sono più schede '{name}': ne serve una sola.",
                  $"the project has more than one card '{name}': only one is allowed.");
        return null;
    }
}

/// <summary>Una scheda agente come il giro la usa: solo ciò che decide il lavoro.</summary>
public class WorkflowCard
{
    public string Path { get; set; }
    public List<AgentCardSkill> Skills { get; set; } = new List<AgentCardSkill>();
    public List<AgentCardReply> Replies { get; set; } = new List<AgentCardReply>();
    public string Prompt { get; set; }

    /// <summary>
    /// Skill ids must match exactly, while reply ids ignore case. On duplicate ids the first in the
    /// list wins.
    /// </summary>
    public AgentCardSkill Skill(string id)
        => Skills.FirstOrDefault(s => s.Id == id);

    public AgentCardReply Reply(string id)
        => Replies.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
}
