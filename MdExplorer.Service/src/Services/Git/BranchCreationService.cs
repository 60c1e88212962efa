using MdExplorer.Features.Services;
using MdExplorer.Services.AgentRun;
using MdExplorer.Service;

namespace MdExplorer.Services.Git;

/// <summary>
/// Crea un ramo come si fa a mano: sopra quello dove siete, nella stessa cartella, e lo
/// pubblica su origin con lo stesso nome.
///
/// Il lavoro già fatto non si perde: le modifiche non salvate e i file non tracciati seguono
/// il ramo nuovo, e i loro nomi si leggono prima di muoversi, così si sa quali sono finiti
/// sul ramo nuovo. Se viene dato un messaggio, quel lavoro finisce in un commit sul ramo nuovo.
/// </summary>
public sealed class BranchCreationService
{
    private readonly INativeGitRunner _git;
    private readonly INativeGitTransport _transport;
    private readonly IRepoWorkflowGuard _guard;
    private readonly IAgentWorktreeManager _worktree;
    private readonly IBranchLineage _lineage;
    private readonly ILogger<BranchCreationService> _logger;

    public BranchCreationService(INativeGitRunner git, INativeGitTransport transport,
        IRepoWorkflowGuard guard, IAgentWorktreeManager worktree, IBranchLineage lineage,
        ILogger<BranchCreationService> logger)
    {
        _git       = git;
        _transport = transport;
        _guard     = guard;
        _worktree  = worktree;
        _lineage   = lineage;
        _logger    = logger;
    }

    /// <summary>
    /// Il foglio prima di aprire un ramo: dove si è, quanti commit non sono ancora
    /// pubblicati, se qualcosa impedisce di creare il ramo e quali file il ramo nuovo
    /// si porterà dietro.
    /// </summary>
    public async Task<NewBranchPreview> PreviewAsync(string repositoryPath, CancellationToken ct = default)
    {
        Require(repositoryPath);
        var head    = await _git.RunAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"], ct: ct);
        var sha     = await _git.RunAsync(repositoryPath, ["rev-parse", "--short", "HEAD"], ct: ct);
        var origin  = await _git.RunAsync(repositoryPath, ["remote", "get-url", "origin"], ct: ct);
        var unpublished = 0;
        // With a detached HEAD no count is attempted, and UnpublishedCommits stays 0.
        if (head.Ok)
        {
            // With no upstream, "@{upstream}" makes this fail, which triggers the fallback count
            // below.
            var ahead = await _git.RunAsync(repositoryPath, ["rev-list", "--count", "@{upstream}..HEAD"], ct: ct);
            if (ahead.Ok)
            {
                // TryParse sets the count to 0 on unparsable output, so the preview shows 0, not
                // an error.
                int.TryParse(ahead.Stdout.Trim(), out unpublished);
            }
            // Senza upstream si contano i commit che non sono su nessun ramo di origin.
            else if (origin.Ok)
            {
                var all = await _git.RunAsync(repositoryPath, ["rev-list", "--count", "HEAD", "--not", "--remotes=origin"], ct: ct);
                if (all.Ok) int.TryParse(all.Stdout.Trim(), out unpublished);
            }
        }
        // I file modificati o non tracciati che il ramo nuovo si porterà dietro.
        var carried = await StatusFilesAsync(repositoryPath, ct);
        return new NewBranchPreview
        {
            CurrentBranch       = head.Ok ? head.Stdout.Trim() : null,
            HeadShort           = sha.Ok  ? sha.Stdout.Trim()  : null,
            HasOrigin           = origin.Ok,
            UnpublishedCommits  = unpublished,
            HasSubmodules       = File.Exists(Path.Combine(repositoryPath, ".gitmodules")),
            Blocker             = await BlockerAsync(repositoryPath, ct),
            SuggestedPrefix     = DateTime.Now.ToString("yyyy-MM-dd") + "-",
            CarriedFiles        = carried
        };
    }

