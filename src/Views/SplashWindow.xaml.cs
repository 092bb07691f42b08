/*
 * Startup splash that loads the saved configuration and asks the server for quota and login state.
 * It then either opens the main window with that state or shuts the application down with an
 * error. Start drives the sequence. When the quota reply looks like a connection failure, a local
 * network probe decides which error text appears. UI updates go through small Dispatcher helpers,
 * and ShowError ends by shutting the application down.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvbeVio.Models;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    public partial class SplashWindow : Window
    {
        private readonly AppConfig _config;
        private readonly CallbackLogger _logger;
        private readonly ServerApiService _apiService;
        private Action _onSuccess;

        public SplashWindow()
        {
            InitializeComponent();
            _config = AppConfig.Load();
            // The callback passed in does nothing with messages.
            _logger = new CallbackLogger(msg => { });
            _apiService = new ServerApiService(_config.ServerUrl, _logger);

            VersionText.Text = "v" + GetVersion();
            LoadLogo();

            // 支持双击关闭
            this.MouseLeftButtonDown += (s, e) => 
            {
                if (e.ClickCount == 2) Application.Current.Shutdown();
            };
        }

        /// <summary>
        /// Exceptions inside this async void method are caught below and turned into an error plus
        /// shutdown, and the caller cannot await it. onSuccess runs only after the main window is
        /// shown and this window is closed.
        /// </summary>
        public async void Start(Action onSuccess)
        {
            _onSuccess = onSuccess;

            try
            {
                SetStatus("正在连接翻译服务...");
                SetProgress(true);

                // Token and payment settings are applied before the quota request so that request
                // uses them.
                if (!string.IsNullOrEmpty(_config.UserToken))
                {
                    _apiService.SetUserToken(_config.UserToken);
                }
                if (!string.IsNullOrEmpty(_config.WxPayApiKey))
                {
                    _apiService.SetWxPayApiKey(_config.WxPayApiKey, _config.WxPayBaseUrl);
                }

                // 检查服务器连接和额度
                var quotaResult = await _apiService.CheckQuotaAsync();
                // A connection failure is recognised only from the Message text: one prefix or
                // either of two substrings. Any other reply continues as a normal start, including
                // an error that matches none of them.
                if (quotaResult.Message?.StartsWith("翻译服务失败") == true ||
                    quotaResult.Message?.Contains("Unable to connect") == true ||
                    quotaResult.Message?.Contains("连接超时") == true)
                {
                    SetStatus("翻译服务连接失败");
                    // 检查本地网络
                    bool localNetworkOk = await CheckLocalNetworkAsync();
                    // Both branches end in ShowError, which shuts the application down.
                    if (localNetworkOk)
                    {
                        ShowError("连接翻译服务失败", "请检查网络是否有限制，或联系管理员确认服务状态。", "网络正常");
                    }
                    else
                    {
                        ShowError("网络错误", "无法连接到翻译服务，请检查您的网络连接后重试。", "网络异常");
                    }
                    return;
                }

                SetStatus("正在启动...");

                // 显示登录状态
                if (quotaResult.IsLoggedIn)
                {
                    SetDetail("已登录: " + MaskPhone(_config.UserPhone ?? "未知"));
                }
                else if (!string.IsNullOrEmpty(_config.UserToken))
                {
                    SetDetail("登录状态已过期，请重新登录");
                }
                else
                {
                    SetDetail("未检测到登录信息");
                }

                // 短暂延迟让用户看到状态
                await Task.Delay(500);

                // 打开主窗口，传入额度显示状态（避免重复查询）
                var mainWindow = new MainWindow();
                mainWindow.SetInitialQuotaState(quotaResult.IsLoggedIn, quotaResult.RemainingDrawings, quotaResult.IsPermanent);
                mainWindow.Show();
                Close();

                _onSuccess?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Log("启动过程发生异常: " + ex.Message);
                ShowError("启动失败", "初始化过程中发生错误:\n" + ex.Message, "异常");
            }
        }

        /// <summary>
        /// Returns true as soon as the system reports a network and one of two probes succeeds.
        /// Either a configured host answers a ping within 3 seconds (hosts tried in order), or an
        /// HTTP GET to a fixed site completes within 5 seconds. Any HTTP response, even an error
        /// status, counts as success, because GetAsync does not throw on status codes.
        /// </summary>
        private async Task<bool> CheckLocalNetworkAsync()
        {
            try
            {
                SetDetail("正在检测本地网络...");

                // 简单检查网络是否可用
                bool isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                if (!isNetworkAvailable)
                {
                    SetDetail("本地网络不可用");
                    return false;
                }

                // 尝试 ping 公共 DNS
                using (var ping = new Ping())
                {
                    foreach (var host in _config.NetworkCheckHosts)
                    {
                        try
                        {
                            var reply = await ping.SendPingAsync(host, 3000);
                            if (reply.Status == IPStatus.Success)
                            {
                                SetDetail("本地网络正常 ✓");
                                return true;
                            }
                        }
                        catch { }
                    }
                }

                // 尝试 HTTP 请求
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    try
                    {
                        await httpClient.GetAsync("https://www.baidu.com");
                        SetDetail("本地网络正常 ✓");
                        return true;
                    }
                    catch { }
                }

                SetDetail("本地网络异常");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Log("本地网络检测失败: " + ex.Message);
                SetDetail("网络检测失败: " + ex.Message);
                return false;
            }
        }

        private void SetStatus(string text)
        {
            // Each helper applies its change through Dispatcher.Invoke, which waits until the UI
            // thread has run it.
            Dispatcher.Invoke(() => StatusText.Text = text);
        }

        private void SetDetail(string text)
        {
            Dispatcher.Invoke(() => DetailText.Text = text);
        }

        private void SetProgress(bool indeterminate)
        {
            Dispatcher.Invoke(() => ProgressBar.IsIndeterminate = indeterminate);
        }

        private void ShowError(string title, string message, string errorCode)
        {
            // The window is hidden and switched to an error look before the modal message appears.
            Dispatcher.Invoke(() =>
            {
                Hide();
                StatusText.Text = title;
                StatusText.Foreground = (SolidColorBrush)FindResource("DangerBrush");
                DetailText.Text = "";
                ProgressBar.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
            });

            // The error code is appended as a short label, such as the network-status text passed
            // by Start.
            CustomMessageBox.ShowError(message + "\n\n错误代码: " + errorCode, title);
            Application.Current.Shutdown();
        }

        private void LoadLogo()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/小栗译图.ico");
                var bitmap = new BitmapImage(uri);
                bitmap.Freeze();
                LogoImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                _logger.Log("加载 Logo 失败: " + ex.Message);
            }
        }

        private string GetVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            }
            catch { return "1.0.0"; }
        }

        private string MaskPhone(string phone)
        {
            // Keeps the first three characters and everything from index 7 on, replacing positions
            // 3 to 6 with four asterisks: 12345678901 becomes 123****8901. Null, empty or shorter
            // values are returned unchanged.
            if (string.IsNullOrEmpty(phone) || phone.Length < 7) return phone;
            return phone.Substring(0, 3) + "****" + phone.Substring(7);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
