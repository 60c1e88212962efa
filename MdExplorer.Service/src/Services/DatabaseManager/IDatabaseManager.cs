/*
 * Keyed by connection id. RegisterConnection takes an id with a project path, GetProjectPath
 * returns a path for an id, and GetContext, HasConnection and UnregisterConnection take only the
 * id. Three CreateIsolated members return engine or project database interfaces; one of them is
 * keyed by project path instead.
 */
using MdExplorer.Abstractions.DB;

namespace MdExplorer.Services.DatabaseManager
{
    public interface IDatabaseManager
    {
        void RegisterConnection(string connectionId, string projectPath);
        ConnectionDatabaseContext GetContext(string connectionId);
        void UnregisterConnection(string connectionId);
        bool HasConnection(string connectionId);
        string GetProjectPath(string connectionId);
        IEngineDB CreateIsolatedEngineDB(string connectionId);
        IProjectDB CreateIsolatedProjectDB(string connectionId);
        IEngineDB CreateIsolatedEngineDBForProjectPath(string projectPath);
        string[] GetRegisteredConnectionIds();
    }
}
