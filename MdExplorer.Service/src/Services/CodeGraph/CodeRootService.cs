/*
 * Works out, for each external code root a project declares in its .development.yml, where that
 * root sits on this machine and whether it is usable, and edits both that file and the per-machine
 * bindings. ListAsync reads the config and passes each declared root to StateOfAsync. StateOfAsync
 * joins the root with the folder bound here and checks it with git: through INativeGitRunner for a
 * local folder, or through a "gitInfo" request on a remote channel. LinkAsync, SetProgramAsync and
 * SetEncodingsAsync each read, change and write the config while holding one semaphore, then
 * return the recomputed state of the root they touched. Unlink and the reminder methods touch only
 * the binding store, and ChangesAsync turns git status output for a linked local root into a list
 * of changed files.
 */
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.Features.Utilities;
using MdExplorer.RemoteProtocol;
using MdExplorer.Service.Models;
using MdExplorer.Services.Git;
using MdExplorer.Services.RemoteFolders;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;
using System.IO;
using CodeRootState = MdExplorer.Features.Services.CodeGraph.CodeRootState;
using static MdExplorer.Features.Services.UiText;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Le radici del codice dichiarate da ogni progetto nel <c>.development.yml</c>: dove stanno
/// su questa macchina, e se la cartella collegata è davvero il repository dichiarato.
/// </summary>
public sealed class CodeRootService : ICodeRootService
{
    /// <summary>
    /// Per-machine store, keyed by project path and alias, that holds the folder or remote location
    /// linked on this machine and the aliases whose reminder was dismissed.
    /// </summary>
    private readonly ICodeRootBindingStore _bindings;
    private readonly INativeGitRunner _git;
    private readonly IRemoteSessions _remote;
    private readonly ILogger<CodeRootService> _logger;
    /// <summary>
    /// Has a single permit and is held around every read-modify-write of .development.yml in this
    /// service, so two edits cannot both read the old file and have one overwrite the other. Each
    /// holder releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _configGate = new(1, 1);

    public CodeRootService(
        ICodeRootBindingStore bindings,
        INativeGitRunner git,
        IRemoteSessions remote,
        ILogger<CodeRootService> logger)
    {
        _bindings = bindings;
        _git = git;
        _remote = remote;
        _logger = logger;
    }

    /// <summary>
    /// Returns one state per declared root, in config order, evaluated one after another. A missing
    /// file or a missing CodeRoots list gives an empty result.
    /// </summary>
    public async Task<IReadOnlyList<CodeRootState>> ListAsync(string projectPath, CancellationToken ct = default)
    {
        var states = new List<CodeRootState>();
        foreach (var root in ReadConfig(projectPath).CodeRoots ?? new List<CodeRootConfig>())
            states.Add(await StateOfAsync(projectPath, root, ct));
        return states;
    }

