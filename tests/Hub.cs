// Test helpers: the stand-in hub run as a child process, a home file written by the test, and a
// SOLNOTECHomey that records what it reports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Starts a hub script under node with a port, a token and the path of a JSON home file, and
    /// collects every line the script prints so tests can see what reached the hub, such as
    /// subscribe and PUT lines. The port the script reports is read back from its output.
    /// Wait.Until is the polling loop that every wait here relies on. Recorder wraps a
    /// SOLNOTECHomey whose callbacks are turned into text events in the order they fire. Its Linked
    /// helper returns only after the hub has logged a subscribe for each device.
    /// </summary>
    public sealed class Hub : IDisposable
    {
        public const string Token = "secret";
        /// <summary>
        /// Climbs four directories above the test binaries, so stubs/homey/server.js is resolved
        /// from there.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// GetTempFileName creates the empty file at once; Dispose deletes it.
        /// </summary>
        public readonly string File = Path.GetTempFileName();
        /// <summary>
        /// Filled from the process output callback while tests read it, hence a concurrent queue;
        /// WaitLine never removes lines, so earlier output stays visible until Stop.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds the port the script announced, not the one requested, so a request for 0 still
        /// ends up with a real port here.
        /// </summary>
        public int Port;
        private Process node;

        public Hub(params JObject[] devices) : this(0, devices) { }

        public Hub(int port, params JObject[] devices)
        {
            // The home file is written before the process starts, so it already holds the devices
            // when the hub reads it.
            Write(devices);
            Start(port);
        }

        public string Address => "127.0.0.1:" + Port;

        /// <summary>
        /// Can be called again after Stop to bring the hub back on the same port, as the
        /// wait-for-hub test does.
        /// </summary>
        public void Start(int port = 0, string token = Token)
        {
            var info = new ProcessStartInfo("node") { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList passes each argument as is, so a temp path containing spaces needs no
            // quoting.
            foreach (string a in new[] { Path.Combine(Root, "stubs/homey/server.js"), "--port", port.ToString(), "--token", token, File }) info.ArgumentList.Add(a);
            node = Process.Start(info);
            // Null Data marks the end of the stream and is not queued; the handler is attached
            // before BeginOutputReadLine so no line is missed.
            node.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            node.BeginOutputReadLine();
            string listening = WaitLine("listening on ");
            // For example "listening on 40123" gives Port 40123; if the script never prints the
            // line, WaitLine throws TimeoutException after 15 s.
            Port = int.Parse(listening.Substring("listening on ".Length));
        }

        public void Stop()
        {
            // Waiting for the exit makes the hub unreachable before the call returns, which the
            // unreachable checks depend on.
            node.Kill();
            node.WaitForExit();
            // Without clearing, a later Start would find the old "listening on" line and read a
            // stale port.
            Lines.Clear();
        }

        /// <summary>Writes the home file, as a person editing it would.</summary>
        public void Write(params JObject[] devices)
        {
            // Builds one JSON object keyed by each device's id; two devices with the same id make
            // the JObject constructor throw.
            System.IO.File.WriteAllText(File, new JObject(devices.Select(d => new JProperty((string)d["id"], d))).ToString());
        }

        public string WaitLine(string start)
        {
            string line = null;
            // Returns the earliest queued line with the prefix, even one already returned by an
            // earlier call.
            Wait.Until(() => (line = Lines.FirstOrDefault(l => l.StartsWith(start))) != null);
            return line;
        }

        public void Dispose()
        {
            // A test that already called Stop leaves an exited process, so it is not stopped
            // twice.
            if (!node.HasExited) Stop();
            System.IO.File.Delete(File);
        }

        /// <summary>A hub device with capabilities given as name, value pairs.</summary>
        public static JObject Dev(string id, string cls, params object[] caps)
        {
            var obj = new JObject();
            // caps alternate name and value: Dev("l", "light", "onoff", false, "dim", 0.1) gives
            // capabilitiesObj {onoff:{value:false}, dim:{value:0.1}} and capabilities
            // ["onoff","dim"]. A JObject value is used whole, and a null value becomes
            // {value:null} because JToken.FromObject cannot take null. A repeated name keeps the
            // last value, and an odd count throws IndexOutOfRangeException.
            for (int i = 0; i < caps.Length; i += 2) obj[(string)caps[i]] = caps[i + 1] as JObject ?? new JObject { ["value"] = caps[i + 1] == null ? null : JToken.FromObject(caps[i + 1]) };
            return new JObject
            {
                ["id"] = id, ["name"] = "Dev " + id, ["class"] = cls, ["zone"] = "z", ["driverId"] = "d", ["available"] = true,
                ["capabilities"] = new JArray(obj.Properties().Select(p => p.Name)), ["capabilitiesObj"] = obj
            };
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Tests block pool threads while they wait, and the pool adds threads only slowly, so a
        /// timer or socket callback could come late; enough threads from the start keep them on time.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void EnoughPoolThreads() => ThreadPool.SetMinThreads(32, 32);

        /// <summary>
        /// Polls every 20 ms and throws TimeoutException once more than the given seconds have
        /// passed. The time is checked only after a false result, so a true condition always wins
        /// over the timeout.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>A SOLNOTECHomey whose reports are recorded.</summary>
    public sealed class Recorder : IDisposable
    {
        public readonly SOLNOTECHomey Homey = new SOLNOTECHomey();
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<SOLNOTECBaseDevice> Added = new ConcurrentQueue<SOLNOTECBaseDevice>();

        public Recorder()
        {
            // Added keeps the device objects for later use, while Events records only their ids
            // alongside every other report.
            Homey.onAdd = (d) => { Added.Enqueue(d); Events.Enqueue("add " + d.ID); };
            Homey.onUpdate = (d) => Events.Enqueue("update " + d.ID);
            Homey.onEnd = () => Events.Enqueue("end");
            Homey.onError = (m) => Events.Enqueue("error " + m);
            Homey.onInvalidIP = () => Events.Enqueue("invalid IP");
            Homey.onInvalidToken = () => Events.Enqueue("invalid token");
        }

        /// <summary>Links to the hub and waits until the socket has subscribed to every device.</summary>
        public static Recorder Linked(Hub hub)
        {
            var r = new Recorder();
            Assert.True(r.Homey.Link(hub.Address, Hub.Token));
            // Several entries can share one hub device, so Distinct on DeviceId asks for one
            // subscribe line per hub device. For entries a and a:b sharing DeviceId a, this waits
            // for a line that starts with "subscribe " and ends with "/device/a".
            Wait.Until(() => r.Homey.Devices.Values.Select(d => d.DeviceId).Distinct().All(id => hub.Lines.Any(l => l.StartsWith("subscribe ") && l.EndsWith("/device/" + id))));
            return r;
        }

        /// <summary>
        /// Gives null when the entry is not of type T and throws KeyNotFoundException for an
        /// unknown id.
        /// </summary>
        public T Device<T>(string id) where T : class => Homey.Devices[id].Device as T;

        public bool Saw(string e) => Events.Contains(e);

        /// <summary>
        /// Disposes only the SOLNOTECHomey; the Hub is disposed by its own using.
        /// </summary>
        public void Dispose() => Homey.Dispose();
    }
}
