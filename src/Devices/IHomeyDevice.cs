/*
 * What SOLNOTECHomey needs of each device that it builds from a hub device.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public interface IHomeyDevice
    {
        /// <summary>The hub's id of the device, shared by the devices that one hub device shows.</summary>
        string DeviceId { get; }
        HomeyState State { get; }
        SOLNOTECBaseDevice Device { get; }
        /// <summary>Reads State into the device model.</summary>
        void update();
    }
}
