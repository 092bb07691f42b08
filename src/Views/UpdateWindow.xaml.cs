/*
 * Dialog offering the update described by UpdateInfo. It shows the current and new versions and
 * the change log. On request it downloads and installs through UpdateManager, then shuts the
 * application down. A mandatory update hides the later and skip buttons.
 */
using System;
using System.Windows;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly UpdateManager _updateManager;
        private readonly string _currentVersion;

        public UpdateWindow(UpdateInfo updateInfo, string currentVersion)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _currentVersion = currentVersion;
            _updateManager = new UpdateManager();

            CurrentVersionText.Text = _currentVersion;
            NewVersionText.Text = _updateInfo.Version;
            LatestVersionText.Text = _updateInfo.Version;
            // Without a change log, a fixed generic note is shown.
            ChangeLogText.Text = _updateInfo.ChangeLog ?? "- 修复了一些已知问题\n- 优化了性能";

            // 如果是强制更新，隐藏"稍后更新"和"跳过此版本"按钮
            if (_updateInfo.IsMandatory)
            {
                LaterButton.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Collapsed;
                Title = "需要更新";
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // All three buttons are disabled during the download so it cannot be started twice or
            // left through them. On failure they are re-enabled and the progress area is hidden,
            // so the user can try again.
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            SkipButton.IsEnabled = false;
            ProgressGrid.Visibility = Visibility.Visible;

            // The value is treated as a fraction; P0 formats it as a whole-number percentage, so
            // 0.45 reads as about 45 percent.
            var progress = new Progress<double>(value =>
            {
                DownloadProgress.Value = value;
                ProgressText.Text = $"正在下载... {value:P0}";
            });

            var success = await _updateManager.DownloadAndInstallUpdateAsync(_updateInfo, progress);

            if (success)
            {
                // After the user dismisses this notice, the application exits.
                MessageBox.Show("更新已下载，安装程序即将启动。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
            }
            else
            {
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                SkipButton.IsEnabled = true;
                ProgressGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Skip behaves the same as Later here: both close the dialog with a false result.
            DialogResult = false;
            Close();
        }
    }
}
