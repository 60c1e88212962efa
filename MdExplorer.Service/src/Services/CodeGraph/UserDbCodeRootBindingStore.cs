/*
 * Persists, in the user settings database, each project's alias-to-local-path bindings and the set
 * of aliases whose reminder was dismissed. Every public operation runs inside WithDb, which opens
 * a fresh scope and resolves the database from it. WithDb then wraps the work in a transaction
 * that commits on success and rolls back on any exception. A project is matched by its normalized
 * full path under PathContainment.Comparison. For bindings that key is kept in ProjectPath; for
 * reminders it is kept in the Setting's Description and is also embedded in its Name.
 */
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using Ad.Tools.Dal.Extensions;
using Microsoft.Extensions.DependencyInjection;
using MdExplorer.Features.Utilities;
using System.Linq.Expressions;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Bindings root->path e promemoria in UserData, per progetto.
/// </summary>
public sealed class UserDbCodeRootBindingStore(IServiceScopeFactory scopeFactory) : ICodeRootBindingStore
{
    /// <summary>
    /// Returns null when the project has no binding for the alias.
    /// </summary>
    public string? Get(string projectPath, string alias)
        => WithDb(db => Find(db, projectPath, alias)?.LocalPath);

    public void Set(string projectPath, string alias, string localPath)
        => WithDb(db =>
        {
            var binding = Find(db, projectPath, alias);
            // Upsert: a new row stores the normalized key, so a later Find matches it; an existing
            // row keeps its identity and only its path and timestamp change.
            if (binding == null)
            {
                db.GetDal<CodeRootBinding>().Save(new CodeRootBinding
                {
                    ProjectPath = Key(projectPath),
                    Alias = alias,
                    LocalPath = localPath,
                    BoundAt = DateTime.UtcNow,
                });
            }
            else
            {
                binding.LocalPath = localPath;
                binding.BoundAt = DateTime.UtcNow;
                db.GetDal<CodeRootBinding>().Save(binding);
            }
            // The value only satisfies WithDb's generic return type.
            return true;
        });

    public void Remove(string projectPath, string alias)
        => WithDb(db =>
        {
            var binding = Find(db, projectPath, alias);
            if (binding != null)
                db.GetDal<CodeRootBinding>().Delete(binding);
            return true;
        });

    private const string ReminderSetting = "CodeRootsReminderDismissed";

    /// <summary>
    /// Stored as newline-separated aliases; a missing or empty setting yields an empty set, and
    /// alias comparison is case-sensitive.
    /// </summary>
    public IReadOnlyCollection<string> DismissedReminders(string projectPath)
        => WithDb(db => (FindReminder(db, projectPath)?.ValueString ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal));

    public void DismissReminders(string projectPath, IEnumerable<string> aliases)
        => WithDb(db =>
        {
            // The new Setting carries the key in Description, which is what FindReminder matches
            // on.
            var setting = FindReminder(db, projectPath) ?? new Setting { Name = ReminderName(projectPath), Description = Key(projectPath) };
            // Union, deduplicated and sorted ordinally: stored "a\nc" plus {b,a} is saved as
            // "a\nb\nc".
            var set = (setting.ValueString ?? string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Concat(aliases)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(a => a, StringComparer.Ordinal);
            setting.ValueString = string.Join("\n", set);
            db.GetDal<Setting>().Save(setting);
            return true;
        });

    private static string ReminderName(string projectName) => $"{ReminderSetting}:{Key(projectName)}";

    private static Setting? FindReminder(IUserSettingsDB db, string projectName)
    {
        var key = Key(projectName);
        // Only the "CodeRootsReminderDismissed:" prefix of the Name is checked; the project itself
        // is matched through Description using PathContainment.Comparison.
        return db.GetDal<Setting>().GetList()
            .Where(s => s.Name.StartsWith(ReminderSetting + ":"))
            .ToList()
            .FirstOrDefault(s => string.Equals(s.Description, key, PathContainment.Comparison));
    }

    private T WithDb<T>(Func<IUserSettingsDB, T> work)
    {
        // The scope, and the database resolved from it, is disposed when the method returns,
        // including when it throws.
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
        db.Clear();
        db.BeginTransaction();
        try
        {
            var result = work(db);
            db.Commit();
            return result;
        }
        catch
        {
            // Rolls back, then rethrows the original exception to the caller.
            db.Rollback();
            throw;
        }
    }

    private static string Key(string projectPath) => Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static CodeRootBinding? Find(IUserSettingsDB db, string projectPath, string alias)
    {
        var key = Key(projectPath);
        // Alias must match exactly; ToList materializes those rows before the project path is
        // compared in memory with PathContainment.Comparison.
        return db.GetDal<CodeRootBinding>().GetList()
            .Where(b => b.Alias == alias)
            .ToList()
            .FirstOrDefault(b => string.Equals(b.ProjectPath, key, PathContainment.Comparison));
    }
}
