/*
 * A socket.io client of the Engine.IO 3 generation (Socket.IO 2 packets) over a websocket. One
 * connection carries several namespaces: EmitTo and Join connect a namespace when it is needed, an
 * ack comes back as the JSON array of the server's arguments, and the server's events, refusals and
 * the end of the connection are reported through the callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSocketIO : IDisposable
    {
        public int engineIO = 3;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>The connection is up and the main namespace connected.</summary>
        public Action onReady;
        /// <summary>The server accepted a namespace that Join asked for.</summary>
        public Action<string> onJoined;
        /// <summary>The namespace, the event and the event's arguments.</summary>
        public Action<string, string, JArray> onNamespaceEvent;
        public Action<string> onRefused;
        /// <summary>Fires once when the connection drops or fails, with the reason.</summary>
        public Action<string> onClosed;

        private readonly object sync = new object();
        private readonly object sendLock = new object();
        private string url = string.Empty;
        private string query = string.Empty;
        private ClientWebSocket socket;
        private CancellationTokenSource cancel;
        private bool isDisposed;
        private int nextAck;
        private readonly Dictionary<int, Action<JArray>> acks = new Dictionary<int, Action<JArray>>();
        private readonly HashSet<string> connected = new HashSet<string>();
        private readonly HashSet<string> joined = new HashSet<string>();
        /// <summary>Packets for a namespace whose connect is under way.</summary>
        private readonly Dictionary<string, List<string>> waiting = new Dictionary<string, List<string>>();

        /// <summary>The server's address, such as http://host:port, and any extra query.</summary>
        public void Link(string url, string query)
        {
            this.url = url ?? string.Empty;
            this.query = query ?? string.Empty;
        }

        /// <summary>Connects, and reconnects when called again; onReady fires when it is up.</summary>
        public void Open()
        {
            ClientWebSocket ws;
            CancellationTokenSource cts;
            lock (sync)
            {
                if (isDisposed) return;
                drop();
                socket = ws = new ClientWebSocket();
                cancel = cts = new CancellationTokenSource();
            }
            Task.Run(() => run(ws, cts));
        }

        /// <summary>
        /// Emits the event with its arguments on namespace ns, which is connected first if needed;
        /// ack, when given, receives the server's ack arguments.
        /// </summary>
        public void EmitTo(string ns, string evt, Action<JArray> ack, object[] args)
        {
            var payload = new JArray(evt);
            foreach (object arg in args ?? new object[0]) payload.Add(arg as JToken ?? (arg == null ? JValue.CreateNull() : JToken.FromObject(arg)));
            string packet;
            lock (sync)
            {
                if (socket == null) return;
                string id = string.Empty;
                if (ack != null) { id = (++nextAck).ToString(); acks[nextAck] = ack; }
                packet = "2" + prefix(ns) + id + payload.ToString(Formatting.None);
                if (ns != "/" && !connected.Contains(ns)) { connectTo(ns).Add(packet); return; }
            }
            send(packet);
        }

        /// <summary>Connects namespace ns; onJoined fires when the server accepts it.</summary>
        public void Join(string ns)
        {
            lock (sync)
            {
                if (socket == null) return;
                joined.Add(ns);
                if (!connected.Contains(ns)) { connectTo(ns); return; }
            }
            onJoined?.Invoke(ns);
        }

        /// <summary>Closes the connection without calling onClosed.</summary>
        public void Dispose()
        {
            lock (sync)
            {
                isDisposed = true;
                drop();
            }
        }

        private static string prefix(string ns) { return ns == "/" ? string.Empty : ns + ","; }

        /// <summary>Under sync: the packets waiting for ns, sending its connect the first time.</summary>
        private List<string> connectTo(string ns)
        {
            if (!waiting.TryGetValue(ns, out List<string> list))
            {
                waiting[ns] = list = new List<string>();
                Task.Run(() => send("0" + prefix(ns)));
            }
            return list;
        }

        /// <summary>Under sync: forgets the current connection, so that its end is not reported.</summary>
        private void drop()
        {
            cancel?.Cancel();
            socket?.Abort();
            socket = null;
            cancel = null;
            acks.Clear(); connected.Clear(); joined.Clear(); waiting.Clear();
        }

        /// <summary>Sends a Socket.IO packet as an Engine.IO message.</summary>
        private void send(string text)
        {
            ClientWebSocket ws;
            lock (sync) ws = socket;
            if (ws == null) return;
            onConsole?.Invoke("SOLNOTECSocketIO.send " + text);
            try { write(ws, "4" + text, CancellationToken.None); }
            catch (Exception ex) { onConsole?.Invoke("SOLNOTECSocketIO.send failed: " + ex.Message); }
        }

        /// <summary>Sends one Engine.IO message, one at a time.</summary>
        private void write(ClientWebSocket ws, string message, CancellationToken token)
        {
            lock (sendLock) ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, token).GetAwaiter().GetResult();
        }

        private async Task run(ClientWebSocket ws, CancellationTokenSource cts)
        {
            string reason = "closed by the server";
            try
            {
                string scheme = url.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
                string address = scheme + url.Substring(url.IndexOf(':')).TrimEnd('/') + "/socket.io/?EIO=" + engineIO + "&transport=websocket" + (query != string.Empty ? "&" + query : string.Empty);
                onConsole?.Invoke("SOLNOTECSocketIO.run " + address);
                await ws.ConnectAsync(new Uri(address), cts.Token);
                var buffer = new byte[8192];
                var bytes = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // A character can be split between frames, so the message is decoded whole.
                    bytes.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    string message = Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
                    bytes.SetLength(0);
                    if (!engine(ws, cts, message)) break;
                }
            }
            catch (Exception ex) { reason = ex.Message; }
            lock (sync)
            {
                if (ws != socket) return;
                drop();
            }
            onClosed?.Invoke(reason);
        }

        /// <summary>One Engine.IO packet; false when the server closes the connection.</summary>
        private bool engine(ClientWebSocket ws, CancellationTokenSource cts, string message)
        {
            switch (message.FirstOrDefault())
            {
                case '0':
                    JObject open = JObject.Parse(message.Substring(1));
                    Task.Run(() => ping(ws, cts, (int?)open["pingInterval"] ?? 25000, (int?)open["pingTimeout"] ?? 20000));
                    break;
                case '1': return false;
                case '3': lastPong = Environment.TickCount64; break;
                case '4':
                    try { packet(message.Substring(1)); }
                    catch (Exception ex) { onException?.Invoke("SOLNOTECSocketIO.packet", ex); }
                    break;
            }
            return true;
        }

        private long lastPong;

        /// <summary>Pings the server; a server that doesn't answer in time ends the connection.</summary>
        private async Task ping(ClientWebSocket ws, CancellationTokenSource cts, int interval, int timeout)
        {
            lastPong = Environment.TickCount64;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(interval, cts.Token);
                    if (Environment.TickCount64 - lastPong > interval + timeout) { ws.Abort(); return; }
                    write(ws, "2", cts.Token);
                }
            }
            catch (Exception) { /* the receive loop reports the end */ }
        }

        /// <summary>One Socket.IO packet: type, optional "/namespace,", optional ack id, JSON.</summary>
        private void packet(string p)
        {
            char type = p[0];
            int at = 1;
            string ns = "/";
            if (at < p.Length && p[at] == '/')
            {
                int comma = p.IndexOf(',', at);
                if (comma < 0) comma = p.Length;
                ns = p.Substring(at, comma - at).Split('?')[0];
                at = comma + 1;
            }
            int digits = at;
            while (digits < p.Length && char.IsDigit(p[digits])) ++digits;
            int id = digits > at ? int.Parse(p.Substring(at, digits - at)) : -1;
            JToken data = digits < p.Length ? JToken.Parse(p.Substring(digits)) : null;
            onConsole?.Invoke("SOLNOTECSocketIO.packet " + p);

            switch (type)
            {
                case '0':
                    if (ns == "/") { onReady?.Invoke(); return; }
                    List<string> packets;
                    bool wasJoined;
                    lock (sync)
                    {
                        connected.Add(ns);
                        waiting.Remove(ns, out packets);
                        wasJoined = joined.Contains(ns);
                    }
                    foreach (string q in packets ?? new List<string>()) send(q);
                    if (wasJoined) onJoined?.Invoke(ns);
                    return;
                case '1':
                    lock (sync) connected.Remove(ns);
                    return;
                case '2':
                    JArray arguments = data as JArray ?? new JArray();
                    onNamespaceEvent?.Invoke(ns, (string)arguments.FirstOrDefault(), new JArray(arguments.Skip(1)));
                    return;
                case '3':
                    Action<JArray> ack;
                    lock (sync) acks.Remove(id, out ack);
                    ack?.Invoke(data as JArray ?? new JArray());
                    return;
                case '4':
                    lock (sync) { waiting.Remove(ns); joined.Remove(ns); }
                    onRefused?.Invoke(ns);
                    return;
            }
        }
    }
}
