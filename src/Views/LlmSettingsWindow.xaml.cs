/*
 * A modal editor for a list of LLM provider configs, one of them marked active. The constructor
 * copies every config into a view model, so edits reach the caller only through GetConfigs and
 * GetActiveIndex. Selecting an item loads its fields into text boxes, and typing writes all four
 * fields back. The test button sends one chat completion request and reports the outcome in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace EvbeVio.Views
{
    /// <summary>
    /// Pairs a config with an active flag; IsActive also raises DisplayName so its bindings
    /// refresh, while edits to the config raise nothing.
    /// </summary>
    public class LlmConfigItemViewModel : INotifyPropertyChanged
    {
        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string DisplayName => Config?.DisplayName ?? "未命名";
        public string ModelName => Config?.ModelName ?? "";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Models.LlmProviderConfig Config { get; set; } = new Models.LlmProviderConfig();
    }

    /// <summary>
    /// 测试连接结果
    /// </summary>
    public class TestConnectionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Stays null when no HTTP response arrived, that is, when the request threw.
        /// </summary>
        public int? StatusCode { get; set; }
        public string ResponseBody { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// 大模型设置窗口：编辑配置的副本，保存时由调用方取回
    /// </summary>
    public partial class LlmConfigWindow : Window
    {
        private readonly ObservableCollection<LlmConfigItemViewModel> _items = new ObservableCollection<LlmConfigItemViewModel>();
        private bool _loading;

        public LlmConfigWindow(List<Models.LlmProviderConfig> configs, int activeIndex)
        {
            InitializeComponent();
            // Example: with three configs and activeIndex 5, no item is active and the selection
            // is clamped to index 2; with -1, index 0 is selected.
            for (int i = 0; i < configs.Count; i++)
            {
                var c = configs[i];
                _items.Add(new LlmConfigItemViewModel
                {
                    Config = new Models.LlmProviderConfig { DisplayName = c.DisplayName, BaseUrl = c.BaseUrl, ApiKey = c.ApiKey, ModelName = c.ModelName },
                    IsActive = i == activeIndex
                });
            }
            ConfigListBox.ItemsSource = _items;
            if (_items.Count > 0) ConfigListBox.SelectedIndex = Math.Max(0, Math.Min(activeIndex, _items.Count - 1));
        }

        public List<Models.LlmProviderConfig> GetConfigs() => _items.Select(i => i.Config).ToList();

        /// <summary>
        /// With no active item, FirstOrDefault gives null and IndexOf returns -1.
        /// </summary>
        public int GetActiveIndex() => _items.IndexOf(_items.FirstOrDefault(i => i.IsActive));

        private LlmConfigItemViewModel Selected => ConfigListBox.SelectedItem as LlmConfigItemViewModel;

        private void ConfigListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var item = Selected;
            EditorPanel.IsEnabled = item != null;
            // Without this guard, the first Text assignment would run Field_TextChanged and copy
            // the previous item's other field values into the new item.
            _loading = true;
            DisplayNameTextBox.Text = item?.Config.DisplayName ?? "";
            BaseUrlTextBox.Text = item?.Config.BaseUrl ?? "";
            ApiKeyTextBox.Text = item?.Config.ApiKey ?? "";
            ModelNameTextBox.Text = item?.Config.ModelName ?? "";
            _loading = false;
        }

        private void Field_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var item = Selected;
            if (_loading || item == null) return;
            // Every field is saved trimmed on each keystroke, though the text box still shows the
            // untrimmed text.
            item.Config.DisplayName = DisplayNameTextBox.Text.Trim();
            item.Config.BaseUrl = BaseUrlTextBox.Text.Trim();
            item.Config.ApiKey = ApiKeyTextBox.Text.Trim();
            item.Config.ModelName = ModelNameTextBox.Text.Trim();
            // Config changes raise no PropertyChanged, so the list is redrawn by hand when a shown
            // column changes.
            if (sender == DisplayNameTextBox || sender == ModelNameTextBox) ConfigListBox.Items.Refresh();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Example: with two items the new one is named 配置3; it becomes active only when the
            // list was empty.
            var item = new LlmConfigItemViewModel
            {
                Config = new Models.LlmProviderConfig { DisplayName = $"配置{_items.Count + 1}" },
                IsActive = _items.Count == 0
            };
            _items.Add(item);
            ConfigListBox.SelectedItem = item;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var item = Selected;
            if (item == null) return;
            if (CustomMessageBox.ShowConfirm($"确定要删除配置“{item.DisplayName}”吗？", "确认删除", this) != MessageBoxResult.Yes) return;
            _items.Remove(item);
            // Deleting the active item passes the flag to the first remaining one; deleting the
            // last item leaves none active.
            if (item.IsActive && _items.Count > 0) _items[0].IsActive = true;
        }

        private void SetActiveButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = Selected;
            if (selected == null) return;
            // Leaves exactly one item active.
            foreach (var item in _items) item.IsActive = item == selected;
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            var config = Selected?.Config;
            if (config == null) return;
            if (string.IsNullOrWhiteSpace(config.BaseUrl) || string.IsNullOrWhiteSpace(config.ApiKey) || string.IsNullOrWhiteSpace(config.ModelName))
            {
                CustomMessageBox.ShowWarning("请填写接口地址、API Key 和模型名称", "提示", this);
                return;
            }

            // TestConnectionAsync catches its own exceptions, so the button is always re-enabled.
            TestButton.IsEnabled = false;
            var result = await TestConnectionAsync(config);
            TestButton.IsEnabled = true;
            if (result.Success)
                CustomMessageBox.ShowInfo("连接成功", "测试连接", this);
            else
                CustomMessageBox.ShowError($"连接失败{(result.StatusCode.HasValue ? $"（HTTP {result.StatusCode}）" : "")}：{result.ErrorMessage}", "测试连接", this);
        }

        /// <summary>
        /// Sends one short message to {BaseUrl}/chat/completions, the request the translator makes.
        /// </summary>
        private static async Task<TestConnectionResult> TestConnectionAsync(Models.LlmProviderConfig config)
        {
            var result = new TestConnectionResult();
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // Trimming a trailing slash keeps bases with or without one from producing a
                // double slash.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{config.BaseUrl.TrimEnd('/')}/chat/completions");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
                // Serializes to a single user message "Hello" with max_tokens 16.
                var body = new { model = config.ModelName, messages = new[] { new { role = "user", content = "Hello" } }, max_tokens = 16 };
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(request);
                result.StatusCode = (int)response.StatusCode;
                result.ResponseBody = await response.Content.ReadAsStringAsync();
                result.Success = response.IsSuccessStatusCode;
                // For non-2xx replies the raw body becomes the message shown to the user.
                if (!result.Success) result.ErrorMessage = result.ResponseBody;
            }
            catch (Exception ex)
            {
                // Timeouts, bad addresses and network errors land here with StatusCode still null,
                // so the error text omits the HTTP code.
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window; the caller then reads GetConfigs and
            // GetActiveIndex.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