    /// <summary>
    /// Crea il ramo sopra HEAD e ci si sposta; se c'è un messaggio, committa il lavoro portato
    /// dietro; poi lo pubblica su origin con lo stesso nome. Se il push non riesce, il ramo
    /// resta creato e il problema si riporta nel risultato.
    /// </summary>
    public async Task<NewBranchResult> CreateAsync(
        string repositoryPath, string name, string? commitMessage = null, CancellationToken ct = default)
    {
        Require(repositoryPath);
        // A null name becomes empty and is refused as missing by NameProblemAsync.
        name = (name ?? string.Empty).Trim();

        // The blocker goes first, so a half-done operation is reported even when the name is also
        // wrong.
        var blocker = await BlockerAsync(repositoryPath, ct);
        if (blocker != null) return Refused(blocker);

        var nameProblem = await NameProblemAsync(repositoryPath, name, ct);
        if (nameProblem != null) return Refused(nameProblem);

        // Le cose da far sapere al chiamante che non sono errori.
        var notes = new List<string>();

        // This check, like the blocker and name checks, runs before switch. Every refusal
        // therefore leaves the repository untouched and returns Created = false.
        var hasOrigin = (await _git.RunAsync(repositoryPath, ["remote", "get-url", "origin"], ct: ct)).Ok;
        // Il nome dev'essere libero anche su origin. Se la lista non arriva, lo si dice in una nota.
        if (hasOrigin)
        {
            var ls = await _transport.LsRemoteAsync(repositoryPath, "origin", ct);
            // An unreadable remote list does not refuse: creation goes on and only a note is
            // added.
            if (!ls.Ok) notes.Add(UiText.Say(
                $"Non ho potuto controllare su GitHub che il nome sia libero ({ls.Error}).",
                $"I could not check on GitHub that the name is free ({ls.Error})."));
            else if (ls.Stdout.Split('\n').Any(l => l.TrimEnd().EndsWith($"\trefs/heads/{name}", StringComparison.Ordinal)))
                return Refused(UiText.Say(
                    $"Su GitHub c'è già un ramo «{name}»: per lavorarci usa il cambio ramo, oppure scegli un altro nome.",
                    $"GitHub already has a branch «{name}»: to work on it switch to it, or choose another name."));
        }

        // symbolic-ref --quiet fails silently when HEAD is detached, so failure here means
        // detached.
        var head      = await _git.RunAsync(repositoryPath, ["symbolic-ref", "--quiet", "HEAD"], ct: ct);
        var detached  = !head.Ok;
        if (detached)
        {
            var detachedSha = await _git.RunAsync(repositoryPath, ["rev-parse", "--short", "HEAD"], ct: ct);
            notes.Add(UiText.Say(
                $"Il ramo parte dal commit {detachedSha.Stdout.Trim()}, non da un ramo (HEAD era staccato).",
                $"The branch starts from commit {detachedSha.Stdout.Trim()}, not from a branch (HEAD was detached)."));
        }
        // I submodule non seguono il ramo nuovo.
        if (File.Exists(Path.Combine(repositoryPath, ".gitmodules")))
            notes.Add(UiText.Say(
                "Il ramo nasce solo in questo repository: i submodule restano sui loro rami.",
                "The branch is created in this repository only: the submodules stay on their branches."));
        // Null when detached, so the lineage records only the starting commit.
        var fromBranch = detached
            ? null
            : (await _git.RunAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"], ct: ct)).Stdout.Trim();
        // The full hash is read before the switch, so it is the commit the branch grows from. The
        // note above uses the short form only for display.
        var fromCommit = (await _git.RunAsync(repositoryPath, ["rev-parse", "HEAD"], ct: ct)).Stdout.Trim();

        // I file che il ramo nuovo si porta dietro, letti prima dello switch.
        var carried = await StatusFilesAsync(repositoryPath, ct);
        var create = await _git.RunAsync(repositoryPath, ["switch", "-c", name], ct: ct);
        if (!create.Ok) return Refused(UiText.Say(
            "Il ramo non è stato creato: ",
            "The branch was not created: ") + create.Describe());
        // Logged only after the switch succeeded, with the count read before it.
        _logger.LogInformation("[NuovoRamo] {Repo}: creato {Branch}, {Files} file portati",
            repositoryPath, name, carried.Count);

        // Si registra da dove nasce il ramo, ma non dentro un submodule. Se non riesce, il ramo
        // resta e lo si dice in una nota.
        var super = await _git.RunAsync(repositoryPath, ["rev-parse", "--show-superproject-working-tree"], ct: ct);
        // Outside a submodule this prints nothing. If the command fails, the lineage is not
        // recorded and no note is added.
        if (super.Ok && string.IsNullOrWhiteSpace(super.Stdout))
        {
            var recordProblem = _lineage.Record(
                repositoryPath, name, fromBranch, fromCommit, "title-bar");
            if (recordProblem != null) notes.Add(UiText.Say(
                "Il ramo è creato, ma non ho potuto registrare da dove nasce: " + recordProblem,
                "The branch is created, but I could not record where it comes from: " + recordProblem));
        }

        // Con un messaggio, il lavoro portato dietro finisce in un commit sul ramo nuovo.
        bool committed = false;
        // A blank message, or nothing to carry, skips the commit, so no empty commit is made and
        // Committed stays false.
        if (!string.IsNullOrWhiteSpace(commitMessage) && carried.Count > 0)
        {
            ProjectsManager.EnsureGitignoreEntries(repositoryPath);
            var commit = await _worktree.CommitAllAsync(repositoryPath, commitMessage!, ct);
            // CommitAllAsync reports success as null and failure as text. On failure the method
            // returns here, so no push is attempted and Published stays false.
            if (commit != null)
            {
                _logger.LogWarning("[NuovoRamo] {Repo}: {Branch} creato, commit non riuscito: {Error}",
                    repositoryPath, name, commit);
                return new NewBranchResult
                {
                    Created      = true,
                    Branch       = name,
                    Notes        = notes,
                    CarriedFiles = carried,
                    CommitProblem = UiText.Say(
                        "Il ramo è creato e ci sei sopra, ma il commit non è riuscito e il lavoro è ancora aperto: " + commit,
                        "The branch is created and you are on it, but the commit failed and the work is still open: " + commit)
                };
            }
            committed = true;
        }

        // Without origin the branch still counts as created. PublishProblem explains why it stays
        // local, and Published is false.
        if (!hasOrigin)
            return new NewBranchResult { Created = true, Branch = name, Notes = notes, CarriedFiles = carried, Committed = committed,
                PublishProblem = UiText.Say(
                    "Il progetto non ha un remoto «origin»: il ramo resta su questo computer.",
                    "The project has no «origin» remote: the branch stays on this computer.") };

        var push = await _transport.PushAsync(repositoryPath, "origin", name, ct);
        // A failed push does not undo the switch or the commit. The branch stays checked out, and
        // PublishAsync can retry later.
        if (!push.Ok)
            _logger.LogWarning("[NuovoRamo] {Repo}: {Branch} creato ma non pubblicato: {Error}",
                repositoryPath, name, push.Error);
        return new NewBranchResult
        {
            Created = true,
            Branch = name,
            Notes = notes,
            CarriedFiles = carried,
            Committed = committed,
            Published = push.Ok,
            PublishProblem = push.Ok ? null : UiText.Say(
                "Il ramo è creato e ci sei sopra, ma non è pubblicato: " + push.Error,
                "The branch is created and you are on it, but it is not published: " + push.Error)
        };
    }

    /// <summary>
    /// Pubblica su origin un ramo già creato, per esempio rimasto indietro dopo un push non
    /// riuscito. Non crea nulla: spinge quello che c'è.
    /// </summary>
    public async Task<NewBranchResult> PublishAsync(string repositoryPath, string name, CancellationToken ct = default)
    {
        Require(repositoryPath);
        // Nothing is checked or created here, so Created is always true. Any push failure comes
        // back only in PublishProblem.
        var push = await _transport.PushAsync(repositoryPath, "origin", name, ct);
        return new NewBranchResult
        {
            Created        = true,
            Branch         = name,
            Published      = push.Ok,
            PublishProblem = push.Ok ? null : UiText.Say(
                "Non pubblicato: " + push.Error,
                "Not published: " + push.Error)
        };
    }

    // ---------------------------------------------------------------- helpers

    private async Task<string?> BlockerAsync(string repositoryPath, CancellationToken ct)
    {
        // Prima un'unione rimasta a metà.
        if ((await _guard.ReadMergeAsync(repositoryPath, ct)).InProgress)
            return UiText.Say(
                "C'è un'unione rimasta a metà: va conclusa con un commit, oppure annullata, prima di creare un ramo.",
                "A merge was left half done: finish it with a commit, or abort it, before creating a branch.");

        // Le altre operazioni rimaste a metà, riconosciute dal loro file nella cartella di git;
        // ciascuna si nomina per quello che è.
        foreach (var (marker, noun, nounEn) in new (string, string, string)[]
        {
            ("rebase-merge",     "un rebase",      "a rebase"),
            ("rebase-apply",     "un rebase",      "a rebase"),
            ("CHERRY_PICK_HEAD", "un cherry-pick", "a cherry-pick"),
            ("REVERT_HEAD",      "un revert",      "a revert"),
        })
        {
            // --git-path finds the marker inside git's own directory even when .git is a file, as
            // in a linked worktree. A relative answer is resolved against repositoryPath.
            var path = await _git.RunAsync(repositoryPath, ["rev-parse", "--git-path", marker], ct: ct);
            // If git cannot resolve a marker, that marker is skipped and does not block.
            if (!path.Ok) continue;
            var resolved = Path.IsPathRooted(path.Stdout.Trim())
                ? path.Stdout.Trim()
                : Path.Combine(repositoryPath, path.Stdout.Trim());
            // rebase-merge and rebase-apply are directories while the *_HEAD markers are files,
            // hence both checks.
            if (File.Exists(resolved) || Directory.Exists(resolved))
                return UiText.Say(
                    $"C'è {noun} rimasto a metà: va concluso o annullato prima di creare un ramo.",
                    $"There is {nounEn} left half done: finish or abort it before creating a branch.");
        }
        return null;
    }

    private async Task<string?> NameProblemAsync(string repositoryPath, string name, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(name))
            return UiText.Say("Manca il nome del ramo.", "The branch name is missing.");
        // Runs before show-ref, so a name git rejects never reaches the refs/heads lookup.
        var format = await _git.RunAsync(repositoryPath,
            ["check-ref-format", "--branch", name], ct: ct);
        if (!format.Ok)
            return UiText.Say(
                $"«{name}» non è un nome di ramo valido per git (niente spazi, «..», punto finale o trattino iniziale).",
                $"«{name}» is not a valid git branch name (no spaces, «..», trailing dot or leading hyphen).");
        // show-ref --verify --quiet succeeds only when the ref exists, so Ok means the name is
        // taken.
        var taken = await _git.RunAsync(repositoryPath,
            ["show-ref", "--verify", "--quiet", $"refs/heads/{name}"], ct: ct);
        if (taken.Ok)
            return UiText.Say(
                $"Il ramo «{name}» esiste già: per lavorarci usa il cambio ramo, oppure scegli un altro nome.",
                $"The branch «{name}» already exists: to work on it switch to it, or choose another name.");
        return null;
    }

