/*
 * Calls onTimedout every few seconds on its own thread, whose priority lowPriority picks, until it
 * is disposed. Exceptions of the callback go to onException.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string, Exception> onException;
        public bool lowPriority = true;

        private readonly ManualResetEvent stop = new ManualResetEvent(false);

        public void Start(int seconds)
        {
            var thread = new Thread(() =>
            {
                while (!stop.WaitOne(TimeSpan.FromSeconds(seconds)))
                {
                    try { onTimedout?.Invoke(); }
                    catch (Exception ex) { onException?.Invoke("SOLNOTECPolling.onTimedout", ex); }
                }
            });
            thread.Name = "SOLNOTECPolling";
            thread.IsBackground = true;
            thread.Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
            thread.Start();
        }

        public void Dispose()
        {
            stop.Set();
        }
    }
}
