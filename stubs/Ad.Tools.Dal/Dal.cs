// Stand-in for the outside data-access library Ad.Tools.Dal (not served): the members the program calls,
// over NHibernate sessions.
using System.Data.Common;
using Ad.Tools.Dal.Abstractions.Interfaces;
using NHibernate;
using NHibernate.Driver;

namespace Ad.Tools.Dal.Abstractions.Interfaces
{
    /// One unit of work on a database: an NHibernate session with its current transaction.
    public interface ISessionDB : IDisposable
    {
        ITransaction BeginTransaction();
        void Commit();
        void Rollback();
        void Clear();
        void Flush();
        void Evict(object entity);
        ISQLQuery CreateSQLQuery(string sql);
    }

    /// The rows of one entity type.
    public interface IDAL<T>
    {
        IQueryable<T> GetList();
        /// Inserts or updates; an insert assigns the entity's id.
        void Save(T entity);
        void Delete(T entity);
    }

    /// Opens a new session on the database TDb names.
    public interface IDALFactory<TDb> where TDb : ISessionDB
    {
        TDb OpenSession();
    }
}

namespace Ad.Tools.Dal
{
    /// An ISessionDB over one NHibernate session. Session-level Commit and Rollback end the transaction
    /// BeginTransaction opened; a Save outside a transaction is flushed at once.
    public class SessionDB(ISession session) : ISessionDB
    {
        public ISession Session { get; } = session;

        public ITransaction BeginTransaction() => Session.BeginTransaction();

        public void Commit()
        {
            var tx = Session.GetCurrentTransaction();
            if (tx is { IsActive: true }) tx.Commit();
            else Session.Flush();
        }

        public void Rollback()
        {
            var tx = Session.GetCurrentTransaction();
            if (tx is { IsActive: true }) tx.Rollback();
        }

        public void Clear() => Session.Clear();
        public void Flush() => Session.Flush();
        public void Evict(object entity) => Session.Evict(entity);
        public ISQLQuery CreateSQLQuery(string sql) => Session.CreateSQLQuery(sql);
        public void Dispose() => Session.Dispose();
    }

    sealed class DAL<T>(ISession session) : IDAL<T>
    {
        public IQueryable<T> GetList() => session.Query<T>();

        public void Save(T entity)
        {
            session.SaveOrUpdate(entity);
            if (session.GetCurrentTransaction() is not { IsActive: true }) session.Flush();
        }

        public void Delete(T entity)
        {
            session.Delete(entity);
            if (session.GetCurrentTransaction() is not { IsActive: true }) session.Flush();
        }
    }

    /// NHibernate has no driver for Microsoft.Data.Sqlite, the SQLite provider that runs on x64 and Arm.
    public sealed class MicrosoftDataSqliteDriver : DriverBase
    {
        public override DbConnection CreateConnection() => new Microsoft.Data.Sqlite.SqliteConnection();
        public override DbCommand CreateCommand() => new Microsoft.Data.Sqlite.SqliteCommand();
        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";
        public override bool SupportsMultipleOpenReaders => false;
    }
}

namespace Ad.Tools.Dal.Extensions
{
    public static class DalExtensions
    {
        public static IDAL<T> GetDal<T>(this ISessionDB db) where T : class
            => new DAL<T>(((SessionDB)db).Session);
    }
}

namespace Ad.Tools.Dal.Abstractions.Entities
{
    /// The library's entity namespace, which the program imports; its entities are its own.
    static class EntitiesNamespace;
}
