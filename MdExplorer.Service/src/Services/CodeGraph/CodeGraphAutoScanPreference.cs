/*
 * Stores two per-project on/off flags, automatic scan and automatic load, as rows of the user
 * settings database. Each row is named by a prefix plus a hash of the project path. The public
 * getters and setters only pick the prefix and pass through Read and Write. Read and Write share
 * the in-memory _known map: Read fills it from the database on first use, and Write updates it
 * after committing. Each database access opens its own DI scope and resolves a fresh
 * IUserSettingsDB.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph
{
    /// <summary>
    /// Preferenze «scansione automatica» e «caricamento automatico» del grafo del codice di un progetto,
    /// salvate nella tabella { Setting } dell'utente su questa macchina.
    /// </summary>
    public sealed class CodeGraphAutoScanPreference : ICodeGraphAutoScanPreference
    {
        /// <summary>
        /// Name prefix for the automatic scan flag; LoadSettingPrefix gives the load flag a
        /// separate row for the same project.
        /// </summary>
        public const string SettingPrefix = "CodeGraphAutoScan:";

        public const string LoadSettingPrefix = "CodeGraphAutoLoad:";
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<CodeGraphAutoScanPreference> _logger;
        /// <summary>
        /// Cache from full setting name to flag value, kept for the life of this instance; after
        /// the first lookup a flag is served from here.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _known =
            new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

        public CodeGraphAutoScanPreference(
            IServiceScopeFactory scopeFactory,
            ILogger<CodeGraphAutoScanPreference> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }
        public static string SettingName(string projectPath, string prefix = SettingPrefix)
        {
            // Normalizes the path so that equivalent spellings share one row. The path is made
            // absolute and trailing slashes or backslashes are dropped. On Windows it is also
            // lowercased, so C:\Proj\ and c:\proj give the same name.
            string p = System.IO.Path.GetFullPath(projectPath).TrimEnd('/', '\\');
            if (OperatingSystem.IsWindows())
            {
                p = p.ToLowerInvariant();
            }

            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(p));//il nome sta in una colonna corta → hash troncato a 16 byte in esadecimale
            // Keeps the first 16 of the 32 hash bytes as 32 lowercase hex digits, so every name is
            // the prefix plus exactly 32 characters.
            return prefix + Convert.ToHexString(h, 0, 16).ToLowerInvariant();
        }
        public bool IsEnabled(string projectPath)
        {
            return Read(projectPath, SettingPrefix);
        }
        public void Set(string projectPath, bool enabled)
        {
            Write(projectPath, SettingPrefix, enabled, "Scansione automatica del codice per il grafo (per progetto, su questa macchina)");
        }

        public bool IsLoadEnabled(string projectPath)
        {
            return Read(projectPath, LoadSettingPrefix);
        }

        public void SetLoad(string projectPath, bool enabled)
        {
            Write(projectPath, LoadSettingPrefix, enabled, "Caricamento automatico del grafo del codice in Fuseki (per progetto, su questa macchina)");
        }

        private bool Read(string projectPath, string prefix)
        {
            // A blank path reads as disabled without touching the cache or the database.
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return false;
            }

            string name = SettingName(projectPath, prefix);
            // Once a name is cached, this instance does not query the database for it again.
            if (_known.TryGetValue(name, out bool cached))
            {
                return cached;
            }

            try
            {
                using (IServiceScope scope = _scopeFactory.CreateScope())
                {
                    IUserSettingsDB userSettingsDB = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
                    userSettingsDB.Clear();
                    userSettingsDB.BeginTransaction();
                    Setting row = userSettingsDB.GetDal<Setting>().GetList().FirstOrDefault(x => x.Name == name);
                    userSettingsDB.Commit();
                    // A missing row, a null ValueInt or any value other than 1 counts as disabled,
                    // and that result is cached too.
                    bool enabled = row != null && row.ValueInt.GetValueOrDefault() == 1;
                    _known[name] = enabled;
                    return enabled;
                }
            }
            catch (Exception ex)
            {
                // A failed read returns disabled without caching it, so the next call tries the
                // database again.
                _logger.LogWarning(ex, "[CodeGraph] preferenza {Prefix} non leggibile: per ora resta spenta", prefix);
                return false;
            }
        }
        private void Write(string projectPath, string prefix, bool enabled, string description)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                throw new ArgumentException("projectPath", "projectPath");
            }

            string name = SettingName(projectPath, prefix);
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                IUserSettingsDB userSettingsDB = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
                userSettingsDB.BeginTransaction();
                IDAL<Setting> dal = userSettingsDB.GetDal<Setting>();

                // Updates the row with this name if there is one, otherwise creates it;
                // Description is set only on creation.
                Setting row = dal.GetList().FirstOrDefault(x => x.Name == name);
                if (row == null)
                {
                    row = new Setting
                    {
                        Name = name,
                        Description = description
                    };
                }

                row.ValueInt = enabled ? 1 : 0;
                dal.Save(row);
                userSettingsDB.Commit();
                // The cache is updated only after the commit. If Save or Commit throws, the
                // exception reaches the caller and the cached value stays as it was.
                _known[name] = enabled;
                _logger.LogInformation("[CodeGraph] {Prefix} = {Enabled}", prefix, enabled);
            }
        }
    }
}
