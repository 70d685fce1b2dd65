/*
 * The dynamic UI form of a device, which its lists are drawn on.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Dynamic
{
    public class CPLLCSDKDynamicDevice
    {
        public CPLLCSDKDynamicDevice(SOLNOTECBaseDevice device)
        {
            Device = device;
        }

        public SOLNOTECBaseDevice Device { get; private set; }
    }
}