    /// <summary>
    /// Tutti i file modificati o non tracciati (porcelain -z: record separati da NUL, il nome
    /// dopo i due caratteri di stato e uno spazio).
    /// </summary>
    private async Task<IReadOnlyList<string>> StatusFilesAsync(string repositoryPath, CancellationToken ct)
    {
        var r = await _git.RunAsync(repositoryPath, ["status", "--porcelain", "-z", "--untracked-files=all"], ct: ct);
        // A failed status gives an empty list. CreateAsync then never attempts the commit, because
        // that needs at least one carried file.
        if (!r.Ok) return Array.Empty<string>();
        var parts = r.Stdout.Split('\0');
        var files = new List<string>();
        for (int i = 0; i < parts.Length; i++)
        {
            var record = parts[i];
            if (record.Length < 4) continue;
            // Porcelain v1 puts two status characters and a space before the path, so "??
            // docs/a.md" gives "docs/a.md". Records shorter than four characters cannot hold a
            // path. This also skips the empty element left after the final NUL.
            files.Add(record[3..]);
            // Rinomina/copia: porta con sé il nome di partenza, che arriva dopo.
            if (record[0] == 'R' || record[0] == 'C') i++;
        }
        return files;
    }

    private static NewBranchResult Refused(string why) => new()
    {
        Created = false,
        Error   = why
    };

