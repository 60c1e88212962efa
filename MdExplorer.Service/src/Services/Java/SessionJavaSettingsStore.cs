/*
 * Reads and writes the JavaPath and JavaPathSource rows of the Setting table through a session the
 * caller owns, so its writes join the caller's transaction. Read loads all settings and returns
 * null for a name with no row. Write and MarkSource go through Upsert, which either inserts a row
 * or updates an existing one with raw SQL.
 */
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Utilities;
using NHibernate;
using System;
using System.Linq;

namespace MdExplorer.Services.Java;

/// <summary>
/// Il record <see cref="Setting"/> per il percorso di Java, aperto sulla
/// sessione che fornisce il chiamante.
/// </summary>
public sealed class SessionJavaSettingsStore : IJavaSettingsStore
{
    public const string PathName = "JavaPath";
    public const string SourceName = "JavaPathSource";

    private readonly ISessionDB _session;

    public SessionJavaSettingsStore(ISessionDB session)
    {
        _session = session
                   ?? throw new ArgumentNullException(nameof(session));
    }

    public (string Path, string Source) Read()
    {
        // The settings are loaded once and filtered in memory; when a name is duplicated, the
        // first row returned wins.
        var all = _session.GetDal<Setting>().GetList().ToList();

        string path = all.FirstOrDefault(s => s.Name == PathName)?.ValueString;
        string source = all.FirstOrDefault(s => s.Name == SourceName)?.ValueString;

        return (path, source);
    }

    public void Write(string path, string source)
    {
        Upsert(PathName, path);
        Upsert(SourceName, source);
    }

    /// <summary>
    /// Aggiorna la provenienza senza toccare il percorso.
    /// </summary>
    public void MarkSource(string source)
    {
        Upsert(SourceName, source);
    }

    private void Upsert(string name, string value)
    {
        var dal = _session.GetDal<Setting>();
        // The lookup is by name only, so the raw UPDATE below changes every row with that name,
        // not just this one.
        var existing = dal.GetList().FirstOrDefault(s => s.Name == name);

        if (existing != null)
        {
            // Evicting the loaded entity stops the session from tracking its old value alongside
            // the SQL update. The UPDATE stores a null value as an empty string.
            _session.Evict(existing);

            _session
                .CreateSQLQuery("UPDATE Setting SET ValueString = :val WHERE Name = :name")
                .SetParameter("val", value ?? string.Empty)
                .SetParameter("name", name)
                .ExecuteUpdate();
        }
        else
        {
            // A new row stores the value exactly as given, so a null stays null here, unlike the
            // update path.
            dal.Save(new Setting { Name = name, ValueString = value });
        }
    }
}
