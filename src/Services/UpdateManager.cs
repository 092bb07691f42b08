/*
 * Asks the configured server for its latest version, compares it with this assembly's version, and
 * on request streams the installer into the temp folder and starts it through the shell. The
 * server URL is read from settings once, in the constructor, with trailing slashes trimmed so
 * /api/version joins with a single slash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using EvbeVio.Models;
using Newtonsoft.Json;

namespace EvbeVio.Services
{
    /// <summary>
    /// 版本信息（/api/version 的 data 字段）
    /// </summary>
    public class UpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;

        [JsonProperty("change_log")]
        public string ChangeLog { get; set; } = string.Empty;

        [JsonProperty("is_mandatory")]
        public bool IsMandatory { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// 检查更新、下载并启动安装程序
    /// </summary>
    public class UpdateManager
    {
        private readonly string _serverUrl;

        public UpdateManager()
        {
            _serverUrl = AppConfig.Load().ServerUrl.TrimEnd('/');
        }

        public string GetCurrentVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
        }

        /// <summary>
        /// Returns the server's version info only when it is newer than this program.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var content = await client.GetStringAsync($"{_serverUrl}/api/version");
            var info = JsonConvert.DeserializeObject<ApiResponse<UpdateInfo>>(content)?.Data;
            // No data or an unparsable version means no update; network errors and the 10-second
            // timeout are not caught and reach the caller.
            if (info == null || !Version.TryParse(info.Version, out var latest)) return null;
            // Version compares part by part, so 1.10.0 is newer than 1.9.0, and a server value of
            // 1.2 (no build part) counts as older than a local 1.2.0.
            return latest > Version.Parse(GetCurrentVersion()) ? info : null;
        }

        public async Task<bool> DownloadAndInstallUpdateAsync(UpdateInfo info, IProgress<double> progress)
        {
            try
            {
                using var client = new HttpClient();
                using var response = await client.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                // The file takes the URL's last path segment as its name, so .../setup.exe becomes
                // setup.exe in the temp folder, replacing any earlier copy.
                var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(path))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    progress?.Report(0);
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        done += read;
                        // Without a Content-Length header, progress goes from 0 straight to 1.
                        if (total > 0) progress?.Report((double)done / total.Value);
                    }
                }
                progress?.Report(1);
                // The shell opens the file by its extension; true is returned once it starts,
                // without waiting for the installer.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
