using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>
/// Errore restituito da Codex (risposta con il campo <c>error</c>).
/// </summary>
public sealed class CodexRpcException : Exception
{
    /// <summary>Codice numerico dell'errore JSON-RPC.</summary>
    public int Code { get; }

    /// <summary>
    /// The message is localized through UiText, so callers that need to branch on the failure
    /// should read Code, not the text.
    /// </summary>
    public CodexRpcException(int code, string message)
        : base(UiText.Say($"Codex ha risposto con un errore ({code}): {message}", $"Codex answered with an error ({code}): {message}"))
    {
        Code = code;
    }
}

/// <summary>
/// Un pezzetto del turno: testo, pensiero o attrezzo, in arrivo mentre Codex lavora.
/// </summary>
public readonly struct CodexChunk
{
    public const string KindMessage = "message";
    public const string KindThinking = "thinking";
    public const string KindTool = "tool";

    public string Kind { get; }
    public string Text { get; }

    /// <summary>Testo da conservare nel diario della chat. Con il costruttore
    /// breve c'è solo per gli attrezzi (kind "tool"), dove coincide col testo.</summary>
    public string Diary { get; }

    /// <summary>Riga strutturata di un attrezzo; null quando non è stata fornita.</summary>
    public MdExplorer.Features.Services.AI.ChatHistory.ChatToolRecord Record { get; }

    /// <summary>
    /// Record is always null from this constructor. Message and thinking chunks get a null Diary,
    /// so only tool text reaches the diary.
    /// </summary>
    public CodexChunk(string kind, string text)
    {
        Kind = kind;
        Text = text;
        Diary = kind == KindTool ? text : null;
    }

    /// <summary>
    /// Diary is taken as given for any kind, so a message chunk built here can carry diary text.
    /// </summary>
    public CodexChunk(string kind, string text, string? diary,
        MdExplorer.Features.Services.AI.ChatHistory.ChatToolRecord record)
    {
        Kind = kind;
        Text = text;
        Diary = diary;
        Record = record;
    }
}

/// <summary>
/// Consumo e stato a fine turno: il conteggio dei token dice quanto
/// contesto il turno ha occupato, stato e durata dicono come è finito.
/// </summary>
public sealed class CodexTurnUsage
{
    /// <summary>Id del modello che ha servito il turno.</summary>
    public string Model { get; init; }

    /// <summary>Token in ingresso del turno, cache inclusa.</summary>
    public long? InputTokens { get; init; }

    /// <summary>Quanta parte del contesto proviene dalla cache.</summary>
    public long? CachedInputTokens { get; init; }

    /// <summary>Token prodotti in uscita.</summary>
    public long? OutputTokens { get; init; }

    /// <summary>Token di ragionamento.</summary>
    public long? ReasoningTokens { get; init; }

    /// <summary>Somma totale del turno.</summary>
    public long? TotalTokens { get; init; }

    /// <summary>Totale cumulativo del thread dall'inizio.</summary>
    public long? ThreadTotalTokens { get; init; }

    /// <summary>Ampiezza della finestra di contesto del modello.</summary>
    public long? ContextWindow { get; init; }

    /// <summary>Durata totale del turno.</summary>
    public long? DurationMs { get; init; }

    /// <summary>Come si è concluso il turno.</summary>
    public string Status { get; init; }
}

/// <summary>
/// Stato dei limiti dell'abbonamento, con una finestra breve
/// (<c>primary</c>) e una lunga (<c>secondary</c>).
/// </summary>
public sealed class CodexRateLimit
{
    /// <summary>Piano di abbonamento cui si applicano i limiti.</summary>
    public string PlanType { get; init; }

    /// <summary>Finestra breve: percentuale già consumata.</summary>
    public double? PrimaryUsedPercent { get; init; }

    /// <summary>Durata della finestra breve in minuti.</summary>
    public long? PrimaryWindowMinutes { get; init; }

    /// <summary>Istante di riapertura della finestra breve.</summary>
    public DateTimeOffset? PrimaryResetsAt { get; init; }

    /// <summary>Finestra lunga: percentuale già consumata.</summary>
    public double? SecondaryUsedPercent { get; init; }

