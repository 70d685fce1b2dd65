/*
 * The rest of SOLNOTECHomey: which devices one hub device shows, and the socket callbacks of the
 * bootstrap, the subscriptions, the hub's events and a refused namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    public partial class SOLNOTECHomey {

        /// <summary>
        /// The devices that one hub device shows, all sharing its state: the main device from the
        /// first kind that fits, a relay per onoff sub-capability, and the readings and alarm side
        /// devices. A state that fits nothing gives an empty list.
        /// </summary>
        List<IHomeyDevice> create(HomeyState state)
        {
            var list = new List<IHomeyDevice>();
            IHomeyDevice main = null;

            if (state.has("target_temperature"))                                   main = new HomeyThermostat(this, state);
            else if (HomeyLight.isLight(state))                                    main = new HomeyLight(this, state);
            else if (HomeyCover.isCover(state))                                    main = new HomeyCover(this, state);
            else if (state.isClass("fan") || state.has("fan_speed"))              main = new HomeyFan(this, state);
            else if (state.has("checkmark_circled"))                               main = new HomeyLock(this, state);
            else if (state.has(HomeyState.opHomeyMediaCapPlay))                    main = new HomeyMediaPlayer(this, state);
            else if (state.has("button") || state.subs("button").Count > 0)      main = new HomeyButton(this, state);
            else if (HomeyReadings.hasReadings(state) && HomeyReadings.alarmOf(state) != null)
                                                                                    main = new HomeyReadings(this, state, false, HomeyReadings.alarmOf(state));
            else if (HomeySensor.kindOf(state) != null)                            main = new HomeySensor(this, state);
            else if (state.has("onoff"))                                           main = new HomeyRelay(this, state, "onoff");

            if (main != null) list.Add(main);

            foreach (String sub in state.subs("onoff")) list.Add(new HomeyRelay(this, state, sub));

            if (HomeyReadings.hasReadings(state) && !(main is HomeyReadings)) list.Add(new HomeyReadings(this, state, main != null));
            if (HomeyAlarm.isAlarm(state))                                         list.Add(new HomeyAlarm(this, state, main != null));

            return list;
        }

        /// <summary>
        /// The bootstrap ack [error, result]: an error means the token was refused; otherwise the
        /// current socket joins the namespace that the hub made for this client.
        /// </summary>
        void loginCB(JArray data)
        {
            onConsole?.Invoke("SOLNOTECHomey.loginCB: " + data?.ToString(Formatting.None));

            JToken error = data?.FirstOrDefault();

            if (error != null && error.Type != JTokenType.Null) {
                onError?.Invoke("SOLNOTECHomey.loginCB: " + error.ToString(Formatting.None));
                onInvalidToken?.Invoke();
                return;
            }

            String ns = (String)(data?.ElementAtOrDefault(1) as JObject)?["namespace"] ?? String.Empty;
            SOLNOTECSocketIO io = this.socketObject;

            if (io != null && ns != String.Empty) io.Join(ns);
        }

        /// <summary>
        /// The subscribe ack [error, result]; an error is reported.
        /// </summary>
        void resyncCB(JArray data)
        {
            JToken error = data?.FirstOrDefault();

            if (error != null && error.Type != JTokenType.Null) onError?.Invoke("SOLNOTECHomey.resyncCB: " + error.ToString(Formatting.None));
        }

        /// <summary>
        /// An event that the hub emits on a subscribed URI, with the arguments [event, body]. It is
        /// queued as [uri, [event, body]] for todoProcessUpdate; events of a replaced socket are
        /// dropped.
        /// </summary>
        void todoEvent(SOLNOTECSocketIO io, String ns, String uri, JArray data)
        {
            onConsole?.Invoke($"SOLNOTECHomey.todoEvent: {ns} {uri}");

            lock (this.socketLock) {
                if (io != this.socketObject) return;
            }

            this.stateUpdateQueue?.TryEnqueue(new JArray(uri, data).ToString(Formatting.None));
        }

        /// <summary>
        /// The hub refused a namespace: reported, then handled as a close, which reopens later.
        /// </summary>
        void todoRefused(SOLNOTECSocketIO io, String ns)
        {
            onError?.Invoke("SOLNOTECHomey.todoRefused: " + ns);
            todoClosed(io, ns, SOLNOTECHomey.reopenSeconds);
        }
    }
}
