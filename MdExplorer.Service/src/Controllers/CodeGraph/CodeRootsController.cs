/*
 * HTTP API over a project's external code roots, addressed by @alias/path. Each project action
 * first goes through Guarded, which checks that projectPath is an existing folder. It then passes
 * the work to the root, file, change and review services and turns the result into anonymous JSON
 * objects. The same wrapper maps the expected exceptions to 400 responses, and maps a required
 * upload consent to 409. Server-level actions have no project, so they use GuardedRemote instead.
 * File operations resolve the @alias path to a local or remote root, and run directly or through
 * the change gate when Review is set.
 */
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.Service;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Services.RemoteFolders;
using MdExplorer.Services.RootChanges;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

/// <summary>Le radici di codice esterne di un progetto (@alias/path): collegamento, risoluzione,
/// promemoria, contesti di programma, codifiche, operazioni sui file e revisione delle modifiche.</summary>
[ApiController]
[Route("api/coderoots")]
public class CodeRootsController : ControllerBase
{
    /// <summary>
    /// Holds per-project root state: listing, linking, the path resolver, reminders, encodings,
    /// program folders and changed files.
    /// </summary>
    private readonly ICodeRootService _roots;
    /// <summary>
    /// Lists and operates on files of remote roots; its static OperateLocal does the same for local
    /// roots.
    /// </summary>
    private readonly RemoteCodeRootFiles _remoteFiles;
    private readonly IRemoteSessions _sessions;
    private readonly IRemoteServerSettings _servers;
    /// <summary>
    /// Files routes an operation through this gate when Review is set, handing it a delegate that
    /// performs the real local or remote operation.
    /// </summary>
    private readonly RootChangeGate _changes;
    private readonly RootChangeReview _review;

    public CodeRootsController(ICodeRootService roots, RemoteCodeRootFiles remoteFiles,
                               IRemoteSessions sessions, IRemoteServerSettings servers,
                               RootChangeGate changes, RootChangeReview review)
    {
        _roots = roots;
        _remoteFiles = remoteFiles;
        _sessions = sessions;
        _servers = servers;
        _changes = changes;
        _review = review;
    }

    /// <summary>Le modifiche in revisione delle radici del progetto.</summary>
    [HttpGet("review")]
    public Task<IActionResult> Review([FromQuery] string projectPath, CancellationToken ct)
        => Guarded(async () => Ok(await _review.ListAsync(projectPath, ct)), projectPath);

    /// <summary>Il dettaglio delle modifiche di un file di una radice.</summary>
    [HttpGet("review/file")]
    public Task<IActionResult> ReviewFile([FromQuery] string projectPath, [FromQuery] string alias,
                                          [FromQuery] string path, CancellationToken ct)
        => Guarded(async () => Ok(await _review.DetailAsync(projectPath, alias, path, ct)), projectPath);

    /// <summary>Trattiene una modifica.</summary>
    [HttpPost("review/keep")]
    public Task<IActionResult> ReviewKeep([FromBody] ReviewRequest? request, CancellationToken ct)
        => Guarded(async () =>
        {
            // A null request reaches Guarded with a null projectPath and gets a 400 before this
            // lambda runs, so request is non-null here.
            await _review.KeepAsync(request!.ProjectPath, request.Alias, request.Path, request.Hunk, request.Hash, ct);
            return Ok(new { kept = true });
        }, request?.ProjectPath);

    /// <summary>Annulla una modifica.</summary>
    [HttpPost("review/undo")]
    public Task<IActionResult> ReviewUndo([FromBody] ReviewRequest? request, CancellationToken ct)
        => Guarded(async () =>
        {
            // Takes the same arguments as ReviewKeep, so a client addresses a change the same way
            // whether it keeps or undoes it.
            await _review.UndoAsync(request!.ProjectPath, request.Alias, request.Path, request.Hunk, request.Hash, ct);
            return Ok(new { undone = true });
        }, request?.ProjectPath);

    /// <summary>Tiene tutte le modifiche.</summary>
    [HttpPost("review/keep-all")]
    public Task<IActionResult> ReviewKeepAll([FromBody] ReviewRequest? request, CancellationToken ct)
        => Guarded(async () => Ok(new { problems = await _review.AllAsync(request!.ProjectPath, true, ct) }), request?.ProjectPath);

