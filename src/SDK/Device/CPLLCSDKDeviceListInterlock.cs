/*
 * Makes a button-list device build its list as an interlocked list, then reads the selected item
 * and changes the mode through the inherited _list field, cast back to that list type.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Module;
using SOLNOTEC.BaseClass;
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Dynamic;
using SOLNOTEC.SDK.Device.Model;

// THIS DEVICE WILL INTERLOCK LISTS

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        // list constructor
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {

        }

        // new list
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(String.Format("List: {0}, Item: {1}, Count: {2}", BaseDevice().Name, item, number));
            // The cover style comes from the device's dynamic settings, and the count and item are
            // passed through unchanged.
            return new CPLLCSDKExtensionUIListInterlock(DyDevice(), DySettings().coverType, 100, item, number);
        }

        // returns item selected
        public string Current
        {
            get
            {
                // Returns an empty string when _list is null, is some other list type, or has no
                // current item.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty;
            }
        }

        // sets mode
        public void setMode(string mode)
        {
            // The message is logged even when _list is not an interlocked list and the mode call
            // is skipped.
            onConsole?.Invoke("Setting list to mode " + BaseDevice().Name + "to " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

        
    }
}
