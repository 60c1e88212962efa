/*
 * Builds one NHibernate session factory over a SQLite file from every exported class ending in Map
 * in the entity mapping namespace. It then runs the generated schema script on a session. Each
 * create table statement is rewritten to create table if not exists, so tables already in the file
 * are left with their rows. OpenSession wraps each new NHibernate session in the IUserSettingsDB
 * type, and Dispose closes the factory.
 */
using Ad.Tools.Dal;
using Ad.Tools.Dal.Abstractions.Interfaces;
using MdExplorer.Abstractions.Entities.UserDB;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using NHibernate.Dialect;
using NHibernate.Mapping.ByCode;

namespace MdExplorer.Abstractions.DB;

/// The user settings database in one SQLite file: its mapping, its schema (created at start, table by
/// table where missing) and its sessions.
public sealed class UserSettingsDatabase : IDALFactory<IUserSettingsDB>, IDisposable
{
    private readonly ISessionFactory _sessions;

    public UserSettingsDatabase(string file)
    {
        // SQLite needs the folder to exist before it can create the file in it; a bare file name
        // resolves against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var configuration = new Configuration().DataBaseIntegration(db =>
        {
            db.Dialect<SQLiteDialect>();
            db.Driver<MicrosoftDataSqliteDriver>();
            db.ConnectionString = "Data Source=" + file;
            // Microsoft.Data.Sqlite has no schema collections to read the keywords from.
            db.KeywordsAutoImport = Hbm2DDLKeyWords.None;
        });
        var mapper = new ModelMapper();
        // Only exported types in SettingMap's namespace whose names end in Map are added, so a new
        // entity mapping is picked up by naming it that way and placing it beside SettingMap.
        mapper.AddMappings(typeof(SettingMap).Assembly.GetExportedTypes()
            .Where(t => t.Namespace == typeof(SettingMap).Namespace && t.Name.EndsWith("Map")));
        configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
        _sessions = configuration.BuildSessionFactory();

        using var session = _sessions.OpenSession();
        foreach (var statement in configuration.GenerateSchemaCreationScript(new SQLiteDialect()))
        {
            // Example: "create table Setting (...)" becomes "create table if not exists Setting
            // (...)"; the match ignores case, and any other statement is run unchanged.
            var sql = statement.StartsWith("create table ", StringComparison.OrdinalIgnoreCase)
                ? "create table if not exists " + statement["create table ".Length..]
                : statement;
            session.CreateSQLQuery(sql).ExecuteUpdate();
        }
    }

    public IUserSettingsDB OpenSession() => new UserSettingsDB(_sessions.OpenSession());

    public void Dispose() => _sessions.Dispose();

    private sealed class UserSettingsDB(ISession session) : SessionDB(session), IUserSettingsDB;
}
