/*
 * Calls a callback after a number of seconds: once, or again every that many seconds when it
 * repeats. Dispose cancels it, also a call that is already due.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action callback;
        private readonly Timer timer;
        private volatile bool isDisposed;

        /// <param name="repeat">Calls again every that many seconds.</param>
        /// <param name="immediately">Makes the first call at once instead of after the delay.</param>
        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediately)
        {
            this.callback = callback;
            long ms = (long)(seconds * 1000);
            timer = new Timer(fire, null, immediately ? 0 : ms, repeat ? ms : Timeout.Infinite);
        }

        private void fire(object state)
        {
            if (isDisposed) return;
            try { callback?.Invoke(); }
            catch (Exception) { /* a failing callback must not end the process */ }
        }

        public void Dispose()
        {
            isDisposed = true;
            timer.Dispose();
        }
    }
}