    /// <summary>Annulla tutte le modifiche.</summary>
    [HttpPost("review/undo-all")]
    public Task<IActionResult> ReviewUndoAll([FromBody] ReviewRequest? request, CancellationToken ct)
        => Guarded(async () => Ok(new { problems = await _review.AllAsync(request!.ProjectPath, false, ct) }), request?.ProjectPath);

    /// <summary>Le root del progetto con tutto lo stato — collegamento, avvisi rilevati, programmi.</summary>
    [HttpGet]
    public Task<IActionResult> List([FromQuery] string projectPath, CancellationToken ct)
        => Guarded(async () => Ok((await _roots.ListAsync(projectPath, ct)).Select(View)), projectPath);

    /// <summary>Collega una root e accende il gruppo MCP dei tool remoti.</summary>
    [HttpPost("link")]
    public Task<IActionResult> Link([FromBody] LinkRequest? request, CancellationToken ct)
        => Guarded(async () =>
        {
            // If LinkAsync throws, Guarded answers 400 and the MCP group is left untouched; the
            // tools are switched on only after a successful link.
            var linked = await _roots.LinkAsync(request!.ProjectPath, request.Alias, request.LocalPath, ct);
            // Failures of this step are logged and swallowed, so the linked root is still
            // returned.
            TurnOnRemoteTools(request.ProjectPath);
            return Ok(View(linked));
        }, request?.ProjectPath);

    /// <summary>
    /// Turns on the "remote" MCP group in the user settings and re-registers the project only when
    /// the settings actually changed. Only an InvalidOperationException is caught and logged; any
    /// other exception reaches Guarded. Both the settings store and the logger come from the
    /// request's service provider.
    /// </summary>
    private void TurnOnRemoteTools(string projectPath)
    {
        try
        {
            var changed = ProjectsManager.TurnOnMcpGroup(
                HttpContext.RequestServices.GetRequiredService<MdExplorer.Abstractions.DB.IUserSettingsDB>(),
                projectPath, "remote");
            // A null result means nothing changed, so the MCP registration is not refreshed.
            if (changed != null) ProjectsManager.RefreshMcpRegistration(projectPath, changed);
        }
        catch (InvalidOperationException ex)
        {
            HttpContext.RequestServices.GetRequiredService<ILogger<CodeRootsController>>()
                .LogWarning(ex, "[CodeRoots] gruppo MCP 'remote' non acceso per {Project}", projectPath);
        }
    }

    /// <summary>Scollega una root.</summary>
    [HttpPost("unlink")]
    public Task<IActionResult> Unlink([FromBody] UnlinkRequest? request)
        => Guarded(() =>
        {
            // Unlink is synchronous; Task.FromResult lets it fit Guarded's async signature.
            _roots.Unlink(request!.ProjectPath, request.Alias);
            return Task.FromResult<IActionResult>(Ok(new { alias = request.Alias, linked = false }));
        }, request?.ProjectPath);

    /// <summary>Risolve un percorso: locale → percorso esistente; @alias/… → destinazione +
    /// percorso sul server.</summary>
    [HttpGet("resolve")]
    public Task<IActionResult> Resolve([FromQuery] string projectPath, [FromQuery] string path, CancellationToken ct)
        => Guarded(async () =>
        {
            // A resolver is built on each call from the project's current roots, so it reflects
            // links made since the previous request.
            var resolver = await _roots.CreateResolverAsync(projectPath, ct);
            // RemoteOf is null for paths outside a remote root, and those fall through to local
            // resolution. For a path in a remote root, absolutePath is null and remote holds the
            // root's server location combined with the subpath.
            var remote = resolver.RemoteOf(path);
            if (remote != null)
                return Ok(new { path, absolutePath = (string?)null, remote = remote.Value.Root.Remote.Combine(remote.Value.SubPath).ToString() });
            return Ok(new { path, absolutePath = resolver.Resolve(path) });
        }, projectPath);

