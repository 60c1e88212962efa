/*
 * Holds the details kept for one connection: its project path and id, the engine and project
 * connection strings, and when it was registered.
 */
using System;
using Ad.Tools.Dal.Abstractions;
using NHibernate;


namespace MdExplorer.Services.DatabaseManager
{
    public class ConnectionDatabaseContext
    {
        public string ConnectionId { get; set; }
        public string ProjectPath { get; set; }
        public Guid ProjectId { get; set; }
        public string EngineConnectionString { get; set; }
        public string ProjectConnectionString { get; set; }
        public DateTime RegisteredAt { get; set; }
    }
}
