/*
 * Dialog that signs a user in with a phone number and an SMS code through SiliconFlowTranslator:
 * one button requests a code, the other trades phone and code for a token. On success it fills
 * Phone, Token and RemainingDrawings and closes with DialogResult true so the opener can read
 * them; cancelling closes with false.
 */
using System.Windows;
using EvbeVio.Services;

namespace EvbeVio.Views
{
    /// <summary>
    /// 登录窗口：手机号 + 短信验证码
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly SiliconFlowTranslator _translator;

        public string Phone { get; private set; } = string.Empty;
        public string Token { get; private set; } = string.Empty;
        public int RemainingDrawings { get; private set; }

        public LoginWindow(SiliconFlowTranslator translator)
        {
            InitializeComponent();
            _translator = translator;
        }

        private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, so spaces around the number are dropped; inner spaces remain.
            var phone = PhoneTextBox.Text.Trim();
            if (string.IsNullOrEmpty(phone))
            {
                CustomMessageBox.ShowWarning("请输入手机号", "提示", this);
                return;
            }

            // Disabled while the request runs so repeated clicks send one code at a time.
            SendCodeButton.IsEnabled = false;
            var sent = await _translator.SendVerificationCodeAsync(phone);
            SendCodeButton.IsEnabled = true;
            if (sent)
                CustomMessageBox.ShowInfo("验证码已发送，请查收短信", "提示", this);
            else
                CustomMessageBox.ShowError("验证码发送失败，请稍后重试", "错误", this);
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var phone = PhoneTextBox.Text.Trim();
            var code = CodeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
            {
                CustomMessageBox.ShowWarning("请输入手机号和验证码", "提示", this);
                return;
            }

            LoginButton.IsEnabled = false;
            var result = await _translator.LoginAsync(phone, code);
            LoginButton.IsEnabled = true;
            if (!result.Success)
            {
                CustomMessageBox.ShowError(result.Message, "登录失败", this);
                return;
            }

            Phone = phone;
            Token = result.Token;
            RemainingDrawings = result.RemainingDrawings;
            // Setting DialogResult closes the window when it was shown with ShowDialog; the
            // properties are set first so they are ready when ShowDialog returns.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