    /// <summary>
    /// The resolver gets a snapshot of the states as they were at creation. Later links or unlinks
    /// do not update it.
    /// </summary>
    public async Task<CodeRootResolver> CreateResolverAsync(string projectPath, CancellationToken ct = default)
        => new(projectPath, await ListAsync(projectPath, ct));

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the status. The order is: a
    /// remote binding, no binding at all, a vanished folder, and then, for repository roots, being
    /// inside a git work tree, a matching remote and the declared subfolder. The local function Of
    /// captures root and local, so every result carries the same config fields whichever branch
    /// returns it.
    /// </summary>
    private async Task<CodeRootState> StateOfAsync(string projectPath, CodeRootConfig root, CancellationToken ct)
    {
        var local = _bindings.Get(projectPath, root.Alias);

        // Cartella remota: la si verifica con un colloquio. Subpath è la radice del codice
        // dentro la cartella collegata.
        if (local != null && RemoteLocation.IsRemote(local))
            return await RemoteStateOfAsync(root, local, Of, ct);

        // The Unlinked message names the repository only when the root declares one.
        if (local == null)
            return Of(CodeRootStatus.Unlinked, Say(
                "su questa macchina non è collegata: indica dove sta la cartella"
                + (root.Repository != null ? $" del repository {root.Repository}." : "."),
                "it is not linked on this machine: say where the folder"
                + (root.Repository != null ? $" of repository {root.Repository}" : string.Empty) + " is."));

        if (!Directory.Exists(local))
            return Of(CodeRootStatus.Missing, Say(
                $"la cartella {local} non esiste più (spostata o cancellata): ricollegala.",
                $"the folder {local} no longer exists (moved or deleted): link it again."));

        if (root.Repository != null)
        {
            // Il repository vero viene prima della sottocartella: la macchina può averlo,
            // ma il collegamento puntare a un altro (altro clone, altro ramo in vista..).
            var top = await TopLevelAsync(local, ct);
            // A null top means git rev-parse failed or printed nothing, which happens when the
            // folder is not inside a work tree.
            if (top == null)
                return Of(CodeRootStatus.WrongRepository, Say(
                    $"{local} non è un repository git, ma la radice è il repository {root.Repository}.",
                    $"{local} is not a git repository, but the root is the repository {root.Repository}."));

            var remotes = await RemotesAsync(top, ct);
            // A match on any remote is enough. For example, a clone whose origin is a fork but
            // which has another remote pointing at the declared repository passes.
            if (!remotes.Any(r => CodeRootPaths.SameRepository(r, root.Repository)))
                return Of(CodeRootStatus.WrongRepository, Say(
                    $"{local} è {Describe(remotes)}, non il repository dichiarato {root.Repository}.",
                    $"{local} is {Describe(remotes)}, not the declared repository {root.Repository}."), remotes: remotes);

            // The subpath is resolved from the repository top, not from the linked folder. For
            // example, top /w/repo with Subpath "tools/x" gives /w/repo/tools/x. LinkAsync stores
            // the top as the binding for git roots, so both agree.
            var scope = Combine(top, root.Subpath);
            if (!Directory.Exists(scope))
                return Of(CodeRootStatus.Missing, Say(
                    $"nel clone {top} manca la sottocartella «{root.Subpath}» (un altro ramo?).",
                    $"the clone {top} is missing the subfolder «{root.Subpath}» (another branch?)."), remotes: remotes);

            return Of(CodeRootStatus.Ok, rootPath: scope, remotes: remotes);
        }

        // A root without a repository applies its Subpath to the linked folder itself. An empty
        // Subpath leaves the folder path unchanged.
        return Of(CodeRootStatus.Ok, rootPath: Combine(local, root.Subpath));

        // Null lists in the config become empty lists and a null Subpath becomes empty. Program
        // paths are normalized, and ExtensionEncodings is rebuilt from the config on every call.
        CodeRootState Of(CodeRootStatus status, string reason = null, string rootPath = null,
            IReadOnlyList<string> remotes = null, RemoteLocation remote = null) =>
            new()
            {
                Alias = root.Alias,
                Repository = root.Repository,
                Subpath = root.Subpath ?? string.Empty,
                Tags = root.Tags ?? new List<string>(),
                Languages = root.CodeGraph?.Languages ?? new List<string>(),
                Programs = (root.Programs ?? new List<CodeRootProgramConfig>())
                    .Select(p => new CodeRootContext
                    {
                        Path = CodeRootContexts.Normalize(p.Path),
                        Languages = p.CodeGraph?.Languages ?? new List<string>(),
                    }).ToList(),
                LocalPath = local,
                RootPath = rootPath,
                Status = status,
                Reason = reason,
                ActualRemotes = remotes ?? Array.Empty<string>(),
                Remote = remote,
                ExtensionEncodings = EncodingMap(root),
            };
    }

    /// <summary>
    /// The state delegate is Of, called positionally as (status, reason, rootPath, remotes,
    /// remote). RootPath is never set for a remote root. The location travels in Remote and is
    /// filled only on Ok.
    /// </summary>
    private async Task<CodeRootState> RemoteStateOfAsync(CodeRootConfig root, string local,
        Func<CodeRootStatus, string, string, IReadOnlyList<string>, RemoteLocation, CodeRootState> state,
        CancellationToken ct)
    {
        RemoteLocation target;
        // The saved Subpath is appended to the location before the channel is opened, so opening
        // it already reaches the root's own folder. For that reason there is no separate subfolder
        // check below.
        try { target = RemoteLocation.Parse(local).Combine(root.Subpath ?? string.Empty); }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return state(CodeRootStatus.Missing, Say(
                $"la posizione salvata {local} non è valida ({ex.Message}): ricollegala.",
                $"the saved location {local} is not valid ({ex.Message}): link it again."), null, null, null);
        }
        RemoteChannel channel;
        try { channel = await _remote.OpenAsync(target, ct); }
        catch (RemoteUnavailableException ex)
        {
            // A failure at the folder gate means the place is gone, so the status is Missing. A
            // failure at any other gate gives Unreachable, and a consent exception gives
            // UploadNeeded. Any other exception propagates to the caller of ListAsync.
            return state(ex.Gate == RemoteGate.Folder ? CodeRootStatus.Missing : CodeRootStatus.Unreachable,
                ex.Message, null, null, null);
        }
        catch (RemoteUploadConsentRequiredException ex)
        {
            return state(CodeRootStatus.UploadNeeded, ex.Message, null, null, null);
        }
        // Without a declared repository, opening the channel is the whole check.
        if (root.Repository == null)
            return state(CodeRootStatus.Ok, null, null, null, target);

