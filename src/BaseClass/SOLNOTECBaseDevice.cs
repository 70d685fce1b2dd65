/*
 * The device model that the control system reads: identity and availability shared by every kind
 * of device, the members that several kinds use, the range type and the enums of the models.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECBaseDevice
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public string Address = string.Empty;
        public string Manufacturer = string.Empty;
        public string Model = string.Empty;
        public bool hasPolling;
        public bool isAvailable;
        public bool isInitialized;

        public bool isOn;
        public bool hasTransition;
        public bool isReadOnly;
        public DateTime lastSeen;
        public bool hasBatteryLevel;
        public long batteryLevel;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }

    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
        public double value;
    }

    public enum SOLNOTECMoveState { opened, closed }
    public enum SOLNOTECCoverCat { shade, window, garagedoor }
    public enum SOLNOTECSwitchCat { null_, sensor }
    public enum SOLNOTECLightMode { hsv, cct }
    public enum SOLNOTECMediaKind { system, audio }
    public enum SOLNOTECMediaPlayerState { stopped, playing, paused }
    public enum SOLNOTECSecuritySystemArmingMode { Disarmed, Stay, Away }
    public enum SOLNOTECSecuritySystemArmingOperation { Disarm, Stay, Away, Night, Vacation, Cottage }
}