    private static void Require(string repositoryPath)
    {
        // Unlike the other checks this throws instead of returning a refusal. It is the only
        // exception these methods raise on bad input.
        if (string.IsNullOrWhiteSpace(repositoryPath) || !Directory.Exists(repositoryPath))
            throw new ArgumentException(
                UiText.Say("La cartella del repository non c'è.", "The repository folder does not exist."),
                nameof(repositoryPath));
    }
}

/// <summary>
/// Il foglio prima di aprire un ramo: dove ci si è adesso, se si può aprire un ramo, e il prefisso del giorno.
/// </summary>
public sealed class NewBranchPreview
{
    public string?   CurrentBranch       { get; init; }
    public string?   HeadShort           { get; init; }
    public int       UnpublishedCommits  { get; init; }
    public bool      HasOrigin           { get; init; }
    public bool      HasSubmodules       { get; init; }
    public string?   Blocker             { get; init; }
    public string?   SuggestedPrefix     { get; init; }

    /// <summary>
    /// I file che il ramo nuovo si porterà dietro.
    /// </summary>
    public IReadOnlyList<string> CarriedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Come è andata la creazione o la pubblicazione di un ramo; le note non sono errori.
/// </summary>
public sealed class NewBranchResult
{
    public bool                  Created       { get; init; }
    public string?               Branch        { get; init; }
    public bool                  Published     { get; init; }
    public string?               PublishProblem { get; init; }
    public string?               Error         { get; init; }

    /// <summary>
    /// I file portati sul ramo nuovo.
    /// </summary>
    public IReadOnlyList<string> CarriedFiles { get; init; } = Array.Empty<string>();

    /// <summary>Se i file portati sono finiti in un commit sul ramo nuovo.</summary>
    public bool                  Committed     { get; init; }

    /// <summary>Perché il commit non è riuscito: il ramo è creato comunque e il lavoro resta aperto.</summary>
    public string?               CommitProblem { get; init; }

    public IReadOnlyList<string> Notes         { get; init; } = Array.Empty<string>();
}
