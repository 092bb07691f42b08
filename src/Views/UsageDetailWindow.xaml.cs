/*
 * Paged viewer of translation usage records fetched from the server, 20 rows per page. LoadData
 * fetches the page in _currentPage and refreshes the grid, the totals and the pager. The paging
 * and refresh buttons only change _currentPage and call LoadData again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    public partial class UsageDetailWindow : Window
    {
        private readonly ServerApiService _apiService;
        private int _currentPage = 1;
        private int _pageSize = 20;
        /// <summary>
        /// Stays 0 until the first successful load, which keeps Next disabled and NextPage_Click
        /// doing nothing.
        /// </summary>
        private int _totalPages = 0;

        public UsageDetailWindow(ServerApiService apiService)
        {
            InitializeComponent();
            _apiService = apiService;
            LoadData();
        }

        /// <summary>
        /// Started without awaiting from the constructor and the click handlers. Every error ends
        /// in a message box, and the overlay is hidden in finally on every path.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // The grid is cleared first so rows from the previous page do not stay visible
                // while the next page loads.
                UsageDataGrid.ItemsSource = null;

                var result = await _apiService.GetUsageDetailAsync(_currentPage, _pageSize);

                if (result.Success)
                {
                    UsageDataGrid.ItemsSource = result.Items;
                    _totalPages = result.TotalPages;
                    TotalCountText.Text = result.TotalTranslations.ToString();
                    TotalPointsText.Text = result.Total.ToString();
                    UpdatePageInfo();

                    // An empty history is announced only after the grid and pager have already
                    // been updated.
                    if (result.Total == 0)
                    {
                        MessageBox.Show("当前没有翻译记录。\n\n翻译文件后，用量明细会自动记录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // The failure message includes the API service's base URL and machine
                    // fingerprint to help check the setup.
                    MessageBox.Show($"加载数据失败!\n\n错误: {result.Message ?? "未知错误"}\n\n服务端地址: {_apiService.BaseUrl}\n机器指纹: {_apiService.MachineFingerprint}\n\n请确认:\n1. 服务端已启动并运行在上述地址\n2. 服务端代码已更新（重启后生效）",
                        "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载失败!\n\n错误: {ex.Message}\n\n可能原因:\n1. 服务端未启动\n2. 服务端地址配置错误\n3. 网络连接问题",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdatePageInfo()
        {
            PageInfoText.Text = $"第 {_currentPage} 页，共 {_totalPages} 页";
            // With 3 pages, page 1 disables Prev and page 3 disables Next. With 0 pages both are
            // disabled.
            PrevButton.IsEnabled = _currentPage > 1;
            NextButton.IsEnabled = _currentPage < _totalPages;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh always returns to page 1 and reloads the totals and page count.
            _currentPage = 1;
            LoadData();
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                LoadData();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                LoadData();
            }
        }
    }
}