    /// <summary>Durata della finestra lunga in minuti.</summary>
    public long? SecondaryWindowMinutes { get; init; }

    /// <summary>Istante di riapertura della finestra lunga.</summary>
    public DateTimeOffset? SecondaryResetsAt { get; init; }

    /// <summary>Per quale finestra scatta il limite.</summary>
    public string ReachedType { get; init; }
}

/// <summary>
/// Richiesta di approvazione di un'azione potenzialmente distruttiva: Codex
/// aspetta la risposta prima di procedere.
/// </summary>
public sealed class CodexApprovalRequest
{
    /// <summary>Comando da eseguire.</summary>
    public const string KindCommand = "command";

    /// <summary>Modifica a file.</summary>
    public const string KindFileChange = "fileChange";

    /// <summary>
    /// Holds KindCommand or KindFileChange. Paths defaults to an empty array, so it can be
    /// enumerated without a null check.
    /// </summary>
    public string Kind { get; init; }

    /// <summary>Comando proposto (solo per <see cref="KindCommand"/>).</summary>
    public string Command { get; init; }

    /// <summary>Cartella di lavoro del comando.</summary>
    public string Cwd { get; init; }

    /// <summary>File toccati.</summary>
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
}

/// <summary>Risposta a una <see cref="CodexApprovalRequest"/>.</summary>
public sealed class CodexApprovalDecision
{
    /// <summary>true = autorizzata, false = rifiutata.</summary>
    public bool Accept { get; init; }

    /// <summary>Motivo del rifiuto (null se autorizzata).</summary>
    public string Reason { get; init; }

    /// <summary>Autorizzata.</summary>
    public static readonly CodexApprovalDecision Yes = new() { Accept = true };

    /// <summary>Rifiutata con motivo.</summary>
    public static CodexApprovalDecision No(string reason) => new() { Accept = false, Reason = reason };
}

/// <summary>
/// Un server MCP che Codex carica per i turni di MarkAgent. Il nome diventa
/// <c>mcp_servers.&lt;nome&gt;</c> nella configurazione del processo.
/// </summary>
public sealed class CodexMcpServer
{
    /// <summary>
    /// Name is the key under mcp_servers. BuildConfig also uses it to decide which personal servers
    /// stay on. Matching is ordinal, so names that differ only in case are different servers.
    /// </summary>
    public string Name { get; init; }
    public string Command { get; init; }
    public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();

    /// <summary>Variabili passate al processo del server.</summary>
    public IReadOnlyDictionary<string, string> Env { get; init; }

    /// <summary>Strumenti del server da mantenere disattivati.</summary>
    public IReadOnlyList<string> DisabledTools { get; init; }
}

/// <summary>
/// Come parte una sessione <c>codex app-server</c>: feature, sandbox, server
/// MCP e profilo filesystem che compongono la configurazione del processo.
/// </summary>
public sealed class CodexSessionOptions
{
    /// <summary>
    /// Shared instance with the defaults: workspace-write sandbox, shell on, web search off, no
    /// approval callback and no MCP servers.
    /// </summary>
    public static readonly CodexSessionOptions Default = new();

    /// <summary>Feature sempre disattivate in una sessione.</summary>
    public static readonly IReadOnlyList<string> AlwaysDisabledFeatures =
        ["apps", "browser_use", "computer_use", "image_generation"];

    /// <summary>Variabili d'ambiente inoltrate a ogni server MCP.</summary>
    public static readonly IReadOnlyList<string> McpForwardedVariables =
    [
        "DOTNET_ROOT", "DOTNET_ROOT_X64", "PATH",
        "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME",
        "USERPROFILE", "APPDATA", "LOCALAPPDATA",
        "MDEXPLORER_PORT"
    ];

    /// <summary>
    /// Chi decide sulle richieste di approvazione; null = nessuna approvazione
    /// richiesta (politica "never").
    /// </summary>
    public Func<CodexApprovalRequest, CodexApprovalDecision> Approve { get; init; }

    /// <summary>Ricerca web: "live" se attiva, "disabled" altrimenti.</summary>
    public bool WebSearch { get; init; }

