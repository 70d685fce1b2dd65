// Login, link and commands of SOLNOTECHomey against the stand-in hub, and the error paths of the
// login against a hub that answers with a chosen status.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Runs SOLNOTECHomey against the node hub through Hub and Recorder and checks what each
    /// operation reports. checkLogin is tried with a right token, a wrong token, a blank host and a
    /// stopped hub. Link is expected to announce devices, refuse bad input, and keep trying for a
    /// hub that starts later. Commands are checked in the PUT lines the hub prints, including that
    /// a replaced device's command never arrives. A final theory uses an HttpListener answering the
    /// device list with a chosen status, to check which login failures Link retries.
    /// </summary>
    public class LinkTests
    {
        [Fact]
        public void CheckLoginTellsRightWrongAndUnreachable()
        {
            using var hub = new Hub(Hub.Dev("a", "socket", "onoff", true));
            var homey = new SOLNOTECHomey();
            // checkLogin has three outcomes: true for a right login, false for a wrong token or
            // blank host, and null when the hub cannot be reached.
            Assert.True(homey.checkLogin(hub.Address, Hub.Token));
            Assert.False(homey.checkLogin(hub.Address, "wrong"));
            Assert.False(homey.checkLogin(" ", Hub.Token));
            hub.Stop();
            Assert.Null(homey.checkLogin(hub.Address, Hub.Token));
        }

        [Fact]
        public void LinkReadsTheHubAndAnnouncesEachDevice()
        {
            // Device a yields three entries: a for onoff, a:b for onoff.b and a:readings for
            // measure_power. Device n, whose only capability is unknown, yields none, and "end"
            // follows the adds.
            using var hub = new Hub(Hub.Dev("a", "socket", "onoff", true, "onoff.b", false, "measure_power", 3), Hub.Dev("n", "other", "nothing", 1));
            using var r = new Recorder();
            Assert.True(r.Homey.Link(hub.Address, Hub.Token));
            Assert.Equal(new[] { "add a", "add a:b", "add a:readings", "end" }, r.Events.Take(4));
            Assert.Equal(24, r.Homey.HomeyId.Length);
            Assert.Equal("12.4.0", r.Homey.FirmwareVersion);
            Assert.Equal("Homey Stand-in", r.Homey.Name);
            Assert.True(r.Homey.isOnline);
        }

        [Fact]
        public void LinkRefusesAWrongTokenAndAnEmptyHost()
        {
            using var hub = new Hub(Hub.Dev("a", "socket", "onoff", true));
            using var r = new Recorder();
            Assert.False(r.Homey.Link(hub.Address, "wrong"));
            Assert.False(r.Homey.Link("", Hub.Token));
            // Each refused Link reports exactly one event and no "end".
            Assert.Equal(new[] { "invalid token", "invalid IP" }, r.Events);
        }

        [Fact]
        public void LinkWaitsForAHubThatIsNotUpYet()
        {
            int port = FreePort();
            using var r = new Recorder();
            // With waitForServer, Link returns true even though the hub is down, reports one error
            // and keeps retrying. The retry period plus margin bounds the wait below.
            Assert.True(r.Homey.Link("127.0.0.1:" + port, Hub.Token, waitForServer: true));
            Assert.StartsWith("error Can't reach", r.Events.Single());
            using var hub = new Hub(port, Hub.Dev("a", "socket", "onoff", true));
            Wait.Until(() => r.Saw("end"), SOLNOTECHomey.retrySeconds + 15);
            Assert.True(r.Homey.isOnline);
        }

        [Fact]
        public void CommandsReachTheHubAsPuts()
        {
            using var hub = new Hub(Hub.Dev("a", "socket", "onoff", false), Hub.Dev("l", "light", "onoff", false, "dim", 0.1));
            using var r = Recorder.Linked(hub);
            r.Device<HomeyRelay>("a").setClose();
            HomeyLight light = r.Device<HomeyLight>("l");
            light.TT = 300;
            light.I = 0.4;
            light.setI();
            // Commands reach the hub asynchronously, so the test waits for the dim PUT before
            // checking the logged lines.
            hub.WaitLine("PUT l dim");
            Assert.Contains("PUT a onoff {\"value\":true}", hub.Lines);
            Assert.Contains("PUT l dim {\"value\":0.4,\"transitionDuration\":{\"duration\":300}}", hub.Lines);
            Wait.Until(() => r.Device<HomeyRelay>("a").isOn);
        }

        [Fact]
        public void ACommandForAReplacedDeviceIsDropped()
        {
            using var first = new Hub(Hub.Dev("a", "socket", "onoff", false));
            using var second = new Hub(Hub.Dev("a", "light", "onoff", false, "dim", 0.5));
            using var r = new Recorder();
            Assert.True(r.Homey.Link(first.Address, Hub.Token));
            HomeyRelay old = r.Device<HomeyRelay>("a");
            Assert.True(r.Homey.Link(second.Address, Hub.Token));
            // The relay from the first link was replaced when the second link rebuilt device a as
            // a light, so its command must reach neither hub. Only the new light's onoff PUT
            // arrives at the second hub.
            old.setClose();
            r.Device<HomeyLight>("a").setOn();
            second.WaitLine("PUT ");
            Assert.Equal(new[] { "PUT a onoff {\"value\":true}" }, second.Lines.Where(l => l.StartsWith("PUT ")));
            Assert.DoesNotContain(first.Lines, l => l.StartsWith("PUT "));
        }

        [Theory]
        [InlineData(401, "{}", false, "invalid token")]
        [InlineData(403, "{}", false, "invalid token")]
        [InlineData(404, "{}", false, "error SOLNOTECHomey.havePair returned 404")]
        [InlineData(503, "{}", true, "error Can't reach")]
        [InlineData(200, "[not json", true, "error Can't reach")]
        public void LoginRetriesOnlyWhatMayPass(int status, string body, bool retried, string reported)
        {
            var listener = new HttpListener();
            int port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        bool list = c.Request.Url.AbsolutePath == "/api/manager/devices/device";
                        // Only the device list request gets the chosen status and body; every
                        // other path gets 200 with "{}".
                        c.Response.StatusCode = list ? status : 200;
                        byte[] bytes = Encoding.UTF8.GetBytes(list ? body : "{}");
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }).Start();
            using var r = new Recorder();
            Assert.Equal(retried, r.Homey.Link("127.0.0.1:" + port, Hub.Token, waitForServer: true));
            // Only the last event is checked, since retried cases may report more than once.
            Assert.StartsWith(reported, r.Events.Last());
            listener.Stop();
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is released at once. Another process
            // could take it before the test binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
