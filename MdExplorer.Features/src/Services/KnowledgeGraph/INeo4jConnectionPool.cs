using System;
using Neo4j.Driver;

namespace MdExplorer.Features.Services.KnowledgeGraph
{
    /// <summary>
    /// Pool IDriver per connessione Neo4j, per progetto.
    /// </summary>
    public interface INeo4jConnectionPool
    {
        /// <summary>
        /// Restituisce (o crea) il driver per il progetto.
        /// </summary>
        IDriver GetOrCreateDriver(Guid projectId, string uri, string username, string passwordPlain);

        /// <summary>
        /// Chiude il driver di un progetto.
        /// </summary>
        void Invalidate(Guid projectId);

        /// <summary>
        /// Probe one-shot per il bottone "Test connection" del dialog.
        /// </summary>
        System.Threading.Tasks.Task<bool> TestConnectionAsync(
            string uri,
            string username,
            string passwordPlain,
            string database);
    }
}
