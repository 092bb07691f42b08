/*
 * Keeps a per-machine translation cache in a SQLite file, translation_cache.db, inside a Cache
 * folder under the application base directory, with one row per source text, target language and
 * machine fingerprint. The constructor creates the file and schema and opens one connection that
 * every method reuses until Dispose closes it. Lookups return matching rows and raise each row's
 * match_count. Saves insert new rows with INSERT OR IGNORE, then trim the table to 100000 rows by
 * evicting the least-matched, oldest rows, and delete rows older than 30 days. Every query filters
 * on the fingerprint given at construction, so rows written under another fingerprint are never
 * read, counted or deleted here.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace EvbeVio.Services
{
    /// <summary>
    /// 本地翻译缓存条目
    /// </summary>
    public class TranslationCacheEntry
    {
        /// <summary>
        /// Rows returned by lookups fill every field. Entries passed to SaveTranslations need only
        /// SourceText and TranslatedText, because the language comes as a parameter and the date
        /// and count are set in SQL.
        /// </summary>
        public string SourceText { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        public string TargetLanguage { get; set; } = string.Empty;
        /// <summary>
        /// Parsed from the stored "yyyy-MM-dd HH:mm:ss" local-time text.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Number of lookups that found this row, starting at 1 on insert; the lowest counts are
        /// evicted first when the table grows past its limit.
        /// </summary>
        public int MatchCount { get; set; }
    }

    /// <summary>
    /// 本地翻译缓存服务（SQLite）
    /// </summary>
    public class TranslationCacheService : IDisposable
    {
        private readonly string _dbPath;
        private readonly string _machineFingerprint;
        /// <summary>
        /// Opened once in InitializeDatabase and shared by every command in this class.
        /// </summary>
        private SQLiteConnection? _connection;
        /// <summary>
        /// Makes Dispose run its work only once.
        /// </summary>
        private bool _disposed;

        public TranslationCacheService(string machineFingerprint)
        {
            _machineFingerprint = machineFingerprint;
            
            // The folder is created if absent; because the path hangs off the app base directory,
            // each install location has its own cache file.
            var cacheDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");
            Directory.CreateDirectory(cacheDir);
            _dbPath = Path.Combine(cacheDir, "translation_cache.db");
            
            // Schema setup runs synchronously, so a database error here throws out of this
            // constructor and therefore out of SiliconFlowTranslator's constructor.
            InitializeDatabase();
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        private void InitializeDatabase()
        {
            // Creates an empty database file when none exists yet.
            if (!File.Exists(_dbPath))
            {
                SQLiteConnection.CreateFile(_dbPath);
            }

            _connection = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
            _connection.Open();

            // 创建表
            using var createCmd = new SQLiteCommand(@"
                CREATE TABLE IF NOT EXISTS translation_cache (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    source_text TEXT NOT NULL,
                    translated_text TEXT NOT NULL,
                    target_language TEXT NOT NULL,
                    machine_fingerprint TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    match_count INTEGER NOT NULL DEFAULT 1,
                    UNIQUE(source_text, target_language, machine_fingerprint)
                );
                CREATE INDEX IF NOT EXISTS idx_cache_lookup ON translation_cache(source_text, target_language, machine_fingerprint);
                CREATE INDEX IF NOT EXISTS idx_created_at ON translation_cache(created_at);
            ", _connection);
            // The UNIQUE key on (source_text, target_language, machine_fingerprint) is what lets
            // INSERT OR IGNORE keep the first translation of each text. The composite index serves
            // lookups and count updates, and the created_at index serves the expiry delete.
            createCmd.ExecuteNonQuery();

            // 检查旧数据库是否需要添加 match_count 字段
            string checkSql = "PRAGMA table_info(translation_cache)";
            bool hasMatchCount = false;
            using (var checkCmd = new SQLiteCommand(checkSql, _connection))
            using (var reader = checkCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (reader.GetString(1) == "match_count")
                    {
                        hasMatchCount = true;
                        break;
                    }
                }
            }
            
            // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a table lacking
            // match_count gets it here, with existing rows set to 1.
            if (!hasMatchCount)
            {
                using var alterCmd = new SQLiteCommand(
                    "ALTER TABLE translation_cache ADD COLUMN match_count INTEGER NOT NULL DEFAULT 1", _connection);
                alterCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取缓存的翻译
        /// </summary>
        public List<TranslationCacheEntry> GetCachedTranslations(List<string> sourceTexts, string targetLanguage)
        {
            // Null or empty input returns an empty list without touching the database.
            if (sourceTexts == null || sourceTexts.Count == 0)
                return new List<TranslationCacheEntry>();

            var result = new List<TranslationCacheEntry>();
            
            // 去除重复文本
            var uniqueTexts = sourceTexts.Distinct().ToList();

            // 构建查询
            var parameterNames = new List<string>();
            // Builds one named parameter per distinct text; for example, three texts give "IN
            // (@text0,@text1,@text2)". The values are bound as parameters and never spliced into
            // the SQL.
            for (int i = 0; i < uniqueTexts.Count; i++)
            {
                parameterNames.Add($"@text{i}");
            }

            string sql = $@"
                SELECT source_text, translated_text, target_language, created_at, match_count
                FROM translation_cache
                WHERE machine_fingerprint = @fingerprint
                AND target_language = @lang
                AND source_text IN ({string.Join(",", parameterNames)})";

            using var cmd = new SQLiteCommand(sql, _connection);
            cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
            cmd.Parameters.AddWithValue("@lang", targetLanguage);
            
            for (int i = 0; i < uniqueTexts.Count; i++)
            {
                cmd.Parameters.AddWithValue($"@text{i}", uniqueTexts[i]);
            }

            // Rows come back in database order, not input order, and only for texts that have a
            // cached row, so callers match them by SourceText.
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new TranslationCacheEntry
                {
                    SourceText = reader.GetString(0),
                    TranslatedText = reader.GetString(1),
                    TargetLanguage = reader.GetString(2),
                    CreatedAt = DateTime.Parse(reader.GetString(3)),
                    MatchCount = reader.GetInt32(4)
                });
            }

            // 更新匹配计数
            if (result.Count > 0)
            {
                // Each hit raises match_count after it is read, so the returned MatchCount values
                // are the counts from before this lookup.
                IncrementMatchCounts(result);
            }

            return result;
        }

        /// <summary>
        /// 保存翻译到缓存
        /// </summary>
        public void SaveTranslations(List<TranslationCacheEntry> entries, string targetLanguage)
        {
            // Null or empty input returns without opening a transaction.
            if (entries == null || entries.Count == 0) return;

            // 只保存非空且与原文不同的翻译
            // 去除重复（同一原文的不同翻译取第一个）
            var uniqueEntries = entries
                .Where(e => !string.IsNullOrWhiteSpace(e.SourceText) && 
                             !string.IsNullOrWhiteSpace(e.TranslatedText) &&
                             e.SourceText != e.TranslatedText)
                .GroupBy(e => e.SourceText)
                .Select(g => g.First())
                .ToList();

            // After filtering, two entries for the same source keep only the first, and an entry
            // whose translation equals its source is dropped; if nothing is left, the method
            // returns.
            if (uniqueEntries.Count == 0) return;

            try
            {
                // All inserts share one transaction and are rolled back together on any failure.
                // Rows whose key already exists are left unchanged, so a newer translation never
                // replaces a cached one.
                using var transaction = _connection!.BeginTransaction();
                try
                {
                    var sql = @"
                        INSERT OR IGNORE INTO translation_cache (source_text, translated_text, target_language, machine_fingerprint, created_at, match_count)
                        VALUES (@source, @translated, @lang, @fingerprint, @created, 1)";

                    foreach (var entry in uniqueEntries)
                    {
                        using var cmd = new SQLiteCommand(sql, _connection, transaction);
                        cmd.Parameters.AddWithValue("@source", entry.SourceText);
                        cmd.Parameters.AddWithValue("@translated", entry.TranslatedText);
                        cmd.Parameters.AddWithValue("@lang", targetLanguage);
                        cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                        // Stored in local time as sortable text, which the date() comparisons in
                        // the cleanup and stats queries read.
                        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }

                    // After the commit, size and age trimming run on every save; their errors,
                    // like insert errors, are swallowed by the outer catch.
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }

                // 清理多余的缓存
                CleanUpExcessiveCache(100000);

                // 清理过期的缓存（30天）
                CleanExpiredCache(30);
            }
            catch (Exception)
            {
                // 忽略缓存保存失败
            }
        }

        /// <summary>
        /// 获取缓存统计信息
        /// </summary>
        public (int TotalEntries, int TodayCacheHits) GetCacheStats()
        {
            // Both counts are limited to this fingerprint. The second counts rows whose created_at
            // falls on today's local date, meaning entries added today rather than lookups that
            // hit.
            string sql = @"SELECT COUNT(*) FROM translation_cache WHERE machine_fingerprint = @fingerprint";
            string todaySql = @"
                SELECT COUNT(*) FROM translation_cache 
                WHERE machine_fingerprint = @fingerprint 
                AND date(created_at) = date('now', 'localtime')";

            int totalEntries = 0;
            int todayHits = 0;

            using (var cmd = new SQLiteCommand(sql, _connection))
            {
                cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                // COUNT(*) always yields one scalar row, converted from SQLite's integer type to
                // int.
                totalEntries = Convert.ToInt32(cmd.ExecuteScalar());
            }

            using (var cmd = new SQLiteCommand(todaySql, _connection))
            {
                cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                todayHits = Convert.ToInt32(cmd.ExecuteScalar());
            }

            return (totalEntries, todayHits);
        }

        /// <summary>
        /// 清理超过指定天数的过期缓存
        /// </summary>
        public void CleanExpiredCache(int daysToKeep = 30)
        {
            // Deletes rows whose created_at date falls before the current UTC date minus
            // daysToKeep; with 30, a row dated 31 days back goes and one dated exactly 30 days
            // back stays.
            string sql = @"
                DELETE FROM translation_cache
                WHERE machine_fingerprint = @fingerprint
                AND date(created_at) < date('now', @days)";

            using (var cmd = new SQLiteCommand(sql, _connection))
            {
                cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                // The SQLite date modifier is built from the argument, so 30 gives "-30 days".
                cmd.Parameters.AddWithValue("@days", $"-{daysToKeep} days");
                int deleted = cmd.ExecuteNonQuery();

                // VACUUM rewrites the whole file to reclaim space, so it runs only when something
                // was deleted.
                if (deleted > 0)
                {
                    // 优化数据库
                    using var vacuumCmd = new SQLiteCommand("VACUUM", _connection);
                    vacuumCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 增加匹配计数
        /// </summary>
        private void IncrementMatchCounts(List<TranslationCacheEntry> entries)
        {
            // Runs one UPDATE per returned row, outside any transaction; TargetLanguage comes from
            // the row just read, so it matches the lookup's language.
            foreach (var entry in entries)
            {
                using var cmd = new SQLiteCommand(@"
                    UPDATE translation_cache
                    SET match_count = match_count + 1
                    WHERE source_text = @source
                    AND target_language = @lang
                    AND machine_fingerprint = @fingerprint", _connection);
                
                cmd.Parameters.AddWithValue("@source", entry.SourceText);
                cmd.Parameters.AddWithValue("@lang", entry.TargetLanguage);
                cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 清理多余的缓存（保留最常用的）
        /// </summary>
        public void CleanUpExcessiveCache(int maxCount = 100000)
        {
            // 获取当前缓存数量
            using (var cmd = new SQLiteCommand(
                "SELECT COUNT(*) FROM translation_cache WHERE machine_fingerprint = @fingerprint", _connection))
            {
                cmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                int currentCount = Convert.ToInt32(cmd.ExecuteScalar());

                // Nothing happens at or below the limit; for example, 100000 rows with maxCount
                // 100000 leave the table untouched and skip VACUUM.
                if (currentCount <= maxCount) return;

                // 保留匹配次数最高的，删除匹配次数低的
                int deleteCount = currentCount - maxCount;
                
                // Deletes exactly the excess, lowest match_count first and oldest first among
                // ties; for example, 100050 rows lose the 50 least-matched.
                using var deleteCmd = new SQLiteCommand(@"
                    DELETE FROM translation_cache
                    WHERE machine_fingerprint = @fingerprint
                    AND id IN (
                        SELECT id FROM translation_cache
                        WHERE machine_fingerprint = @fingerprint
                        ORDER BY match_count ASC, created_at ASC
                        LIMIT @deleteCount
                    )", _connection);

                deleteCmd.Parameters.AddWithValue("@fingerprint", _machineFingerprint);
                deleteCmd.Parameters.AddWithValue("@deleteCount", deleteCount);
                deleteCmd.ExecuteNonQuery();
            }

            // 优化数据库
            using var vacuumCmd = new SQLiteCommand("VACUUM", _connection);
            // Reached only after the delete above, since the early return skips it.
            vacuumCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing; the connection is closed and released only once.
            if (!_disposed)
            {
                _connection?.Close();
                _connection?.Dispose();
                _disposed = true;
            }
        }
    }
}
