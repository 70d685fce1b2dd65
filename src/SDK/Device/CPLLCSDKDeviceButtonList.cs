/*
 * An SDK device that shows a button-list device as a list: it keeps the owner and the device, logs
 * through the device's console, and builds the list through newList, which a subclass may override.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device.Model;
using SOLNOTEC.SDK.Dynamic;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Module;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;
        private readonly CPLLCSDKDynamicDevice _dyDevice;
        private readonly CPLLCSDKDeviceSettings _settings = new CPLLCSDKDeviceSettings();
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _dyDevice = new CPLLCSDKDynamicDevice(device);
            // Logs through the device's console, so that newList can log too.
            onConsole = device.onConsole;
            // A virtual call: a subclass's override builds its own kind of list.
            _list = newList(item, number);
        }

        public ICPLLCOwner Owner { get { return _owner; } }

        public SOLNOTECListButtonsDevice BaseDevice() { return _device; }
        public CPLLCSDKDynamicDevice DyDevice() { return _dyDevice; }
        public CPLLCSDKDeviceSettings DySettings() { return _settings; }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(item, number);
        }
    }
}