    /// <summary>
    /// Comandi shell di Codex; false disattiva la feature <c>shell_tool</c>.
    /// </summary>
    public bool Shell { get; init; } = true;

    /// <summary>Sandbox della shell di Codex — WorkspaceWrite o ReadOnly. Ogni
    /// altro valore fa lanciare <see cref="SandboxId"/>.</summary>
    public CodexSandbox Sandbox { get; init; } = CodexSandbox.WorkspaceWrite;
    /// <summary>Server MCP caricati dal processo.</summary>
    public IReadOnlyList<CodexMcpServer> McpServers { get; init; } = Array.Empty<CodexMcpServer>();

    /// <summary>
    /// Cartelle scrivibili in aggiunta al progetto. Diventa
    /// sandbox_workspace_write.writable_roots nella configurazione del turno.
    /// </summary>
    public IReadOnlyList<string> WritableRoots { get; init; }

    /// <summary>
    /// Profilo filesystem nativo di Codex: percorso → "read" | "write" | "deny".
    /// Un percorso relativo va sotto :workspace_roots, uno assoluto direttamente
    /// nel filesystem del profilo.
    /// </summary>
    public IReadOnlyDictionary<string, string> FileSystemProfile { get; init; }

    /// <summary>Thread da riprendere.</summary>
    public string ResumeThreadId { get; init; }

    /// <summary>
    /// Ambiente da sovrapporre a quello ereditato dal processo figlio.
    /// </summary>
    public IReadOnlyDictionary<string, string> Environment { get; init; }

    /// <summary>
    /// Identità delle approvazioni della sessione.
    /// </summary>
    public string ProfileKey { get; init; }

    /// <summary>
    /// Identità dei gruppi di server MCP offerti.
    /// </summary>
    public string McpGroups { get; init; }

    /// <summary>
    /// Identità delle radici oltre il workspace.
    /// </summary>
    public string ExtraRootsKey { get; init; }

    /// <summary>Nome del profilo di MarkAgent dentro la configurazione del processo.</summary>
    public const string ProfileName = "mdexplorer-session";

    /// <summary>
    /// Only the two sandbox values have an id. Reading this with any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public string SandboxId => Sandbox switch
    {
        CodexSandbox.ReadOnly => "read-only",
        CodexSandbox.WorkspaceWrite => "workspace-write",
        _ => throw new ArgumentOutOfRangeException(nameof(Sandbox), Sandbox, null)
    };

    /// <summary>
    /// The policy depends only on whether Approve is set: "untrusted" with a callback, "never"
    /// without one.
    /// </summary>
    public string ApprovalPolicyId => Approve != null ? "untrusted" : "never";

    /// <summary>
    /// La configurazione di questa sessione.
    ///
    /// <i>personalMcpServers</i> sono i server MCP dichiarati nella configurazione personale
    /// dell'utente: quelli che non sono della sessione vengono spenti.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject BuildConfig(IEnumerable<string> personalMcpServers)
    {
        // Features are only ever switched off here. None is set to true.
        var features = new System.Text.Json.Nodes.JsonObject();
        foreach (var name in AlwaysDisabledFeatures)
            features[name] = false;
        // shell_tool is written only when Shell is false, so an enabled shell adds no key.
        if (!Shell)
            features["shell_tool"] = false;

        var mcpServers = new System.Text.Json.Nodes.JsonObject();
        // Duplicate names collapse in the set. A null personalMcpServers is treated as empty, so
        // nothing gets disabled.
        var ours = new HashSet<string>(McpServers.Select(s => s.Name), StringComparer.Ordinal);

        // I server di sessione restano accesi; gli altri dichiarati nella
        // configurazione personale dell'utente vengono spenti a uno a uno.
        foreach (var name in (personalMcpServers ?? []).Where(n => !ours.Contains(n)))
            mcpServers[name] = new System.Text.Json.Nodes.JsonObject { ["enabled"] = false };

        // Session servers are written after the disabling loop. If Name repeats in McpServers, the
        // later entry overwrites the earlier one.
        foreach (var server in McpServers)
        {
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["command"] = server.Command,
                ["args"] = new System.Text.Json.Nodes.JsonArray(
                    server.Args.Select(a => (System.Text.Json.Nodes.JsonNode)a).ToArray()),

                // Variabili dell'ambiente inoltrate al processo del server.
                ["env_vars"] = new System.Text.Json.Nodes.JsonArray(
                    McpForwardedVariables.Select(v => (System.Text.Json.Nodes.JsonNode)v).ToArray()),
                ["default_tools_approval_mode"] = "approve"
            };

            // An empty Env adds no "env" key, the same as null.
            if (server.Env != null && server.Env.Count > 0)
            {
                var env = new System.Text.Json.Nodes.JsonObject();
                foreach (var (name, value) in server.Env)
                    env[name] = value;
                entry["env"] = env;
            }

            // A null or empty DisabledTools leaves "disabled_tools" out.
            if (server.DisabledTools != null && server.DisabledTools.Count > 0)
            {
                entry["disabled_tools"] = new System.Text.Json.Nodes.JsonArray(
                    server.DisabledTools
                        .Select(t => (System.Text.Json.Nodes.JsonNode)t)
                        .ToArray());
            }

            mcpServers[server.Name] = entry;
        }

