/*
 * Passes each message logged while it is started to displayMessage.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private volatile bool isStarted;

        public void Start() { isStarted = true; }

        public void Stop() { isStarted = false; }

        public void Log(string message)
        {
            if (isStarted) displayMessage?.Invoke(message);
        }
    }
}
