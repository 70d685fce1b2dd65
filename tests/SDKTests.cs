// The interlocked list over a button device that the driver builds.
using System.Collections.Generic;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Module;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SDKTests
    {
        /// <summary>
        /// Owner has no members; the tests need only an instance to pass as the list's owner.
        /// </summary>
        class Owner : ICPLLCOwner { }

        /// <summary>
        /// As a subclass, this counts as a list of another type. In the second test, setMode on it
        /// only logs and leaves Current empty.
        /// </summary>
        class PlainList : CPLLCSDKDeviceListInterlock
        {
            public PlainList(HomeyButton button) : base(new Owner(), button, "Scene", 3) { }
            protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) => new CPLLCSDKExtensionUIButtonList(item, number);
        }

        /// <summary>
        /// The button comes from device b built by Hub.Dev, and its console lines go into the given
        /// log.
        /// </summary>
        static HomeyButton Button(List<string> log) =>
            new HomeyButton(new SOLNOTECHomey(), HomeyState.parse(Hub.Dev("b", "button", "button", false))) { onConsole = log.Add };

        [Fact]
        public void TheInterlockedListKeepsOneCurrentMode()
        {
            var log = new List<string>();
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), Button(log), "Scene", 4);
            Assert.Equal("", list.Current);
            list.setMode("Scene 2");
            Assert.Equal("Scene 2", list.Current);
            // The constructor logs the device, the item and the count.
            Assert.Contains("List: Dev b, Item: Scene, Count: 4", log);
        }

        [Fact]
        public void ListsOfAnotherTypeOnlyLog()
        {
            var log = new List<string>();
            var list = new PlainList(Button(log));
            list.setMode("Scene 2");
            Assert.Equal("", list.Current);
            // The expected text has no space between "Dev b" and "to", exactly as the log line is
            // built.
            Assert.Contains("Setting list to mode Dev bto Scene 2", log);
        }
    }
}
