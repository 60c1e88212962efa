using System.Collections.Concurrent;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using Ad.Tools.Dal.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// File Actions for remote folders, question 2 of Roleplay-Remote.pdf (§5):
/// the FIRST time a user runs a file action over a host, ask before uploading
/// MDE Remote over there ("Vuoi installare MDE Remote su 192.168.1.55? [s/N]");
/// answered yes once, done for good, no matter how many folders that host has.
/// The default is N — downloading a program onto a server uninvited is not
/// something this code decides for the user.
///
/// A file action always acts on the local folder; the remote host only enters
/// when MDE pushes the rendered markdown after mutating it (Roleplay-Remote.pdf,
/// §6/§14). The server settings (consent + the optional folder for the agent)
/// live per destination: each host is decided once.
/// </summary>
public interface IRemoteServerSettings
{
    bool UploadAllowed(string destination);

    void AllowUpload(string destination);

    /// <summary>
    /// Where MDE keeps its agent on this server: empty means the default
    /// $HOME/.cache/mdexplorer of RemoteAgentLocator.
    /// </summary>
    string? AgentFolder(string destination);

    /// <summary>
    /// Sets (or, with null, clears) the folder. Throws InvalidOperationException
    /// when the folder starts with ~, contains ".." or a line break:
    /// MDE Remote never expands either, and a half-typed folder must not be
    /// stored (it would fail every later connection of that host).
    /// </summary>
    void SetAgentFolder(string destination, string? folder);
}

/// <summary>
/// Consent and agent folder stored per destination in Settings (a UserDB
/// setting: bool "RemoteAgentUploadAllowed:<host>", string
/// "RemoteAgentFolder:<host>"), the same store as the rest of the profile.
/// </summary>
public sealed class UserDbRemoteServerSettings : IRemoteServerSettings
{
    private const string UploadSetting = "RemoteAgentUploadAllowed";
    private const string FolderSetting = "RemoteAgentFolder";

    private readonly IServiceScopeFactory _scopeFactory;

    public UserDbRemoteServerSettings(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    /// <summary>
    /// Consent is the mere presence of the row. None of its values are read, so any row named for
    /// this host counts as yes.
    /// </summary>
    public bool UploadAllowed(string destination) =>
        WithDb(db => Find(db, UploadSetting, destination) is not null);

    public void AllowUpload(string destination)
    {
        WithDb(db =>
        {
            // Checked first, so repeated consent never adds a second row for the same host.
            if (Find(db, UploadSetting, destination) is null)
            {
                db.GetDal<Setting>().Save(new Setting
                {
                    Name = NameOf(UploadSetting, destination),
                    Description = destination,
                    ValueDateTime = DateTime.UtcNow,
                });
            }
            // The result is unused; WithDb only needs some value to return.
            return true;
        });
    }

    public string? AgentFolder(string destination) =>
        WithDb(db => Find(db, FolderSetting, destination)?.ValueString);

    public void SetAgentFolder(string destination, string? folder)
    {
        WithDb(db =>
        {
            // Validation runs inside the transaction. An invalid folder throws, the transaction is
            // rolled back, and the stored folder stays as it was.
            var normalized = RemoteAgentFolders.Normalize(folder);
            var setting = Find(db, FolderSetting, destination);
            // Null or blank clears the setting by deleting the row, so AgentFolder returns null
            // and the default applies.
            if (normalized is null)
            {
                if (setting is not null)
                {
                    db.GetDal<Setting>().Delete(setting);
                }
                return true;
            }
            // The existing row is reused, keeping one folder row per host.
            setting ??= new Setting { Name = NameOf(FolderSetting, destination), Description = destination };
            setting.ValueString = normalized;
            db.GetDal<Setting>().Save(setting);
            return true;
        });
    }

    /// <summary>
    /// The destination is used verbatim. For example, "RemoteAgentFolder:user@host" and
    /// "RemoteAgentFolder:host" are separate settings.
    /// </summary>
    private static string NameOf(string setting, string destination) => setting + ":" + destination;

    private static Setting? Find(IUserSettingsDB db, string setting, string destination)
    {
        var name = NameOf(setting, destination);
        // The whole Setting list is read and filtered in memory by exact, case-sensitive name. If
        // several rows match, the first one wins.
        return db.GetDal<Setting>().GetList().Where(s => s.Name == name).ToList().FirstOrDefault();
    }

    private T WithDb<T>(Func<IUserSettingsDB, T> work)
    {
        // Each call gets its own scope, so no IUserSettingsDB instance is shared between calls or
        // threads.
        using var scope = _scopeFactory.CreateScope();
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
            // Any failure, including a rejected folder, rolls back and rethrows the original
            // exception.
            db.Rollback();
            throw;
        }
    }
}

/// <summary>
/// Non-persistent settings for the headless pieces (tests, the remote demo).
/// AllowAll reproduces the old behaviour — upload without asking — so that
/// the flow that knows nothing about consent keeps working wherever no UI is
/// there to ask (an HTTP caller is expected to ask first, through
/// RemoteUploadConsentRequiredException).
/// </summary>
public sealed class MemoryRemoteServerSettings : IRemoteServerSettings
{
    /// <summary>
    /// Only key presence is consulted; the bool value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _allowed = new();
    private readonly ConcurrentDictionary<string, string> _folders = new();

    public MemoryRemoteServerSettings(bool allowAll = false) => AllowAll = allowAll;

    public bool AllowAll { get; }

    /// <summary>
    /// AllowAll says yes for every host without recording anything, so clearing it later is
    /// impossible short of a new instance.
    /// </summary>
    public bool UploadAllowed(string destination) => AllowAll || _allowed.ContainsKey(destination);

    public void AllowUpload(string destination) => _allowed[destination] = true;

    public string? AgentFolder(string destination) => _folders.TryGetValue(destination, out var folder) ? folder : null;

    public void SetAgentFolder(string destination, string? folder)
    {
        // Same validation as the persistent store, so both reject the same folders.
        var normalized = RemoteAgentFolders.Normalize(folder);
        if (normalized is null)
        {
            _folders.TryRemove(destination, out _);
            return;
        }
        _folders[destination] = normalized;
    }
}
