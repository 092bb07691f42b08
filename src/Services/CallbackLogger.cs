/*
 * Stamps each message with local time as [HH:mm:ss] and passes it to the given callback, doing
 * nothing when the callback is null.
 */
using System;

namespace EvbeVio.Services
{
    public class CallbackLogger : ILogger
    {
        private readonly Action<string> _callback;
        public CallbackLogger(Action<string> callback) => _callback = callback;
        public void Log(string message) { var timestamp = DateTime.Now.ToString("HH:mm:ss"); var formatted = $"[{timestamp}] {message}"; _callback?.Invoke(formatted); }
    }
}
