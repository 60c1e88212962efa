namespace MdExplorer.Services.AgentRun;

using MdExplorer.Abstractions.DB;
using MdExplorer.Features.Agents;
using MdExplorer.Features.Commands;
using MdExplorer.Features.Diagrams;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI;
using MdExplorer.Features.Services.AI.Codex;
using MdExplorer.Service;
using MdExplorer.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// I turni degli agenti con <b>Codex App Server</b>: una sessione
/// <c>CodexSession</c> per turno — copre anche la sospensione (il <c>ct</c> del turno) — collegata al
/// server MCP di <b>questo</b> progetto (costruito come nella chat, con i gruppi di strumenti), approvazione
/// <b>per-turno filtrata dalla scheda</b>: il lavoro non dichiarato risponde <c>No</c> e la shell non copia
/// file remoti.
/// </summary>
public sealed class CodexTurnRunner
{
   private readonly IServiceScopeFactory _scopeFactory;
   private readonly ILoggerFactory _loggerFactory;

   public CodexTurnRunner(IServiceScopeFactory scopeFactory,
       ILoggerFactory loggerFactory)
   {
      _scopeFactory = scopeFactory;
      _loggerFactory = loggerFactory;
   }

   /// <summary>L'approvazione per-turno: indagini e «promozioni» passano, lavoro non dichiarato no.</summary>
   public static System.Func<CodexApprovalRequest, CodexApprovalDecision> ApproveFor(AgentTurnRequest request)
   {
      // A null request or null DeclaredTools is passed through as it is, and the result is treated
      // as a set of native tool names to refuse.
      var off = AgentToolCatalog.NativeToolsToDeny(request?.DeclaredTools);
      var noShell = off.Contains("shell");
      var noWrite = off.Contains("write");
      return approval =>
      {
         // A command approval is checked against the card first, then against the remote-copy
         // rule. A command that passes both falls through to the final Yes.
         if (approval.Kind == "command")
         {
            if (noShell)
               return CodexApprovalDecision.No(UiText.Say("la scheda dell'agente non dichiara la shell (tools: shell)", "the agent's card does not declare the shell (tools: shell)"));
            if (RemoteCopyShellRules.IsRemoteCopy(approval.Command))
               return CodexApprovalDecision.No(UiText.Say("ssh/scp/sftp/rsync non si usano: i file delle radici remote passano dagli strumenti remote_* di MdExplorer", "ssh/scp/sftp/rsync are not used: files of remote roots go through MdExplorer's remote_* tools"));
         }
         // File changes are refused only when the card leaves out write. Every other approval kind
         // reaches the final Yes.
         if (approval.Kind == "fileChange" && noWrite)
            return CodexApprovalDecision.No(UiText.Say("la scheda dell'agente non dichiara la scrittura (tools: write)", "the agent's card does not declare writing (tools: write)"));
         return CodexApprovalDecision.Yes; // (G): accesso pieno al computer — niente blocco applicativo oltre alla scheda
      };
   }

   /// <summary>Le opzioni della sessione dell'agente: accesso pieno, approvazione dalla scheda, il server MCP
   /// del progetto, web_search attivo e l'env della richiesta.</summary>
   public static CodexSessionOptions AgentOptions(CodexMcpServer mdexplorer, AgentTurnRequest request) =>
      new CodexSessionOptions
      {
         // FULL ACCESS: SISTEMA della card, niente recinto né MCP-scoping. L'approvazione resta per-turno
         // dalla scheda (ApproveFor).
         Sandbox = CodexSandbox.FullAccess,
         Approve = ApproveFor(request),
         McpServers = new[] { mdexplorer },
         WebSearch = true,
         Environment = request.Environment,
         // profilo pagata-a-token: il key aggiunge, nell'owner, l'escape della config.toml personale
         ProfileKey = "agent"
      };

