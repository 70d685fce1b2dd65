/*
 * A flag that is set while a file exists. Start reads it, then looks again every second and calls
 * onChanged on each change, the first read included when the file is already there.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string folder;
        private readonly string name;
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();
        private volatile bool set;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public bool isSet { get { return set; } }

        public void Start()
        {
            check();
            polling.onTimedout = check;
            polling.onException = onException;
            polling.Start(1);
        }

        private void check()
        {
            bool now;
            try { now = SOLNOTECFile.Exists(folder, name); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECFileFlag.check", ex); return; }
            if (now == set) return;
            set = now;
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            polling.Dispose();
        }
    }
}
