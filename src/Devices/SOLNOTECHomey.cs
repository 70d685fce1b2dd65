/*
 * Keeps a local list of hub devices in step with the hub and passes changes to the control system
 * through the base class callbacks. Link checks the token and reads the hub's headers and full
 * device list over HTTP, then opens a socket.io connection whose bootstrap and subscriptions bring
 * in live changes. Full refetches run one at a time on a queue, and device commands are sent as
 * HTTP PUTs on a second queue. Failed logins retry with doubling delays; closed sockets reopen
 * after a fixed delay. Each callback compares its socket or HTTP client with the current field, so
 * an object left over from an earlier Link changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    public partial class SOLNOTECHomey : SOLNOTEC.BaseClass.SOLNOTECBaseActions {
        /// <summary>
        /// Starting delay in seconds between login retries; retryLater doubles it each time up to
        /// retryMaximum.
        /// </summary>
        public const Int32 retrySeconds = 60;
        public const Int32 retryMaximum = 300;
        /// <summary>
        /// Used three ways: as the command client's timeout, as the wait before reopening a closed
        /// socket, and as the wait before retrying a failed refetch.
        /// </summary>
        public const Int32 reopenSeconds = 10;
        /// <summary>
        /// Timeout for checkLogin's probe; the live client gets three times this, 15 seconds.
        /// </summary>
        public const Int32 checkSeconds = 5;

        public const String managerUri = "homey:manager:devices";

        /// <summary>
        /// Client for logins and full device refetches, with the longer timeout; flush and
        /// refetchCached only act if the client they were given is still this one.
        /// </summary>
        private SOLNOTECHttp liveHttp;
        /// <summary>
        /// Client used only by the command queue to send capability changes.
        /// </summary>
        private SOLNOTECHttp commandHttp;
        private SOLNOTECSocketIO socketObject;
        private PCQueue<String> stateUpdateQueue;
        private PCQueue<HomeyCommand> commandSetQueue;
        private SOLNOTECTimer retryTimer;
        private SOLNOTECTimer reopenTimer;
        private SOLNOTECTimer refetchTimer;

        /// <summary>
        /// True while a refetch request is waiting in stateUpdateQueue, so several requests in a
        /// row become a single refetch.
        /// </summary>
        private volatile bool isStateQueued;
        /// <summary>
        /// Set once by Dispose and never cleared, so timers, callbacks and later Link calls all
        /// stop early.
        /// </summary>
        private volatile bool isDisposing;
        private volatile bool isConnected;
        /// <summary>
        /// Set by a successful tryLogin and cleared by dispose; once set, retryLogin stops
        /// retrying.
        /// </summary>
        private volatile bool isLoggedIn;

        /// <summary>
        /// Makes Link, Dispose and retryLogin run one at a time, so a login never runs while the
        /// connection is being replaced.
        /// </summary>
        private readonly Object linkLock    = new Object();
        /// <summary>
        /// Guards socketObject and clientNamespace, which socket callbacks read from other
        /// threads.
        /// </summary>
        private readonly Object socketLock  = new Object();
        /// <summary>
        /// Guards the Devices dictionary; readers take snapshot lists so they can loop without
        /// holding it.
        /// </summary>
        private readonly Object devicesLock = new Object();
        /// <summary>
        /// Makes the flush passes run one at a time, so two refetches can't merge device lists at
        /// once.
        /// </summary>
        private readonly Object flushLock   = new Object();

        /// <summary>
        /// IDs already announced through onAdd, locked on itself; an ID is removed only when its
        /// device is replaced, so onAdd fires once per device object.
        /// </summary>
        private readonly HashSet<String> addedDeviceIDs = new HashSet<String>();
        private readonly HashSet<String> subscribedUris = new HashSet<String>();

        private String clientNamespace = String.Empty;
        private Int32  currentRetry    = SOLNOTECHomey.retrySeconds;
        private String token           = String.Empty;
        private String homeyId         = String.Empty;
        private String name            = String.Empty;
        private Dictionary<String,IHomeyDevice> devices = new Dictionary<String,IHomeyDevice>();

        public String Token { get { return this.token; }}
        private void setToken(String s) { this.token = s; }

        public String HomeyId { get { return this.homeyId; }}
        private void setHomeyId(String s) { this.homeyId = s; }

        public String Name { get { return this.name; }}
        private void setName(String s) { this.name = s; }

        public override bool isOnline { get { return this.isConnected; }}

        public Dictionary<String,IHomeyDevice> Devices { get { return this.devices; }}
        private void setDevices(Dictionary<String,IHomeyDevice> d) { this.devices = d; }

        public override string ToString()
        {
            return String.Format(
                "{0}-{1}-{2}-{3}-{4}-{5}",
                this.Address, this.Name, this.HomeyId, this.FirmwareVersion,
                this.Devices.Count, this.isOnline
            );
        }

        public SOLNOTECHomey() : base() {
            isCentigrade = true;
        }

        /// <summary>
        /// Sets isDisposing before taking linkLock, so a Link or retry already running finishes or
        /// exits before the teardown. Errors are reported through onException and never thrown.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHomey.Dispose");
            try {
                this.isDisposing = true;

                lock (this.linkLock) {
                    dispose();
                }

                base.Dispose();
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECHomey.Dispose", e);
            }
        }

        /// <summary>
        /// Also called by Link to drop the previous connection. It leaves isDisposing and the
        /// Devices dictionary alone, so cached devices carry over to a new Link.
        /// </summary>
        private void dispose()
        {
            onConsole?.Invoke("SOLNOTECHomey.dispose");

            // Take local copies and null the fields.
            // This leaves our managed objects exitable on multiple threads.

            SOLNOTECSocketIO io;

            lock (this.socketLock) {
                io            = this.socketObject;
                this.socketObject = null;
            }

            SOLNOTECTimer    retry   = this.retryTimer;
            SOLNOTECTimer    reopen  = this.reopenTimer;
            SOLNOTECTimer    refetch = this.refetchTimer;

            PCQueue<String>       stateQueue   = this.stateUpdateQueue;
            PCQueue<HomeyCommand> commandQueue = this.commandSetQueue;

            SOLNOTECHttp command = this.commandHttp;
            SOLNOTECHttp live    = this.liveHttp;

            this.retryTimer        = null;
            this.reopenTimer       = null;
            this.refetchTimer      = null;
            this.stateUpdateQueue  = null;
            this.commandSetQueue   = null;
            this.commandHttp       = null;
            this.liveHttp          = null;
            this.isConnected       = false;
            this.isLoggedIn        = false;
            // The stopped queue drops a refetch that was waiting, so none is waiting any more.
            this.isStateQueued     = false;

            // Now we can do a proper teardown without locking.

            if (retry  != null)  retry.Dispose();
            // Timers go first so none can fire during the rest of the teardown; the queues stop
            // before the HTTP clients that their handlers use are disposed.
            if (reopen!= null)  reopen.Dispose();
            if (refetch!= null)  refetch.Dispose();

            if (io != null)           io.Dispose();

            if (stateQueue != null)                stateQueue.Stop(false);
            if (commandQueue != null)              commandQueue.Stop(false);

            if (command != null)                   command.Dispose();
            if (live != null)                      live.Dispose();
        }

        /// <summary>
        /// Passes the console callback to the current socket, both HTTP clients and every cached
        /// device; objects made later get onConsole when they are created.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;

            onConsole?.Invoke("CBHomey.setConsole: " + (console != null));

            SOLNOTECSocketIO io = this.socketObject;
            if (io != null) io.onConsole = console;

            SOLNOTECHttp command = this.commandHttp;
            if (command != null) command.onConsole = console;

            SOLNOTECHttp live    = this.liveHttp;
            if (live != null) live.onConsole = console;

            List<IHomeyDevice> all = getCachedDevices();
            foreach (IHomeyDevice dev in all) {
                dev.Device.onConsole = console;
            }
        }

        //-------------------------------------------------------------------------------
        //
        //  Public methods
        //
        //-------------------------------------------------------------------------------

        private SOLNOTECHttp make(String host, String token, Int32 seconds)
        {
            onConsole?.Invoke($"SOLNOTECHomey.make {host} {seconds}");

            SOLNOTECHttp http = new SOLNOTECHttp(false, true);
            http.onConsole   = onConsole;
            http.onException = onException;
            http.Link($"http://{host}/api", seconds, "application/json");

            if (!String.IsNullOrEmpty(token)) {
                http.AddBearerAuthentication(token);
            }

            return http;
        }

        /// <summary>
        /// Three-way result: true when the probe succeeds, false for empty input or a 401/403
        /// answer, null when there is no answer or any other status. It uses a short-lived client
        /// and changes no state of this object.
        /// </summary>
        public bool? checkLogin(String host, String token)
        {
            onConsole?.Invoke("SOLNOTECHomey.checkLogin " + host);

            try {
                host = (host  ?? String.Empty).Trim();

                if (host == String.Empty || String.IsNullOrEmpty(token)) {
                    return false;
                }

                using (SOLNOTECHttp http = make(host, token, SOLNOTECHomey.checkSeconds)) {
                    http.getString("/manager/geolocation", 1);

                    if (!http.Answered)                 return null;
                    if (http.Succeeded)                 return true;
                    if (http.Status == 401 || http.Status == 403) return false;

                    return null;
                }
            } catch (Exception ex) {
                onException?.Invoke("HomeyIP.checkLogin", ex);
            }

            return null;
        }

        /// <summary>
        /// Returns true when logged in, or when waitForServer is set and the hub can't be reached
        /// yet and a retry is scheduled. Returns false for an empty address or token, a rejected
        /// login, or an unreachable hub without waitForServer.
        /// </summary>
        public bool Link(String host, String token, bool waitForServer = false) {
            onConsole?.Invoke($"SOLNOTECHomey.Link {host} {waitForServer}");

            try {
                lock (this.linkLock) {
                    if (this.isDisposing)                             return false;

                    dispose();

                    this.Address  = (host  ?? String.Empty).Trim();
                    setToken((token ?? String.Empty).Trim());
                    // A new Link starts the backoff again at 60 seconds.
                    this.currentRetry = SOLNOTECHomey.retrySeconds;

                    if (this.Address == String.Empty) { onInvalidIP?.Invoke();   return false; }
                    if (this.Token == String.Empty)   { onInvalidToken?.Invoke(); return false; }

                    SOLNOTECHttp liveHttp     = make(this.Address, this.Token, SOLNOTECHomey.checkSeconds * 3);
                    SOLNOTECHttp commandHttp  = make(this.Address, this.Token, SOLNOTECHomey.reopenSeconds);

                    // Each queue handler holds its own client, so work queued under an earlier
                    // Link goes only to that Link's clients, which dispose has already closed.
                    PCQueue<HomeyCommand> setQueue    = new PCQueue<HomeyCommand>("SOLNOTECHomey.commandSetQueue", ThreadPriority.Normal, 100);
                    PCQueue<String>       updateQueue = new PCQueue<String>("SOLNOTECHomey.stateUpdateQueue", ThreadPriority.Normal, 500);

                    setQueue.onDequeued       = (HomeyCommand cmd) => { todoSetState(cmd, commandHttp); };
                    updateQueue.onDequeued    = (String s) => { todoProcessUpdate(s, liveHttp); };

                    this.commandHttp          = commandHttp;
                    this.liveHttp             = liveHttp;
                    this.commandSetQueue      = setQueue;
                    this.stateUpdateQueue     = updateQueue;

                    // Cached devices from an earlier connection show as unavailable until the new
                    // device list brings them back.
                    foreach (IHomeyDevice dev in getCachedDevices()) markUnavailable(dev);

                    // Runs while linkLock is held, so Dispose can't clear the clients during the
                    // first login.
                    bool? loggedIn = tryLogin();

                    switch (loggedIn) {
                        case true:                          return true;
                        case false:                         return false;
                        case null when !waitForServer:      onInvalidIP?.Invoke();    return false;

                        default:
                            onError?.Invoke("Can't reach " + this.Address + " at the moment, asynchronously waiting...");
                            retryLater();
                            return true;
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECHomey.Link", ex);
            }

            return false;
        }

        /// <summary>
        /// Result: true when logged in, false when the hub refuses (401/403 or a status below 500),
        /// and null when it can't be reached, gives a 5xx status, or sends a body that can't be
        /// parsed; only null leads to a retry. Headers are read first so that HomeyId is known
        /// before the socket bootstrap in setup.
        /// </summary>
        private bool? tryLogin() {
            onConsole?.Invoke("SOLNOTECHomey.havePair@" + Address);

            SOLNOTECHttp http = this.liveHttp;

            if (http == null || this.isDisposing) return false;

            if (!tryHeaders(http)) return null;

            String s = http.getString("/manager/devices/device", 1);

            if (!http.Answered)     return null;
            if (http.Status == 401 || http.Status == 403) { onInvalidToken?.Invoke(); return false; }

            if (!http.Succeeded) {
                onError?.Invoke("SOLNOTECHomey.havePair returned " + http.Status);

                // For example, 404 gives false and no retry, and 503 gives null so the caller
                // retries.
                return http.Status < 500 ? false : (bool?)null;
            }

            List<HomeyState> states = parseStates(s);

            if (states == null) return null;

            // The friendly name is optional; a failure there doesn't stop the login.
            tryFriendlyName(http);
            this.isConnected  = true;
            this.isLoggedIn  = true;
            this.isLinked     = true;

            // The device list is merged before the socket opens, so subscriptions can cover every
            // cached device.
            flush(states, http);
            setup();

            return true;
        }

        /// <summary>
        /// Returns true whenever the hub answered, even with an error status, because tryLogin
        /// checks the status on the next request. A missing X-Homey-Id or X-Version header keeps
        /// the earlier value.
        /// </summary>
        private bool tryHeaders(SOLNOTECHttp http)
        {
            onConsole?.Invoke("SOLNOTECHomey.tryHeaders");

            try {
                http.getString("/manager/devices", 1);

                if (!http.Answered) return false;

                HttpResponseHeaders headers = http.Response?.Headers;

                if (headers!= null && headers.TryGetValues("X-Homey-Id", out IEnumerable<String> homeyIds)) {
                    setHomeyId(homeyIds.FirstOrDefault() ?? HomeyId);
                }

                if (headers != null && headers.TryGetValues("X-Version", out IEnumerable<String> versions)) {
                    FirmwareVersion = versions.FirstOrDefault() ?? FirmwareVersion;
                }
                Model = "Pro";
                onConsole?.Invoke( $"SOLNOTECHomey.homeyHeaders: {http.Status} {HomeyId} {FirmwareVersion}");
                return true;
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECHomey.tryHeaders", ex);
            }

            return false;
        }

        void tryFriendlyName(SOLNOTECHttp http) {
            onConsole?.Invoke("SOLNOTECHomey.friendlyName");

            try {
                var reply = http.getString("/manager/system/name", 1);

                if (!http.Succeeded || String.IsNullOrEmpty(reply))     return;

                JToken json = JToken.Parse(reply);

                // Only a reply that parses to a JSON string sets the name; any other JSON clears
                // it.
                setName(json.Type == JTokenType.String ? (String)json : String.Empty);
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECHomey.friendlyName", e);
            }
        }

        /// <summary>
        /// Expects a JSON object whose properties each hold one device. Entries that aren't
        /// objects, or that HomeyState.parse returns null for, are skipped. Any parse failure, a
        /// null body included, returns null, which callers treat as "try again later".
        /// </summary>
        List<HomeyState> parseStates(String body)
        {
            onConsole?.Invoke("SOLNOTECHomey.parseStates: " + body?.Length);

            try {
                var l = new List<HomeyState>();
                var j = JObject.Parse(body);

                foreach (var property in j.Properties()) {
                    HomeyState state = HomeyState.parse(property.Value as JObject);

                    if (state != null) {
                        l.Add(state);
                    }
                }

                return l;
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECHomey.parseStates", e);
            }

            return null;
        }

        /// <summary>
        /// Schedules a single retryLogin run after currentRetry seconds, then doubles the delay
        /// up to the maximum: 60, 120, 240, 300, 300, and so on.
        /// </summary>
        void retryLater()
        {
            onConsole?.Invoke("SOLNOTECHomey.retryLater: " + this.currentRetry);

            // Only one retry timer exists at a time; a new schedule replaces the old one.
            retryTimer?.Dispose();

            this.retryTimer = new SOLNOTECTimer(retryLogin, this.currentRetry, false, false);

            this.currentRetry = Math.Min(SOLNOTECHomey.retryMaximum, currentRetry * 2);
        }

        /// <summary>
        /// Timer callback. It stops when the object is disposing, a login already succeeded, or no
        /// client exists. Only an unreachable result (null) schedules another try; a refusal
        /// (false) ends the retries.
        /// </summary>
        void retryLogin()
        {
            onConsole?.Invoke("SOLNOTECHomey.retryLogin");

            try {
                lock (this.linkLock) {
                    if (this.isDisposing || this.isLoggedIn || this.liveHttp == null) return;

                    bool? loggedIn = tryLogin();

                    if (!loggedIn.HasValue)               retryLater();
                }
            } catch (Exception ex) {
                onException?.Invoke("SOLNOTECHomey.retryLogin", ex);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can loop while flush changes the dictionary.
        /// </summary>
        List<IHomeyDevice> getCachedDevices()
        {
            lock (this.devicesLock) {
                return this.Devices.Values.ToList();
            }
        }
    
        /// <summary>
        /// One ID can match several cached devices, so this returns a list.
        /// </summary>
        List<IHomeyDevice> getCachedDevices(String id)
        {
            lock (this.devicesLock) {
                return this.Devices.Values.Where(x => x.DeviceId == id).ToList();
            }
        }

        void flush(List<HomeyState> states, SOLNOTECHttp http)
        {
            onConsole?.Invoke("CBHomey.flush: " + states.Count);
            lock (this.flushLock) {
                if (this.liveHttp != http || this.isDisposing)                             return;

                flush(states);
            }
            todoResync();
        }

        /// <summary>
        /// Merges a full device list into the cache. A device that changes type, or whose readings
        /// or alarm layout no longer match, is marked unavailable, replaced and announced again. A
        /// matching device is updated in place and keeps its object, so references held elsewhere
        /// stay valid.
        /// </summary>
        void flush(List<HomeyState> states) {
            onConsole?.Invoke("SOLNOTECHomey.flush: " + states.Count);

            var seenIDs       = new HashSet<String>();
            Boolean wasAdded = false;

            foreach (HomeyState state in states) {
                List<IHomeyDevice> ndevs = create(state);

                // A state that makes no devices is only logged, with its capabilities; it also
                // counts as unseen, so an old cached device with that ID is marked unavailable
                // below.
                if (ndevs.Count == 0) {
                    onConsole?.Invoke("SOLNOTECHomey.flush: " + state + " has caps: " + String.Join(", ", state.Capabilities));
                    continue;
                }

                foreach (IHomeyDevice ndev in ndevs) {
                    String nid = ndev.Device.ID;
                    seenIDs.Add(nid);
                    IHomeyDevice odev;

                    lock (this.devicesLock) {
                        this.Devices.TryGetValue(nid, out odev);
                    }
                    if (odev != null)  {
                        if (odev.GetType() != ndev.GetType() || 
                            (odev is HomeyReadings && !((HomeyReadings)odev).sameAs((HomeyReadings)ndev)) ||
                            (odev is HomeyAlarm && !((HomeyAlarm)odev).sameAs((HomeyAlarm)ndev))
                            ) {
                                onConsole?.Invoke("SOLNOTECHomey.flush old dev " + nid + " mismatch, handling remove and create.");

                                // Removing the ID lets the replacement pass the Add check below
                                // and be announced through onAdd again.
                                lock(this.addedDeviceIDs) addedDeviceIDs.Remove(nid);
                                markUnavailable(odev);
                                odev = null;
                        } else {
                            odev.Device.Address = Address;
                            odev.State.take(state);
                            odev.Device.Name    = ndev.Device.Name;
                            odev.update();
                            onUpdate?.Invoke(odev.Device);
                        }

                    }
                    // Replaced devices stay in the dictionary under the same ID but point to the
                    // new object, so set calls holding the old object are dropped.
                    if (odev == null) {
                        ndev.Device.onConsole   = onConsole;
                        ndev.Device.onException = onException;

                        lock (this.devicesLock) this.Devices[nid] = ndev;

                        bool isNew;
                        lock(this.addedDeviceIDs) isNew = addedDeviceIDs.Add(nid);
                        if (isNew) {
                            onAdd?.Invoke(ndev.Device);
                            wasAdded = true;
                        }
                    }
                }
            }

            // 
            // Remove lost devices
            //

            List<IHomeyDevice> odevs = getCachedDevices();

            // Devices missing from the new list are marked unavailable but not removed, so they
            // come back as the same object if they reappear.
            foreach (IHomeyDevice odev in odevs.Where(x => !seenIDs.Contains(x.Device.ID))) {
                markUnavailable(odev);
            }

            // onEnd fires only after a pass that announced at least one new device.
            if (wasAdded)  onEnd?.Invoke();
        }

        /// <summary>
        /// Marks a device unavailable and reports it once; it does nothing if the device is already
        /// unavailable, so repeated calls make no repeated updates.
        /// </summary>
        void markUnavailable(IHomeyDevice dev) {
            onConsole?.Invoke($"SOLNOTECHomey.markUnavailable offline: {dev.Device.ID} {dev.Device.isAvailable}");
            if (!dev.Device.isAvailable)                                   return;
            dev.Device.isAvailable = false;
            onUpdate?.Invoke(dev.Device);
        }

        /// <summary>
        /// Queues a capability change without waiting for it. The command is dropped when there is
        /// no queue (not linked or disposed) or when the given device isn't the object now cached
        /// under its ID, for example one replaced by flush.
        /// </summary>
        public void set(IHomeyDevice device, String capability, JToken value, Int32 duration = 0)
        {
            onConsole?.Invoke($"SOLNOTECHomey.set |{device?.DeviceId}| / |{capability}| {value?.ToString(Formatting.None)} {duration}" );
            PCQueue<HomeyCommand> queue = this.commandSetQueue;

            if (queue == null || device == null) return;

            IHomeyDevice hdev;

            lock (this.devicesLock) {
                this.Devices.TryGetValue(device.Device.ID, out hdev);
            }

            if (hdev != device) { return; }

            queue.TryEnqueue(new HomeyCommand() {
                deviceId = device.DeviceId,
                capability = capability,
                value = value,
                duration = duration
            });
        }

        /// <summary>
        /// Sends the body {"value":v}, adding "transitionDuration":{"duration":d} only when d &gt;
        /// 0; for example value 50 with duration 2000 gives
        /// {"value":50,"transitionDuration":{"duration":2000}}. A null value is sent as JSON null.
        /// Failures are reported, not retried.
        /// </summary>
        void todoSetState(HomeyCommand hc, SOLNOTECHttp http)
        {
            onConsole?.Invoke($"SOLNOTECHomey.todoSetState: {hc}");

            try {
                if (this.isDisposing) return;

                JObject json = new JObject() {
                    ["value"] = hc.value ?? new JValue((Object)null)
                };

                if (hc.duration > 0) {
                    json["transitionDuration"] = new JObject()
                    {
                        ["duration"] = hc.duration
                    };
                }

                // Both IDs are escaped so characters such as '/' can't change the route.
                String route = $"/manager/devices/device/{Uri.EscapeDataString(hc.deviceId)}/capability/{Uri.EscapeDataString(hc.capability)}";

                http.putString(route, json.ToString(Formatting.None), null, "application/json");

                if (http.Succeeded) return;

                if (http.Status == 401 || http.Status == 403) { onInvalidToken?.Invoke(); }

                String message = http.Answered ? "status " + http.Status : http.NoAnswerReason;

                onError?.Invoke($"SOLNOTECHomey.todoSetState: {hc.capability}/{hc.deviceId} {message}");
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECHomey.todoSetState", e);
            }
        }

        //-------------------------------------------------------------------------------
        //
        //  Socket.io business
        //
        //-------------------------------------------------------------------------------

        private void setup() {
            // Makes a new socket for each successful login. Every handler holds this socket
            // instance so later callbacks can tell whether it is still the current one.
            onConsole?.Invoke("SOLNOTECHomey.setup@" + Address);

            if (this.isDisposing)             return;

            var io        = new SOLNOTECSocketIO();
            io.engineIO   = 3;
            io.onConsole  = onConsole;
            io.onException= onException;

            io.onReady       = () => { todoHello(io); };
            io.onJoined      = (s)  => { todoJoined(io, s); };
            io.onNamespaceEvent = (s, e, d)  => { todoEvent(io, s, e, d); };
            io.onRefused     = (s)  => { todoRefused(io, s); };
            io.onClosed      = (s) => { todoClosed(io, s, SOLNOTECHomey.reopenSeconds); };

            lock (this.socketLock) {
                // Dispose may have started after the first check; in that case the new socket is
                // dropped instead of being stored after dispose ran.
                if (this.isDisposing) { io.Dispose(); return; }

                this.socketObject = io;
                clientNamespace = String.Empty;
            }

            io.Link($"http://{this.Address}", String.Empty);
            io.Open();
        }

        /// <summary>
        /// Runs when the socket is ready: sends the token and the hub id read by tryHeaders as the
        /// bootstrap to the /api namespace.
        /// </summary>
        void todoHello(SOLNOTECSocketIO io) {
            onConsole?.Invoke("SOLNOTECHomey.todoHello");

            JObject args = new JObject() {
                ["token"]  = this.Token,
                ["homeyId"]= this.HomeyId
            };

            io.EmitTo("/api", "bootstrap", (data) => this.loginCB(data), new Object[1] { args });
        }

        void todoJoined(SOLNOTECSocketIO io, String ns) {
            onConsole?.Invoke("SOLNOTECHomey.todoJoined: " + ns);

            lock(this.socketLock) {
                if (io != this.socketObject)         return;
                this.clientNamespace = ns;
            }

            lock(this.subscribedUris)                   subscribedUris.Clear();

            beginProcess();
        }

        /// <summary>
        /// The flag is set before enqueuing and cleared again if the enqueue fails or there is no
        /// queue, so a failed attempt can't block later requests.
        /// </summary>
        void beginProcess() {
            onConsole?.Invoke($"SOLNOTECHomey.beginProcess: {isStateQueued}");
            if (this.isStateQueued) return;
            this.isStateQueued = true;

            if (this.stateUpdateQueue?.TryEnqueue(String.Empty) != true) this.isStateQueued = false;
        }

        /// <summary>
        /// Subscribes to the device list and to each cached device, but only to URIs not yet sent
        /// this session. For example, with devices A and B cached and the list and A already sent,
        /// only B's URI is emitted.
        /// </summary>
        void todoResync()
        {
            onConsole?.Invoke("SOLNOTECHomey.todoResync.onReady");
            SOLNOTECSocketIO io;
            String ns;

            lock (this.socketLock) {
                io  = this.socketObject;
                ns = this.clientNamespace;
            }

            if (io == null || ns == String.Empty) return;

            var uris = new HashSet<String>() { managerUri };

            List<IHomeyDevice> hdevs = getCachedDevices();
            foreach (IHomeyDevice hdev in hdevs) {
                uris.Add(managerUri + "/device/" + hdev.DeviceId);
            }

            lock(this.subscribedUris) {
                uris.ExceptWith(subscribedUris);
                subscribedUris.UnionWith(uris);
            }

            foreach (String uri in uris) {
                io.EmitTo(ns, "subscribe", (data) => this.resyncCB(data), new Object[1] { uri });
            }
        }

        /// <summary>
        /// Closes from replaced sockets are ignored. For the current socket, it marks the hub
        /// offline and every device unavailable, forgets the subscriptions, and reopens after the
        /// given number of seconds.
        /// </summary>
        void todoClosed(SOLNOTECSocketIO io, String reason, Int32 seconds) {
            onConsole?.Invoke("SOLNOTECHomey.todoClosed " + reason);

            try {
                lock (this.socketLock) {
                    if (io != this.socketObject) return;
                }

                isConnected = false;

                if (this.isDisposing) return;

                foreach (IHomeyDevice dev in getCachedDevices()) {
                    markUnavailable(dev);
                }

                lock (this.subscribedUris) {
                    subscribedUris.Clear();
                }

                // Checked again because the socket may have been replaced since the first check.
                lock (this.socketLock) {
                    if (io != this.socketObject) return;

                    reopenTimer?.Dispose();
                    reopenTimer = new SOLNOTECTimer(() => reopenSocket(io), seconds, false, false);
                }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECHomey.todoClosed", e);
            }
        }

        /// <summary>
        /// Reopens the same socket object, so its handlers still match socketObject;
        /// clientNamespace is cleared so no subscriptions are sent before the next join.
        /// </summary>
        void reopenSocket(SOLNOTECSocketIO io) {
            lock (this.socketLock) {
                if (this.isDisposing || io != this.socketObject) return;

                this.clientNamespace   = String.Empty;
            }

            io.Link($"http://{this.Address}", String.Empty);
            io.Open();
        }

        /// <summary>
        /// An empty message is the refetch request from beginProcess; any other message is parsed
        /// as [uri, [event, body]]. Errors, including bad JSON, are reported, and the message is
        /// then skipped.
        /// </summary>
        void todoProcessUpdate(String message, SOLNOTECHttp http)
        {
            onConsole?.Invoke("SOLNOTECHomey.todoProcessUpdate: |" + message);

            try {
                if (message == String.Empty) {
                    // The flag is cleared before the refetch, so a change that arrives during the
                    // refetch queues another one and isn't lost.
                    this.isStateQueued = false;

                    refetchCached(http);
                    return;
                }

                JArray wrapper = JArray.Parse(message);
                String uri     = (String)wrapper[0] ?? String.Empty;
                JArray data    = wrapper[1] as JArray;

                if (data == null || data.Count == 0) return;

                String evt     = data[0].Type == JTokenType.String ? (String)data[0] : String.Empty;
                JToken body    = data.Count > 1 ? data[1] : null;

                if (uri == managerUri) {
                    JObject jDevice = body as JObject;
                    String id = jDevice != null ? (String)jDevice["id"] ?? String.Empty : String.Empty;

                    // A create for an ID that is already cached first marks those devices
                    // unavailable; the refetch below then adds the device or brings it back.
                    if (evt == "device.create" && id != String.Empty) {
                        foreach (IHomeyDevice hdev in getCachedDevices(id)) markUnavailable(hdev);
                    }
                    if (evt == "device.update" && id != String.Empty) {
                        updateDevice(getCachedDevices(id), HomeyState.parse(jDevice));

                        return;
                    }
                    // Any other device event on the list URI leads to a full refetch.
                    if (evt.StartsWith("device.")) beginProcess();
                    return;
                }

                if (!uri.StartsWith(managerUri + "/device/")) {
                    return;
                }

                String targetId = uri.Substring((managerUri + "/device/").Length);
                var hdevs = getCachedDevices(targetId);

                if (hdevs.Count == 0) {
                    return;
                }

                if (evt == "capability.value" && body is JObject jCap) {
                    String capName = (String)jCap["capability"] ?? String.Empty;

                    if (capName == String.Empty) return;

                    // Several cached devices can share one state object, so each distinct state
                    // gets the new value only once, and then every device is refreshed and
                    // reported.
                    foreach (HomeyState state in hdevs.Select(x => x.State).Distinct()) {
                        state.set(capName, jCap["value"]);
                    }
                    foreach (IHomeyDevice hdev in hdevs) {
                        hdev.update();
                        onUpdate?.Invoke(hdev.Device);
                    }

                    return;
                }

                if (evt == "device.update" && body is JObject jBody) {
                    updateDevice(hdevs, HomeyState.parse(jBody));
                    return;
                }

                if (evt == "device.delete") {
                    foreach (IHomeyDevice hdev in hdevs) markUnavailable(hdev);
                }
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECHomey.todoProcessUpdate", e);
            }

            return;
        }

        /// <summary>
        /// A device that isn't cached, or whose capability set has changed (order ignored), needs a
        /// full refetch because flush may then build different devices. A state with no
        /// capabilities skips that check and is applied directly; the display name is worked out
        /// again from the new state.
        /// </summary>
        void updateDevice(List<IHomeyDevice> hdevs, HomeyState state) {
            onConsole?.Invoke("SOLNOTECHomey.updateDevice: " + state + " has #devices " + hdevs.Count);

            if (state == null) return;
            if (hdevs.Count == 0) { beginProcess(); return; }

            if (state.Capabilities.Count > 0) if (!state.Capabilities.OrderBy(x => x).SequenceEqual(hdevs[0].State.Capabilities.OrderBy(x => x)))    { beginProcess(); return; }

            foreach (IHomeyDevice hdev in hdevs) {
                hdev.State.take(state);
                hdev.Device.Name = HomeyDevice.nameOf(hdev.Device, hdev.State);
                hdev.update();
                onUpdate?.Invoke(hdev.Device);
            }
        }

        /// <summary>
        /// Runs on the update queue. On failure, if this client is still current, it asks for
        /// another refetch after reopenSeconds; on success it marks the hub online and merges the
        /// list.
        /// </summary>
        void refetchCached(SOLNOTECHttp http)
        {
            onConsole?.Invoke("SOLNOTECHomey.refetchCached");

            if (this.isDisposing) return;
            String s = http.getString("/manager/devices/device", 1);

            List<HomeyState> states = http.Succeeded ? parseStates(s) : null;

            if (states == null) {
                onError?.Invoke("SOLNOTECHomey.processUpdate: " + (http.Answered ? $"status {http.Status}" : http.NoAnswerReason) + " and will requeue.");

                if (http != this.liveHttp)  return;

                refetchTimer?.Dispose();
                refetchTimer = new SOLNOTECTimer(doQueue, SOLNOTECHomey.reopenSeconds, false, false);
                return;
            }

            if (http != this.liveHttp)     return;
            this.isConnected  = true;
            flush(states, http);
        }

        /// <summary>
        /// Timer callback for the delayed refetch; it does nothing once disposing.
        /// </summary>
        void doQueue() {
            if (this.isDisposing) {
                return;
            }

            beginProcess();
        }
    }
}
