/*
 * Loads payment records from ServerApiService once the window is loaded and shows them as a table
 * built in code inside RecordsPanel. The Loaded handler calls LoadRecordsAsync, which requests up
 * to 50 records and adds a header row plus one row per record. Each row comes from
 * CreateRecordItem, with the time cell formatted by FormatDateTime and the last cell filled by
 * GetPayChannelText. LoadingText doubles as the status line for loading, server failure, an empty
 * list and exceptions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    /// <summary>
    /// 支付记录窗口
    /// </summary>
    public partial class PaymentRecordsWindow : Window
    {
        private readonly ServerApiService _apiService;

        public PaymentRecordsWindow(ServerApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;
            // Loading starts on Loaded rather than in the constructor, so the call runs after
            // InitializeComponent has created LoadingText and RecordsPanel.
            Loaded += PaymentRecordsWindow_Loaded;
        }

        /// <summary>
        /// This is async void because it is an event handler; LoadRecordsAsync wraps its work in
        /// try/catch, so its exceptions are caught there.
        /// </summary>
        private async void PaymentRecordsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadRecordsAsync();
        }

        private async Task LoadRecordsAsync()
        {
            try
            {
                LoadingText.Visibility = Visibility.Visible;
                // Rows are cleared first, so a second call replaces the table instead of appending
                // to it.
                RecordsPanel.Children.Clear();

                var result = await _apiService.GetPaymentRecordsAsync(50);

                // On failure LoadingText stays visible with the server message, and the title is
                // left unchanged.
                if (!result.Success)
                {
                    LoadingText.Text = $"加载失败: {result.Message}";
                    return;
                }

                if (result.Records == null || result.Records.Count == 0)
                {
                    LoadingText.Text = "暂无支付记录";
                    Title = "支付记录";
                    return;
                }

                // 更新标题显示总数
                Title = $"支付记录（共 {result.Records.Count} 条）";
                // LoadingText is hidden only on this path, where there are rows to show.
                LoadingText.Visibility = Visibility.Collapsed;

                // 添加表头
                var header = CreateRecordItem("订单号", "套餐", "金额", "时间", "状态", true);
                RecordsPanel.Children.Add(header);

                // 添加数据行
                foreach (var record in result.Records)
                {
                    // Order numbers longer than 16 characters keep their first 16 plus "...", so a
                    // 20-character number shows as 19 characters. A null OrderNo makes the
                    // comparison false, so null is passed through as the cell text.
                    var orderNo = record.OrderNo?.Length > 16 ? record.OrderNo.Substring(0, 16) + "..." : record.OrderNo;
                    var package = record.PackageName ?? "未知套餐";
                    // F2 always gives two decimals, so 12.5 becomes ¥12.50.
                    var amount = $"¥{record.AmountYuan:F2}";
                    var time = FormatDateTime(record.PaidAt);
                    var status = GetPayChannelText(record.PayChannel);

                    var item = CreateRecordItem(orderNo, package, amount, time, status, false);
                    RecordsPanel.Children.Add(item);
                }
            }
            catch (Exception ex)
            {
                LoadingText.Text = $"加载异常: {ex.Message}";
            }
        }

        /// <summary>
        /// Each row gets its own Grid, and the header and the data rows line up only because every
        /// Grid uses the same fixed widths of 140, 140, 80 and 120, with an Auto last column. The
        /// isHeader flag changes only the brush and the weight.
        /// </summary>
        private Border CreateRecordItem(string orderNo, string package, string amount, string time, string status, bool isHeader)
        {
            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 10, 12, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var foreground = isHeader ? new SolidColorBrush(Color.FromRgb(100, 116, 139)) : new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var fontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal;

            // 订单号
            var orderNoText = new TextBlock
            {
                Text = orderNo,
                Foreground = foreground,
                FontWeight = fontWeight,
                FontSize = 13
            };
            Grid.SetColumn(orderNoText, 0);
            grid.Children.Add(orderNoText);

            // 套餐
            var packageText = new TextBlock
            {
                Text = package,
                Foreground = foreground,
                FontWeight = fontWeight,
                FontSize = 13
            };
            Grid.SetColumn(packageText, 1);
            grid.Children.Add(packageText);

            // 金额
            var amountText = new TextBlock
            {
                Text = amount,
                Foreground = isHeader ? foreground : new SolidColorBrush(Color.FromRgb(34, 197, 94)),
                FontWeight = fontWeight,
                FontSize = 13
            };
            Grid.SetColumn(amountText, 2);
            grid.Children.Add(amountText);

            // 时间
            var timeText = new TextBlock
            {
                Text = time,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontWeight = fontWeight,
                FontSize = 12
            };
            Grid.SetColumn(timeText, 3);
            grid.Children.Add(timeText);

            // 状态
            var statusText = new TextBlock
            {
                Text = status,
                Foreground = foreground,
                FontWeight = fontWeight,
                FontSize = 13
            };
            Grid.SetColumn(statusText, 4);
            grid.Children.Add(statusText);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Null or empty input gives "-". Text that DateTime.Parse can read is shown as
        /// year-month-day hour:minute in the current culture, and text it cannot read is returned
        /// unchanged.
        /// </summary>
        private string FormatDateTime(string isoDateTime)
        {
            if (string.IsNullOrEmpty(isoDateTime))
                return "-";

            try
            {
                var dt = DateTime.Parse(isoDateTime);
                return dt.ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return isoDateTime;
            }
        }

        private string GetPayChannelText(string channel)
        {
            // The match is case-insensitive through ToLower, so "WeChat" and "wechat" both map.
            // Any other channel is shown as sent, and null becomes "未知". The column headed 状态 is
            // filled from the pay channel.
            return channel?.ToLower() switch
            {
                "wechat" => "微信支付",
                "alipay" => "支付宝",
                _ => channel ?? "未知"
            };
        }

        /// <summary>
        /// This handler is for the window's close button and simply closes the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
