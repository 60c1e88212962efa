/*
 * Records where a git branch came from and reads back every recorded origin for a project. Record
 * resolves the creator's email and builds a BranchOrigin. Inside the store's exclusive section, it
 * writes that origin under the store root and publishes the relative path, returning null on
 * success or a problem message. All refreshes the store, then loads every origin, taking the
 * exclusive section separately for each step.
 */
namespace MdExplorer.Services.AgentRun;

using MdExplorer.Features.Agents.Workflow.Scheduler;
using MdExplorer.Features.Services;
using MdExplorer.Services.Federation;
using Microsoft.Extensions.Logging;

/// <summary>
/// Lo store dei rami: registrare l'origine di un ramo e leggerla. Scrive sotto
/// il lock di progetto (<see cref="IRoundStore.Exclusive{T}"/>).
/// </summary>
public class BranchLineageService : IBranchLineage
{
    private readonly IRoundStore _store;
    private readonly IEffectiveOwnerIdentity _identity;
    private readonly ILogger<BranchLineageService> _logger;

    public BranchLineageService(IRoundStore store, IEffectiveOwnerIdentity identity, ILogger<BranchLineageService> logger)
    {
        _store = store;
        _identity = identity;
        _logger = logger;
    }

    public string? Record(string projectPath, string branch, string? from, string? commit, string kind, string? roundId = null)
    {
        // A message is returned instead of throwing, and any non-null result means the origin was
        // not published.
        if (!_store.IsAvailable(projectPath))
        {
            return UiText.Say("il progetto non è un repository git.", "the project is not a git repository.");
        }

        string? by;
        // If the email cannot be resolved, only a warning is logged, and the origin is still
        // recorded with By left null.
        try
        {
            by = _identity.ResolveEmail(projectPath);
        }
        catch (Exception ex)
        {
            by = null;
            _logger.LogWarning(ex, "[Rami] chi crea il ramo {Branch} non si sa", branch);
        }

        var origin = new BranchOrigin
        {
            Branch = branch,
            From = string.IsNullOrWhiteSpace(from) ? null : from.Trim(),
            Commit = commit?.Trim(),
            By = by,
            At = DateTime.UtcNow,
            Kind = kind,
            Round = roundId,
        };

        try
        {
            // Writing the file and publishing it share one Exclusive call, so both run under the
            // project lock together.
            var problem = _store.Exclusive(projectPath, () =>
            {
                BranchLineage.Write(_store.Root(projectPath), origin);
                return _store.PublishPath(
                    projectPath,
                    BranchLineage.RelativePath(branch),
                    $"ramo {branch}: nato da {(origin.From ?? origin.Commit)} ({kind})");
            });

            if (problem == null)
            {
                _logger.LogInformation("[Rami] {Project}: {Branch} nato da {From} ({Kind}) registrato", projectPath, branch, origin.From ?? origin.Commit, kind);
            }
            else
            {
                _logger.LogWarning("[Rami] {Project}: origine di {Branch} non pubblicata: {Problem}", projectPath, branch, problem);
            }

            return problem;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            _logger.LogError(ex, "[Rami] {Project}: origine di {Branch} non registrata", projectPath, branch);
            return ex.Message;
        }
    }

    public IReadOnlyDictionary<string, BranchOrigin> All(string projectPath)
    {
        if (!_store.IsAvailable(projectPath))
        {
            return new Dictionary<string, BranchOrigin>();
        }

        // Refresh is handed a callback that runs its work inside Exclusive, so the refresh also
        // happens under the lock.
        _store.Refresh(projectPath, work => _store.Exclusive(projectPath, () =>
        {
            work();
            return 0;
        }));
        return _store.Exclusive(projectPath, () => BranchLineage.LoadAll(_store.Root(projectPath)));
    }
}