        var config = new System.Text.Json.Nodes.JsonObject
        {
            ["features"] = features,
            ["web_search"] = WebSearch ? "live" : "disabled",
            ["mcp_servers"] = mcpServers
        };

        // Any non-null profile, even an empty one, switches to the named permissions profile. Only
        // null leaves it out.
        if (FileSystemProfile != null)
        {
            var workspaceFs = new System.Text.Json.Nodes.JsonObject();
            var absoluteFs = new System.Text.Json.Nodes.JsonObject
            {
                [":workspace_roots"] = workspaceFs
            };

            // Access strings are compared exactly and case-sensitively, so "Read" throws. The
            // exception ends the build and no config is returned.
            foreach (var (path, access) in FileSystemProfile)
            {
                // Sono ammessi solo read, write e deny.
                if (access != "read" && access != "write" && access != "deny")
                    throw new ArgumentException(
                        $"Permesso '{access}' non valido per '{path}': read, write o deny.");

                // Example: {"docs": "write", "/srv/shared": "deny"} gives filesystem
                // {":workspace_roots": {"docs": "write"}, "/srv/shared": "deny"}.
                // Path.IsPathRooted decides by the rules of the running OS.
                if (Path.IsPathRooted(path))
                    absoluteFs[path] = access;
                else
                    workspaceFs[path] = access;
            }

            // default_permissions and the key under permissions both come from ProfileName, so
            // they always match.
            config["default_permissions"] = ProfileName;
            config["permissions"] = new System.Text.Json.Nodes.JsonObject
            {
                [ProfileName] = new System.Text.Json.Nodes.JsonObject
                {
                    ["extends"] = ":workspace",
                    ["filesystem"] = absoluteFs
                }
            };
        }

        // Senza profilo filesystem, le cartelle scrivibili aggiuntive passano
        // per sandbox_workspace_write.writable_roots.
        if (FileSystemProfile == null && Sandbox == CodexSandbox.WorkspaceWrite && WritableRoots is { Count: > 0 })
        {
            // WritableRoots is ignored when a filesystem profile is set or the sandbox is
            // ReadOnly. An empty list adds nothing.
            config["sandbox_workspace_write"] = new System.Text.Json.Nodes.JsonObject
            {
                ["writable_roots"] = new System.Text.Json.Nodes.JsonArray(
                    WritableRoots.Select(r => (System.Text.Json.Nodes.JsonNode)r).ToArray())
            };
        }

        return config;
    }

    /// <summary>
    /// Copies every setting and replaces only ResumeThreadId. A property added to this class must
    /// also be copied here, or a resumed session loses it.
    /// </summary>
    public CodexSessionOptions WithResume(string threadId)
        => new()
        {
            Sandbox = Sandbox,
            Approve = Approve,
            McpServers = McpServers,
            WebSearch = WebSearch,
            Shell = Shell,
            WritableRoots = WritableRoots,
            FileSystemProfile = FileSystemProfile,
            ResumeThreadId = threadId,
            Environment = Environment,
            ProfileKey = ProfileKey,
            McpGroups = McpGroups,
            ExtraRootsKey = ExtraRootsKey
        };
}