    /// <summary>Le cartelle/i file di una root o di un sottopercorso — locale salvo root remota.</summary>
    [HttpGet("browse")]
    public Task<IActionResult> Browse([FromQuery] string projectPath, [FromQuery] string path, CancellationToken ct)
        => Guarded(async () =>
        {
            // Same resolution as Resolve: a remote root is listed over the remote service,
            // anything else by CodeRootBrowser on the local disk.
            var resolver = await _roots.CreateResolverAsync(projectPath, ct);
            var remote = resolver.RemoteOf(path);
            IReadOnlyList<CodeRootEntry> entries = remote != null
                ? await _remoteFiles.ListAsync(remote.Value.Root, remote.Value.SubPath, ct)
                : CodeRootBrowser.List(resolver, path);
            // Both sources give CodeRootEntry, so local and remote listings have the same JSON
            // shape.
            return Ok(entries.Select(e => new
            {
                name = e.Name, path = e.LogicalPath, fullPath = e.AbsolutePath, isFolder = e.IsFolder, isText = e.IsText, unreadable = e.Unreadable
            }));
        }, projectPath);

    /// <summary>I file modificati/non tracciati di una root.</summary>
    [HttpGet("changes")]
    public Task<IActionResult> Changes([FromQuery] string projectPath, [FromQuery] string alias, CancellationToken ct)
        => Guarded(async () =>
        {
            // Files are tuples; Item1 is sent as status and Item2 as path.
            var c = await _roots.ChangesAsync(projectPath, alias, ct);
            return Ok(new
            {
                c.Alias, c.IsGit, c.Branch,
                files = c.Files.Select(f => new { status = f.Item1, path = f.Item2 })
            });
        }, projectPath);

    /// <summary>Le root cambiate dalla sessione precedente, da mostrare una volta.</summary>
    [HttpGet("reminder")]
    public Task<IActionResult> Reminder([FromQuery] string projectPath, CancellationToken ct)
        => Guarded(async () => Ok((await _roots.PendingReminderAsync(projectPath, ct)).Select(View)), projectPath);

    /// <summary>Chiude il promemoria per le root indicate.</summary>
    [HttpPost("reminder/dismiss")]
    public Task<IActionResult> DismissReminder([FromBody] DismissRequest? request)
        => Guarded(() =>
        {
            // The aliases are echoed back as received.
            _roots.DismissReminder(request!.ProjectPath, request.Aliases);
            return Task.FromResult<IActionResult>(Ok(new { dismissed = request.Aliases }));
        }, request?.ProjectPath);

    /// <summary>Imposta le codifiche per pattern di una root.</summary>
    [HttpPost("encodings")]
    public Task<IActionResult> SetEncodings([FromBody] EncodingsRequest? request, CancellationToken ct)
        => Guarded(async () => Ok(View(await _roots.SetEncodingsAsync(request!.ProjectPath, request.Alias, request.Rules ?? [], ct))),
            request?.ProjectPath);

    /// <summary>Segna o toglie una cartella come programma.</summary>
    [HttpPost("program")]
    public Task<IActionResult> SetProgram([FromBody] ProgramRequest? request, CancellationToken ct)
        => Guarded(async () =>
        {
            // DirectoryNotFoundException is not among the types Guarded turns into 400, so it is
            // caught here to give a 400 with the message.
            try { return Ok(View(await _roots.SetProgramAsync(request!.ProjectPath, request.Folder, request.Marked, ct))); }
            catch (DirectoryNotFoundException ex) { return BadRequest(new { error = ex.Message }); }
        }, request?.ProjectPath);

    /// <summary>I server ssh del ~/.ssh/config — per l'anteprima del collegamento remoto.</summary>
    [HttpGet("ssh-hosts")]
    public IActionResult SshHosts() => Ok(SshConfigHosts.Read(SshConfigHosts.DefaultConfigPath));

    /// <summary>Le cartelle di un server e di una sua posizione.</summary>
    [HttpGet("server-browse")]
    public Task<IActionResult> ServerBrowse([FromQuery] string? host, [FromQuery] string? path, CancellationToken ct)
        => GuardedRemote(async () =>
        {
            // GuardedRemote does no project check; a blank host depends on BrowseServerAsync's own
            // handling.
            var browse = await _sessions.BrowseServerAsync(host!, path, ct);
            // Built from the host and path the server reports back, not from the query, so links
            // and parent use the folder actually listed.
            var here = RemoteLocation.Of(browse.Host, browse.Path);
            // Parent example: "/home/u" has its last slash at 5 and gives "/home"; "/home" has it
            // at 0, Math.Max raises that to 1 and gives "/"; "/" itself gives null.
            return Ok(new
            {
                host = browse.Host,
                path = browse.Path,
                home = browse.Home,
                location = here.ToString(),
                parent = browse.Path == "/" ? null : browse.Path[..Math.Max(1, browse.Path.LastIndexOf('/'))],
                folders = browse.Folders.Select(f => new { name = f.Name, path = here.Combine(f.Path).Path })
            });
        });

