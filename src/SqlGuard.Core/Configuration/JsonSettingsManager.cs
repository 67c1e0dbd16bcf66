using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SqlGuard.Core.Rules;

namespace SqlGuard.Core.Configuration
{
    /// <summary>
    /// Backend JSON con reconciliation con la catalog al load per le nuove
    /// rule aggiunte in minor. Se il file è assente, restituisce
    /// <see cref="SqlGuardSettings" /> con i defaults dalla catalog all'atto del primo load.
    /// </summary>
    public class JsonSettingsManager : ISettingsManager
    {
        private readonly string _filePath;
        
        public JsonSettingsManager(string filePath)
        {
            _filePath = filePath;
        }
        
        public SqlGuardSettings Load()
        {
            var loaded = LoadRaw();
            Normalize(loaded);
            return loaded;
        }
        
        private SqlGuardSettings LoadRaw()
        {
            // Unlike the rating store, a missing file and an unreadable file both give defaults
            // here.
            if (!File.Exists(_filePath))
            {
                return new SqlGuardSettings();
            }
            try
            {
                var raw = File.ReadAllText(_filePath);
                // JSON "null" yields defaults instead of a null settings object.
                return JsonSerializer.Deserialize<SqlGuardSettings>(raw) ?? new SqlGuardSettings();
            }
            catch (Exception)
            {
                // File corrotto: ripartiamo da defaults e sovrascriviamo al prossimo Save().
                return new SqlGuardSettings();
            }
        }
        
        private static void Normalize(SqlGuardSettings settings)
        {
            // Lists set to null in the JSON are restored so callers never see null.
            settings.Rules ??= new List<RuleSetting>();
            settings.TableWhitelist ??= new List<WhitelistEntry>();
            settings.DangerousStoredProcedures ??= new List<string>();
            foreach (var rule in RuleCatalog.AllRules)
            {
                // Only missing ids are added; stored entries for rules no longer in the catalog
                // are kept, and new rules start enabled.
                if (!settings.Rules.Any(r => r.RuleId == rule.Id))
                {
                    settings.Rules.Add(new RuleSetting { RuleId = rule.Id, Enabled = true });
                }
            }
        }
        
        public void Save(SqlGuardSettings settings)
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // A direct overwrite: an interruption can leave a truncated file, which the next Load
            // turns into defaults.
            File.WriteAllText(_filePath, json);
        }
    }
}
