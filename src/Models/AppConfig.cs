/*
 * Holds the program's settings as indented JSON through Newtonsoft.Json. Load gives defaults when
 * the file is absent or holds JSON null, and Save rewrites the whole file from every public
 * property except IsPermanent. Each Load builds a new instance, so a saved change reaches other
 * holders only once they load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace EvbeVio.Models
{
    /// <summary>
    /// 应用设置，保存在程序目录下的 settings.json
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Resolved from the program's directory, not the working directory, so the file sits
        /// beside the executable.
        /// </summary>
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public string ServerUrl { get; set; } = "http://localhost:8000";
        public string UserToken { get; set; } = string.Empty;
        public string UserPhone { get; set; } = string.Empty;

        /// <summary>
        /// The server's answer for this run (quota check); never read from or written to the file.
        /// </summary>
        [JsonIgnore]
        public bool IsPermanent { get; set; }

        public string? LastSourceDirectory { get; set; }
        public List<LlmProviderConfig> LlmConfigs { get; set; } = new List<LlmProviderConfig>();
        public int ActiveLlmConfigIndex { get; set; }
        public string OdaConverterPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ODAFileConverter.exe");
        public string WxPayApiKey { get; set; } = string.Empty;
        public string WxPayBaseUrl { get; set; } = "http://localhost:8000/api/v3/wxpay";

        /// <summary>Hosts the splash window pings when the server can't be reached.</summary>
        public string[] NetworkCheckHosts { get; set; } = { "114.114.114.114", "8.8.8.8", "www.baidu.com" };

        public LlmProviderConfig? GetActiveLlmConfig()
        {
            // Any out-of-range index, including the default 0 with an empty list, gives null
            // instead of throwing.
            return ActiveLlmConfigIndex >= 0 && ActiveLlmConfigIndex < LlmConfigs.Count ? LlmConfigs[ActiveLlmConfigIndex] : null;
        }

        public static AppConfig Load()
        {
            if (!File.Exists(FilePath)) return new AppConfig();
            // Keys absent from the file keep the initializer defaults above; malformed JSON throws
            // rather than falling back.
            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
