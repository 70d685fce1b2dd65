/*
 * The base of a hub driver as the control system sees it: the hub's identity, its link state, and
 * the callbacks through which the driver reports devices, errors and log lines to the host.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public string Address = string.Empty;
        public string FirmwareVersion = string.Empty;
        public string Model = string.Empty;
        public bool isLinked;
        public bool isCentigrade;

        public abstract bool isOnline { get; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onInvalidToken;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onEnd;

        /// <summary>
        /// The driver is no longer linked once disposed.
        /// </summary>
        public virtual void Dispose()
        {
            isLinked = false;
        }
    }
}
