namespace MdExplorer.Services;

using System.Linq;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Lingua dell'interfaccia letta dalle impostazioni utente (chiave "Language"), non
/// dalla cultura del processo. Viene letta una sola volta e poi tenuta in memoria;
/// <see cref="Remember"/> la aggiorna senza rileggere il database.
/// </summary>
public sealed class UserSettingsUiLanguage : IUiLanguage
{
    private readonly IServiceScopeFactory _scopeFactory;

    private volatile string _current;

    public UserSettingsUiLanguage(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Only the first call goes to the database; later calls use the cached value.
    /// </summary>
    public string Current => _current ??= Read();

    public void Remember(string language)
        => _current = language == "it" ? "it" : "en";

    private string Read()
    {
        using var scope = _scopeFactory.CreateScope();
        var userSettingsDb = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
        userSettingsDb.BeginTransaction();
        try
        {
            var language = userSettingsDb.GetDal<Setting>().GetList()
                .FirstOrDefault(x => x.Name == "Language")?.ValueString;
            userSettingsDb.Commit();
            // A missing setting, a null value or any value other than "it" gives "en".
            return language == "it" ? "it" : "en";
        }
        catch
        {
            // The exception propagates and nothing is cached, so the next Current reads again.
            userSettingsDb.Rollback();
            throw;
        }
    }
}
