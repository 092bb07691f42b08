/*
 * Runs each drawing through five steps: DWG to DXF, text extraction, translation, writing the
 * translations into a new DXF, and DXF back to DWG. All of this happens inside a Translated folder
 * beside the source file. For non-permanent configs, quota is checked before the steps start and
 * consumed only after the last conversion returns, and the remaining count is raised through
 * OnQuotaConsumed. EnsureQuotaAsync runs the login and purchase dialogs when quota is missing and
 * remembers a positive answer. Intermediate DXF files are deleted whether a file completes, is
 * skipped, is cancelled or fails. A static helper removes stale temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvbeVio.Models;
using EvbeVio.Services;
using EvbeVio.Views;

namespace EvbeVio.Services
{
    public class BatchProcessor
    {
        private readonly AppConfig _config;
        private readonly ODAFileConverterWrapper _odaWrapper;
        private readonly DxfTextExtractor _dxfExtractor;
        private readonly SiliconFlowTranslator _translator;
        private readonly ServerApiService _apiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Set by any branch of EnsureQuotaAsync that grants quota and never cleared in this class,
        /// so later calls return true without contacting the server. ProcessFileAsync still checks
        /// quota for each file.
        /// </summary>
        private bool _quotaChecked = false;

        /// <summary>
        /// Receives the remaining drawing count after each successful deduction. It is not raised
        /// for permanent configs or when the deduction fails.
        /// </summary>
        public event Action<int> OnQuotaConsumed;

        public BatchProcessor(AppConfig config, ILogger logger)
        {
            _config = config;
            _logger = logger;
            // The converter, extractor and translator all receive the config and logger; the API
            // service gets only the server URL and logger.
            _odaWrapper = new ODAFileConverterWrapper(config, logger);
            _dxfExtractor = new DxfTextExtractor(logger);
            _translator = new SiliconFlowTranslator(config, logger);
            _apiService = new ServerApiService(config.ServerUrl, logger);

            // Only a non-empty saved token is forwarded to the API service.
            if (!string.IsNullOrEmpty(config.UserToken))
            {
                _apiService.SetUserToken(config.UserToken);
            }
        }

        /// <summary>
        /// 获取翻译器实例（用于批量开始时查询额度）
        /// </summary>
        public SiliconFlowTranslator GetTranslator()
        {
            return _translator;
        }

        /// <summary>
        /// 获取API服务实例（用于购买额度等操作）
        /// </summary>
        public ServerApiService GetApiService()
        {
            return _apiService;
        }

        /// <summary>
        /// 检查额度，如果不足弹出登录/购买窗口
        /// </summary>
        public async Task<bool> EnsureQuotaAsync(Window ownerWindow)
        {
            // Once any branch below has granted quota, later calls skip both the server and the
            // dialogs.
            if (_quotaChecked)
            {
                return true;
            }

            // 检查是否永久版，永久版跳过额度检查
            if (_config.IsPermanent)
            {
                _logger?.Log("永久版用户，跳过额度检查");
                _quotaChecked = true;
                return true;
            }

            // Fallbacks run in this order: server quota check, then the login dialog, then a
            // purchase offer. The first one that succeeds marks quota as checked.
            try
            {
                _logger?.Log("检查翻译额度...");
                var quotaResult = await _translator.CheckQuotaAsync();

                if (quotaResult.HasQuota)
                {
                    _quotaChecked = true;
                    _logger?.Log($"额度充足 - 免费额度: {quotaResult.RemainingFreeDrawings}, 用户额度: {quotaResult.RemainingUserDrawings}");
                    return true;
                }

                _logger?.Log("额度不足，需要登录或购买");

                // The login dialog gets the translator instance. On success, its token is applied
                // to that same translator, the one ProcessFileAsync later uses for quota checks
                // and translation.
                var loginWindow = new LoginWindow(_translator) { Owner = ownerWindow };
                if (loginWindow.ShowDialog() == true)
                {
                    _translator.SetUserToken(loginWindow.Token);
                    _quotaChecked = true;
                    _logger?.Log($"登录成功，剩余额度: {loginWindow.RemainingDrawings}");
                    return true;
                }

                // Reached only when the login dialog closes without a true result.
                var result = MessageBox.Show(
                    "免费额度已用完，需要购买额度才能继续翻译。\n\n是否立即购买？",
                    "额度不足",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    var purchaseWindow = new PurchaseWindow(_apiService, _config) { Owner = ownerWindow };
                    // Both a true dialog result and the PurchaseSuccess flag are required.
                    // Declining the offer or cancelling the purchase falls through to false.
                    if (purchaseWindow.ShowDialog() == true && purchaseWindow.PurchaseSuccess)
                    {
                        _quotaChecked = true;
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // A failure talking to the server is shown to the user and returns false, the same
                // as having no quota.
                _logger?.Log($"检查额度失败: {ex.Message}");
                MessageBox.Show($"连接服务器失败: {ex.Message}\n\n请检查网络连接或稍后重试。", "连接错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Processes one drawing and returns its task record, reporting the same task object to
        /// progress each time Status advances. Cancellation and ordinary errors are recorded in the
        /// task, not thrown. NoQuotaException is the exception: it propagates after cleanup.
        /// </summary>
        public async Task<TranslationTask> ProcessFileAsync(string dwgFilePath, string targetLanguage,
            IProgress<TranslationTask> progress = null, CancellationToken ct = default(CancellationToken))
        {
            var task = new TranslationTask
            {
                SourceFilePath = dwgFilePath,
                FileName = Path.GetFileName(dwgFilePath)
            };

            var stopwatch = Stopwatch.StartNew();
            // For C:\a\b.dwg the work folder is C:\a\Translated. CreateDirectory does nothing if
            // the folder already exists.
            var workDir = Path.Combine(Path.GetDirectoryName(dwgFilePath), "Translated");
            Directory.CreateDirectory(workDir);

            // 中间文件路径
            string dxfPath = null;
            // Both paths start null so every catch block can call cleanup at any stage;
            // CleanupFile ignores null paths.
            string translatedDxfPath = null;

            // While this registration lives, cancelling the token also stops the ODA wrapper's
            // running conversion. Disposing it when the using block ends unhooks the callback
            // before the next file.
            using (var registration = ct.Register(() =>
            {
                _logger.Log($"[取消回调] 正在终止文件 {task.FileName} 的处理...");
                _odaWrapper.CancelCurrentOperation();
            }))
            {
                try
                {
                    // Quota is checked per file because each completed file consumes quota, so
                    // earlier files in a batch can use it up.
                    if (!_config.IsPermanent)
                    {
                        var quotaCheck = await _translator.CheckQuotaAsync();
                        if (!quotaCheck.HasQuota)
                        {
                            _logger.Log($"额度不足，拒绝翻译文件: {task.FileName}");
                            throw new NoQuotaException("额度不足，请购买后重试");
                        }
                    }

                    // Cancellation is checked between steps so a cancelled run stops before the
                    // next stage starts.
                    ct.ThrowIfCancellationRequested();

                    // 步骤1: DWG -> DXF
                    task.Status = TranslationStatus.ConvertingDwgToDxf;
                    progress?.Report(task);
                    // Returns the path of the DXF it produced, which the cleanup calls later
                    // delete.
                    dxfPath = await _odaWrapper.ConvertDwgToDxfAsync(dwgFilePath, workDir, ct);
                    ct.ThrowIfCancellationRequested();

                    // 步骤2: 提取文本
                    task.Status = TranslationStatus.ExtractingText;
                    progress?.Report(task);
                    var textEntries = _dxfExtractor.ExtractTexts(dxfPath);
                    task.TotalTextCount = textEntries.Count;

                    // A drawing with no extractable text is marked Skipped, consumes no quota and
                    // produces no DWG; only the converted DXF is deleted.
                    if (textEntries.Count == 0)
                    {
                        task.Status = TranslationStatus.Skipped;
                        task.ErrorMessage = "未找到可翻译的文本";
                        progress?.Report(task);
                        // 清理中间文件
                        CleanupIntermediateFiles(dxfPath, translatedDxfPath);
                        return task;
                    }

                    ct.ThrowIfCancellationRequested();

                    // 步骤3: 翻译 (传递文件名到服务器)
                    task.Status = TranslationStatus.Translating;
                    progress?.Report(task);

                    // Progress<T> captures the current synchronization context here, so the
                    // translator's counts are posted back there. Only Item1, the translated count,
                    // is used.
                    var translateProgress = new Progress<Tuple<int, int>>(p =>
                    {
                        task.TranslatedTextCount = p.Item1;
                        progress?.Report(task);
                    });

                    await _translator.TranslateEntriesAsync(textEntries, targetLanguage, translateProgress, ct, task.FileName);
                    ct.ThrowIfCancellationRequested();

                    // 步骤4: 写回DXF
                    task.Status = TranslationStatus.WritingBack;
                    progress?.Report(task);
                    // For drawing.dwg the translated DXF becomes
                    // Translated\drawing_translated.dxf; the final DWG name is chosen by the ODA
                    // wrapper.
                    var fileName = Path.GetFileNameWithoutExtension(dwgFilePath) + "_translated.dxf";
                    translatedDxfPath = Path.Combine(workDir, fileName);
                    _dxfExtractor.WriteBackTranslations(dxfPath, textEntries, translatedDxfPath);
                    ct.ThrowIfCancellationRequested();

                    // 步骤5: DXF -> DWG
                    task.Status = TranslationStatus.ConvertingDxfToDwg;
                    progress?.Report(task);
                    await _odaWrapper.ConvertDxfToDwgAsync(translatedDxfPath, workDir, ct);

                    // 翻译成功后统一扣减额度
                    if (!_config.IsPermanent)
                    {
                        _logger.Log($"文件翻译完成，正在扣除额度: {task.FileName}");
                        var consumeResult = await _translator.ConsumeQuotaAsync(task.FileName);

                        // A failed deduction is only logged: the task still completes and
                        // OnQuotaConsumed is not raised.
                        if (consumeResult.Success)
                        {
                            _logger.Log($"扣除额度成功，剩余额度: {consumeResult.RemainingDrawings}");
                            OnQuotaConsumed?.Invoke(consumeResult.RemainingDrawings);
                        }
                        else
                        {
                            _logger.Log($"扣除额度失败，但文件已翻译成功");
                        }
                    }
                    else
                    {
                        _logger.Log($"永久版用户，跳过额度扣减: {task.FileName}");
                    }

                    // 完成
                    stopwatch.Stop();
                    // Elapsed time is set only here, so skipped, cancelled and failed tasks get no
                    // elapsed time from this method.
                    task.ElapsedTime = stopwatch.Elapsed;
                    task.Status = TranslationStatus.Completed;
                    progress?.Report(task);
                    _logger.Log($"文件处理完成: {task.FileName}，耗时: {task.ElapsedTimeText}");

                    // 清理中间文件（只保留输出的DWG）
                    CleanupIntermediateFiles(dxfPath, translatedDxfPath);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is reported as Failed with a fixed message and is not rethrown;
                    // the caller sees it only through the task.
                    task.Status = TranslationStatus.Failed;
                    task.ErrorMessage = "操作已取消";
                    progress?.Report(task);
                    _logger.Log($"文件处理已取消: {task.FileName}");
                    // 取消时也清理中间文件
                    CleanupIntermediateFiles(dxfPath, translatedDxfPath);
                }
                catch (NoQuotaException)
                {
                    // 额度不足时清理中间文件并重新抛出异常，让上层处理
                    CleanupIntermediateFiles(dxfPath, translatedDxfPath);
                    // Unlike other errors, this rethrows without marking the task failed or
                    // reporting progress.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a Failed task that carries the exception
                    // message.
                    task.Status = TranslationStatus.Failed;
                    task.ErrorMessage = ex.Message;
                    progress?.Report(task);
                    _logger.Log($"文件处理失败: {task.FileName} - {ex.Message}");
                    // 失败时也清理中间文件
                    CleanupIntermediateFiles(dxfPath, translatedDxfPath);
                }
            }

            return task;
        }

        /// <summary>
        /// 清理临时文件（输入和输出目录）
        /// </summary>
        public static void CleanupAllTempDirectories()
        {
            // Targets two fixed folders under the user's temp path. Each is removed only if
            // CleanupDirectory finds it older than ten minutes, and every error is swallowed.
            try
            {
                var tempDir = Path.GetTempPath();
                var inputDir = Path.Combine(tempDir, "EvbeVio_Input");
                var outputDir = Path.Combine(tempDir, "EvbeVio_Output");

                CleanupDirectory(Path.GetFileName(inputDir), inputDir);
                CleanupDirectory(Path.GetFileName(outputDir), outputDir);
            }
            catch { }
        }

        /// <summary>
        /// Age is measured from the folder's own last write time. A folder last written 11 minutes
        /// ago is deleted recursively; one written 9 minutes ago is kept. The dirName argument is
        /// not used.
        /// </summary>
        private static void CleanupDirectory(string dirName, string fullPath)
        {
            try
            {
                if (Directory.Exists(fullPath))
                {
                    // 检查目录是否超过10分钟未修改（避免误删正在处理的文件）
                    var dirInfo = new DirectoryInfo(fullPath);
                    var lastWrite = dirInfo.LastWriteTime;
                    var age = DateTime.Now - lastWrite;

                    // 如果目录存在且超过10分钟才删除
                    if (age.TotalMinutes > 10)
                    {
                        Directory.Delete(fullPath, true);
                    }
                }
            }
            catch (Exception)
            {
                // 忽略删除失败（某些文件可能被占用）
            }
        }

        private void CleanupIntermediateFiles(string dxfPath, string translatedDxfPath)
        {
            CleanupFile(dxfPath, "DXF");
            CleanupFile(translatedDxfPath, "翻译后DXF");
        }

        /// <summary>
        /// Deletes one file in up to three attempts. An IOException on attempt one or two waits 500
        /// ms and retries. An IOException on the third attempt, or any other exception, is logged
        /// and ends the loop. In the worst case the calling thread blocks for about one second.
        /// </summary>
        private void CleanupFile(string filePath, string fileType)
        {
            // Null, empty or already missing paths return silently, which lets callers pass paths
            // for files not yet produced.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            const int maxRetries = 3;
            const int retryDelayMs = 500;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    File.Delete(filePath);
                    _logger.Log($"已删除中间文件 ({fileType}): {Path.GetFileName(filePath)}");
                    break;
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    // 文件被占用，等待后重试（最后一次失败不重试）
                    _logger.Log($"文件占用，{retryDelayMs}ms后重试删除 ({fileType}): {Path.GetFileName(filePath)}");
                    Thread.Sleep(retryDelayMs);
                }
                catch (Exception ex)
                {
                    _logger.Log($"清理中间文件失败 ({fileType}): {ex.Message}");
                    break;
                }
            }
        }
    }
}
