/*
 * A list of buttons for one item: number entries, "item 1" to "item number". The interlocked form
 * keeps one entry at a time current.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Dynamic;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(string item, int number)
        {
            Item = item;
            for (int i = 1; i <= number; ++i) Entries.Add(item + " " + i);
        }

        public string Item { get; private set; }
        public List<string> Entries { get; private set; } = new List<string>();
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKDynamicDevice dynamicDevice, string coverType, int size, string item, int number) : base(item, number)
        {
            DynamicDevice = dynamicDevice;
            CoverType = coverType;
            Size = size;
        }

        public CPLLCSDKDynamicDevice DynamicDevice { get; private set; }
        public string CoverType { get; private set; }
        public int Size { get; private set; }

        /// <summary>The current entry; empty before any mode is set.</summary>
        public string Current { get; private set; } = String.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? String.Empty;
        }
    }
}
