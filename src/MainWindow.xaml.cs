/*
 * Main window of a batch DWG translation tool: it lists the .dwg files found under a chosen
 * folder, translates the selected ones one after another through BatchProcessor, and shows
 * per-file and overall progress. StartButton_Click runs the batch from the UI thread, passing
 * per-file progress back through throttled callbacks and a debounced timer that refreshes the
 * totals. One CancellationTokenSource covers the whole run, and whether it is set is how other
 * handlers tell that a batch is running. Account state (token, phone, permanent-quota flag) lives
 * in the shared AppConfig and is kept in step with ServerApiService, the login and purchase
 * windows and the quota display, with the saved token rechecked against the server before a batch
 * starts and before some account windows open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ookii.Dialogs.Wpf;
using EvbeVio.Models;
using EvbeVio.Services;
using EvbeVio.Views;

namespace EvbeVio
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared settings object; handlers here write the token, phone and IsPermanent into it and
        /// call Save when they need them kept.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Log sink whose callback can be invoked from any thread; the constructor makes it marshal
        /// each message onto the dispatcher.
        /// </summary>
        private readonly CallbackLogger _logger;
        /// <summary>
        /// Server client whose user token must be updated whenever the config token changes (login,
        /// logout, token invalidation).
        /// </summary>
        private readonly ServerApiService _serverApiService;
        /// <summary>
        /// Set only while a batch is running and reset to null in StartButton_Click's finally;
        /// CancelButton_Click and TranslateThisFile_Click test it for null to decide whether a run
        /// is active.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Measures the whole batch; its elapsed time feeds the completion message.
        /// </summary>
        private Stopwatch? _totalStopwatch;
        /// <summary>
        /// Guard shared by the no-quota handler and ShowLoginOrPurchaseWindowAsync so that only one
        /// login or purchase flow is open at a time.
        /// </summary>
        private bool _isLoginWindowShowing = false;
        /// <summary>
        /// Bound once to the grid in the constructor; ScanFiles and removal edit this same instance
        /// rather than replacing it, so the binding stays valid.
        /// </summary>
        private ObservableCollection<TranslationTask> _tasks = new ObservableCollection<TranslationTask>();
        /// <summary>
        /// Starts true because a scan selects every file, so the first Select All click deselects
        /// all.
        /// </summary>
        private bool _selectAllState = true;

        // 进度计数
        private int _runningCount = 0;
        /// <summary>
        /// Completed and failed tallies for the current batch, written only on the UI thread by the
        /// batch loop and read by the throttled refresh and the final display.
        /// </summary>
        private int _completedCount = 0;
        private int _failedCount = 0;
        /// <summary>
        /// Number of stats refresh requests since the last timer tick; zero means the tick has
        /// nothing to do.
        /// </summary>
        private int _pendingUiUpdate = 0;
        /// <summary>
        /// One-shot debounce timer: each request restarts it, so the totals are redrawn once 150 ms
        /// after the last request in a burst.
        /// </summary>
        private System.Timers.Timer? _uiThrottleTimer;
        /// <summary>
        /// Set with each request and cleared when the queued UI refresh actually runs.
        /// </summary>
        private bool _uiPendingStatsUpdate = false;
        /// <summary>
        /// Guards the counter, the flag and the timer restart, since Elapsed runs on a thread-pool
        /// thread while requests come from the UI thread.
        /// </summary>
        private readonly object _uiThrottleLock = new object();

        // 进度圆环周长: 2 * π * 30 ≈ 188.5
        private const double PROGRESS_CIRCUMFERENCE = 188.5;

        public MainWindow()
        {
            // Must come first so the named controls exist before anything below touches them.
            InitializeComponent();

            // Removal of temporary folders runs on a background thread so window creation does not
            // wait for disk work.
            Task.Run(() => BatchProcessor.CleanupAllTempDirectories());

            _config = AppConfig.Load();
            _logger = new CallbackLogger(msg =>
            {
                // Log calls may come from worker threads, so the text box is only touched through
                // the dispatcher; InvokeAsync queues the append without blocking the caller.
                Dispatcher.InvokeAsync(() =>
                {
                    LogTextBox.AppendText(msg + Environment.NewLine);
                    LogTextBox.ScrollToEnd();
                });
            });

            _serverApiService = new ServerApiService(_config.ServerUrl, _logger);
            // A token saved from an earlier session is handed to the server client before any
            // server call is made.
            if (!string.IsNullOrEmpty(_config.UserToken))
            {
                _serverApiService.SetUserToken(_config.UserToken);
            }

            // AutoReset false makes each start a single tick; RequestThrottledStatsUpdate stops
            // and restarts it to push the tick back.
            _uiThrottleTimer = new System.Timers.Timer(150);
            _uiThrottleTimer.Elapsed += OnThrottleTimerElapsed;
            _uiThrottleTimer.AutoReset = false;

            // Subscribed before InitializeUI, which can scan the last folder and add tasks, so the
            // total count follows those additions.
            _tasks.CollectionChanged += OnTasksCollectionChanged;

            InitializeUI();

            // Button visibility is first guessed from the stored token; CheckQuotaAsync later sets
            // it from the server's answer.
            if (!string.IsNullOrEmpty(_config.UserToken))
            {
                LoginButton.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Visible;
            }

            // Both checks are started without awaiting so the constructor returns at once; each
            // catches its own exceptions.
            CheckForUpdateAsync();
            CheckQuotaAsync();

            // Assigned last; because the same collection instance is kept, any tasks already added
            // by the startup scan appear once the grid is bound.
            FilesDataGrid.ItemsSource = _tasks;
        }

        /// <summary>
        /// Only Add actions update the total, queued through the dispatcher; Clear and Remove are
        /// not handled here, so ScanFiles and RemoveSelectedButton_Click set the count themselves.
        /// </summary>
        private void OnTasksCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    TotalFilesText.Text = _tasks.Count.ToString();
                });
            }
        }

        /// <summary>
        /// Runs on a timer thread once the debounce interval passes; it resets the request count
        /// under the lock and queues one UI refresh that writes all three totals.
        /// </summary>
        private void OnThrottleTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_uiThrottleLock)
            {
                // A tick with no pending requests, for example one left over after the counter was
                // already consumed, does nothing.
                if (_pendingUiUpdate == 0) return;
                _pendingUiUpdate = 0;

                Dispatcher.InvokeAsync(() =>
                {
                    // The flag is re-read on the UI thread, so several queued refreshes write the
                    // totals only once until a new request sets it again.
                    if (_uiPendingStatsUpdate)
                    {
                        _uiPendingStatsUpdate = false;
                        // The total shown here is the size of the whole list, not the number of
                        // files selected for the batch.
                        TotalFilesText.Text = _tasks.Count.ToString();
                        CompletedFilesText.Text = _completedCount.ToString();
                        FailedFilesText.Text = _failedCount.ToString();
                    }
                });
            }
        }

        /// <summary>
        /// Called after each file finishes; any number of calls within 150 ms of each other produce
        /// a single redraw of the totals.
        /// </summary>
        private void RequestThrottledStatsUpdate()
        {
            lock (_uiThrottleLock)
            {
                _pendingUiUpdate++;
                _uiPendingStatsUpdate = true;
                // Stop before Start restarts the interval, so with files finishing every 100 ms
                // the redraw waits until 150 ms after the last one.
                _uiThrottleTimer!.Stop();
                _uiThrottleTimer.Start();
            }
        }

        /// <summary>
        /// 初始化 UI
        /// </summary>
        private void InitializeUI()
        {
            // Restores the last folder into the text box, or a placeholder text when none is
            // saved.
            SourceDirectoryTextBox.Text = _config.LastSourceDirectory ?? "未选择目录";

            // 设置语言下拉框默认选项
            SourceLanguageComboBox.SelectedIndex = 0;  // 自动识别
            // Index 0 is the first item in each combo box, as the inline notes say.
            TargetLanguageComboBox.SelectedIndex = 0;  // 简体中文

            // 初始化统计显示
            UpdateStatisticsDisplay(0, 0, 0);

            // 初始化状态点
            UpdateStatusDot("#94A3B8"); // 灰色 = 就绪

            _logger.Log("DWG图纸翻译工具已启动");

            // The previous folder is scanned again only if it still exists on disk; otherwise the
            // list starts empty.
            if (!string.IsNullOrEmpty(_config.LastSourceDirectory) && Directory.Exists(_config.LastSourceDirectory))
            {
                _logger.Log($"自动扫描上次目录: {_config.LastSourceDirectory}");
                ScanFiles(_config.LastSourceDirectory);
            }
        }

        /// <summary>
        /// Any failure in checking or showing the update is swallowed so startup is not affected;
        /// the update window is created on the UI thread and shown modally.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                var updateManager = new UpdateManager();
                var updateInfo = await updateManager.CheckForUpdateAsync();

                if (updateInfo != null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var updateWindow = new UpdateWindow(updateInfo, updateManager.GetCurrentVersion());
                        updateWindow.ShowDialog();
                    });
                }
            }
            catch { }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the last used folder when it still exists; on confirmation the
            // folder is stored in the config in memory and scanned.
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "选择包含DWG文件的目录",
                UseDescriptionForTitle = true
            };

            if (!string.IsNullOrEmpty(_config.LastSourceDirectory) && Directory.Exists(_config.LastSourceDirectory))
            {
                dialog.SelectedPath = _config.LastSourceDirectory;
            }

            if (dialog.ShowDialog() == true)
            {
                SourceDirectoryTextBox.Text = dialog.SelectedPath;
                _config.LastSourceDirectory = dialog.SelectedPath;
                _logger.Log($"已选择目录: {dialog.SelectedPath}");

                ScanFiles(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Rebuilds the file list from a recursive search of the folder and resets the tallies and
        /// the banner and placeholder state to match.
        /// </summary>
        private void ScanFiles(string directory)
        {
            // 直接修改现有集合，保持引用绑定不变
            _tasks.Clear();

            // 扫描并自动全选
            _completedCount = 0;
            // Tallies go back to zero because the list is rebuilt and no file in it has been
            // processed yet.
            _failedCount = 0;

            // Subfolders that cannot be read are skipped; hidden and system files are still listed.
            var files = Directory.GetFiles(directory, "*.dwg", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 })
                .Where(f => !Path.GetFileName(f).Contains("_translated"))
                .ToList();

            // The search excludes any file name containing _translated, so outputs that earlier
            // runs wrote into Translated subfolders, which the recursive search also reaches, are
            // not listed again. Each file found starts Pending and selected.
            foreach (var file in files)
            {
                _tasks.Add(new TranslationTask
                {
                    FileName = Path.GetFileName(file),
                    SourceFilePath = file,
                    Status = TranslationStatus.Pending,
                    IsSelected = true
                });
            }

            UpdateStatisticsDisplay(files.Count, 0, 0);
            UpdateStatus($"找到 {files.Count} 个DWG文件");

            // 更新文件数量横幅
            FileCountBannerText.Text = $"共 {files.Count} 个文件待翻译";
            // The banner shows only when at least one file was found, and the empty placeholder
            // shows only when none was.
            FileCountBanner.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // 空状态占位
            EmptyPlaceholder.Visibility = files.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

            _logger.Log($"扫描完成: 找到 {files.Count} 个DWG文件");
        }

        /// <summary>
        /// 开始翻译（按顺序处理）
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs the batch for the selected files. Checks happen in order (folder, list not
            // empty, a selection, token still valid, quota, user confirmation), and any failing
            // check returns before state changes.
            var sourceDir = SourceDirectoryTextBox.Text;
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                CustomMessageBox.ShowWarning("请选择有效的源目录", "提示", this);
                return;
            }

            // 检查是否有任何 DWG 文件
            if (_tasks.Count == 0)
            {
                // Reached when the folder is valid but the scan found no .dwg files.
                CustomMessageBox.ShowWarning("未找到任何 DWG 文件。\n请确保选择的目录中包含 .dwg 文件。", "提示", this);
                return;
            }

            // 检查是否有选中的文件
            var selectedTasks = _tasks.Where(t => t.IsSelected).ToList();
            // Only ticked rows are translated; unticked rows keep their state.
            if (selectedTasks.Count == 0)
            {
                CustomMessageBox.ShowWarning("请至少选择一个文件进行翻译。", "提示", this);
                return;
            }

            // Token 二次验证 - 防止已登录但 Token 无效
            if (!await VerifyTokenBeforeActionAsync())
            {
                // A false result means the token was found invalid and the user has already been
                // logged out and told, so nothing more is shown here.
                return;
            }

            // 配额检查（永久额度用户跳过）
            int currentQuota = 0;
            // Users with a permanent quota skip both quota checks below and get a confirmation
            // text without the remaining count.
            if (!_config.IsPermanent)
            {
                // The remaining quota is read back from the number currently shown; text that is
                // not a number, or a value of zero or less, stops the batch.
                if (!int.TryParse(QuotaTextBlock.Text, out currentQuota) || currentQuota <= 0)
                {
                    CustomMessageBox.ShowWarning("额度不足或无法获取额度信息。\n请先登录或购买额度。", "额度不足", this);
                    return;
                }

                // 校验选中文件数量是否超过配额
                if (selectedTasks.Count > currentQuota)
                {
                    // With 7 files selected and 5 remaining, 7 > 5, so the batch is refused rather
                    // than started and cut short midway.
                    CustomMessageBox.ShowWarning(
                        $"选中的文件数量（{selectedTasks.Count} 个）超过您的剩余额度（{currentQuota} 个）。\n\n请减少选中的文件数量，或联系客服购买更多额度。",
                        "额度不足",
                        this);
                    return;
                }
            }

            // 弹窗确认翻译
            var confirmMessage = _config.IsPermanent
                ? $"确定要翻译选中的 {selectedTasks.Count} 个文件吗？"
                : $"确定要翻译选中的 {selectedTasks.Count} 个文件吗？\n\n您的剩余额度：{currentQuota} 个";

            // Only an explicit Yes continues; closing the dialog any other way cancels.
            var confirmResult = CustomMessageBox.ShowConfirm(
                confirmMessage,
                "确认翻译",
                this);

            if (confirmResult != MessageBoxResult.Yes)
            {
                _logger.Log("用户取消翻译操作");
                return;
            }

            var targetLanguage = GetTargetLanguage();

            // Inputs are disabled before the token source is created, so the Start button cannot
            // start a second run while this one is set up.
            SetProcessingState(true);
            _cancellationTokenSource = new CancellationTokenSource();
            _totalStopwatch = Stopwatch.StartNew();

            // 重置进度（保留任务状态，仅更新选中的任务）
            _completedCount = 0;
            // Counters restart for this batch while earlier task statuses in the grid are kept;
            // only the selected tasks get new results.
            _failedCount = 0;
            _runningCount = 0;
            var totalSelected = selectedTasks.Count;
            UpdateStatisticsDisplay(totalSelected, 0, 0);
            ResetProgressRing();

            BatchProcessor? processor = null;

            try
            {
                UpdateStatus("正在处理...");
                UpdateStatusDot("#3B82F6"); // 蓝色 = 翻译中
                _logger.Log("开始批量翻译 (按顺序单文件处理)...");

                processor = new BatchProcessor(_config, _logger);

                // 订阅配额消费事件
                processor.OnQuotaConsumed += async (remaining) =>
                {
                    // The processor reports the remaining quota after each consumption; the
                    // handler shows it on the UI thread, which also keeps the quota check of the
                    // next batch current.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        QuotaTextBlock.Text = remaining.ToString();
                    });
                };

                // 按顺序逐个处理所有任务
                // Files are processed strictly one after another. Cancellation is tested only
                // between files here. Stopping a file already in progress depends on
                // ProcessFileAsync honouring the token.
                for (int i = 0; i < selectedTasks.Count; i++)
                {
                    // Cancellation is checked before each file, so cancelling after file 3 of 10
                    // stops with file 4 not started.
                    var task = selectedTasks[i];
                    if (_cancellationTokenSource.Token.IsCancellationRequested) break;

                    try
                    {
                        _logger.Log($"[顺序] 开始处理 ({i + 1}/{totalSelected}): {task.FileName}");

                        // Progress reported during a file goes through a throttle with a 200 ms
                        // setting, and is copied onto the bound task on the UI thread.
                        var fileProgressCallback = new ProgressThrottle<TranslationTask>(200, updated =>
                        {
                            Dispatcher.InvokeAsync(() =>
                            {
                                task.TotalTextCount = updated.TotalTextCount;
                                task.TranslatedTextCount = updated.TranslatedTextCount;
                                task.Status = updated.Status;
                                task.ElapsedTime = updated.ElapsedTime;
                            });
                        });

                        // The token is passed on, so stopping a file already in progress depends
                        // on ProcessFileAsync.
                        var result = await processor.ProcessFileAsync(
                            task.SourceFilePath,
                            targetLanguage,
                            fileProgressCallback,
                            _cancellationTokenSource.Token
                        );

                        // 确保最终状态一次性刷新到 UI
                        Dispatcher.InvokeAsync(() =>
                        {
                            // The final result is written once more after the file ends, so the
                            // row shows the end state even if the last throttled update was
                            // dropped or came earlier.
                            task.TotalTextCount = result.TotalTextCount;
                            task.TranslatedTextCount = result.TranslatedTextCount;
                            task.Status = result.Status;
                            task.ElapsedTime = result.ElapsedTime;
                        });

                        _logger.Log($"[顺序] 完成: {task.FileName} - {result.Status}");

                        // Statuses other than Completed or Failed, such as Skipped, raise neither
                        // tally but still move the ring forward below.
                        if (result.Status == TranslationStatus.Completed)
                            _completedCount++;
                        else if (result.Status == TranslationStatus.Failed)
                            _failedCount++;

                        // Counts files that returned a result, for the ring: with 4 selected, the
                        // third file gives 3/4 = 0.75, so the ring reads 75% and the text reads
                        // 3/4.
                        _runningCount++;
                        var pct = (double)_runningCount / totalSelected;
                        Dispatcher.InvokeAsync(() =>
                        {
                            UpdateProgressRing(pct);
                            MainProgressBar.Text = $"{_runningCount}/{totalSelected}";
                        });

                        RequestThrottledStatsUpdate();
                    }
                    catch (NoQuotaException)
                    {
                        // Rethrown so a quota error ends the whole batch in the outer handler
                        // instead of being recorded as one failed file by the catch below.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception fails only this file; the loop then goes on to the
                        // next one. The row is updated synchronously so its status is set before
                        // the loop moves on.
                        _failedCount++;
                        Dispatcher.Invoke(() =>
                        {
                            task.Status = TranslationStatus.Failed;
                            task.ErrorMessage = ex.Message;
                        });
                        _logger.Log($"[顺序] 失败: {task.FileName} - {ex.Message}");
                        RequestThrottledStatsUpdate();
                    }
                }

                // Awaiting here gives the dispatcher a chance to run the status updates queued
                // above, since the counts below are read from the task statuses.
                await Task.Delay(50);

                // The final figures are counted from the statuses of the selected tasks, not from
                // the running tallies, and also include skipped files.
                var successCount = selectedTasks.Count(t => t.Status == TranslationStatus.Completed);
                var failedCount = selectedTasks.Count(t => t.Status == TranslationStatus.Failed);
                var skippedCount = selectedTasks.Count(t => t.Status == TranslationStatus.Skipped);

                UpdateStatus($"处理完成: 成功 {successCount}, 失败 {failedCount}, 跳过 {skippedCount}");

                // 完成时进度环满
                UpdateProgressRing(1.0);
                // After a break on cancellation the ring and text still show full, as
                // totalSelected/totalSelected.
                MainProgressBar.Text = $"{totalSelected}/{totalSelected}";

                _logger.Log($"批量处理完成: 成功 {successCount}, 失败 {failedCount}, 跳过 {skippedCount}");

                // 更新状态点
                UpdateStatusDot(failedCount == 0 ? "#10B981" : "#F59E0B"); // 绿色=成功, 琥珀=有失败

                // Elapsed time is formatted by size: 75.4 s gives 1分15秒, and 8.37 s gives 8.3秒,
                // since 370 ms / 100 leaves the single digit 3.
                _totalStopwatch?.Stop();
                var elapsed = _totalStopwatch?.Elapsed ?? TimeSpan.Zero;
                string timeStr;
                if (elapsed.TotalHours >= 1)
                {
                    timeStr = $"{elapsed.Hours}小时{elapsed.Minutes}分{elapsed.Seconds}秒";
                }
                else if (elapsed.TotalMinutes >= 1)
                {
                    timeStr = $"{elapsed.Minutes}分{elapsed.Seconds}秒";
                }
                else
                {
                    timeStr = $"{elapsed.Seconds}.{elapsed.Milliseconds / 100:0}秒";
                }

                // 更新最终统计
                UpdateStatisticsDisplay(totalSelected, successCount, failedCount);

                // 批量完成后：成功的文件自动取消选中，失败的保持选中
                if (successCount > 0 || failedCount > 0)
                {
                    // Completed files are unticked while failed ones stay ticked, so pressing
                    // Start again retries only the failures.
                    foreach (var task in selectedTasks)
                    {
                        if (task.Status == TranslationStatus.Completed)
                            task.IsSelected = false;
                    }
                    // Clears the grid's row highlight so the next right-click or double-click acts
                    // on a freshly chosen row.
                    Dispatcher.InvokeAsync(() =>
                    {
                        FilesDataGrid.SelectedItem = null;
                    });

                    // The summary is shown as a warning when any file failed and as information
                    // otherwise; when nothing succeeded or failed no summary is shown at all.
                    var message = $"翻译完成！\n成功: {successCount} 个文件\n失败: {failedCount} 个文件\n总用时: {timeStr}\n\n";
                    if (failedCount > 0)
                        message += $"失败的文件已保持选中状态，可直接重试。\n";
                    message += $"\n翻译后的文件保存在原目录的 Translated 子目录中。";

                    if (failedCount > 0)
                    {
                        CustomMessageBox.ShowWarning(message, "完成", this);
                    }
                    else
                    {
                        CustomMessageBox.ShowInfo(message, "完成", this);
                    }
                }
            }
            catch (NoQuotaException nqe)
            {
                // Quota exhaustion ends the batch; the user is then offered a purchase when logged
                // in, or a login when not.
                _logger.Log($"额度不足: {nqe.Message}");
                UpdateStatusDot("#EF4444");

                // When a login or purchase flow is already open the handler returns at once; the
                // finally block below still restores the window state.
                if (_isLoginWindowShowing)
                {
                    return;
                }

                if (processor != null)
                {
                    try
                    {
                        _isLoginWindowShowing = true;
                        // The processor's own translator is used for the quota check and the login
                        // window.
                        var translator = processor.GetTranslator();
                        var quotaResult = await translator.CheckQuotaAsync();

                        if (quotaResult.IsLoggedIn)
                        {
                            var purchaseResult = CustomMessageBox.ShowConfirm(
                                nqe.Message + "\n\n是否立即购买额度？",
                                "额度不足",
                                this);

                            if (purchaseResult == MessageBoxResult.Yes)
                            {
                                // A successful purchase refreshes the quota; the user must start
                                // the batch again by hand.
                                var purchaseWindow = new PurchaseWindow(_serverApiService, _config);
                                purchaseWindow.Owner = this;
                                if (purchaseWindow.ShowDialog() == true && purchaseWindow.PurchaseSuccess)
                                {
                                    CustomMessageBox.ShowInfo("购买成功！请重新点击开始翻译。", "提示", this);
                                    await CheckQuotaAsync();
                                }
                            }
                        }
                        else
                        {
                            var loginResult = CustomMessageBox.ShowConfirm(
                                nqe.Message + "\n\n是否立即登录？",
                                "额度不足",
                                this);

                            if (loginResult == MessageBoxResult.Yes)
                            {
                                var loginWindow = new LoginWindow(translator);
                                loginWindow.Owner = this;
                                if (loginWindow.ShowDialog() == true)
                                {
                                    // A successful login is stored in the config, saved, and
                                    // handed to the server client before the quota refresh below.
                                    _config.UserPhone = loginWindow.Phone;
                                    _config.UserToken = loginWindow.Token;
                                    _config.Save();
                                    _serverApiService.SetUserToken(loginWindow.Token);
                                    CustomMessageBox.ShowInfo("登录成功！请重新点击开始翻译。", "提示", this);
                                }
                            }
                        }

                        // Runs whatever the user chose, so the quota text and login buttons match
                        // the server.
                        await CheckQuotaAsync();
                    }
                    finally
                    {
                        // Cleared in finally so a failure in any dialog does not leave later login
                        // attempts blocked.
                        _isLoginWindowShowing = false;
                    }
                }

                UpdateStatus("额度不足，翻译中断");
            }
            catch (RateLimitException rlex)
            {
                // Rate limiting also ends the whole batch, with files not yet started left as they
                // are.
                _logger.Log($"翻译被限流: {rlex.Message}");
                UpdateStatusDot("#EF4444");
                CustomMessageBox.ShowWarning(
                    $"翻译服务器正忙，稍后重试。\n\n建议等待几分钟后再次尝试翻译。",
                    "服务器繁忙",
                    this);
                UpdateStatus("翻译服务器正忙，翻译已中断");
            }
            catch (Exception ex)
            {
                // Any other exception escaping the loop ends the batch with an error dialog.
                _logger.Log($"处理过程中发生错误: {ex.Message}");
                CustomMessageBox.ShowError($"处理失败: {ex.Message}", "错误", this);
                UpdateStatus("处理失败");
                UpdateStatusDot("#EF4444");
            }
            finally
            {
                // Stopping the timer keeps a pending refresh from later showing the whole list's
                // size as the total instead of the number selected.
                _uiThrottleTimer?.Stop();
                // Final totals are written synchronously, after every exit path, including the
                // early return in the quota handler.
                Dispatcher.Invoke(() =>
                {
                    TotalFilesText.Text = totalSelected.ToString();
                    CompletedFilesText.Text = _completedCount.ToString();
                    FailedFilesText.Text = _failedCount.ToString();
                });
                // Inputs are re-enabled and the token source is disposed and nulled, which marks
                // the run as finished for the other handlers.
                SetProcessingState(false);
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// 取消翻译
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // With no batch running there is nothing to cancel.
            if (_cancellationTokenSource == null)
            {
                return;
            }

            UpdateStatus("正在取消（强制终止中）...");
            UpdateStatusDot("#F59E0B");
            _logger.Log("用户请求取消，正在强制终止所有运行中的任务...");
            // Only signals the token; the batch loop stops before the next file, and the file in
            // progress stops only if the processor honours the token.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// 设置初始额度状态（从登录页传递）
        /// </summary>
        public void SetInitialQuotaState(bool isLoggedIn, int remainingDrawings, bool isPermanent = false)
        {
            // Only a logged-in state changes anything; when not logged in the current buttons and
            // quota text are left as they are.
            if (isLoggedIn)
            {
                LoginButton.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Visible;
                QuotaTextBlock.Text = remainingDrawings.ToString();

                // The flag is set in the config in memory and then drives the model-settings
                // button and the permanent badge.
                _config.IsPermanent = isPermanent;
                UpdateLlmConfigButtonVisibility();
                UpdatePermanentBadgeVisibility();
            }
        }

        private async Task CheckQuotaAsync()
        {
            try
            {
                // 始终使用最新配置 - 确保Token是最新的
                _logger.Log($"检查额度 - Config Token长度: {_config.UserToken?.Length ?? 0}, 手机号: {_config.UserPhone}");

                // A new translator is built from the config on each call, so it uses whatever
                // token is stored at that moment.
                var translator = new SiliconFlowTranslator(_config, _logger);
                var quotaResult = await translator.CheckQuotaAsync();

                // 记录额度检查结果
                _logger.Log($"额度检查结果 - IsLoggedIn: {quotaResult.IsLoggedIn}, Remaining: {quotaResult.RemainingDrawings}, IsPermanent: {quotaResult.IsPermanent}");

                // The result is applied on the UI thread: login or logout button, remaining count,
                // and the permanent flag with the two controls that depend on it.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (quotaResult.IsLoggedIn)
                    {
                        LoginButton.Visibility = Visibility.Collapsed;
                        LogoutButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LoginButton.Visibility = Visibility.Visible;
                        LogoutButton.Visibility = Visibility.Collapsed;
                    }

                    QuotaTextBlock.Text = quotaResult.RemainingDrawings.ToString();

                    // 永久额度设置
                    _config.IsPermanent = quotaResult.IsPermanent;
                    UpdateLlmConfigButtonVisibility();
                    UpdatePermanentBadgeVisibility();
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the display keeps its previous values.
                _logger.Log($"检查额度失败: {ex.Message}");
            }
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Logs out through the translator, then clears and saves the stored credentials
                // and the server client's token, and finally refreshes the display, which should
                // show the login button again.
                var translator = new SiliconFlowTranslator(_config, _logger);
                translator.Logout();

                _config.UserToken = string.Empty;
                _config.UserPhone = string.Empty;
                _config.IsPermanent = false;
                _config.Save();

                _serverApiService.SetUserToken(string.Empty);
                _logger.Log("用户已退出登录");

                await CheckQuotaAsync();
            }
            catch (Exception ex)
            {
                _logger.Log($"退出登录失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 验证 Token 是否有效（可能已在其他设备登录而被强制登出）
        /// </summary>
        private async Task<bool> VerifyTokenBeforeActionAsync()
        {
            // Returns true when there is no token, when the server accepts it, or when the check
            // throws, so only a confirmed invalid token blocks the action.
            try
            {
                // Without a token there is nothing to verify; callers that need a login check for
                // it themselves.
                if (string.IsNullOrEmpty(_config.UserToken))
                {
                    return true;
                }

                var isValid = await _serverApiService.CheckTokenValidAsync();
                if (!isValid)
                {
                    _logger.Log("检测到Token已失效（可能已在其他设备登录），执行自动退出");

                    // An invalid token is cleared from the config, the saved file and the server
                    // client, and the display is reset to logged out with zero quota.
                    _config.UserToken = string.Empty;
                    _config.UserPhone = string.Empty;
                    _config.IsPermanent = false;
                    _config.Save();
                    _serverApiService.SetUserToken(string.Empty);

                    LoginButton.Visibility = Visibility.Visible;
                    LogoutButton.Visibility = Visibility.Collapsed;
                    QuotaTextBlock.Text = "0";
                    UpdatePermanentBadgeVisibility();
                    UpdateLlmConfigButtonVisibility();

                    CustomMessageBox.ShowInfo(
                        "您的账号已在其他设备登录，当前设备已自动退出。请重新登录。",
                        "登录状态变更",
                        this);

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failed check is logged and the action goes ahead.
                _logger.Log($"Token检查异常: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// The quota display and the login button both open the same flow.
        /// </summary>
        private async void QuotaTextBlock_Click(object sender, MouseButtonEventArgs e)
        {
            await ShowLoginOrPurchaseWindowAsync();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowLoginOrPurchaseWindowAsync();
        }

        /// <summary>
        /// Settings for the language model are shown only to users with a permanent quota.
        /// </summary>
        private void UpdateLlmConfigButtonVisibility()
        {
            LlmConfigButton.Visibility = _config.IsPermanent ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exactly one of the permanent badge and the quota card is visible at a time.
        /// </summary>
        private void UpdatePermanentBadgeVisibility()
        {
            if (_config.IsPermanent)
            {
                PermanentBadgeBorder.Visibility = Visibility.Visible;
                QuotaCardBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                PermanentBadgeBorder.Visibility = Visibility.Collapsed;
                QuotaCardBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits the list of model settings and the active index; the config is changed and saved
        /// only when the dialog is confirmed.
        /// </summary>
        private async void LlmConfigButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await VerifyTokenBeforeActionAsync())
            {
                return;
            }

            var llmConfigWindow = new LlmConfigWindow(_config.LlmConfigs, _config.ActiveLlmConfigIndex);
            llmConfigWindow.Owner = this;

            if (llmConfigWindow.ShowDialog() == true)
            {
                _config.LlmConfigs = llmConfigWindow.GetConfigs();
                _config.ActiveLlmConfigIndex = llmConfigWindow.GetActiveIndex();
                _config.Save();
                _logger.Log("大模型配置已保存");
            }
        }

        /// <summary>
        /// Opens the purchase window when the server reports a login, or the login window when not;
        /// the shared flag keeps a second click from opening another one.
        /// </summary>
        private async Task ShowLoginOrPurchaseWindowAsync()
        {
            if (_isLoginWindowShowing)
            {
                return;
            }

            try
            {
                _isLoginWindowShowing = true;

                // The login state comes from the server, not from whether a token is stored
                // locally.
                var translator = new SiliconFlowTranslator(_config, _logger);
                var quotaResult = await translator.CheckQuotaAsync();

                if (quotaResult.IsLoggedIn)
                {
                    var purchaseWindow = new PurchaseWindow(_serverApiService, _config);
                    purchaseWindow.Owner = this;
                    if (purchaseWindow.ShowDialog() == true && purchaseWindow.PurchaseSuccess)
                    {
                        await CheckQuotaAsync();
                    }
                }
                else
                {
                    var loginWindow = new LoginWindow(translator);
                    loginWindow.Owner = this;
                    if (loginWindow.ShowDialog() == true)
                    {
                        // The login window's phone and token are saved and passed to the server
                        // client before the display is refreshed.
                        _config.UserPhone = loginWindow.Phone;
                        _config.UserToken = loginWindow.Token;
                        _config.Save();

                        _serverApiService.SetUserToken(loginWindow.Token);
                        _logger.Log($"登录成功，手机号已保存: {_config.UserPhone}");

                        await CheckQuotaAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"显示登录/购买窗口失败: {ex.Message}");
            }
            finally
            {
                // Always cleared, so an exception inside the flow does not leave the flow blocked.
                _isLoginWindowShowing = false;
            }
        }

        /// <summary>
        /// Needs a stored token and then a server-side token check before the records window opens.
        /// </summary>
        private async void PaymentRecordsButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_config.UserToken))
            {
                CustomMessageBox.ShowInfo("请先登录后再查看支付记录", "提示", this);
                return;
            }

            if (!await VerifyTokenBeforeActionAsync())
            {
                return;
            }

            var paymentRecordsWindow = new PaymentRecordsWindow(_serverApiService);
            paymentRecordsWindow.Owner = this;
            paymentRecordsWindow.ShowDialog();
        }

        /// <summary>
        /// Maps the shown language name to the value passed to the processor: the English item
        /// becomes English, both Chinese items pass through as they are, and no selection or any
        /// other item falls back to simplified Chinese.
        /// </summary>
        private string GetTargetLanguage()
        {
            var selectedItem = TargetLanguageComboBox.SelectedItem as ComboBoxItem;
            var lang = selectedItem?.Content?.ToString();
            return lang switch
            {
                "简体中文" => "简体中文",
                "繁体中文" => "繁体中文",
                "英语" => "English",
                _ => "简体中文",
            };
        }

        /// <summary>
        /// Dispatcher.Invoke runs inline on the UI thread and waits when called from another
        /// thread, so the status is set before the caller goes on.
        /// </summary>
        private void UpdateStatus(string message)
        {
            Dispatcher.Invoke(() =>
            {
                StatusTextBlock.Text = message;
            });
        }

        /// <summary>
        /// 更新状态指示点颜色
        /// </summary>
        private void UpdateStatusDot(string hexColor)
        {
            // The color string is parsed into a new solid brush for each call.
            Dispatcher.Invoke(() =>
            {
                StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
            });
        }

        // === DWG 动态按钮事件 ===

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Flips the shared state and applies it to every row, listed or not, then relabels the
            // button for the next click.
            _selectAllState = !_selectAllState;
            foreach (var task in _tasks)
            {
                task.IsSelected = _selectAllState;
            }
            SelectAllButton.Content = _selectAllState ? "取消全选" : "全选";
        }

        private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes ticked rows from the list only, after confirmation; files on disk are not
            // touched.
            var removed = _tasks.Where(t => t.IsSelected).ToList();
            if (removed.Count == 0)
            {
                CustomMessageBox.ShowInfo("请先选择要移除的文件。", "提示", this);
                return;
            }

            var confirmResult = CustomMessageBox.ShowConfirm(
                $"确定要移除选中的 {removed.Count} 个文件吗？\n（不会删除磁盘上的原始文件）",
                "确认移除",
                this);

            if (confirmResult == MessageBoxResult.Yes)
            {
                foreach (var task in removed)
                    _tasks.Remove(task);

                // 更新统计
                TotalFilesText.Text = _tasks.Count.ToString();

                if (_tasks.Count == 0)
                {
                    EmptyPlaceholder.Visibility = Visibility.Visible;
                    FileCountBanner.Visibility = Visibility.Collapsed;
                }
                else
                {
                    FileCountBannerText.Text = $"共 {_tasks.Count} 个文件待翻译";
                }
            }
        }

        /// <summary>
        /// 双击文件行：打开原文件
        /// </summary>
        private void FilesDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the source file of the highlighted row with the program Windows associates
            // with it.
            if (FilesDataGrid.SelectedItem is TranslationTask task)
            {
                if (File.Exists(task.SourceFilePath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = task.SourceFilePath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.ShowError($"无法打开文件: {ex.Message}", "错误", this);
                    }
                }
                else
                {
                    CustomMessageBox.ShowWarning($"文件不存在或已被移动。", "错误", this);
                }
            }
        }

        /// <summary>
        /// 右键时先选中行（否则右键菜单无法获取到正确的选中项）
        /// </summary>
        private void FilesDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the element that was clicked to its row and highlights
            // it; a click outside any row leaves the highlight unchanged.
            var point = e.OriginalSource as DependencyObject;
            while (point != null && !(point is DataGridRow))
                point = VisualTreeHelper.GetParent(point);

            if (point is DataGridRow row)
                FilesDataGrid.SelectedItem = row.Item;
        }

        /// <summary>
        /// Translates only the right-clicked file by making it the sole selection and reusing
        /// StartButton_Click.
        /// </summary>
        private void TranslateThisFile_Click(object sender, RoutedEventArgs e)
        {
            if (FilesDataGrid.SelectedItem is not TranslationTask task)
                return;

            // A non-null token source means a batch is already running.
            if (_cancellationTokenSource != null)
            {
                CustomMessageBox.ShowWarning("当前已有翻译任务正在进行中，请等待完成或取消后再试。", "提示", this);
                return;
            }

            var sourceDir = SourceDirectoryTextBox.Text;
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                CustomMessageBox.ShowWarning("请选择有效的源目录", "提示", this);
                return;
            }

            // 只翻译右键选中的文件
            foreach (var t in _tasks)
                t.IsSelected = false;
            task.IsSelected = true;

            // A finished file is set back to Pending with cleared counts, time and error, so its
            // row does not show old results during the new run.
            if (task.Status == TranslationStatus.Completed ||
                task.Status == TranslationStatus.Failed ||
                task.Status == TranslationStatus.Skipped)
            {
                task.Status = TranslationStatus.Pending;
                task.TotalTextCount = 0;
                task.TranslatedTextCount = 0;
                task.ElapsedTime = TimeSpan.Zero;
                task.ErrorMessage = string.Empty;
            }

            // The handler does not use its arguments, so null is passed; being async, it returns
            // to this method at its first await.
            StartButton_Click(null!, null!);
        }

        /// <summary>
        /// 右键菜单：打开原文件
        /// </summary>
        private void OpenOriginalFile_Click(object sender, RoutedEventArgs e)
        {
            // Shares the existence check and error dialog of OpenFileWithDefaultProgram.
            if (FilesDataGrid.SelectedItem is TranslationTask task)
            {
                OpenFileWithDefaultProgram(task.SourceFilePath);
            }
        }

        /// <summary>
        /// 右键菜单：打开翻译后文件
        /// </summary>
        private void OpenTranslatedFile_Click(object sender, RoutedEventArgs e)
        {
            if (FilesDataGrid.SelectedItem is TranslationTask task)
            {
                // Builds the output path used for translated files: plans/a.dwg maps to
                // plans/Translated/a_translated.dwg.
                var translatedPath = Path.Combine(
                    Path.GetDirectoryName(task.SourceFilePath) ?? "",
                    "Translated",
                    Path.GetFileNameWithoutExtension(task.FileName) + "_translated.dwg");

                if (File.Exists(translatedPath))
                {
                    OpenFileWithDefaultProgram(translatedPath);
                }
                else
                {
                    CustomMessageBox.ShowWarning(
                        "未找到翻译后的文件。\n\n请确认该文件已完成翻译。",
                        "提示",
                        this);
                }
            }
        }

        /// <summary>
        /// 右键菜单：打开所在文件夹
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (FilesDataGrid.SelectedItem is TranslationTask task)
            {
                // Explorer's /select switch opens the folder with the source file highlighted; the
                // folder must still exist.
                var folderPath = Path.GetDirectoryName(task.SourceFilePath);
                if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"/select,\"{task.SourceFilePath}\"",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.ShowError($"无法打开文件夹: {ex.Message}", "错误", this);
                    }
                }
                else
                {
                    CustomMessageBox.ShowWarning(
                        "文件夹不存在或已被移动。",
                        "错误",
                        this);
                }
            }
        }

        /// <summary>
        /// Missing files get a warning; a file that exists but cannot be started gets an error with
        /// the exception text.
        /// </summary>
        private void OpenFileWithDefaultProgram(string filePath)
        {
            if (!File.Exists(filePath))
            {
                CustomMessageBox.ShowWarning(
                    $"文件不存在或已被移动。",
                    "错误",
                    this);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowError($"无法打开文件: {ex.Message}", "错误", this);
            }
        }

        /// <summary>
        /// 更新统计显示
        /// </summary>
        private void UpdateStatisticsDisplay(int total, int completed, int failed)
        {
            // Writes directly to the controls, so it must be called on the UI thread.
            TotalFilesText.Text = total.ToString();
            CompletedFilesText.Text = completed.ToString();
            FailedFilesText.Text = failed.ToString();
        }

        /// <summary>
        /// 重置进度圆环
        /// </summary>
        private void ResetProgressRing()
        {
            // A single dash as long as the ring's circumference, offset by that full length, draws
            // nothing, which is 0%.
            ProgressRing.StrokeDashArray = new DoubleCollection { PROGRESS_CIRCUMFERENCE };
            ProgressRing.StrokeDashOffset = PROGRESS_CIRCUMFERENCE;
            ProgressRingText.Text = "0%";
            ProgressRing.Stroke = (SolidColorBrush)new BrushConverter().ConvertFromString("#3B82F6");
        }

        /// <summary>
        /// 更新进度圆环
        /// </summary>
        private void UpdateProgressRing(double pct)
        {
            // The fraction is clamped to 0 to 1; at 0.25 the offset is 188.5 × 0.75 = 141.375, so
            // a quarter of the ring is drawn and the text reads 25%.
            pct = Math.Max(0, Math.Min(1.0, pct));
            ProgressRing.StrokeDashArray = new DoubleCollection { PROGRESS_CIRCUMFERENCE };
            ProgressRing.StrokeDashOffset = PROGRESS_CIRCUMFERENCE * (1 - pct);
            ProgressRingText.Text = $"{(int)(pct * 100)}%";

            // 根据进度动态变色
            SolidColorBrush brush;
            // Below 0.3 and below 0.7 pick the first two colors; 0.7 and above picks the last.
            if (pct < 0.3)
                brush = (SolidColorBrush)new BrushConverter().ConvertFromString("#3B82F6"); // 蓝
            else if (pct < 0.7)
                brush = (SolidColorBrush)new BrushConverter().ConvertFromString("#F59E0B"); // 琥珀
            else
                brush = (SolidColorBrush)new BrushConverter().ConvertFromString("#10B981"); // 绿
            ProgressRing.Stroke = brush;
            ProgressRingText.Foreground = brush;
        }

        /// <summary>
        /// 设置处理状态（禁用/启用按钮）
        /// </summary>
        private void SetProcessingState(bool isProcessing)
        {
            // Disables inputs that would change the file list, language, login or run state during
            // a batch; only Cancel is enabled while processing.
            Dispatcher.Invoke(() =>
            {
                StartButton.IsEnabled = !isProcessing;
                CancelButton.IsEnabled = isProcessing;
                BrowseButton.IsEnabled = !isProcessing;
                SourceLanguageComboBox.IsEnabled = !isProcessing;
                TargetLanguageComboBox.IsEnabled = !isProcessing;
                LoginButton.IsEnabled = !isProcessing;
                LogoutButton.IsEnabled = !isProcessing;

                if (isProcessing)
                {
                    EmptyPlaceholder.Visibility = Visibility.Collapsed;
                }
            });
        }

        // === 自定义标题栏事件 ===

        private void ToggleLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Same action as Ctrl+Alt+F12.
            ToggleLogVisibility();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the custom title bar toggles maximize, and a press with the left
            // button held drags the window, since DragMove needs that button down.
            if (e.ClickCount == 2)
            {
                MaximizeButton_Click(sender, e);
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UsageDetailButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a stored token is checked here before the usage window opens.
            if (string.IsNullOrEmpty(_config.UserToken))
            {
                CustomMessageBox.Show("请先登录后再查看用量明细。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information, null);
                return;
            }

            var detailWindow = new UsageDetailWindow(_serverApiService);
            detailWindow.Owner = this;
            detailWindow.ShowDialog();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Alt+F12 shows or hides the log area; the key is marked handled so it goes no
            // further.
            if (e.Key == Key.F12 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                ToggleLogVisibility();
                e.Handled = true;
            }
        }

        private void ToggleLogVisibility()
        {
            // The area is shown when collapsed and hidden otherwise; only showing it writes a log
            // line.
            if (LogBorder.Visibility == Visibility.Collapsed)
            {
                LogBorder.Visibility = Visibility.Visible;
                _logger.Log("日志区域已显示");
            }
            else
            {
                LogBorder.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping and disposing the timer keeps a pending tick from queuing UI work after the
            // window has closed.
            _uiThrottleTimer?.Stop();
            _uiThrottleTimer?.Dispose();
            base.OnClosed(e);
        }
    }
}