   public async Task<AgentTurnResult> RunTurnAsync(AgentTurnRequest request, CancellationToken ct)
   {
      string? model;
      CodexMcpServer? mdexplorer;
      // The scope only lends settings for building the server and is disposed before the session
      // starts.
      using (var scope = _scopeFactory.CreateScope())
      {
         var gruppi = ProjectsManager.McpGroupsArgument(
            scope.ServiceProvider.GetService<IUserSettingsDB>(), request.ProjectPath);
         var groups = McpToolGroupsSettings.WithAgents(gruppi); // + mcp_agents: gli agenti collaborano di default
         mdexplorer = CodexChat.MdExplorerServer(groups, request.Environment ?? new System.Collections.Generic.Dictionary<string, string>(),
            null);
      }

      // The turn fails before any session is created, so nothing needs to be disposed.
      if (mdexplorer is null)
         return AgentTurnResult.Failed(AgentTurnOutcome.Error,
            UiText.Say($"Agente '{request.AgentName}': il server MCP di MdExplorer non si trova, e senza gli strumenti della città un agente non può lavorare. Controlla l'installazione di MdExplorer (cartella mcp).",
               $"Agent '{request.AgentName}': MdExplorer's MCP server cannot be found, and without the city's tools an agent cannot work. Check the MdExplorer installation (mcp folder)."));

      // A blank or whitespace model becomes null, and the session then runs on Codex's default
      // model.
      model = string.IsNullOrWhiteSpace(request.RequestedModel) ? null : request.RequestedModel; // richiesto (Surface/Persona) o predefinito di Codex
      var session = new CodexSession(_loggerFactory.CreateLogger<CodexSession>(),
         request.WorkingDirectory ?? request.ProjectPath, model, AgentOptions(mdexplorer, request));
      // l'output visibile = SOLO i messaggi dell'agente
      var esito = new System.Text.StringBuilder();
      // The session is disposed on every exit path: normal completion, the early return from the
      // catch, and a rethrown cancellation.
      await using (session.ConfigureAwait(false))
      {
         // lo spazio di lavoro dell'AGENTE prevale sul cwd (plan/agent = project = cwd; audit = worktree sovrascritto)
         using (var scope = _scopeFactory.CreateScope())
         {
            // The diagram verifier is optional. If no PlantumlServer is registered, the session
            // runs without one.
            var plantum = scope.ServiceProvider.GetService<PlantumlServer>();
            if (plantum is not null)
               session.DiagramVerifier = new PlantumlBlockVerifier(plantum.CheckAsync); // gate-plantuml: render del motore vivo
         }
         try
         {
            await session.StartAsync(ct).ConfigureAwait(false);
            await foreach (var chunk in session.PromptAsync(request.ComposedPrompt, ct).ConfigureAwait(false))
            {
               // Only message chunks go into the returned output. Tool and other chunks reach the
               // caller only through OnEvent.
               if (chunk.Kind == "message")
                  esito.Append(chunk.Text);
               // la riga del diario come strato vivo: acquisizione solo di quelle riconosciute (rollout)
               var evento = AgentToolPhrase.EventOf(chunk.Record, request.WorkingDirectory);
               // testo PER L'ANTEPRIMA: un messaggio Codex lo è (agent_message); per i tool è l'azione dal
               // diario, MAI la chiamata grezza/JSON; per gli altri tipi nessun testo. Vale anche senza evento
               var testo = chunk.Kind == "tool" ? chunk.Diary : chunk.Text;
               // Chunks with neither a recognised event nor any text are not forwarded. A chunk
               // without an event is still sent as a plain kind/text event.
               if (evento is not null || !string.IsNullOrEmpty(testo))
               {
                  // Callback exceptions are swallowed so that a failing preview listener cannot
                  // abort the turn.
                  try { request.OnEvent?.Invoke(evento ?? new AgentTurnEvent(chunk.Kind, testo)); } catch { }
               }
            }
         }
         catch (OperationCanceledException) when (ct.IsCancellationRequested)
         {
            throw; // interruzione dello Strato 2: l'ExecutionRunner interpreta il segnale come sempre
         }
         catch (Exception ex)
         {
            // Any other failure becomes an Error result and keeps the messages collected so far.
            // This includes an OperationCanceledException that was not caused by ct.
            return AgentTurnResult.Failed(AgentTurnOutcome.Error, $"Codex ({model ?? session.EffectiveModel ?? "predefinito"}): {ex.Message}", esito.ToString());
         }
      }

      // A null LastTurnUsage counts as a completed turn.
      return session.LastTurnUsage?.Status == "interrupted" // stop dall'utente
         ? AgentTurnResult.Failed(AgentTurnOutcome.Interrupted, UiText.Say($"Agente '{request.AgentName}': Codex ha interrotto il turno.", $"Agent '{request.AgentName}': Codex interrupted the turn."), esito.ToString())
         : AgentTurnResult.Completed(esito.ToString());
   }
}

/// <summary>
/// Merge gate automatico del deliverable <c>agent_ref</c>: lo ammette sempre, senza controllo documentale.
/// </summary>
public sealed class AutoApproveMergeGate : IDeliverableMergeGate
{
   private readonly ILogger<AutoApproveMergeGate> _logger;

   public AutoApproveMergeGate(ILogger<AutoApproveMergeGate> logger)
   {
      _logger = logger;
   }

   public Task<bool> ShouldMergeAsync(string projectPath, string agentName, string branch, CancellationToken ct = default)
   {
      _logger.LogDebug("[MergeGate] auto-approvo il deliverable '{Branch}' di '{Agent}' (doc-CI assente).", branch, agentName);
      // Always true. The arguments are only logged and ct is never observed.
      return Task.FromResult(true);
   }
}
