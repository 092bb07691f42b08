/*
 * Routes text translation either to a locally configured language model, when the config marks the
 * install as permanent, or to the remote server through ServerApiService; it also fronts the
 * server's quota, login and token calls. TranslateEntriesAsync is the main path. It fills entries
 * from the SQLite-backed TranslationCacheService first, then sends the remaining texts in batches
 * of 100 through TranslateBatchAsync, writes results back onto the entries and stores new
 * translations in the cache. The API service, cache and config are set up once in the constructor
 * and shared by every method. Login, SetUserToken and Logout persist the token through the
 * config's Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvbeVio.Models;
using Newtonsoft.Json;

namespace EvbeVio.Services
{
    /// <summary>
    /// 翻译服务
    /// 永久版：调用本地配置的大模型翻译
    /// 其他版本：调用服务器翻译
    /// </summary>
    public class SiliconFlowTranslator : IDisposable
    {
        /// <summary>
        /// Server client used for quota, translation, login and token calls whenever the config is
        /// not permanent.
        /// </summary>
        private readonly ServerApiService _apiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared configuration: IsPermanent selects the local-model path, and UserToken is written
        /// back and saved on login, token change and logout.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Cache whose rows are scoped to this machine's fingerprint; it is disposed together with
        /// this object.
        /// </summary>
        private readonly TranslationCacheService _cacheService;

        public SiliconFlowTranslator(AppConfig config, ILogger logger)
        {
            _config = config;
            _logger = logger;
            _apiService = new ServerApiService(config.ServerUrl, logger);
            // Built after the API service because the cache partitions its rows by the fingerprint
            // that the API service exposes.
            _cacheService = new TranslationCacheService(_apiService.MachineFingerprint);
            
            // A token stored by an earlier login is handed to the API service, so server calls
            // carry it without a new login; only its length is logged.
            if (!string.IsNullOrEmpty(config.UserToken))
            {
                _apiService.SetUserToken(config.UserToken);
                _logger?.Log($"Translator初始化: Token已加载，长度={config.UserToken.Length}");
            }
            else
            {
                _logger?.Log("Translator初始化: Token为空");
            }

            // 启动时自动清理过期缓存（30天）
            try { _cacheService.CleanExpiredCache(30); }
            catch { /* 缓存清理失败不影响主功能 */ }
        }

        /// <summary>获取机器指纹</summary>
        public string MachineFingerprint => _apiService.MachineFingerprint;

        /// <summary>检查用户额度</summary>
        public async Task<QuotaCheckResult> CheckQuotaAsync()
        {
            // Permanent installs never reach the server: a synthetic result with HasQuota true and
            // 999999 in every counter is returned, so callers treat quota as unlimited.
            if (_config.IsPermanent)
            {
                return new QuotaCheckResult
                {
                    HasQuota = true,
                    RemainingFreeDrawings = 999999,
                    RemainingUserDrawings = 999999,
                    RemainingDrawings = 999999,
                    IsLoggedIn = true,
                    IsPermanent = true,
                    Message = "永久版用户，无需检查额度"
                };
            }
            
            return await _apiService.CheckQuotaAsync();
        }

        // ==================== 翻译 ==========================================
        /// <summary>
        /// 批量翻译
        /// 永久版：本地大模型翻译
        /// 其他版本：服务器翻译
        /// </summary>
        public async Task<List<string>> TranslateBatchAsync(
            List<string> texts,
            string targetLanguage,
            string drawingName = "unknown.dwg",
            CancellationToken ct = default,
            int? totalTexts = null)
        {
            // An empty list returns at once, before any logging, model call or server request.
            if (texts.Count == 0)
                return new List<string>();

            // 显示实际要翻译的条数（可能是过滤后的100条，而非文件总数）
            _logger?.Log($"开始翻译 {texts.Count} 条文本{(totalTexts.HasValue ? $"（共 {totalTexts} 条）" : "")}...");

            // ==================== 永久版：本地大模型翻译 ====================
            if (_config.IsPermanent)
            {
                // The active model settings are checked before any network request; a missing key,
                // base URL or model name stops the call with a message telling the user to
                // configure the model.
                LlmProviderConfig cfg = _config.GetActiveLlmConfig();
                if (cfg == null || string.IsNullOrWhiteSpace(cfg.ApiKey) ||
                    string.IsNullOrWhiteSpace(cfg.BaseUrl) || string.IsNullOrWhiteSpace(cfg.ModelName))
                    throw new Exception("您是永久版用户，请先配置大模型设置（右上角菜单 → 大模型设置）");

                // Any local-model failure, cancellation included, is logged and rethrown as a
                // plain Exception with a prefixed message, so callers lose the original exception
                // type.
                try
                {
                    List<string> llmTranslations = await TranslateWithLocalLlmAsync(texts, targetLanguage, ct);
                    _logger?.Log($"[永久版] 本地大模型翻译完成: {llmTranslations.Count} 条");
                    return llmTranslations;
                }
                catch (Exception ex)
                {
                    _logger?.Log("[永久版] 本地大模型翻译失败: " + ex.Message);
                    throw new Exception("本地大模型翻译失败: " + ex.Message);
                }
            }
            
            // ==================== 免费版 / 试用版：服务器翻译 ====================
            try
            {
                // On the server path, NoQuotaException is rethrown untouched so callers can react
                // to exhausted quota. Other failures are logged and rethrown unchanged, so a
                // RateLimitException reaches TranslateEntriesAsync's retry loop.
                List<string> result = await _apiService.TranslateAsync(texts, targetLanguage, drawingName, totalTexts);
                _logger?.Log($"翻译完成: {result.Count} 条");
                return result;
            }
            catch (NoQuotaException) { throw; }
            catch (Exception ex)
            {
                _logger?.Log("翻译失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 永久版：调用本地 OpenAI 兼容格式的大模型
        /// </summary>
        private async Task<List<string>> TranslateWithLocalLlmAsync(List<string> texts, string targetLanguage, CancellationToken ct)
        {
            // Re-reads the active config and checks only for null; the field checks have already
            // run in TranslateBatchAsync.
            var config = _config.GetActiveLlmConfig();
            if (config == null) throw new Exception("没有激活的大模型配置");

            // Trailing slashes are trimmed, so a base URL ending in "/v1/" and one ending in "/v1"
            // both become ".../v1/chat/completions".
            var url = $"{config.BaseUrl.TrimEnd('/')}/chat/completions";
            
            // A new client is created per call with a two-minute timeout and disposed when the
            // method returns; a timeout surfaces as an exception and goes through the wrapping in
            // TranslateBatchAsync.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(2);

            // 构建 OpenAI 兼容请求
            var systemPrompt = $"你是一个专业的 CAD 图纸翻译助手。请将以下文本翻译成{targetLanguage}。要求：\n1. 保持专业术语的准确性\n2. 保持文本的原始格式和结构\n3. 只返回翻译结果，不要添加任何解释\n4. 每条文本单独翻译，用换行分隔";

            // Each text gets a number from 1 on its own line; for example, ["Door","Wall"] becomes
            // "[1] Door\n[2] Wall". The parsing below relies on these prefixes to map the reply
            // lines back to the inputs.
            var userContent = string.Join("\n", texts.Select((t, i) => $"[{i+1}] {t}"));

            // Low temperature and a 4096-token output cap. If the reply stops early, the items it
            // never reaches fall back to their source text in the matching loop below.
            var requestData = new
            {
                model = config.ModelName,
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userContent }
                },
                temperature = 0.3,
                max_tokens = 4096
            };

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            // The key is sent as a bearer token in the Authorization header.
            request.Headers.Add("Authorization", $"Bearer {config.ApiKey}");
            request.Content = new StringContent(
                JsonConvert.SerializeObject(requestData),
                Encoding.UTF8,
                "application/json");

            // Cancellation applies to the send. The body is read in full before the status check
            // so that an error response's text can go into the exception message.
            var response = await client.SendAsync(request, ct);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception($"API 返回错误: {response.StatusCode}, {content}");

            // 解析 OpenAI 响应
            var result = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(content);
            // Only the first choice's message content is used. A missing path yields an empty
            // string, which leaves no lines, so every item falls back to its source text.
            var choices = result?["choices"] as Newtonsoft.Json.Linq.JArray;
            var translatedText = choices?[0]?["message"]?["content"]?.ToString() ?? "";

            // 按行分割翻译结果
            var lines = translatedText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrEmpty(line))
                .ToList();

            // 匹配原文本
            var translations = new List<string>();
            // The output always has exactly texts.Count items, in input order. Each item first
            // looks for a reply line starting with its own "[n]" prefix, then takes the line at
            // the same position, then falls back to the source text.
            for (int i = 0; i < texts.Count; i++)
            {
                // 移除可能的编号前缀，如 "[1] " 
                var prefix = $"[{i+1}]";
                // The reply line "[2] Mur" yields "Mur" for the second text; the prefix is cut off
                // and the rest is trimmed.
                var matchedLine = lines.FirstOrDefault(l => l.StartsWith(prefix));
                if (matchedLine != null)
                {
                    translations.Add(matchedLine.Substring(prefix.Length).Trim());
                }
                else if (i < lines.Count)
                {
                    // Positional matching counts only non-empty trimmed lines, so an unnumbered
                    // reply still lines up by order.
                    translations.Add(lines[i]);
                }
                else
                {
                    // The source text put here equals the original, so TranslateEntriesAsync
                    // writes it to the entry but does not cache it.
                    translations.Add(texts[i]); // 回退到原文
                }
            }

            return translations;
        }
        // ==================== END 翻译 ==========================================

        /// <summary>批量翻译图纸实体</summary>
        public async Task TranslateEntriesAsync(
            List<DxfTextEntry> entries,
            string targetLanguage,
            IProgress<Tuple<int, int>>? progress = null,
            CancellationToken ct = default,
            string drawingName = "unknown.dwg")
        {
            // Entries are updated in place through TranslatedText and nothing is returned.
            // Progress reports pairs of (completed, total), where total counts every entry, cache
            // hits included.
            if (entries.Count == 0) return;

            // Up to 100 uncached entries go into one request; TranslateBatchAsync runs once per
            // batch, plus any rate-limit retries.
            const int batchSize = 100;
            int totalCount = entries.Count;
            int completedCount = 0;
            int cacheHitCount = 0;

            _logger?.Log($"开始翻译: {totalCount} 条文本（total_texts 将记录文件总文本数）");

            // 先检查本地缓存
            Dictionary<string, string> cachedTranslations = new Dictionary<string, string>();

            // A failed cache read is logged and ignored. The dictionary then stays empty, so every
            // entry goes to translation.
            try
            {
                var cachedEntries = _cacheService.GetCachedTranslations(
                    entries.Select(e => e.OriginalText).ToList(),
                    targetLanguage
                );

                // Grouping by source text keeps ToDictionary from failing on duplicate keys; if
                // several rows share a text, the first row wins.
                cachedTranslations = cachedEntries
                    .GroupBy(c => c.SourceText)
                    .ToDictionary(g => g.Key, g => g.First().TranslatedText);
            }
            catch (Exception ex)
            {
                _logger?.Log($"读取缓存失败（已忽略）: {ex.Message}");
            }

            // 应用缓存结果
            foreach (var entry in entries)
            {
                // Duplicate source texts all get the cached value, and each one counts as a hit;
                // for example, three entries reading "DOOR" with one cached row add 3 to
                // cacheHitCount.
                if (cachedTranslations.ContainsKey(entry.OriginalText))
                {
                    entry.TranslatedText = cachedTranslations[entry.OriginalText];
                    cacheHitCount++;
                }
            }

            _logger?.Log($"本地缓存命中: {cacheHitCount}/{totalCount} 条");

            // 进度上报
            completedCount = cacheHitCount;
            // The first report covers only cache hits, so a fully cached drawing reports (total,
            // total) and skips the batch loop. Entries that already had a non-empty TranslatedText
            // before this call are skipped as well but never counted, so completedCount can end
            // below totalCount.
            progress?.Report(Tuple.Create(completedCount, totalCount));

            // 获取未翻译的文本
            var untranslatedEntries = entries.Where(e => String.IsNullOrEmpty(e.TranslatedText)).ToList();

            // 分批翻译
            for (int i = 0; i < untranslatedEntries.Count; i += batchSize)
            {
                // Cancellation is checked once per batch, before any request; cancelling during
                // the 5-second or 2-second waits throws from Task.Delay.
                ct.ThrowIfCancellationRequested();

                // Batches are slices of the uncached list; for example, 250 uncached entries give
                // batches of 100, 100 and 50 at offsets 0, 100 and 200.
                var batch = untranslatedEntries.Skip(i).Take(batchSize).ToList();
                var originalTexts = batch.Select(e => e.OriginalText).ToList();

                // Allows up to 30 retries after the first attempt, 31 attempts in all, and only
                // for RateLimitException. Every other outcome ends the loop on the first pass.
                int retryCount = 0;
                bool success = false;

                while (!success && retryCount <= 30)
                {
                    try
                    {
                        // 只在第一批次传入总文本数，后续批次不覆盖（统计口径一致）
                        var translations = await TranslateBatchAsync(
                            originalTexts,
                            targetLanguage,
                            drawingName,
                            ct,
                            i == 0 ? totalCount : null  // 只有第一次有值
                        );

                        // 逐条回写 + 收集有效翻译（非空且与原文不同）
                        var cacheableEntries = new List<TranslationCacheEntry>();
                        // The loop is bounded by both lengths. If fewer strings come back than
                        // were sent, the trailing entries keep an empty TranslatedText, yet they
                        // are still counted as completed below.
                        for (int j = 0; j < batch.Count && j < translations.Count; j++)
                        {
                            var original = batch[j].OriginalText;
                            var translated = translations[j];
                            batch[j].TranslatedText = translated;

                            // Results equal to the source, including the fallback items, are
                            // written to the entry but never cached, so they are requested again
                            // on a later run.
                            if (!string.IsNullOrWhiteSpace(translated) && translated != original)
                            {
                                cacheableEntries.Add(new TranslationCacheEntry
                                {
                                    SourceText = original,
                                    TranslatedText = translated
                                });
                            }
                        }

                        // 将有效翻译批量写入本地缓存
                        if (cacheableEntries.Count > 0)
                        {
                            // A cache write failure is only logged; the translations already set
                            // on the entries stand.
                            try
                            {
                                _cacheService.SaveTranslations(cacheableEntries, targetLanguage);
                                _logger?.Log($"有效翻译结果已保存缓存: {cacheableEntries.Count} 条");
                            }
                            catch (Exception cacheEx)
                            {
                                _logger?.Log($"保存缓存失败（已忽略）: {cacheEx.Message}");
                            }
                        }

                        // The whole batch counts as completed, whether or not every item came back
                        // translated.
                        completedCount += batch.Count;
                        progress?.Report(Tuple.Create(completedCount, totalCount));

                        success = true;
                    }
                    catch (RateLimitException)
                    {
                        // Each rate-limit hit waits a fixed 5 seconds, and the wait can be
                        // cancelled. When the 30th retry also fails, a new RateLimitException ends
                        // the whole run; batches finished earlier keep their written-back results.
                        retryCount++;
                        if (retryCount <= 30)
                        {
                            _logger?.Log($"[限流] 收到429错误，等待5秒后重试 ({retryCount}/30)...");
                            await Task.Delay(TimeSpan.FromSeconds(5), ct);
                        }
                        else
                        {
                            _logger?.Log("[限流] 连续重试30次仍被限流，停止翻译");
                            throw new RateLimitException("翻译服务器正忙，稍后重试", 5);
                        }
                    }
                    catch (NoQuotaException)
                    {
                        throw; // 直接向上抛，不重试
                    }
                    catch (Exception ex)
                    {
                        // Any other failure marks the batch done with its source text and moves on
                        // to the next batch instead of aborting. A cancellation raised inside
                        // TranslateBatchAsync is absorbed here too and surfaces at the next delay
                        // or batch check, if there is one.
                        _logger?.Log($"批次翻译失败: {ex.Message}");
                        // 失败时保持原文
                        foreach (var entry in batch)
                        {
                            // These fallback values equal the source text, so later runs find no
                            // cache row for them and translate them again.
                            entry.TranslatedText = entry.OriginalText;
                        }
                        completedCount += batch.Count;
                        progress?.Report(Tuple.Create(completedCount, totalCount));
                        success = true; // 认为批次已处理
                    }
                }

                // 批次间延迟2秒
                if (i + batchSize < untranslatedEntries.Count)
                {
                    // A 2-second pause separates batches but is skipped after the last one; for
                    // example, 250 entries wait twice.
                    await Task.Delay(2000, ct);
                }
            }

            _logger?.Log($"翻译完成: {completedCount}/{totalCount} (缓存命中: {cacheHitCount})");
        }

        /// <summary>发送验证码</summary>
        public async Task<bool> SendVerificationCodeAsync(string phone)
        {
            return await _apiService.SendVerificationCodeAsync(phone);
        }

        /// <summary>登录</summary>
        public async Task<LoginResult> LoginAsync(string phone, string code)
        {
            // On success the token is saved in the config, or an empty string if the server sent
            // none; the constructor reloads it on the next start. Only token lengths are logged.
            var result = await _apiService.LoginAsync(phone, code);
            _logger?.Log($"LoginAsync 收到结果 - Success: {result.Success}, Token长度: {result.Token?.Length ?? 0}");
            if (result.Success)
            {
                _config.UserToken = result.Token ?? string.Empty;
                _config.Save();
                _logger?.Log($"LoginAsync Token已保存到配置，Config Token长度: {_config.UserToken?.Length ?? 0}");
            }
            return result;
        }

        /// <summary>购买额度</summary>
        public async Task<bool> PurchaseQuotaAsync(int drawings, string orderId)
        {
            return await _apiService.PurchaseQuotaAsync(drawings, orderId);
        }

        /// <summary>
        /// 扣减额度（每份图纸翻译成功后调用）
        /// 永久版用户跳过额度验证
        /// </summary>
        public async Task<ConsumeQuotaResult> ConsumeQuotaAsync(string drawingName = "unknown.dwg")
        {
            // Permanent installs skip the server and get a synthetic success showing 999999
            // remaining.
            if (_config.IsPermanent)
            {
                return new ConsumeQuotaResult 
                { 
                    Success = true, 
                    RemainingDrawings = 999999,
                    Message = "永久版用户，不扣减额度"
                };
            }
            
            return await _apiService.ConsumeQuotaAsync(drawingName);
        }

        /// <summary>设置用户Token</summary>
        public void SetUserToken(string token)
        {
            // The token goes to the API service for later requests and is saved to the same config
            // field the constructor reads at startup.
            _apiService.SetUserToken(token);
            _config.UserToken = token;
            _config.Save();
        }

        /// <summary>获取当前Token</summary>
        public string GetUserToken() => _apiService.GetUserToken();

        /// <summary>退出登录</summary>
        public void Logout()
        {
            // Clears the token in the API service and saves an empty token, so the next
            // construction takes the empty-token branch.
            _apiService.Logout();
            _config.UserToken = string.Empty;
            _config.Save();
        }

        /// <summary>获取缓存统计信息</summary>
        public (int TotalEntries, int TodayCacheHits) GetCacheStats()
        {
            return _cacheService.GetCacheStats();
        }

        /// <summary>释放资源</summary>
        public void Dispose()
        {
            // Only the cache is disposed here, which closes its database connection.
            _cacheService?.Dispose();
        }
    }
}
