using Microsoft.Extensions.DependencyInjection;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// Le impostazioni del telecomando in <c>UserDB.Setting</c> (namespace <c>Telegram.</c>):
/// il token del bot è <b>protetto</b>, gli altri sono rubrica e interruttori chiari.
/// </summary>
public sealed class TelegramSettingsStore
{
    /// <summary>
    /// These names are the keys stored in the DB: renaming one orphans existing rows.
    /// </summary>
    public const string TokenProtected = "Telegram.BotTokenProtected";
    public const string BotId = "Telegram.BotId";
    public const string BotUsername = "Telegram.BotUsername";
    public const string OwnerId = "Telegram.OwnerId";
    public const string OwnerName = "Telegram.OwnerName";
    public const string Enabled = "Telegram.Enabled";
    public const string Role = "Telegram.Role";
    public const string InstallationName = "Telegram.InstallationName";
    /// <summary>
    /// ReadAll and Write see only names with this prefix, and every key above starts with it.
    /// </summary>
    const string Prefix = "Telegram.";

    private readonly IServiceScopeFactory _scopeFactory;

    public TelegramSettingsStore(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    /// <summary>Una sessione nuova a ogni chiamata: niente entità trattenute fra una
    /// connessione e l'altra.</summary>
    public IReadOnlyDictionary<string, string> ReadAll() => InTransaction(db =>
        db.GetDal<Setting>().GetList()
          .Where(x => x.Name.StartsWith(Prefix))
          .ToDictionary(x => x.Name, x => x.ValueString));

    /// <summary>
    /// A null value deletes the row; a null value for a key with no row does nothing.
    /// </summary>
    public void Write(IReadOnlyDictionary<string, string?> values) => InTransaction<object?>(db =>
    {
        var dal = db.GetDal<Setting>();
        // Rows are loaded once per Write and matched by exact name below.
        var existing = dal.GetList().Where(x => x.Name.StartsWith(Prefix)).ToList();
        foreach (var (name, value) in values)
        {
            var current = existing.FirstOrDefault(x => x.Name == name);
            if (current is not null)
            {
                // L'istanza si espelle dalla sessione e la riga si aggiorna per chiave.
                db.Evict(current);
                // value == null ⇒ si rimuove la riga (es. scaricare il token): più chiaro di "" in DB.
                var stmt = value is null
                    ? "DELETE FROM Setting WHERE Name = :name"
                    : "UPDATE Setting SET ValueString = :val WHERE Name = :name";
                // The row is updated by Name through SQL. The entity was evicted, so the session
                // does not flush its stale copy over it.
                var q = db.CreateSQLQuery(stmt).SetParameter("name", name);
                if (value is not null) q.SetParameter("val", value);
                q.ExecuteUpdate();
            }
            else if (value is not null)
            {
                // A row is inserted only for a key not found above and with a non-null value.
                dal.Save(new Setting { Name = name, Description = "Telecomando Telegram", ValueString = value });
            }
        }
        return null;
    });

    public void Write(string name, string value) => Write(new Dictionary<string, string?> { [name] = value });

    /// <summary>
    /// Each call gets its own scope and transaction. Any exception rolls back, so a multi-key Write
    /// is all or nothing.
    /// </summary>
    private T InTransaction<T>(Func<IUserSettingsDB, T> work)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
        db.BeginTransaction();
        try
        {
            var result = work(db);
            db.Commit();
            return result;
        }
        catch
        {
            db.Rollback();
            throw;
        }
    }
}