    /// <summary>Cartella dell'agente e consenso all'upload di un server.</summary>
    [HttpGet("server-settings")]
    public Task<IActionResult> ServerSettings([FromQuery] string? host)
        => GuardedRemote(() =>
        {
            // A blank host makes DestinationOf throw ArgumentException, which GuardedRemote
            // returns as 400.
            var destination = DestinationOf(host);
            // defaultAgentFolder is a fixed value sent next to the stored agentFolder.
            return Task.FromResult<IActionResult>(Ok(new
            {
                host,
                destination,
                agentFolder = _servers.AgentFolder(destination),
                defaultAgentFolder = "~/.cache/mdexplorer",
                uploadAllowed = _servers.UploadAllowed(destination)
            }));
        });

    /// <summary>Salva cartella dell'agente e scelta di trasferimento file.</summary>
    [HttpPost("server-settings")]
    public Task<IActionResult> SaveServerSettings([FromBody] ServerSettingsRequest? request)
        => GuardedRemote(() =>
        {
            // With a null request, request?.Host is null and DestinationOf throws first, so the
            // request! below is only reached with a body.
            var destination = DestinationOf(request?.Host);
            _servers.SetAgentFolder(destination, request!.AgentFolder);
            // Consent is only granted here; AllowUpload false leaves whatever was stored for the
            // destination.
            if (request.AllowUpload) _servers.AllowUpload(destination);
            // Values are read back from the settings store after saving, so the response shows
            // what was stored.
            return Task.FromResult<IActionResult>(Ok(new
            {
                host = request.Host,
                destination,
                agentFolder = _servers.AgentFolder(destination),
                uploadAllowed = _servers.UploadAllowed(destination)
            }));
        });

    /// <summary>Un'operazione sui file di una radice, locale o remota.</summary>
    [HttpPost("files")]
    public Task<IActionResult> Files([FromBody] FileRequest? request, CancellationToken ct)
        => Guarded(async () =>
        {
            // Files handles every file operation on a root; the Op string is passed through
            // unchanged to the local or remote executor.
            var resolver = await _roots.CreateResolverAsync(request!.ProjectPath, ct);
            // Remote roots are tried first, then local ones; a path in neither gives
            // InvalidOperationException and so a 400.
            var target = resolver.RemoteOf(request.Path) ?? resolver.LocalOf(request.Path)
                ?? throw new InvalidOperationException(UiText.Say("'" + request.Path + "' non è in una radice di codice esterna (@alias/…).", "'" + request.Path + "' is not in an external code root (@alias/…)."));
            string? to = null;
            // When To is given it must resolve to the same alias as Path, and only its subpath is
            // sent. Example: Path "@a/x" with To "@b/y" is rejected.
            if (!string.IsNullOrEmpty(request.To))
            {
                var dest = resolver.RemoteOf(request.To) ?? resolver.LocalOf(request.To);
                if (dest == null || dest.Value.Root.Alias != target.Root.Alias)
                    throw new InvalidOperationException(UiText.Say($"'{request.To}' deve stare nella stessa radice di '{request.Path}'.", $"'{request.To}' must be in the same root as '{request.Path}'."));
                to = dest.Value.SubPath;
            }

            // Path and To are relative to the root. Exclude of ".git" is set only for "grep" and
            // "find"; other ops get null.
            var r = new RemoteProtocol.RemoteRequest
            {
                Op = request.Op,
                Path = target.SubPath,
                To = to,
                Text = request.Text,
                Stamp = request.Stamp,
                Recursive = request.Recursive,
                Pattern = request.Pattern,
                IgnoreCase = request.IgnoreCase,
                Encoding = request.Encoding,
                Query = request.Query,
                Exclude = request.Op is "grep" or "find" ? [ ".git" ] : null
            };
            // Captured so the review delegate and the output mapping use the same root.
            var root = target.Root;
            try
            {
                // With Review, the gate receives the request and a delegate; the delegate runs
                // whatever req the gate hands it, not r. Local operations are synchronous, wrapped
                // in Task.FromResult when going through the gate.
                var response = request.Review
                    ? await _changes.OperateAsync(request.ProjectPath, root, r, req =>
                        root.IsRemote
                            ? _remoteFiles.OperateAsync(root, req, ct)
                            : Task.FromResult(RemoteCodeRootFiles.OperateLocal(root, req)))
                    : root.IsRemote
                        ? await _remoteFiles.OperateAsync(root, r, ct)
                        : RemoteCodeRootFiles.OperateLocal(root, r);
                // Hit and entry paths come back relative to the root; CodeRootPaths.Format turns
                // them back into @alias paths with this alias.
                var alias = target.Root.Alias;
                // Hits are null when the response has none. fullPath example for a local root
                // "C:\src" and entry "a/b.cs" on Windows: "C:\src\a\b.cs"; remote roots combine
                // with the server location instead.
                return Ok(new
                {
                    path = request.Path, text = response.Text, stamp = response.Stamp, bom = response.Bom, truncated = response.Truncated,
                    encoding = response.Encoding, ruleEncoding = response.RuleEncoding, utf8Letters = response.Utf8Letters,
                    hits = response.Hits?.Select(h => new { path = CodeRootPaths.Format(alias, h.Path), line = h.Line, text = h.Text }),
                    // Solo per 'find'.
                    entries = request.Op == "find"
                        ? response.Entries?.Select(e => new {
                            name = e.Name, path = CodeRootPaths.Format(alias, e.Path),
                            isFolder = e.IsFolder, isText = e.IsText, unreadable = e.Unreadable,
                            fullPath = target.Root.IsRemote
                                ? target.Root.Remote.Combine(e.Path).ToString()
                                : System.IO.Path.Combine(target.Root.RootPath, e.Path.Replace('/', System.IO.Path.DirectorySeparatorChar))
                        })
                        : null
                });
            }
            catch (RemoteOperationException ex) when (ex.Code == "unsupported" && request.Op == "find")
            {
                // Only an "unsupported" failure of "find" is rethrown, keeping the code but with a
                // restart hint. Guarded then returns 400 with code "unsupported"; other remote
                // failures pass through unchanged.
                throw new RemoteOperationException(ex.Code, UiText.Say(
                    "Sul server di @" + target.Root.Alias + " è in esecuzione una versione precedente di MDE Remote, che non supporta la ricerca dei file per nome. Riavviare MDE: al prossimo collegamento viene caricata la versione aggiornata.",
                    "The server of @" + target.Root.Alias + " runs an old MDE Remote that cannot search files by name. Restart MDE: the next connection uploads the new one."));
            }
        }, request?.ProjectPath);

