// The rules of HomeyState and of the support classes that SOLNOTECHomey rests on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class HomeyStateTests
    {
        [Fact]
        public void ParseSkipsWhatIsNotADevice()
        {
            // parse returns null for null input and for an object without an id.
            Assert.Null(HomeyState.parse(null));
            Assert.Null(HomeyState.parse(JObject.Parse("{\"name\":\"no id\"}")));

            // In this object, id 5 becomes the string "5", Class comes from virtualClass, and an
            // available value of "no" still reads as true. The number 3 in capabilities is
            // dropped.
            HomeyState s = HomeyState.parse(JObject.Parse(@"{""id"":5,""virtualClass"":""light"",""available"":""no"",
                ""capabilities"":[""onoff"",3,""onoff.a""],""capabilitiesObj"":{""onoff"":{""value"":true},""dim"":7}}"));
            Assert.Equal("5", s.Id);
            Assert.Equal("light", s.Class);
            Assert.True(s.Available);
            Assert.Equal(new[] { "onoff", "onoff.a" }, s.Capabilities);
            // has ignores case but subs does not: subs("onoff") gives only onoff.a, while
            // subs("ONOFF") gives nothing. dim is a bare number rather than an object with a
            // value, so getDouble returns null.
            Assert.True(s.has("ONOFF"));
            Assert.Equal(new[] { "onoff.a" }, s.subs("onoff"));
            Assert.Empty(s.subs("ONOFF"));
            Assert.Null(s.getDouble("dim"));
        }

        [Fact]
        public void GettersReadValuesOfEveryForm()
        {
            HomeyState s = HomeyState.parse(JObject.Parse(@"{""id"":""a"",""capabilities"":[],""capabilitiesObj"":{
                ""b1"":{""value"":""TRUE""},""b2"":{""value"":""yes""},""n1"":{""value"":""21.5""},""n2"":{""value"":""1,5""},
                ""t"":{""value"":3},""ro"":{""setable"":false},""rw"":{""setable"":""false""},
                ""mode"":{""values"":[{""id"":""heat"",""title"":{""en"":""Heating""}},{""id"":""eco"",""title"":""Eco""},{""title"":""none""},{""id"":""x""}]}}}"));
            // "TRUE" reads as true but "yes" gives null. "21.5" parses, but "1,5" is refused, so a
            // comma is not taken as a decimal separator here.
            Assert.True(s.getBool("b1"));
            Assert.Null(s.getBool("b2"));
            Assert.Equal(21.5, s.getDouble("n1"));
            Assert.Null(s.getDouble("n2"));
            // getString turns the number 3 into the string "3".
            Assert.Equal("3", s.getString("t"));
            // Only a boolean setable of false makes a capability read-only. The string "false" and
            // a missing capability both count as setable.
            Assert.False(s.isSetable("ro"));
            Assert.True(s.isSetable("rw"));
            Assert.True(s.isSetable("missing"));
            // getValues skips entries without an id. It takes each title from an object's en key
            // or from a plain string, and uses an empty title when there is none.
            Assert.Equal(new[] { "heat=Heating", "eco=Eco", "x=" }, s.getValues("mode").Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void SetAndTakeMergeIntoTheLongLivedState()
        {
            HomeyState s = HomeyState.parse(Hub.Dev("a", "light", "onoff", false));
            s.set("dim", 0.5);
            Assert.Equal(0.5, s.getDouble("dim"));
            // Setting null clears the value, so getDouble then reads null.
            s.set("dim", null);
            Assert.Null(s.getDouble("dim"));

            HomeyState other = HomeyState.parse(JObject.Parse("{\"id\":\"a\",\"name\":\"\",\"zone\":\"z2\",\"available\":false,\"capabilities\":[]}"));
            // take ignores the empty name, so "Dev a" stays. Zone and availability are copied
            // over. The empty capability list leaves the existing onoff and its false value in
            // place.
            s.take(other);
            Assert.Equal("Dev a", s.Name);
            Assert.Equal("z2", s.Zone);
            Assert.False(s.Available);
            Assert.Equal(new[] { "onoff" }, s.Capabilities);
            Assert.False(s.getBool("onoff"));
        }
    }

    public class SupportTests
    {
        [Fact]
        public void QueueHandsOnInOrderOnItsNamedThread()
        {
            var seen = new ConcurrentQueue<string>();
            // The arguments are the worker thread's name, its priority, and a capacity of 100.
            var queue = new PCQueue<int>("named", ThreadPriority.AboveNormal, 100);
            // Each record joins the item with the thread name and priority. Item 1 throws, and the
            // later items must still arrive in order.
            queue.onDequeued = (i) => { seen.Enqueue(i + Thread.CurrentThread.Name + Thread.CurrentThread.Priority); if (i == 1) throw new Exception("handler fails"); };
            for (int i = 0; i < 5; ++i) Assert.True(queue.TryEnqueue(i));
            // Stop(true) lets the queued items finish first. After it, TryEnqueue returns false.
            queue.Stop(true);
            Assert.Equal(Enumerable.Range(0, 5).Select(i => i + "namedAboveNormal"), seen);
            Assert.False(queue.TryEnqueue(5));
        }

        [Fact]
        public void QueueRefusesWhenFullAndDropsOnStop()
        {
            var gate = new ManualResetEventSlim();
            var seen = new ConcurrentQueue<int>();
            var queue = new PCQueue<int>("full", ThreadPriority.Normal, 2);
            // The handler records -1 on entry and then blocks on the gate until the test opens it.
            queue.onDequeued = (i) => { seen.Enqueue(-1); gate.Wait(); seen.Enqueue(i); };
            Assert.True(queue.TryEnqueue(0));
            // Item 0 is now held inside the handler, so the capacity of 2 takes items 1 and 2 and
            // refuses item 3.
            Wait.Until(() => seen.Count == 1);
            Assert.True(queue.TryEnqueue(1));
            Assert.True(queue.TryEnqueue(2));
            Assert.False(queue.TryEnqueue(3));
            // Stop(false) drops the waiting items 1 and 2, so only item 0 completes once the gate
            // opens. The sleep gives a wrongly handled item time to show up.
            queue.Stop(false);
            gate.Set();
            Wait.Until(() => seen.Count >= 2);
            Thread.Sleep(200);
            Assert.Equal(new[] { -1, 0 }, seen);
        }

        [Fact]
        public void TimerCallsOnceAfterItsDelayUnlessDisposed()
        {
            int calls = 0, cancelled = 0;
            long firedAt = 0;
            // The timer takes an action, a delay of 0.2 seconds and two false flags. It is
            // disposed before it fires, so cancelled must stay 0.
            var disposed = new SOLNOTECTimer(() => Interlocked.Increment(ref cancelled), 0.2, false, false);
            disposed.Dispose();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            using var once = new SOLNOTECTimer(() => { firedAt = clock.ElapsedMilliseconds; Interlocked.Increment(ref calls); }, 0.2, false, false);
            Wait.Until(() => calls == 1);
            // The 190 ms bound leaves 10 ms of clock slack below the 200 ms delay.
            Assert.True(firedAt >= 190, "fired after " + firedAt + " ms");
            // Calls is still 1 after a further 300 ms, so the timer does not repeat.
            Thread.Sleep(300);
            Assert.Equal(1, calls);
            Assert.Equal(0, cancelled);
        }

        [Fact]
        public void HttpRecordsTheOutcomeOfEachRequest()
        {
            using var hub = new Hub(Hub.Dev("a", "socket", "onoff", true));
            using var http = new SOLNOTECHttp(false, true);
            http.Link("http://" + hub.Address + "/api", 5, "application/json");
            // Without a bearer token the hub answers 401. Answered is true because a response
            // came, but Succeeded is false.
            http.getString("/manager/devices/device", 1);
            Assert.True(http.Answered);
            Assert.Equal(401, http.Status);
            Assert.False(http.Succeeded);

            http.AddBearerAuthentication(Hub.Token);
            http.getString("/manager/devices", 1);
            Assert.True(http.Succeeded);
            Assert.True(http.Response.Headers.Contains("X-Homey-Id"));
            // The PUT changes the value, which the next read confirms as false.
            http.putString("/manager/devices/device/a/capability/onoff", "{\"value\":false}", new Dictionary<string, string> { ["X-Test"] = "1" }, "application/json");
            Assert.Equal(200, http.Status);
            Assert.False((bool)JObject.Parse(http.getString("/manager/devices/device", 1))["a"]["capabilitiesObj"]["onoff"]["value"]);
            // A PUT to the unknown device b gives 404.
            http.putString("/manager/devices/device/b/capability/onoff", "{\"value\":false}", null, "application/json");
            Assert.Equal(404, http.Status);
        }

        [Fact]
        public void HttpTriesAgainOnlyWhileNoAnswerComes()
        {
            // A server that is never accepted from, so no answer comes; each try logs its request.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // The listener accepts TCP connections but never sends an HTTP answer, so each request
            // runs until its timeout.
            listener.Start();
            var tries = new ConcurrentQueue<string>();
            using var http = new SOLNOTECHttp(false, true);
            http.onConsole = tries.Enqueue;
            http.Link("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, 1, "application/json");
            // The second argument caps the number of attempts: with 2, the request is tried twice,
            // returns null and sets NoAnswerReason to "timed out".
            Assert.Null(http.getString("/x", 2));
            Assert.False(http.Answered);
            Assert.Equal("timed out", http.NoAnswerReason);
            Assert.Equal(2, tries.Count);
            listener.Stop();

            using var hub = new Hub();
            using var answered = new SOLNOTECHttp(false, true);
            answered.onConsole = tries.Enqueue;
            answered.Link("http://" + hub.Address + "/api", 5, "application/json");
            // The log is cleared after Link so that only lines from the next request are counted.
            tries.Clear();
            // A 401 counts as an answer, so even with up to three attempts allowed, only one
            // request is made.
            Assert.NotNull(answered.getString("/manager/devices/device", 3));
            Assert.Equal(401, answered.Status);
            Assert.Single(tries);
        }
    }
}
