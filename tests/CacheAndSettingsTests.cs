/*
 * Exercises three local services through their public calls: the translation cache kept in a
 * SQLite file, a throttle that merges progress reports, and the saved application settings. The
 * cache test saves rows for two languages, reads them back, then backdates one row straight in the
 * database file and checks that expiry cleanup drops only that row. The settings test saves a
 * config and reloads it through the same static load path.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using EvbeVio.Models;
using EvbeVio.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvbeVio.Tests
{
    public class CacheAndSettingsTests
    {
        /// <summary>Job 15: the local cache, per machine and language.</summary>
        [Fact]
        public void CacheKeepsTranslationsPerLanguageAndDropsOldRows()
        {
            // A fresh fingerprint keeps these rows apart from rows other runs left in the same
            // database file.
            var fingerprint = Guid.NewGuid().ToString("N");
            using var cache = new TranslationCacheService(fingerprint);
            cache.SaveTranslations(new List<TranslationCacheEntry>
            {
                new TranslationCacheEntry { SourceText = "Door", TranslatedText = "门" },
                new TranslationCacheEntry { SourceText = "Same", TranslatedText = "Same" },
                new TranslationCacheEntry { SourceText = "Old", TranslatedText = "旧" },
            }, "简体中文");
            cache.SaveTranslations(new List<TranslationCacheEntry> { new TranslationCacheEntry { SourceText = "Door", TranslatedText = "門" } }, "繁体中文");

            // The duplicate "Door" yields a single hit, and "Same" (saved with a translation equal
            // to its source) does not come back; results are sorted before comparing because their
            // order is not asserted.
            var found = cache.GetCachedTranslations(new List<string> { "Door", "Same", "Old", "Door" }, "简体中文");
            Assert.Equal(new[] { ("Door", "门"), ("Old", "旧") }, found.Select(e => (e.SourceText, e.TranslatedText)).OrderBy(e => e.SourceText));
            Assert.Equal("門", cache.GetCachedTranslations(new List<string> { "Door" }, "繁体中文").Single().TranslatedText);
            // A different fingerprint finds none of these rows, so lookups are scoped by machine
            // as well as by language.
            Assert.Empty(new TranslationCacheService(Guid.NewGuid().ToString("N")).GetCachedTranslations(new List<string> { "Door" }, "简体中文"));

            // The row is backdated by SQL on the cache's own file; the path, table and column
            // names here must match the service's schema, or the update changes nothing and the
            // expiry check below fails.
            using (var db = new SQLiteConnection($"Data Source={Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache", "translation_cache.db")}"))
            {
                db.Open();
                using var age = new SQLiteCommand("UPDATE translation_cache SET created_at = @created WHERE machine_fingerprint = @fingerprint AND source_text = @source", db);
                // 31 days back against a 30-day limit puts "Old" one day past expiry, while
                // "Door", just saved, stays.
                age.Parameters.AddWithValue("@created", DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd HH:mm:ss"));
                age.Parameters.AddWithValue("@fingerprint", fingerprint);
                age.Parameters.AddWithValue("@source", "Old");
                age.ExecuteNonQuery();
            }
            cache.CleanExpiredCache(30);

            Assert.Equal(new[] { "Door" }, cache.GetCachedTranslations(new List<string> { "Door", "Old" }, "简体中文").Select(e => e.SourceText));
        }

        [Fact]
        public void BurstOfReportsGivesOneCallbackWithTheLastValue()
        {
            var delivered = new List<string>();
            // Fifty reports in a tight loop inside a 100 ms window, then a 400 ms wait, must yield
            // one delivery carrying "v49"; the lock guards the list in case the callback runs on
            // another thread.
            var throttle = new ProgressThrottle<string>(100, v => { lock (delivered) delivered.Add(v); });

            for (int i = 0; i < 50; i++) throttle.Report("v" + i);
            Thread.Sleep(400);

            Assert.Equal(new[] { "v49" }, delivered);
        }

        [Fact]
        public void SettingsLoadBackButNotThePermanentFlag()
        {
            // Every checked field is overwritten after loading, so the result does not depend on
            // what earlier runs saved.
            var config = AppConfig.Load();
            config.UserToken = "token-1";
            config.UserPhone = "13800000000";
            config.LastSourceDirectory = "/drawings";
            config.LlmConfigs = new List<LlmProviderConfig> { new LlmProviderConfig { DisplayName = "a" }, new LlmProviderConfig { DisplayName = "b", ModelName = "m" } };
            config.ActiveLlmConfigIndex = 1;
            config.IsPermanent = true;
            config.Save();

            var loaded = AppConfig.Load();

            Assert.Equal(("token-1", "13800000000", "/drawings"), (loaded.UserToken, loaded.UserPhone, loaded.LastSourceDirectory));
            Assert.Equal("m", loaded.GetActiveLlmConfig()!.ModelName);
            // IsPermanent was true when saved yet reloads false, so that flag does not survive a
            // save and load.
            Assert.False(loaded.IsPermanent);
            loaded.ActiveLlmConfigIndex = 2;
            // Index 2 is past the two providers, and the lookup returns null instead of throwing.
            Assert.Null(loaded.GetActiveLlmConfig());
        }
    }
}
