/*
 * Represents one drawing row and its progress through the TranslationStatus stages, raising
 * PropertyChanged so a bound list refreshes as the work sets its fields. Set assigns and notifies
 * only when the value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvbeVio.Models
{
    public enum TranslationStatus
    {
        Pending,
        ConvertingDwgToDxf,
        ExtractingText,
        Translating,
        WritingBack,
        ConvertingDxfToDwg,
        Completed,
        Failed,
        Skipped
    }

    /// <summary>
    /// 文件列表中的一行：一个待翻译的图纸
    /// </summary>
    public class TranslationTask : INotifyPropertyChanged
    {
        private bool _isSelected;
        private TranslationStatus _status;
        private int _totalTextCount;
        private int _translatedTextCount;
        private TimeSpan _elapsedTime;
        private string _errorMessage = string.Empty;

        /// <summary>
        /// These two raise no PropertyChanged, so bindings see only the values present when they
        /// first read them.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string SourceFilePath { get; set; } = string.Empty;
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public TranslationStatus Status { get => _status; set => Set(ref _status, value); }
        public int TotalTextCount { get => _totalTextCount; set => Set(ref _totalTextCount, value); }
        public int TranslatedTextCount { get => _translatedTextCount; set => Set(ref _translatedTextCount, value); }
        /// <summary>
        /// ElapsedTimeText is derived, so it is announced separately, and only when ElapsedTime
        /// really changed; 12.34 seconds shows as 12.3秒.
        /// </summary>
        public TimeSpan ElapsedTime { get => _elapsedTime; set { if (Set(ref _elapsedTime, value)) OnPropertyChanged(nameof(ElapsedTimeText)); } }
        public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
        public string ElapsedTimeText => $"{ElapsedTime.TotalSeconds:F1}秒";

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equals(object, object) compares boxed values and treats two nulls as equal; false
            // tells the caller no event was raised.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
