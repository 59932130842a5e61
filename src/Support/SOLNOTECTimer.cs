using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// a callback run once, or again and again, after a number of seconds
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action<object> _callback;
        private readonly object _sync = new object();
        private Timer _timer;

        /// <summary>
        /// start a timer whose callback takes no argument
        /// </summary>
        /// <param name="callback">what to run</param>
        /// <param name="seconds">delay, and period when repeating</param>
        /// <param name="repeat">run every seconds until disposed</param>
        /// <param name="immediate">run the first time at once rather than after seconds</param>
        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate)
            : this(state => callback(), seconds, repeat, immediate)
        {
        }

        /// <summary>
        /// start a timer whose callback takes the timer's state argument (the timer itself)
        /// </summary>
        /// <param name="callback">what to run</param>
        /// <param name="seconds">delay, and period when repeating</param>
        /// <param name="repeat">run every seconds until disposed</param>
        /// <param name="immediate">run the first time at once rather than after seconds</param>
        public SOLNOTECTimer(Action<object> callback, double seconds, bool repeat, bool immediate)
        {
            _callback = callback;
            TimeSpan delay = TimeSpan.FromSeconds(Math.Max(0, seconds));
            lock (_sync) _timer = new Timer(Tick, null, immediate ? TimeSpan.Zero : delay, repeat ? delay : Timeout.InfiniteTimeSpan);
        }

        private void Tick(object state)
        {
            lock (_sync)
            {
                if (_timer == null) return;
            }
            _callback(this);
        }

        /// <summary>stop the timer: no callback starts after this</summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
