/*
 * Coalesces progress reports so the callback runs at most once per interval with the newest value.
 * The first Report after an idle spell arms a one-shot timer, later reports only replace the
 * stored value, and the Elapsed handler delivers that value on a timer thread. For example, with a
 * 100 ms interval and reports at 0, 30 and 60 ms, one callback fires near 100 ms with the 60 ms
 * value.
 */
using System;
using System.Timers;

namespace EvbeVio
{
    /// <summary>
    /// 线程安全的 IProgress 包装，限制进度回调频率
    /// </summary>
    internal class ProgressThrottle<T> : IProgress<T> where T : class
    {
        private readonly int _intervalMs;
        private readonly Action<T> _callback;
        private T _lastValue;
        private bool _pending;
        private Timer _timer;
        private readonly object _lock = new object();

        public ProgressThrottle(int intervalMs, Action<T> callback)
        {
            _intervalMs = intervalMs;
            _callback = callback;
            _timer = new Timer(intervalMs);
            _timer.Elapsed += (sender, e) =>
            {
                lock (_lock)
                {
                    // Clearing the flag lets the next Report re-arm the timer; that Report waits
                    // on the lock until this callback returns.
                    _pending = false;
                    if (_lastValue != null)
                    {
                        _callback(_lastValue);
                    }
                }
            };
            // One-shot mode means each armed cycle delivers exactly one callback.
            _timer.AutoReset = false;
        }

        public void Report(T value)
        {
            lock (_lock)
            {
                _lastValue = value;
                if (!_pending)
                {
                    _pending = true;
                    _timer.Stop();
                    _timer.Start();
                }
            }
        }
    }
}