    /// <summary>La destinazione pulita dell'indirizzo che il browser ha scritto a mano.</summary>
    private static string DestinationOf(string? host)
    {
        // Blank or whitespace hosts throw ArgumentException, which both wrappers return as 400.
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException(UiText.Say("Manca il server.", "The server is missing."));
        // The location is built at path "/", so the returned Destination depends only on the
        // trimmed host.
        return RemoteLocation.Of(host.Trim(), "/").Destination;
    }

    /// <summary>
    /// Differs from Guarded by having no projectPath check and no RemoteOperationException branch;
    /// exceptions of other types propagate.
    /// </summary>
    private async Task<IActionResult> GuardedRemote(Func<Task<IActionResult>> action)
    {
        try { return await action(); }
        catch (RemoteUploadConsentRequiredException ex) { return Consent(ex); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        { return BadRequest(new { error = ex.Message }); }
    }

    /// <summary>
    /// 409 with destination, size and folder, so the client can show the upload request;
    /// SaveServerSettings with AllowUpload is where this controller records the consent.
    /// </summary>
    private IActionResult Consent(RemoteUploadConsentRequiredException ex)
        => StatusCode(StatusCodes.Status409Conflict, new
        {
            error = ex.Message,
            consent = new { destination = ex.Destination, size = ex.Size, folder = ex.Folder }
        });

    /// <summary>
    /// Encodings are regrouped by value. Example: {".cs":"utf-8", ".txt":"utf-8", ".bas":"cp"}
    /// gives utf-8 with [".cs", ".txt"] and cp with [".bas"], the extensions sorted. Status becomes
    /// its name as a string, and a null Remote becomes null.
    /// </summary>
    private static object View(CodeRootState s) => new
    {
        s.Alias, s.Repository, s.Subpath, s.Tags, s.Languages, s.LocalPath, s.RootPath,
        programs = s.Programs.Select(p => new { p.Path, p.Languages }),
        status = s.Status.ToString(), s.Reason, s.ActualRemotes, remote = s.Remote?.ToString(),
        encodings = s.ExtensionEncodings
            .GroupBy(p => p.Value)
            .Select(g => new { encoding = g.Key, extensions = g.Select(p => p.Key).OrderBy(e => e).ToList() })
    };

    /// <summary>
    /// A blank or non-existent projectPath gets 400 before the action runs; the action lambdas rely
    /// on this for their request! dereferences.
    /// </summary>
    private async Task<IActionResult> Guarded(Func<Task<IActionResult>> action, string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
            return BadRequest(new { error = UiText.Say("projectPath non esiste: " + projectPath, "projectPath does not exist: " + projectPath) });
        // Consent gives 409, RemoteOperationException gives 400 with its code, and
        // InvalidOperation, Argument and Format exceptions give 400; anything else propagates.
        try { return await action(); }
        catch (RemoteUploadConsentRequiredException ex) { return Consent(ex); }
        catch (RemoteOperationException ex) { return BadRequest(new { error = ex.Message, code = ex.Code }); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        { return BadRequest(new { error = ex.Message }); }
    }

    /// <summary>Il corpo del Tieni/Annulla/Tieni-tutte della revisione di una root.</summary>
    public class ReviewRequest
    {
        /// <summary>
        /// Shared by keep, undo, keep-all and undo-all; the two "all" actions read only
        /// ProjectPath.
        /// </summary>
        public string? ProjectPath { get; set; }
        public string? Alias { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// Passed to the review service as is, null included.
        /// </summary>
        public int? Hunk { get; set; }
        public string? Hash { get; set; }
    }

    /// <summary>Il corpo di collegamento.</summary>
    public class LinkRequest
    {
        public string? ProjectPath { get; set; }
        public string? Alias { get; set; }
        public string? LocalPath { get; set; }
    }

    /// <summary>Il corpo di scollegamento.</summary>
    public class UnlinkRequest
    {
        public string? ProjectPath { get; set; }
        public string? Alias { get; set; }
    }

    /// <summary>Il corpo della chiusura del promemoria.</summary>
    public class DismissRequest
    {
        public string? ProjectPath { get; set; }
        /// <summary>
        /// Returned unchanged as dismissed in the response.
        /// </summary>
        public List<string>? Aliases { get; set; }
    }

    /// <summary>Il corpo del cambio di codifiche di una root.</summary>
    public class EncodingsRequest
    {
        public string? ProjectPath { get; set; }
        public string? Alias { get; set; }
        /// <summary>
        /// A null list is replaced by an empty one before SetEncodingsAsync.
        /// </summary>
        public List<MdExplorer.Service.Models.CodeRootEncodingRule>? Rules { get; set; }
    }

    /// <summary>Il corpo della marcatura di un programma.</summary>
    public class ProgramRequest
    {
        public string? ProjectPath { get; set; }
        public string? Folder { get; set; }
        /// <summary>
        /// Passed straight to SetProgramAsync together with Folder.
        /// </summary>
        public bool Marked { get; set; }
    }

    /// <summary>Il corpo delle impostazioni di un server.</summary>
    public class ServerSettingsRequest
    {
        public string? Host { get; set; }
        public string? AgentFolder { get; set; }
        /// <summary>
        /// Only true has an effect; false never withdraws earlier consent.
        /// </summary>
        public bool AllowUpload { get; set; }
    }

    /// <summary>Il corpo di un'operazione sui file di una root.</summary>
    public class FileRequest
    {
        public string? ProjectPath { get; set; }
        /// <summary>
        /// Passed through to the executor; "grep" and "find" also get the ".git" exclusion, and
        /// "find" alone gets entries and the old-server message.
        /// </summary>
        public string? Op { get; set; }
        public string? Path { get; set; }
        /// <summary>
        /// Optional; when set it must lie in the same root as Path.
        /// </summary>
        public string? To { get; set; }
        public string? Text { get; set; }
        public string? Stamp { get; set; }
        public bool Recursive { get; set; }
        public string? Pattern { get; set; }
        public string? Encoding { get; set; }
        public bool IgnoreCase { get; set; }
        public string? Query { get; set; }
        /// <summary>
        /// Selects the path through the change gate instead of the direct operation.
        /// </summary>
        public bool Review { get; set; }
    }
}