        var sent = await channel.SendAsync(new RemoteRequest { Op = "gitInfo" }, ct);
        var git = sent.Git;
        // A null Git in the reply is read as the location not being a git repository.
        if (git == null)
            return state(CodeRootStatus.WrongRepository, Say(
                $"{target} non è un repository git, ma la radice è il repository {root.Repository}.",
                $"{target} is not a git repository, but the root is the repository {root.Repository}."), null, null, null);
        // Remote URLs are deduplicated with ordinal comparison and kept in the order of the reply,
        // with no origin-first ordering.
        var remotes = git.Remotes.Select(r => r.Url).Distinct(StringComparer.Ordinal).ToList();
        if (!remotes.Any(r => CodeRootPaths.SameRepository(r, root.Repository)))
            return state(CodeRootStatus.WrongRepository, Say(
                $"{target} è {Describe(remotes)}, non il repository dichiarato {root.Repository}.",
                $"{target} is {Describe(remotes)}, not the declared repository {root.Repository}."), null, remotes, null);
        return state(CodeRootStatus.Ok, null, null, remotes, target);
    }

    /// <summary>
    /// Validates a local folder picked by the user and describes it for LinkAsync. Every failure is
    /// an InvalidOperationException carrying a bilingual message. The returned helpers work from
    /// the repository top and are used by LinkAsync only when top is not null.
    /// </summary>
    private async Task<Place> InspectLocalAsync(string projectPath, string localPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !Directory.Exists(localPath))
            throw new InvalidOperationException(Say($"La cartella '{localPath}' non esiste.",
                $"The folder '{localPath}' does not exist."));
        // Normalizing before the containment checks makes "app/" and "app" compare as the same
        // folder.
        var chosen = Path.GetFullPath(localPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The checks run both ways: a folder inside the project, and a folder that contains the
        // project. Both are refused, so a root never overlaps the project tree.
        if (PathContainment.IsInside(projectPath, chosen))
            throw new InvalidOperationException(Say(
                $"{chosen} sta dentro il progetto: non serve una radice esterna, marcala come cartella «program» dall'albero.",
                $"{chosen} is inside the project: no external root is needed, mark it as a «program» folder from the tree."));
        if (PathContainment.IsInside(chosen, projectPath))
            throw new InvalidOperationException(Say(
                $"{chosen} contiene il progetto stesso: scegli la cartella del codice, non una che la contiene.",
                $"{chosen} contains the project itself: choose the code folder, not one that contains it."));
        var top = await TopLevelAsync(chosen, ct);
        // A folder outside any git work tree gets no remotes and is not queried for them.
        var remotes = top == null ? Array.Empty<string>() : await RemotesAsync(top, ct);
        return new Place(chosen, top, remotes,
            RelativeToTop: t => Relative(t, chosen),
            SubpathExistsAsync: (sub, _) => Task.FromResult(Directory.Exists(Combine(top, sub))));
    }

    /// <summary>
    /// Performs the remote counterpart of InspectLocalAsync, with no containment checks. Parse and
    /// OpenAsync errors propagate unchanged to the caller of LinkAsync. The top is rebuilt on the
    /// same host from the path that git reports there.
    /// </summary>
    private async Task<Place> InspectRemoteAsync(string localPath, CancellationToken ct)
    {
        var chosen = RemoteLocation.Parse(localPath);
        var channel = await _remote.OpenAsync(chosen, ct);
        var info = (await channel.SendAsync(new RemoteRequest { Op = "gitInfo" }, ct)).Git;
        var top = info == null ? null : RemoteLocation.Of(chosen.Host, info.Top);
        var remotes = info?.Remotes.Select(r => r.Url).Distinct(StringComparer.Ordinal).ToList()
            ?? new List<string>();
        // RelativeToTop ignores its argument and measures the chosen location against the remote
        // top, giving an empty string when RelativeTo returns null.
        return new Place(chosen.ToString(), top?.ToString(), remotes,
            RelativeToTop: _ => chosen.RelativeTo(top) ?? string.Empty,
            SubpathExistsAsync: async (sub, token) =>
            {
                // Existence is probed by opening a channel on the subfolder. Only a folder-gate
                // failure counts as absent; any other failure propagates.
                try
                {
                    await _remote.OpenAsync(top.Combine(sub ?? string.Empty), token);
                    return true;
                }
                catch (RemoteUnavailableException ex) when (ex.Gate == RemoteGate.Folder) { return false; }
            });
    }

    /// <summary>
    /// The inspection, with its git and network calls, runs before the semaphore is taken. The
    /// config is read only after the semaphore is held, so it reflects any edit that finished in
    /// the meantime.
    /// </summary>
    public async Task<CodeRootState> LinkAsync(string projectPath, string alias, string localPath, CancellationToken ct = default)
    {
        CodeRootPaths.RequireAlias(alias);
        var place = MdExplorer.Features.Services.RemoteFolders.RemoteLocation.IsRemote(localPath)
            ? await InspectRemoteAsync(localPath, ct)
            : await InspectLocalAsync(projectPath, localPath, ct);
        var (chosen, top, remotes, relativeToTop, subpathExistsAsync) = place;
        await _configGate.WaitAsync(ct);
        try
        {
            var config = ReadConfig(projectPath);
            config.CodeRoots ??= new List<CodeRootConfig>();
            // Aliases are matched with exact, case-sensitive equality.
            var root = config.CodeRoots.FirstOrDefault(r => r.Alias == alias);
            var changed = false;

            string stored;
            // For a git folder the binding stores the repository top rather than the chosen
            // folder, and the position inside it goes into Subpath. For example, choosing
            // /w/repo/tools/x with top /w/repo stores the binding /w/repo and Subpath "tools/x".
            if (top != null)
            {
                // A root that already declares its repository is only validated here. Its
                // Repository and Subpath stay as they are, and the config is not rewritten.
                if (root?.Repository != null)
                {
                    // Una radice di repository si collega a un clone di quel repository, e che
                    // abbia la sottocartella dichiarata: un altro ramo potrebbe non averla.
                    if (!remotes.Any(r => CodeRootPaths.SameRepository(r, root.Repository)))
                        throw new InvalidOperationException(Say(
                            $"{chosen} è {Describe(remotes)}, ma la radice «@{alias}» è il repository {root.Repository}: scegli il clone giusto.",
                            $"{chosen} is {Describe(remotes)}, but the root «@{alias}» is the repository {root.Repository}: choose the right clone."));
                    if (!await subpathExistsAsync(root.Subpath, ct))
                        throw new InvalidOperationException(Say(
                            $"Nel clone {top} manca la sottocartella «{root.Subpath}» della radice «@{alias}» (un altro ramo?).",
                            $"The clone {top} is missing the subfolder «{root.Subpath}» of the root «@{alias}» (another branch?)."));
                }
                else
                {
                    // For a local folder this is origin when it exists, because RemotesAsync sorts
                    // origin first. For a remote folder it is the first URL in the gitInfo reply.
                    var origin = PreferredRemote(remotes);
                    if (origin == null)
                        throw new InvalidOperationException(Say(
                            $"{top} è un repository git senza remote: senza un remote i colleghi non possono riconoscere la stessa cartella. Aggiungi un remote (git remote add origin …) e ricollega.",
                            $"{top} is a git repository without a remote: without a remote colleagues cannot recognise the same folder. Add a remote (git remote add origin …) and link it again."));
                    var subpath = relativeToTop(top);
                    // A new root is tagged "program". An existing root without a repository keeps
                    // its tags but gets the repository and subpath of this clone.
                    if (root == null)
                    {
                        root = new CodeRootConfig { Alias = alias, Repository = origin, Subpath = subpath, Tags = new List<string> { "program" } };
                        config.CodeRoots.Add(root);
                    }
                    else
                    {
                        root.Repository = origin;
                        root.Subpath = subpath;
                    }
                    changed = true;
                }
                stored = top;
            }
            else
            {
                // A declared repository cannot be linked to a plain folder. Otherwise the chosen
                // folder itself is stored. A new root gets an empty Subpath, and an existing root
                // keeps its Subpath, which StateOfAsync then applies under that folder.
                if (root?.Repository != null)
                    throw new InvalidOperationException(Say(
                        $"{chosen} non è un repository git, ma la radice «@{alias}» è il repository {root!.Repository}: scegli il clone.",
                        $"{chosen} is not a git repository, but the root «@{alias}» is the repository {root!.Repository}: choose the clone."));
                if (root == null)
                {
                    root = new CodeRootConfig { Alias = alias, Subpath = string.Empty, Tags = new List<string> { "program" } };
                    config.CodeRoots.Add(root);
                    changed = true;
                }
                stored = chosen;
            }

            // The config is written only when the root was created or changed. The binding is
            // always set, because it is per machine.
            if (changed) WriteConfig(projectPath, config);
            _bindings.Set(projectPath, alias, stored);
            _logger.LogInformation("[CodeRoots] '{Project}': @{Alias} → {Path}{Repo}", projectPath, alias, stored,
                root.Repository != null ? $" ({root.Repository})" : " (senza git)");
            // The state is recomputed while the semaphore is still held, so the git calls in
            // StateOfAsync also run under it.
            return await StateOfAsync(projectPath, root, ct);
        }
        finally
        {
            _configGate.Release();
        }
    }

    public async Task<CodeRootState> SetProgramAsync(string projectPath, string logicalFolder, bool marked, CancellationToken ct = default)
    {
        // CodeRootPaths.Parse splits the logical folder into the alias and a path within the root.
        // An empty path after normalization means the root itself.
        var (alias, rest) = CodeRootPaths.Parse(logicalFolder);
        var path = CodeRootContexts.Normalize(rest);
        await _configGate.WaitAsync(ct);
        CodeRootConfig root;
        try
        {
            var config = ReadConfig(projectPath);
            root = config.CodeRoots?.FirstOrDefault(r => r.Alias == alias)
                ?? throw new InvalidOperationException(Say($"La radice «@{alias}» non è dichiarata nel .development.yml.",
                    $"The root «@{alias}» is not declared in .development.yml."));

            bool fromConfig;
            root.Tags ??= new List<string>();
            // Records whether the root as a whole is already tagged "program". MarkProblem uses
            // this, together with the existing program paths, to decide whether the new mark
            // conflicts.
            fromConfig = root.Tags.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase));
            var contexts = root.Programs ?? new List<CodeRootProgramConfig>();
            if (marked)
            {
                var problem = CodeRootContexts.MarkProblem(alias, fromConfig, contexts.Select(c => c.Path), path);
                if (problem != null) throw new InvalidOperationException(problem);
                // Marking a subfolder requires the root to be in the Ok state. For local roots the
                // folder must also exist under RootPath.
                if (path.Length > 0)
                {
                    var state = await StateOfAsync(projectPath, root, ct);
                    if (state.Status != CodeRootStatus.Ok)
                        throw new InvalidOperationException(Say(
                            $"@{alias}: si marcano solo le cartelle di una radice collegata.",
                            $"@{alias}: only the folders of a linked root can be marked."));
                    // Di una cartella in rete si segna la posizione, senza verificarne
                    // l'esistenza.
                    if (!state.IsRemote)
                    {
                        // Program paths are stored with '/', so they are converted to the platform
                        // separator before the disk check.
                        var folder = Path.Combine(state.RootPath, path.Replace('/', Path.DirectorySeparatorChar));
                        if (!Directory.Exists(folder))
                            throw new DirectoryNotFoundException(Say($"La cartella non esiste: {folder}", $"The folder does not exist: {folder}"));
                    }
                }
            }
            // All "program" tags are removed ignoring case, and one is added back if marked.
            // Repeated or differently cased tags therefore collapse to a single "program".
            if (path.Length == 0)
            {
                root.Tags.RemoveAll(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase));
                if (marked) root.Tags.Add("program");
            }
            else
            {
                // Existing entries are compared after normalization. Removing first and then
                // adding means marking twice leaves one entry. The list is kept sorted by ordinal
                // order and becomes null instead of empty when nothing is left.
                contexts.RemoveAll(c => string.Equals(CodeRootContexts.Normalize(c.Path), path, StringComparison.Ordinal));
                if (marked) contexts.Add(new CodeRootProgramConfig { Path = path });
                root.Programs = contexts.Count == 0 ? null
                    : contexts.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
            }
            // The file is written even when unmarking a path that was not marked.
            WriteConfig(projectPath, config);
        }
        finally
        {
            _configGate.Release();
        }
        _logger.LogInformation("[CodeRoots] '{Project}': {Folder} {Action} program", projectPath, logicalFolder, marked ? "marcata" : "smarcata");
        // The state is computed after the semaphore is released, from the root object read while
        // it was held.
        return await StateOfAsync(projectPath, root, ct);
    }

    public async Task<CodeRootState> SetEncodingsAsync(string projectPath, string alias, IReadOnlyList<CodeRootEncodingRule> rules, CancellationToken ct = default)
    {
        CodeRootPaths.RequireAlias(alias);
        // Normalization runs before the semaphore and the file read, so an invalid rule throws
        // without touching the config.
        var normalized = NormalizeEncodings(rules);
        await _configGate.WaitAsync(ct);
        CodeRootConfig root;
        try
        {
            var config = ReadConfig(projectPath);
            root = config.CodeRoots?.FirstOrDefault(r => r.Alias == alias)
                ?? throw new InvalidOperationException(Say($"La radice «@{alias}» non è dichiarata nel .development.yml.",
                    $"The root «@{alias}» is not declared in .development.yml."));
            // The given rules replace all existing ones, and an empty result stores null.
            root.Encodings = normalized.Count == 0 ? null : normalized;
            WriteConfig(projectPath, config);
        }
        finally
        {
            _configGate.Release();
        }
        _logger.LogInformation("[CodeRoots] '{Project}': @{Alias} codifiche {Rules}", projectPath, alias,
            string.Join("; ", normalized.Select(r => string.Join(",", r.Extensions) + " → " + r.Encoding)));
        return await StateOfAsync(projectPath, root, ct);
    }

    /// <summary>
    /// Le regole scritte dall'utente in forma che il servizio può usare: estensioni in
    /// minuscolo con il punto, una codifica sola per estensione, ed esattamente quelle che MDE
    /// sa decodificare.
    /// </summary>
    public static List<CodeRootEncodingRule> NormalizeEncodings(IReadOnlyList<CodeRootEncodingRule> rules)
    {
        // Example: Extensions ["cbl, CPY;.cob"] gives ".cbl", ".cpy" and ".cob". A rule whose
        // extensions are all blank is skipped before its encoding is checked. Duplicates inside
        // one rule are dropped silently, while the same extension in two rules is an error.
        var normalized = new List<CodeRootEncodingRule>();
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rule in rules ?? Array.Empty<CodeRootEncodingRule>())
        {
            var extensions = (rule.Extensions ?? new List<string>())
                .SelectMany(e => (e ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(e => (e.StartsWith(".", StringComparison.Ordinal) ? e : "." + e).ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (extensions.Count == 0) continue;
            // The encoding name must be an entry of TextDecoding.Assignable and is kept exactly as
            // given.
            if (!TextDecoding.Assignable.Contains(rule.Encoding))
                throw new InvalidOperationException(Say(
                    $"«{rule.Encoding}» non è una codifica che MDE sa usare: scegli fra UTF-8, CP-850, CP-1252, UTF-16.",
                    $"«{rule.Encoding}» is not an encoding MDE can use: choose among UTF-8, CP-850, CP-1252, UTF-16."));
            foreach (var extension in extensions)
            {
                // A bare "." has length 1 and is refused. "*.cbl" becomes ".*.cbl", which contains
                // '*' and is also refused.
                if (extension.Length < 2 || extension.IndexOfAny(new[] { '/', '\\', '*', '?' }) >= 0)
                    throw new InvalidOperationException(Say($"«{extension}» non è un'estensione (es. .cbl).",
                        $"«{extension}» is not an extension (e.g. .cbl)."));
                if (seen.TryGetValue(extension, out var already))
                    throw new InvalidOperationException(Say(
                        $"L'estensione {extension} è assegnata due volte ({TextDecoding.DisplayName(already)} e {TextDecoding.DisplayName(rule.Encoding)}).",
                        $"The extension {extension} is assigned twice ({TextDecoding.DisplayName(already)} and {TextDecoding.DisplayName(rule.Encoding)})."));
                seen[extension] = rule.Encoding;
            }
            normalized.Add(new CodeRootEncodingRule { Extensions = extensions, Encoding = rule.Encoding });
        }
        return normalized;
    }

    /// <summary>
    /// Estensione → codifica canonica, come la legge chi estrae. Le estensioni senza codifica
    /// non compaiono: lì vale la decisione del contenuto.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EncodingMap(CodeRootConfig root)
    {
        // Reads rules as they stand in the file, using the same splitting as NormalizeEncodings
        // but tolerating bad input instead of throwing. Keys of length 1 or less and empty
        // encodings are dropped. When an extension appears in several rules, the first rule wins.
        return (root.Encodings ?? new List<CodeRootEncodingRule>())
            .SelectMany(r => (r.Extensions ?? new List<string>())
                .SelectMany(e => (e ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(e => (Key: (e.StartsWith(".", StringComparison.Ordinal) ? e : "." + e).ToLowerInvariant(),
                              Value: CanonicalEncoding(r.Encoding))))
            .Where(x => x.Key.Length > 1 && !string.IsNullOrEmpty(x.Value))
            .GroupBy(x => x.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// A name found in TextDecoding.Assignable, ignoring case, is returned in its listed spelling.
    /// Otherwise hyphens are removed and the name lowercased before the alias table: "CP-850"
    /// becomes "cp850" and then "ibm850", and "UTF8" becomes "utf-8". Unrecognized names come back
    /// trimmed but otherwise unchanged.
    /// </summary>
    private static string CanonicalEncoding(string name)
    {
        var trimmed = (name ?? "").Trim();
        var known = TextDecoding.Assignable.FirstOrDefault(a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        return trimmed.Replace("-", "").ToLowerInvariant() switch
        {
            "cp850" or "ibm850" or "850" => "ibm850",
            "cp1252" or "windows1252" or "1252" => "windows-1252",
            "utf8" => "utf-8",
            _ => trimmed,
        };
    }

    /// <summary>
    /// Removes only this machine's binding and leaves .development.yml untouched, so the root is
    /// listed as Unlinked afterwards.
    /// </summary>
    public void Unlink(string projectPath, string alias)
    {
        CodeRootPaths.RequireAlias(alias);
        _bindings.Remove(projectPath, alias);
        _logger.LogInformation("[CodeRoots] '{Project}': @{Alias} scollegata su questa macchina", projectPath, alias);
    }

    public async Task<IReadOnlyList<CodeRootState>> PendingReminderAsync(string projectPath, CancellationToken ct = default)
    {
        // Le radici non a posto, tranne quelle il cui promemoria è stato scartato.
        var dismissed = _bindings.DismissedReminders(projectPath);
        // Every root is re-evaluated, including its git checks, on each call.
        return (await ListAsync(projectPath, ct))
            .Where(r => r.Status != CodeRootStatus.Ok && !dismissed.Contains(r.Alias))
            .ToList();
    }

    public void DismissReminder(string projectPath, IEnumerable<string> aliases)
    {
        // All aliases are validated before any is stored, so one bad alias means none are
        // dismissed. A null sequence stores an empty list.
        var names = aliases?.ToList() ?? new List<string>();
        foreach (var alias in names) CodeRootPaths.RequireAlias(alias);
        _bindings.DismissReminders(projectPath, names);
    }

    public async Task<CodeRootChanges> ChangesAsync(string projectPath, string alias, CancellationToken ct = default)
    {
        CodeRootPaths.RequireAlias(alias);
        var roots = await ListAsync(projectPath, ct);
        var root = roots.FirstOrDefault(r => r.Alias == alias)
            ?? throw new InvalidOperationException(Say($"La radice «@{alias}» non è dichiarata nel .development.yml.",
                $"The root «@{alias}» is not declared in .development.yml."));
        // Only an Ok root is read. Its own Reason becomes the message of the exception.
        if (root.Status != CodeRootStatus.Ok)
            throw new InvalidOperationException($"@{alias}: {root.Reason}");
        // Una radice in rete: le sue modifiche non si leggono ancora.
        if (root.IsRemote)
            throw new InvalidOperationException(Say(
                $"@{alias} è una radice remota ({root.Remote}): i file modificati sulle radici remote non ci sono ancora.",
                $"@{alias} is a remote root ({root.Remote}): changed files on remote roots are not available yet."));
        // A root without a repository is reported as not git, and git is not run.
        if (root.Repository == null)
            return new CodeRootChanges { Alias = alias, IsGit = false };

        // The "." pathspec, with RootPath as the working folder, limits the output to files under
        // the root's subpath. --branch adds a leading "## " header line.
        var status = await _git.RunAsync(root.RootPath,
            new[] { "status", "--porcelain=v1", "--branch", "--untracked-files=all", "--", "." }, ct);
        if (!status.Ok)
            throw new InvalidOperationException((
                $"git status in {root.RootPath}: {status.Stderr}").Trim());

        var changes = new CodeRootChanges { Alias = alias, IsGit = true };
        // Le voci sono relative alla cima del repository: serve la cima per dare a ciascuna
        // la posizione vera, quella dove la cerca chi guarda il progetto.
        var top = await TopLevelAsync(root.RootPath, ct);
        string? branch = null;
        foreach (var raw in status.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.StartsWith("## ", StringComparison.Ordinal))
            {
                // "## main...origin/main [ahead 1]" gives "main". A repository without commits
                // reports "## No commits yet on main", which becomes "main" plus a localized "(no
                // commits)" note.
                branch = raw[3..].Split("...")[0].Trim();
                if (branch.StartsWith("No commits yet on ", StringComparison.Ordinal))
                    branch = branch[("No commits yet on ".Length)..] + Say(" (nessun commit)", " (no commits)");
                continue;
            }
            // A porcelain v1 entry is two status characters, a space and the path, so anything
            // shorter than 4 characters cannot hold a path.
            if (raw.Length < 4) continue;
            var path = GitPaths.Unquote(raw[3..]);
            var arrow = path.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0) path = path[(arrow + 4)..]; // rinominato: la posizione nuova
            // Git reports paths relative to the repository top, with RootPath as the fallback when
            // the top is unknown. The full path is then made relative to RootPath. For example,
            // top /w/repo, RootPath /w/repo/tools/x and entry "tools/x/a.cs" give "a.cs". A path
            // outside RootPath keeps git's form.
            var full = Path.GetFullPath(Path.Combine(top ?? root.RootPath, path.Replace('/', Path.DirectorySeparatorChar)));
            // The two-character code is trimmed, so " M" becomes "M" while "??" stays as it is.
            changes.Files.Add((raw[..2].Trim(), PathContainment.RelativeOrNull(root.RootPath, full) ?? path));
        }
        // The first object only collects Files. The returned one also carries the branch, with the
        // files attached through With.
        return new CodeRootChanges { Alias = alias, IsGit = true, Branch = branch }.With(changes.Files);
    }

    private async Task<string?> TopLevelAsync(string folder, CancellationToken ct)
    {
        // Returns the full path git prints for the top of the work tree, or null when git fails or
        // prints nothing.
        var result = await _git.RunAsync(folder, new[] { "rev-parse", "--show-toplevel" }, ct);
        return result.Ok && !string.IsNullOrWhiteSpace(result.Stdout)
            ? Path.GetFullPath(result.Stdout.Trim())
            : null;
    }

    private async Task<IReadOnlyList<string>> RemotesAsync(string repo, CancellationToken ct)
    {
        // git remote -v lists each remote twice, once for fetch and once for push. The name is the
        // first field and the URL the second, and Distinct folds the pair. The stable OrderBy puts
        // origin first and keeps the others in git's order. A git failure gives an empty list.
        var result = await _git.RunAsync(repo, new[] { "remote", "-v" }, ct);
        if (!result.Ok) return Array.Empty<string>();
        return result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .OrderBy(p => p[0] == "origin" ? 0 : 1)
            .Select(p => p[1])
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>origin prima, se c'è: il nome dichiarato è quello che i colleghi vedono.</summary>
    private static string? PreferredRemote(IReadOnlyList<string> remotes)
        => remotes.FirstOrDefault();

    /// <summary>
    /// Builds the description used in mismatch messages. With no remotes it says the repository has
    /// none; otherwise it joins all URLs with " / ".
    /// </summary>
    private static string Describe(IReadOnlyList<string> remotes)
        => remotes.Count == 0
            ? Say("un repository senza remote", "a repository without a remote")
            : Say("il repository ", "the repository ") + string.Join(" / ", remotes);

    /// <summary>Il file di questo progetto, o uno vuoto se non c'è.</summary>
    private static DevelopmentConfig ReadConfig(string projectPath)
    {
        // The file is always .development.yml at the top of the project folder.
        var file = Path.Combine(projectPath, ".development.yml");
        return File.Exists(file) ? DevelopmentConfigFile.Config(file) : new DevelopmentConfig();
    }

    private static void WriteConfig(string projectPath, DevelopmentConfig config)
    {
        // The whole config object is written back, together with a bilingual reason for the
        // change.
        MdeRepoWriter.WriteDevelopmentConfig(
            Path.Combine(projectPath, ".development.yml"),
            config,
            new MdeWhy(
                "aggiornate le radici di codice esterne",
                "external code roots updated"));
    }

    /// <summary>
    /// An empty or null subpath returns root untouched and unnormalized. Otherwise '/' is converted
    /// and the result is made absolute, which resolves any ".." segments.
    /// </summary>
    private static string Combine(string root, string? subpath)
        => string.IsNullOrEmpty(subpath) ? root : Path.GetFullPath(Path.Combine(root, subpath.Replace('/', Path.DirectorySeparatorChar)));

    private static string Relative(string root, string path)
    {
        // Both null and "." become empty. For example, choosing the repository top itself gives an
        // empty Subpath.
        var rel = PathContainment.RelativeOrNull(root, path);
        return rel is null or "." ? string.Empty : rel;
    }

    /// <summary>Dove sta il clone scelto, in forma di pista o di posizione: la verifica è la stessa.</summary>
    private sealed record Place(
        string Chosen,
        string? Top,
        IReadOnlyList<string> Remotes,
        Func<string, string> RelativeToTop,
        Func<string, CancellationToken, Task<bool>> SubpathExistsAsync);
}
