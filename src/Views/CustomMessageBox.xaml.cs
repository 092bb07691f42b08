using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace EvbeVio.Views
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Separates the Cancel button from No, since both set DialogResult to false; the title-bar
        /// close button leaves it false.
        /// </summary>
        private bool _cancelled;

        public CustomMessageBox()
        {
            InitializeComponent();
            LoadIcon();
        }

        private void LoadIcon()
        {
            try
            {
                // On failure the empty catch lets the window open without icons.
                var iconUri = new Uri($"pack://application:,,,/小栗译图.ico");
                var iconSource = new System.Windows.Media.Imaging.BitmapImage();
                iconSource.BeginInit();
                iconSource.UriSource = iconUri;
                iconSource.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                iconSource.EndInit();
                // OnLoad reads the image at EndInit, and freezing makes it read-only, so one
                // instance can serve the window icon and both image elements.
                iconSource.Freeze();
                
                this.Icon = iconSource;
                this.IconImage.Source = iconSource;
                this.BigIconImage.Source = iconSource;
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 窗口居中在父窗口上
            if (Owner != null)
            {
                // Example: an owner at Left 100 and Width 800 with a box Width of 400 gives Left =
                // 100 + (800 - 400) / 2 = 300.
                Left = Owner.Left + (Owner.Width - this.Width) / 2;
                Top = Owner.Top + (Owner.Height - this.Height) / 2;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down; limiting it to single clicks keeps a
            // double-click from starting a drag.
            if (e.ClickCount == 1)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result makes Show report No for Yes/No sets and Cancel for the others.
            DialogResult = false;
            Close();
        }

        #region 静态方法 API

        /// <summary>
        /// 显示消息框
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "提示", 
            MessageBoxButton button = MessageBoxButton.OK, 
            MessageBoxImage icon = MessageBoxImage.None,
            Window owner = null)
        {
            // The nested initializers set Text on named elements, which exist because the
            // constructor has already run InitializeComponent.
            var msgBox = new CustomMessageBox
            {
                Owner = owner,
                MessageText = { Text = message },
                TitleText = { Text = title }
            };

            // 设置图标样式
            ApplyIconStyle(msgBox, icon);

            // 设置按钮
            AddButtons(msgBox, button);
            
            // Blocks until a button handler or the close button ends the dialog.
            msgBox.ShowDialog();
            
            // 根据关闭方式返回结果
            if (msgBox.DialogResult == true)
            {
                // 判断是哪个按钮被点击
                if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel)
                    return MessageBoxResult.Yes;
                return MessageBoxResult.OK;
            }
            else
            {
                // Example: with YesNoCancel, No or the close button gives No, and only the Cancel
                // button gives Cancel; with OK, closing gives Cancel.
                if ((button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel) && !msgBox._cancelled)
                    return MessageBoxResult.No;
                return MessageBoxResult.Cancel;
            }
        }

        public static MessageBoxResult ShowConfirm(string message, string title = "确认", Window owner = null)
        {
            return Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, owner);
        }

        public static void ShowWarning(string message, string title = "警告", Window owner = null)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation, owner);
        }

        public static void ShowError(string message, string title = "错误", Window owner = null)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand, owner);
        }

        public static void ShowInfo(string message, string title = "提示", Window owner = null)
        {
            Show(message, title, MessageBoxButton.OK, MessageBoxImage.Asterisk, owner);
        }

        private static void ApplyIconStyle(CustomMessageBox msgBox, MessageBoxImage icon)
        {
            // Hand, Stop and Error share one value, as do Exclamation and Warning, and Asterisk
            // and Information, so the helper methods reach these cases. None and Question are the
            // only other values: Question has its own case and None collapses both icon
            // containers.
            switch (icon)
            {
                case MessageBoxImage.Information:
                    msgBox.IconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5"));
                    msgBox.IconBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5"));
                    msgBox.IconGlow.Background = new RadialGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#10B981"), Colors.Transparent);
                    break;
                    
                case MessageBoxImage.Warning:
                    msgBox.IconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFBEB"));
                    msgBox.IconBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFBEB"));
                    msgBox.IconGlow.Background = new RadialGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#F59E0B"), Colors.Transparent);
                    break;
                    
                case MessageBoxImage.Error:
                    msgBox.IconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
                    msgBox.IconBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
                    msgBox.IconGlow.Background = new RadialGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#EF4444"), Colors.Transparent);
                    break;
                    
                case MessageBoxImage.Question:
                    msgBox.IconContainer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
                    msgBox.IconBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
                    msgBox.IconGlow.Background = new RadialGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#3B82F6"), Colors.Transparent);
                    break;
                    
                default:
                    msgBox.IconContainer.Visibility = Visibility.Collapsed;
                    msgBox.BigIconContainer.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private static void AddButtons(CustomMessageBox msgBox, MessageBoxButton button)
        {
            // Clearing drops any buttons declared in the markup, so only the requested set is
            // shown.
            msgBox.ButtonPanel.Children.Clear();

            // Buttons are added left to right: OK then Cancel, or Yes, No then Cancel.
            if (button == MessageBoxButton.OK || button == MessageBoxButton.OKCancel)
            {
                var okBtn = CreateButton("确 定", "PrimaryButton", MessageBoxResult.OK);
                okBtn.Click += (s, e) => { msgBox.DialogResult = true; msgBox.Close(); };
                msgBox.ButtonPanel.Children.Add(okBtn);
            }

            if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel)
            {
                var yesBtn = CreateButton("是", "PrimaryButton", MessageBoxResult.Yes);
                yesBtn.Click += (s, e) => { msgBox.DialogResult = true; msgBox.Close(); };
                msgBox.ButtonPanel.Children.Add(yesBtn);

                var noBtn = CreateButton("否", "SecondaryButton", MessageBoxResult.No);
                noBtn.Click += (s, e) => { msgBox.DialogResult = false; msgBox.Close(); };
                msgBox.ButtonPanel.Children.Add(noBtn);
            }

            if (button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel)
            {
                var cancelBtn = CreateButton("取 消", "SecondaryButton", MessageBoxResult.Cancel);
                // Only this handler sets the flag, which makes Show return Cancel rather than No.
                cancelBtn.Click += (s, e) => { msgBox._cancelled = true; msgBox.DialogResult = false; msgBox.Close(); };
                msgBox.ButtonPanel.Children.Add(cancelBtn);
            }
        }

        /// <summary>
        /// A style key missing from the application resources yields null, which leaves the button
        /// with its default style.
        /// </summary>
        private static Button CreateButton(string content, string styleKey, MessageBoxResult result)
        {
            return new Button
            {
                Content = content,
                Style = (Style)Application.Current.Resources[styleKey],
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 80
            };
        }

        #endregion
    }
}
