/*
 * Drives a package-purchase dialog. It loads packages from the server, renders them as
 * radio-button cards and tracks the selected package. It then creates a payment order and polls
 * its status. Two payment paths exist: a WeChat Pay path, which records the order on the server,
 * creates a payment order and shows a QR image built from its code URL, and a scan-pay path, which
 * shows a base64 image returned by the server. A background poll closes the window with
 * DialogResult true once payment succeeds. `_currentOrderNo` and `_pollingCts` are shared between
 * the dialog methods, the poll loops and the cancel handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvbeVio.Models;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    /// <summary>
    /// 购买窗口
    /// </summary>
    public partial class PurchaseWindow : Window
    {
        /// <summary>
        /// Supplies every server call; the constructor may configure its WeChat Pay key before the
        /// window loads.
        /// </summary>
        private readonly ServerApiService _apiService;
        /// <summary>
        /// Read for the WeChat Pay key and base URL at construction, and for the user's phone
        /// number when paying.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Packages from the last successful load; selection, purchase and cancel all look up the
        /// chosen package here by Id.
        /// </summary>
        private List<PackageInfo> _packages = new List<PackageInfo>();
        /// <summary>
        /// -1 means nothing is selected; Purchase_Click treats any value of 0 or less as no
        /// selection.
        /// </summary>
        private int _selectedPackageId = -1;

        // 支付相关
        private string _currentOrderNo;
        /// <summary>
        /// Token source of the active poll loop. Each payment dialog replaces it, and every exit
        /// path (success, failure, timeout, cancel, window close) calls Cancel on it.
        /// </summary>
        private CancellationTokenSource _pollingCts;

        /// <summary>
        /// 购买成功
        /// </summary>
        public bool PurchaseSuccess { get; private set; }

        /// <summary>
        /// The window is usable only after Loaded fires, because package loading is started from
        /// that event rather than from here.
        /// </summary>
        public PurchaseWindow(ServerApiService apiService, AppConfig config)
        {
            InitializeComponent();
            _apiService = apiService;
            _config = config;

            // The WeChat Pay key is passed to the API service only when one is configured;
            // otherwise the service is left as it was handed in.
            if (!string.IsNullOrEmpty(config.WxPayApiKey))
            {
                _apiService.SetWxPayApiKey(config.WxPayApiKey, config.WxPayBaseUrl);
            }

            Loaded += PurchaseWindow_Loaded;
        }

        /// <summary>
        /// async void is required by the event signature; LoadPackagesAsync catches its own
        /// exceptions, so none escape this handler.
        /// </summary>
        private async void PurchaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadPackagesAsync();
        }

        // ==================== 数据加载 ====================

        private async Task LoadPackagesAsync()
        {
            try
            {
                // Any exception from the request is handled by the catch below, which reports it
                // and closes the window.
                var packages = await _apiService.GetPackagesAsync();

                // An empty list is treated as fatal: ShowError closes the window with DialogResult
                // false.
                if (packages.Count == 0)
                {
                    // 没有可用套餐
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    ShowError("暂无可用套餐", "请联系管理员添加套餐");
                    return;
                }

                // Stored before rendering so that SelectPackage, called below and from the Checked
                // handler, can find packages by Id.
                _packages = packages;
                RenderPackages(packages);

                LoadingPanel.Visibility = Visibility.Collapsed;
                PackageList.Visibility = Visibility.Visible;

                // 自动选中第一个可用套餐
                if (packages.Count > 0)
                {
                    // Sets the selection state and purchase button directly; no radio button is
                    // checked, so no Checked event fires for this first package.
                    SelectPackage(packages[0].Id);
                }
            }
            catch (Exception ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ShowError("加载套餐失败", ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the card list from scratch, so calling it again does not duplicate cards.
        /// </summary>
        private void RenderPackages(List<PackageInfo> packages)
        {
            PackageList.Children.Clear();

            for (int i = 0; i < packages.Count; i++)
            {
                var pkg = packages[i];
                // Marks index 1, and also the second-to-last card when there are more than two.
                // With 4 packages, indices 1 and 2 are marked; with 3 or 2 packages, only index 1;
                // a single package gets no tag.
                var isRecommended = i == 1 || (packages.Count > 2 && i == packages.Count - 2);

                // Tag holds the boxed package Id; Package_Checked reads it back with an int
                // pattern match.
                var radioButton = new RadioButton
                {
                    Style = (Style)FindResource("RadioButtonCard"),
                    GroupName = "Packages",
                    Tag = pkg.Id,
                    IsChecked = false
                };

                // 应用样式
                radioButton.ApplyTemplate();

                // 设置内容
                var border = (Border)radioButton.Template.FindName("CardBorder", radioButton);
                // ApplyTemplate above must run first, or Template.FindName returns nothing and the
                // card stays empty. Each named part is null-checked, so a template missing a part
                // only leaves that field blank.
                if (border != null)
                {
                    var grid = border.Child as Grid;
                    if (grid != null)
                    {
                        var nameText = (TextBlock)grid.FindName("PackageName");
                        var descText = (TextBlock)grid.FindName("PackageDesc");
                        var priceText = (TextBlock)grid.FindName("PackagePrice");
                        var unitText = (TextBlock)grid.FindName("PackageUnit");
                        var recommendTag = (Border)grid.FindName("RecommendTag");

                        if (nameText != null) nameText.Text = pkg.Name;
                        // When the package has no description, a line built from the drawing count
                        // is shown instead.
                        if (descText != null) descText.Text = pkg.Description ?? $"包含 {pkg.DrawingsCount} 张图纸";
                        if (priceText != null) priceText.Text = $"¥{pkg.FormattedPrice}";
                        if (unitText != null) unitText.Text = $"/ {pkg.DrawingsCount}张";
                        // The tag is only ever made visible here; cards that are not recommended
                        // keep the template's default visibility.
                        if (recommendTag != null && isRecommended)
                            recommendTag.Visibility = Visibility.Visible;
                    }
                }

                // Subscribed after the content is set. Only user clicks raise Checked, because
                // IsChecked starts false.
                radioButton.Checked += Package_Checked;
                PackageList.Children.Add(radioButton);
            }
        }

        /// <summary>
        /// Ignores senders that are not radio buttons or whose Tag is not an int.
        /// </summary>
        private void Package_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is int pkgId)
            {
                SelectPackage(pkgId);
            }
        }

        /// <summary>
        /// The Id is stored even when no package matches; in that case the text and button are left
        /// unchanged.
        /// </summary>
        private void SelectPackage(int packageId)
        {
            _selectedPackageId = packageId;
            var pkg = _packages.Find(p => p.Id == packageId);
            if (pkg != null)
            {
                SelectedPackageText.Text = $"已选择：{pkg.Name}";
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = $"立即购买 ¥{pkg.FormattedPrice}";
            }
        }

        // ==================== 支付逻辑 ====================

        private async void Purchase_Click(object sender, RoutedEventArgs e)
        {
            // Guards against the initial -1 state, before any package has been selected.
            if (_selectedPackageId <= 0)
            {
                CustomMessageBox.ShowError("请先选择套餐", "提示");
                return;
            }

            // The button stays disabled while the order is created. Every failure path below
            // re-enables it; on success it stays disabled until the payment overlay ends.
            PurchaseButton.IsEnabled = false;
            PurchaseButton.Content = "正在创建订单...";

            try
            {
                // Re-resolves the package from the stored Id, because the selection is kept only
                // as an Id.
                var pkg = _packages.Find(p => p.Id == _selectedPackageId);
                if (pkg == null)
                {
                    CustomMessageBox.ShowError("套餐信息错误", "错误");
                    PurchaseButton.IsEnabled = true;
                    PurchaseButton.Content = "立即购买";
                    return;
                }

                // Only an explicit true counts as WeChat; an unchecked or indeterminate state
                // takes the scan-pay branch.
                var isWeChat = PayMethodWechat.IsChecked == true;

                // 优先使用微信支付 API
                if (isWeChat)
                {
                    // Exceptions thrown inside ProcessWxPayAsync surface in the catch of this
                    // method.
                    await ProcessWxPayAsync(pkg);
                }
                else
                {
                    // 其他方式使用扫码支付接口
                    var result = await _apiService.CreateScanPayOrderAsync(_selectedPackageId, "wechat");
                    if (!result.Success)
                    {
                        CustomMessageBox.ShowError(result.Message ?? "创建订单失败", "错误");
                        PurchaseButton.IsEnabled = true;
                        PurchaseButton.Content = "立即购买";
                        return;
                    }
                    // Failures reported in the result restore the button here; thrown exceptions
                    // reach the catch below.
                    await ShowScanPayDialog(result);
                }
            }
            catch (Exception ex)
            {
                // A single catch covers both branches, so network or parsing errors from either
                // path restore the button.
                CustomMessageBox.ShowError($"创建订单失败: {ex.Message}", "错误");
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = "立即购买";
            }
        }

        /// <summary>
        /// 处理微信支付
        /// </summary>
        private async Task ProcessWxPayAsync(PackageInfo pkg)
        {
            // A stored phone number is required, because the WeChat Pay order call takes it as a
            // parameter.
            var mobile = _config.UserPhone;
            if (string.IsNullOrEmpty(mobile))
            {
                CustomMessageBox.ShowError("请先登录后再进行支付", "提示");
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = "立即购买";
                return;
            }

            // 生成订单号
            var orderNo = $"XLT{DateTime.Now:yyyyMMddHHmmss}{new Random().Next(1000, 9999)}";

            // 订单描述
            var body = $"小栗译图-{pkg.Name}";

            // 金额（分）
            var totalFee = pkg.Price;

            // 首先在服务器创建订单记录
            var orderResult = await _apiService.CreateWxPayOrderRecordAsync(pkg.Id, orderNo);
            // The server record is created before the WeChat order, so the later status queries
            // and payment confirmation refer to an order the server already knows.
            if (!orderResult.Success)
            {
                CustomMessageBox.ShowError(orderResult.Message ?? "创建订单失败", "错误");
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = "立即购买";
                return;
            }

            // 调用微信支付 API 创建支付订单
            var wxResult = await _apiService.CreateWxPayOrderAsync(orderNo, body, totalFee, mobile);
            if (!wxResult.Success)
            {
                CustomMessageBox.ShowError(wxResult.Message ?? "创建微信支付订单失败", "错误");
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = "立即购买";
                return;
            }

            // 显示支付二维码
            await ShowWxPayDialog(wxResult, pkg);
        }

        /// <summary>
        /// 显示微信支付对话框
        /// </summary>
        private async Task ShowWxPayDialog(WxPayCreateOrderResult result, PackageInfo pkg)
        {
            // The poll loop and the cancel handlers read this field, so it must be set before
            // polling starts.
            _currentOrderNo = result.OrderNo;

            // 显示支付信息
            PaymentAmountText.Text = $"¥{result.Amount / 100.0:F2}";
            PaymentOrderText.Text = $"订单号：{result.OrderNo}";
            PaymentExpireText.Text = $"套餐：{pkg.Name}（{pkg.DrawingsCount}张）";
            PaymentOverlay.Visibility = Visibility.Visible;

            // 加载二维码
            QrLoadingPanel.Visibility = Visibility.Visible;
            QrCodeImage.Visibility = Visibility.Collapsed;
            try
            {
                if (!string.IsNullOrEmpty(result.CodeUrl))
                {
                    // The code URL is escaped into a query parameter of an external QR image
                    // service, which returns a 220×220 picture.
                    var qrApiUrl = $"https://api.qrserver.com/v1/create-qr-code/?size=220x220&data={Uri.EscapeDataString(result.CodeUrl)}";
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // With a UriSource the image downloads asynchronously; the loading panel stays
                    // visible until one of the download events fires.
                    bitmap.UriSource = new Uri(qrApiUrl, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DownloadCompleted += (s, ev) =>
                    {
                        // Marshals the visibility changes to the window's dispatcher, so they
                        // apply whichever thread raised the event.
                        Dispatcher.Invoke(() =>
                        {
                            QrLoadingPanel.Visibility = Visibility.Collapsed;
                            QrCodeImage.Visibility = Visibility.Visible;
                        });
                    };
                    bitmap.DownloadFailed += (s, ev) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            QrLoadingPanel.Visibility = Visibility.Collapsed;
                            // Only the loading panel is hidden; the overlay and polling continue,
                            // so the order can still complete.
                            CustomMessageBox.Show("二维码加载失败，请重试", "提示");
                        });
                    };
                    bitmap.EndInit();
                    QrCodeImage.Source = bitmap;

                    // 启动轮询
                    _pollingCts = new CancellationTokenSource();
                    // Polling starts as soon as the image request is set up, without waiting for
                    // the download, and runs unobserved. Its own handlers close the overlay or the
                    // window.
                    _ = PollWxPayStatus(_pollingCts.Token);
                }
                else
                {
                    // Without a code URL nothing can be scanned, so the overlay closes and the
                    // button is restored; no polling is started.
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                    CustomMessageBox.Show("未获取到支付二维码", "错误");
                    PaymentOverlay.Visibility = Visibility.Collapsed;
                    PurchaseButton.IsEnabled = true;
                    PurchaseButton.Content = "立即购买";
                }
            }
            catch (Exception ex)
            {
                // Covers failures while building the URI or the bitmap, such as a malformed code
                // URL.
                QrLoadingPanel.Visibility = Visibility.Collapsed;
                CustomMessageBox.Show("生成二维码失败：" + ex.Message, "错误");
                PaymentOverlay.Visibility = Visibility.Collapsed;
                PurchaseButton.IsEnabled = true;
                PurchaseButton.Content = "立即购买";
            }
        }

        /// <summary>
        /// Polls at most 100 times at 3-second intervals, about 5 minutes in total, before
        /// reporting a timeout.
        /// </summary>
        private async Task PollWxPayStatus(CancellationToken ct)
        {
            var pollCount = 0;
            const int maxPolls = 100; // 最多轮询100次（约5分钟）

            // Stops on cancellation, on reaching the poll limit, or when one of the branches below
            // returns.
            while (!ct.IsCancellationRequested && pollCount < maxPolls)
            {
                try
                {
                    // When cancelled, this delay throws OperationCanceledException, which ends the
                    // loop through the catch below.
                    await Task.Delay(3000, ct); // 3秒查询一次
                    // Counted after the delay and before the query, so a query that throws still
                    // uses up one of the 100 polls.
                    pollCount++;

                    // Reads the shared order number; CancelPayment_Click cancels the token before
                    // it clears that number.
                    var status = await _apiService.QueryWxPayOrderStatusAsync(_currentOrderNo);

                    if (status.Success && status.TradeState == "SUCCESS")
                    {
                        // 支付成功，调用充值接口
                        Dispatcher.Invoke(() =>
                        {
                            QrLoadingText.Text = "正在确认支付...";
                        });

                        // Credits the purchase on the server once the trade is reported as paid.
                        // If this call throws, the generic catch swallows it and the next poll
                        // queries the status again.
                        var confirmResult = await _apiService.ConfirmPaymentAsync(_currentOrderNo, "wechat");

                        if (confirmResult.Success)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                // Cancels this loop's own token so that nothing else polls while
                                // the window is closing.
                                _pollingCts?.Cancel();
                                PaymentOverlay.Visibility = Visibility.Collapsed;
                                // Set before closing so the caller can read it once the dialog
                                // returns.
                                PurchaseSuccess = true;

                                CustomMessageBox.Show(
                                    $"支付成功！已获得 {confirmResult.AddedDrawings} 张翻译额度，当前剩余 {confirmResult.RemainingDrawings} 张。",
                                    "恭喜",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);

                                DialogResult = true;
                                Close();
                            });
                        }
                        else
                        {
                            Dispatcher.Invoke(() =>
                            {
                                _pollingCts?.Cancel();
                                PaymentOverlay.Visibility = Visibility.Collapsed;
                                // The payment went through even though crediting failed, so
                                // success is still reported and the order number is shown for
                                // follow-up.
                                PurchaseSuccess = true; // 支付已成功
                                CustomMessageBox.Show(
                                    $"支付已成功，但额度充值失败：{confirmResult.Message}\n\n请联系客服处理，订单号：{_currentOrderNo}",
                                    "提示",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                DialogResult = true;
                                Close();
                            });
                        }
                        return;
                    }
                    else if (status.TradeState == "CLOSED" || status.TradeState == "PAYERROR")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _pollingCts?.Cancel();
                            PaymentOverlay.Visibility = Visibility.Collapsed;
                            CustomMessageBox.Show("支付失败：" + status.TradeStateDesc, "提示");
                            PurchaseButton.IsEnabled = true;
                            PurchaseButton.Content = "立即购买";
                        });
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from this loop's own result handling, from the payment
                    // cancel button, or from closing the window.
                    return;
                }
                catch (Exception)
                {
                    // 忽略轮询错误
                }
            }

            // True only when the loop ended by reaching the limit. In that case the overlay closes
            // and the button is restored for a new order.
            if (pollCount >= maxPolls)
            {
                Dispatcher.Invoke(() =>
                {
                    _pollingCts?.Cancel();
                    PaymentOverlay.Visibility = Visibility.Collapsed;
                    CustomMessageBox.Show("支付超时，请重新下单", "提示");
                    PurchaseButton.IsEnabled = true;
                    PurchaseButton.Content = "立即购买";
                });
            }
        }

        /// <summary>
        /// 显示扫码支付对话框（旧版）
        /// </summary>
        private async Task ShowScanPayDialog(ScanPayCreateResult result)
        {
            // Shared with PollScanPayStatus, which queries this order number.
            _currentOrderNo = result.OrderNo;

            // 显示支付信息
            PaymentAmountText.Text = $"¥{result.Amount:F2}";
            PaymentOrderText.Text = $"订单号：{result.OrderNo}";
            PaymentExpireText.Text = $"套餐：{result.PackageName}（{result.DrawingsCount}张）";
            PaymentOverlay.Visibility = Visibility.Visible;

            // 加载二维码（服务器直接返回 payment_code_base64 图片）
            QrLoadingPanel.Visibility = Visibility.Visible;
            QrCodeImage.Visibility = Visibility.Collapsed;
            try
            {
                // PaymentCodeBase64 is preferred; QrcodeBase64 is used only when the first is
                // empty; with neither, the overlay shows no image.
                if (!string.IsNullOrEmpty(result.PaymentCodeBase64))
                {
                    // 服务器直接返回了 base64 格式的收款码图片
                    var imageBytes = Convert.FromBase64String(result.PaymentCodeBase64);
                    using (var ms = new System.IO.MemoryStream(imageBytes))
                    {
                        // OnLoad makes the bitmap read the whole stream during EndInit, so
                        // disposing the MemoryStream afterwards is allowed. Freeze then makes the
                        // image read-only.
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = ms;
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        QrCodeImage.Source = bitmap;
                    }
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                    QrCodeImage.Visibility = Visibility.Visible;
                }
                else if (!string.IsNullOrEmpty(result.QrcodeBase64))
                {
                    // 兼容旧格式（纯 base64，无 data:image 前缀）
                    var imageBytes = Convert.FromBase64String(result.QrcodeBase64);
                    using (var ms = new System.IO.MemoryStream(imageBytes))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = ms;
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        QrCodeImage.Source = bitmap;
                    }
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                    QrCodeImage.Visibility = Visibility.Visible;
                }
                else
                {
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                }

                // 如果有 instructions，更新过期时间文本
                if (!string.IsNullOrEmpty(result.Instructions))
                {
                    PaymentExpireText.Text = result.Instructions;
                }
            }
            catch (Exception ex)
            {
                // Catches a FormatException from invalid base64 and image decoding errors. The
                // order number is shown so the user can report it.
                QrLoadingPanel.Visibility = Visibility.Collapsed;
                CustomMessageBox.Show("加载收款码失败：" + ex.Message + "\n\n请截图订单号 " + result.OrderNo + " 联系客服处理", "提示");
            }

            // 启动轮询
            _pollingCts = new CancellationTokenSource();
            _ = PollScanPayStatus(_pollingCts.Token);
        }

        /// <summary>
        /// Has no poll limit: it runs every 3 seconds until success or cancellation, and ignores
        /// both non-success statuses and errors.
        /// </summary>
        private async Task PollScanPayStatus(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, ct); // 3秒查询一次

                    var status = await _apiService.GetScanPayStatusAsync(_currentOrderNo);

                    // Only "success" ends the loop; every other status keeps it polling.
                    if (status.Success && status.Status == "success")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _pollingCts?.Cancel();
                            PaymentOverlay.Visibility = Visibility.Collapsed;
                            PurchaseSuccess = true;

                            CustomMessageBox.Show(
                                $"支付成功！已获得 {status.GrantedDrawings} 张翻译额度。",
                                "恭喜",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            DialogResult = true;
                            Close();
                        });
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // 忽略轮询错误，继续尝试
                }
            }
        }

        /// <summary>
        /// 显示支付对话框（旧版）
        /// </summary>
        private async Task ShowPaymentDialog(CreateOrderResult result)
        {
            // The amount text comes preformatted from the result, and the expiry hint is a fixed
            // string.
            _currentOrderNo = result.OrderNo;

            // 显示支付信息
            PaymentAmountText.Text = $"¥{result.FormattedAmount}";
            PaymentOrderText.Text = $"订单号：{result.OrderNo}";
            PaymentExpireText.Text = "请在2小时内完成支付";
            PaymentOverlay.Visibility = Visibility.Visible;

            // 加载二维码
            QrLoadingPanel.Visibility = Visibility.Visible;
            QrCodeImage.Visibility = Visibility.Collapsed;
            try
            {
                // Builds the QR image from the pay URL through the same external image service as
                // the WeChat path.
                var qrApiUrl = $"https://api.qrserver.com/v1/create-qr-code/?size=220x220&data={Uri.EscapeDataString(result.PayUrl)}";
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(qrApiUrl, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DownloadCompleted += (s, ev) =>
                {
                    // These handlers change the controls directly, without Dispatcher.Invoke.
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                    QrCodeImage.Visibility = Visibility.Visible;
                };
                bitmap.DownloadFailed += (s, ev) =>
                {
                    QrLoadingPanel.Visibility = Visibility.Collapsed;
                };
                bitmap.EndInit();
                QrCodeImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                QrLoadingPanel.Visibility = Visibility.Collapsed;
                // On failure the pay URL is shown so the user can pay in a browser. Polling still
                // starts below.
                CustomMessageBox.Show("无法生成二维码：" + ex.Message + "\n\n请复制以下链接到浏览器支付：\n" + result.PayUrl, "提示");
            }

            // 启动轮询
            _pollingCts = new CancellationTokenSource();
            _ = PollOrderStatus(_pollingCts.Token);
        }

        /// <summary>
        /// Polls every 2 seconds with no limit, until success or cancellation.
        /// </summary>
        private async Task PollOrderStatus(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(2000, ct); // 2秒查询一次

                    var status = await _apiService.GetOrderStatusAsync(_currentOrderNo);

                    // Like the scan-pay poll, only "success" ends the loop; other statuses and
                    // errors keep it polling.
                    if (status.Success && status.Status == "success")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _pollingCts?.Cancel();
                            PaymentOverlay.Visibility = Visibility.Collapsed;
                            PurchaseSuccess = true;

                            CustomMessageBox.Show(
                                "支付成功！额度已到账。",
                                "恭喜",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            DialogResult = true;
                            Close();
                        });
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // 忽略轮询错误，继续尝试
                }
            }
        }

        /// <summary>
        /// Only stops local polling and hides the overlay; nothing here tells the server about the
        /// abandoned order.
        /// </summary>
        private void CancelPayment_Click(object sender, RoutedEventArgs e)
        {
            _pollingCts?.Cancel();
            PaymentOverlay.Visibility = Visibility.Collapsed;
            // Cleared after cancelling, so a poll still in flight cannot start a new query for
            // this order once its delay throws.
            _currentOrderNo = null;

            // 恢复按钮状态
            var pkg = _packages.Find(p => p.Id == _selectedPackageId);
            // Restores the text with the price when the package is still found; the button is
            // re-enabled in either case.
            if (pkg != null)
            {
                PurchaseButton.Content = $"立即购买 ¥{pkg.FormattedPrice}";
            }
            PurchaseButton.IsEnabled = true;
        }

        /// <summary>
        /// Closes the window with DialogResult false and stops any running poll.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _pollingCts?.Cancel();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shows the message and then closes the window with DialogResult false; a null message
        /// becomes an empty string.
        /// </summary>
        private void ShowError(string title, string message)
        {
            CustomMessageBox.ShowError(message ?? "", title);
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Cancels polling on every kind of close, including the title bar button, so no poll keeps
        /// querying after the window is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _pollingCts?.Cancel();
            base.OnClosed(e);
        }
    }
}
