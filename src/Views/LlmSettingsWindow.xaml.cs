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
    public class LlmConfigItemViewModel : INotifyPropertyChanged
    {
        private bool _isActive;
        /// <summary>
        /// Raises a change for DisplayName as well, so bindings that show the name re-evaluate when
        /// the active flag changes.
        /// </summary>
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

        /// <summary>
        /// Falls back to "未命名" when either Config or its DisplayName is null.
        /// </summary>
        public string DisplayName => Config?.DisplayName ?? "未命名";
        public string ModelName => Config?.ModelName ?? "";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Replacing Config raises no change notification, so DisplayName and ModelName bindings
        /// keep their old values until IsActive changes or the view rebinds.
        /// </summary>
        public Models.LlmProviderConfig Config { get; set; } = new Models.LlmProviderConfig();
    }

    /// <summary>
    /// 测试连接结果
    /// </summary>
    public class TestConnectionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Null when no HTTP response was received, for example when the connection itself failed.
        /// </summary>
        public int? StatusCode { get; set; }
        public string ResponseBody { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
