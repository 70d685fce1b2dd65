// Live changes over socket.io through SOLNOTECHomey and the stand-in hub, reconnection, and the
// branches of todoProcessUpdate.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;
using static SOLNOTEC.Tests.Hub;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Light carries onoff, a sub-capability onoff.b and measure_power, so the first test expects
    /// it to appear as three devices: l, l:b and l:readings.
    /// </summary>
    public class LiveTests
    {
        static readonly JObject Light = Dev("l", "light", "onoff", false, "onoff.b", false, "measure_power", 2);
        static readonly JObject Plug = Dev("p", "socket", "onoff", true);

        /// <summary>
        /// With no extra arguments this reads a non-public instance field by name; with arguments
        /// it invokes the non-public instance method of that name and returns its result. A
        /// misspelled name makes GetField or GetMethod return null, so the call throws
        /// NullReferenceException instead of failing an assertion.
        /// </summary>
        static object Private(object o, string name, params object[] args)
        {
            // Static members are left out of these flags, so only instance fields and methods are
            // found.
            const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Instance;
            return args.Length == 0 ? o.GetType().GetField(name, all).GetValue(o) : o.GetType().GetMethod(name, all).Invoke(o, args);
        }

        [Fact]
        public void AValueReachesEveryDeviceOfItsHubDevice()
        {
            using var hub = new Hub(Light);
            using var r = Recorder.Linked(hub);
            // DeepClone keeps the shared static Light unchanged for the other tests.
            var light = (JObject)Light.DeepClone();
            light["capabilitiesObj"]["measure_power"]["value"] = 9;
            // The count is taken before the write so the assertions below see only the events this
            // write causes.
            int updates = r.Events.Count;
            hub.Write(light);
            // One hub device fans out into three update events, in this order: the main device,
            // the onoff.b sub-device, then the readings device.
            Wait.Until(() => r.Events.Count >= updates + 3);
            Assert.Equal(9, r.Device<HomeyReadings>("l:readings").powerMeter.power);
            Assert.Equal(new[] { "update l", "update l:b", "update l:readings" }, r.Events.Skip(updates));
            // The switch-on is awaited rather than asserted at once, because the new state comes
            // back asynchronously.
            r.Device<HomeyLight>("l").setOn();
            Wait.Until(() => r.Device<HomeyLight>("l").isOn);
        }

        [Fact]
        public void DevicesFollowRenameCreateAndDelete()
        {
            using var hub = new Hub(Light, Plug);
            using var r = Recorder.Linked(hub);
            var plug = r.Device<HomeyRelay>("p");
            var renamed = (JObject)Light.DeepClone();
            renamed["name"] = "Lamp";
            hub.Write(renamed);
            // Writing a device list without the plug marks the existing relay unavailable without
            // removing it. The sub-device names follow the new name as "Lamp B" and "Lamp Events".
            Wait.Until(() => r.Device<HomeyRelay>("l:b").Name == "Lamp B" && r.Device<HomeyReadings>("l:readings").Name == "Lamp Events" && !plug.isAvailable);
            hub.Write(renamed, Plug, Dev("n", "socket", "onoff", true));
            Wait.Until(() => r.Saw("add n") && plug.isAvailable);
            // A device that returns with the same id and class is the very same object, not a
            // fresh one.
            Assert.Same(plug, r.Device<HomeyRelay>("p"));
            hub.Write(renamed, Dev("p", "light", "onoff", true, "dim", 1), Dev("n", "socket", "onoff", true));
            Wait.Until(() => r.Events.Count(e => e == "add p") == 2);
            Assert.False(plug.isAvailable);
            Assert.Equal(1, r.Device<HomeyLight>("p").I);
            // Device n appears in two writes, but the hub's request log must show only one fetch
            // of /device/n.
            Wait.Until(() => hub.Lines.Any(l => l.EndsWith("/device/n")));
            Assert.Equal(1, hub.Lines.Count(l => l.EndsWith("/device/n")));
        }

        [Fact]
        public void TheDriverReconnectsWhenTheHubReturns()
        {
            using var hub = new Hub(Plug);
            using var r = Recorder.Linked(hub);
            var plug = r.Device<HomeyRelay>("p");
            // Stopping the hub takes the driver offline and makes the plug unavailable.
            hub.Stop();
            Wait.Until(() => !r.Homey.isOnline && !plug.isAvailable);
            hub.Start(hub.Port);
            // The wait allows reopenSeconds plus 15 seconds, so the driver's own reopen delay sets
            // how long this test can take.
            Wait.Until(() => r.Homey.isOnline && plug.isAvailable, SOLNOTECHomey.reopenSeconds + 15);
            // Waiting for the hub to log a subscribe line places the command after the driver has
            // subscribed again, so the awaited change comes over the new connection.
            hub.WaitLine("subscribe ");
            plug.setOpen();
            Wait.Until(() => !plug.isOn);
            hub.Stop();
            // After a restart with "revoked", the driver must report "invalid token" within the
            // reopen window.
            hub.Start(hub.Port, "revoked");
            Wait.Until(() => r.Saw("invalid token"), SOLNOTECHomey.reopenSeconds + 15);
        }

        [Fact]
        public void ARelinkWhileARefetchWaitsStillFollowsTheHub()
        {
            using var hub = new Hub(Plug);
            using var r = Recorder.Linked(hub);
            var log = new ConcurrentQueue<string>();
            r.Homey.setConsole(log.Enqueue);
            using var held = new ManualResetEventSlim();
            using var go = new ManualResetEventSlim();
            // The first update blocks the handler inside onUpdate until go is set, and held tells
            // the test that this point was reached. The hub is then restarted while that work is
            // still pending.
            r.Homey.onUpdate = (d) => { if (!held.IsSet) { held.Set(); go.Wait(); } };
            hub.Write(Dev("p", "socket", "onoff", false));
            held.Wait();
            // Counting beginProcess lines before the restart lets the wait below detect a new
            // process begun after reconnection.
            int asked = log.Count(l => l.StartsWith("SOLNOTECHomey.beginProcess"));
            hub.Stop();
            hub.Start(hub.Port);
            Wait.Until(() => log.Count(l => l.StartsWith("SOLNOTECHomey.beginProcess")) > asked, SOLNOTECHomey.reopenSeconds + 15);
            // Link is called again while the first update is still held. It returns true here,
            // unlike after Dispose.
            Assert.True(r.Homey.Link(hub.Address, Token));
            // Once the handler is released, the driver must still fetch /device/p and pick up the
            // new device n.
            go.Set();
            r.Homey.onUpdate = null;
            Wait.Until(() => hub.Lines.Any(l => l.EndsWith("/device/p")));
            hub.Write(Plug, Dev("n", "socket", "onoff", true));
            Wait.Until(() => r.Saw("add n"));
        }

        [Fact]
        public void ARefusedNamespaceIsHandledAsAClose()
        {
            using var hub = new Hub(Plug);
            using var r = Recorder.Linked(hub);
            ((SOLNOTECSocketIO)Private(r.Homey, "socketObject")).Join("/client-other");
            Wait.Until(() => r.Saw("error SOLNOTECHomey.todoRefused: /client-other") && !r.Homey.isOnline && !r.Device<HomeyRelay>("p").isAvailable);
        }

        [Fact]
        public void NothingFiresAfterDispose()
        {
            using var hub = new Hub(Plug);
            var log = new ConcurrentQueue<string>();
            // This recorder has no using, because the test disposes it partway through.
            var r = Recorder.Linked(hub);
            r.Homey.setConsole(log.Enqueue);
            r.Device<HomeyRelay>("p").setOpen();
            Wait.Until(() => !r.Device<HomeyRelay>("p").isOn);
            // These checks show that setConsole reaches both the socket layer and the devices.
            Assert.Contains(log, l => l.StartsWith("SOLNOTECSocketIO.packet 2"));
            Assert.Contains(log, l => l.StartsWith("HomeyRelay: update p"));
            r.Dispose();
            int seen = r.Events.Count;
            hub.Write(Dev("n", "socket", "onoff", true), Plug);
            // A fixed sleep is used because the test proves that nothing happens, so there is no
            // event to wait for.
            Thread.Sleep(1000);
            Assert.Equal(seen, r.Events.Count);
            // After Dispose, Link refuses to connect again.
            Assert.False(r.Homey.Link(hub.Address, Token));
        }

        [Fact]
        public void ProcessUpdateBranches()
        {
            using var hub = new Hub(Light, Plug);
            using var r = Recorder.Linked(hub);
            var errors = new ConcurrentQueue<string>();
            // Only the location name passed to onException is kept.
            r.Homey.onException = (where, e) => errors.Enqueue(where);
            object http = Private(r.Homey, "liveHttp");
            void process(string uri, string evt, object body) => Private(r.Homey, "todoProcessUpdate", new JArray(uri, new JArray(evt, JToken.FromObject(body))).ToString(), http);

            Private(r.Homey, "todoProcessUpdate", "[bad", http);
            Assert.Equal(new[] { "SOLNOTECHomey.todoProcessUpdate" }, errors);
            int seen = r.Events.Count;
            // None of these three messages may add a device event: a capability.value for p, an
            // unknown device event, and an unrelated event on the manager uri.
            process("homey:manager:devices/device/p", "capability.value", new { value = false });
            process("homey:manager:devices/device/p", "device.unknown", new { });
            process("homey:manager:devices", "other.event", new { });
            Assert.Equal(seen, r.Events.Count);

            var plug = r.Device<HomeyRelay>("p");
            var availability = new ConcurrentQueue<bool>();
            // Only p's availability is collected, in the order the updates arrive.
            r.Homey.onUpdate = (d) => { if (d == plug) availability.Enqueue(d.isAvailable); };
            // A device.create for an id that already exists reports p first as unavailable and
            // then as available, as two updates in that order.
            process("homey:manager:devices", "device.create", new { id = "p" });
            Wait.Until(() => availability.Count == 2);
            Assert.Equal(new[] { false, true }, availability);
        }
    }
}
