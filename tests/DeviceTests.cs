// Each kind of hub device through create() to its model, and its commands to the stand-in hub; then
// the rules that the kinds rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;
using static SOLNOTEC.Tests.Hub;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Home is an xunit class fixture, so every test in DeviceTests shares this one hub and its
    /// devices. Tests therefore read only their own device's lines through Puts, and each test uses
    /// its own device ids.
    /// </summary>
    public sealed class Home : IDisposable
    {
        /// <summary>
        /// Builds a JSON object from alternating name and value arguments. For example, ("value",
        /// 0.5, "homeSteps", 0.25) gives {"value":0.5,"homeSteps":0.25}. An odd count throws on the
        /// missing last value, and a repeated name keeps the later value.
        /// </summary>
        static JObject Values(params object[] pairs)
        {
            var o = new JObject();
            for (int i = 0; i < pairs.Length; i += 2) o[(string)pairs[i]] = JToken.FromObject(pairs[i + 1]);
            return o;
        }

        /// <summary>
        /// Gives a mode capability as {"value": current, "values": [{"id", "title": {"en": id
        /// upper-cased}}, ...]}, listed in the order the ids are given.
        /// </summary>
        static JObject Modes(string value, params string[] ids) =>
            new JObject { ["value"] = value, ["values"] = new JArray(ids.Select(id => new JObject { ["id"] = id, ["title"] = new JObject { ["en"] = id.ToUpper() } })) };

        /// <summary>
        /// Sixteen hub devices, each an id, a device class, then capability and value pairs. A
        /// value is either plain or an object from Values or Modes carrying extra fields such as
        /// homeSteps, setable, min, max and step.
        /// </summary>
        public readonly Hub Hub = new Hub(
            Dev("al", "homealarm", "homealarm_state", "partially_armed", "alarm_motion", true, "alarm_tamper", false),
            Dev("b", "button", "button", false, "button.2", false),
            Dev("cv", "blinds", "awning_set", "idle", "homeBlind_set", 0.004, "windowcoverings_tilt_up_set", 0.3),
            Dev("aw", "awning", "awning_up", true),
            Dev("g", "garagedoor", "garagedoor_closed", false),
            Dev("f", "fan", "onoff", true, "fan_speed", Values("value", 0.5, "homeSteps", 0.25)),
            Dev("f3", "fan", "fan_speed", 0.1),
            Dev("l", "light", "onoff", true, "dim", 0.6, "light_hue", 0.5, "light_saturation", 0.4, "light_temperature", 0.5, "light_mode", "color"),
            Dev("lk", "lock", "checkmark_circled", false),
            Dev("r", "sensor", "onoff", false, "onoff.pump", Values("value", true, "setable", false)),
            Dev("v", "valve", "onoff", Values("value", true, "setable", false)),
            Dev("m", "sensor", "alarm_motion", true, "measure_battery", 55),
            Dev("c", "sensor", "alarm_contact", true, "measure_temperature", 21.44, "measure_humidity", 104.6, "measure_luminance", -3.7, "measure_battery", 100.4),
            Dev("sp", "speaker", "speaker_playing", false, "speaker_next", false, "speaker_prev", false, "speaker_track", "Song", "speaker_artist", "Artist", "speaker_album", "Album"),
            Dev("t", "thermostat", "target_temperature", Values("value", 21, "min", 5, "max", 30, "step", 0.5), "measure_temperature", 20.5, "measure_humidity", 45, "operation_mode", Modes("eco", "off", "heat", "eco")),
            Dev("tl", "thermostat", "target_temperature", 20, "onoff", false));

        public readonly Recorder R;

        public Home() { R = Recorder.Linked(Hub); }

        /// <summary>The PUTs that reached the hub for the device, once count have come.</summary>
        public string[] Puts(string id, int count)
        {
            // Cuts "PUT " plus the id plus one space from each matching line. For example, "PUT cv
            // awning_set {...}" becomes "awning_set {...}".
            Func<string[]> puts = () => Hub.Lines.Where(l => l.StartsWith("PUT " + id + " ")).Select(l => l.Substring(5 + id.Length)).ToArray();
            // With count 0 this passes at once, so the wait adds nothing for tests that expect no
            // PUT.
            Wait.Until(() => puts().Length >= count);
            // The pause gives late or extra PUTs time to arrive. The exact-count asserts that
            // follow then catch a command that sent more than expected.
            Thread.Sleep(100);
            return puts();
        }

        public void Dispose() { R.Dispose(); Hub.Dispose(); }
    }

    public class DeviceTests : IClassFixture<Home>
    {
        private readonly Home home;
        public DeviceTests(Home home) { this.home = home; }
        private T Dev<T>(string id) where T : class => home.R.Device<T>(id);

        [Fact]
        public void CreateBuildsTheDevicesOfEachHubDevice()
        {
            // Each entry reads id=type/name. Sub-devices carry a ":suffix" id and a suffixed name,
            // such as "al:alarm" named "Dev al Security". Both lists are sorted, so the order of
            // the device collection does not matter.
            var ids = home.R.Homey.Devices.Values.Select(d => d.Device.ID + "=" + d.GetType().Name + "/" + d.Device.Name);
            Assert.Equal(new[] {
                "al=HomeySensor/Dev al", "al:alarm=HomeyAlarm/Dev al Security",
                "b=HomeyButton/Dev b", "cv=HomeyCover/Dev cv", "aw=HomeyCover/Dev aw", "g=HomeyCover/Dev g", "f=HomeyFan/Dev f", "f3=HomeyFan/Dev f3",
                "l=HomeyLight/Dev l", "lk=HomeyLock/Dev lk", "r=HomeyRelay/Dev r", "r:pump=HomeyRelay/Dev r Pump", "v=HomeyRelay/Dev v",
                "m=HomeySensor/Dev m", "m:readings=HomeyReadings/Dev m Events", "c=HomeyReadings/Dev c", "sp=HomeyMediaPlayer/Dev sp",
                "t=HomeyThermostat/Dev t", "tl=HomeyThermostat/Dev tl" }.OrderBy(x => x), ids.OrderBy(x => x));
            // Both models built from hub device "al" are expected to yield a single distinct state
            // with Id "al".
            Assert.Single(home.R.Homey.Devices.Values.Select(d => d.State).Where(s => s.Id == "al").Distinct());
        }

        [Fact]
        public void Alarm()
        {
            var a = Dev<HomeyAlarm>("al:alarm").Capabilities.securitySystem;
            // Hub value "partially_armed" is expected to read as Stay. The next three calls are
            // expected to send armed, partially_armed and disarmed, in that order.
            Assert.Equal(SOLNOTECSecuritySystemArmingMode.Stay, a.armingMode);
            Assert.True(a.isBurglarAlarmActive && a.isAlarmActive && a.hasIsTamperAlarmActive && !a.hasIsFireAlarmActive);
            Assert.False(a.isTamperAlarmActive);
            a.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Away, null);
            a.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Night, null);
            a.onSetArmingMode(SOLNOTECSecuritySystemArmingOperation.Disarm, null);
            Assert.Equal(new[] { "homealarm_state {\"value\":\"armed\"}", "homealarm_state {\"value\":\"partially_armed\"}", "homealarm_state {\"value\":\"disarmed\"}" }, home.Puts("al", 3));
        }

        [Fact]
        public void Button()
        {
            var b = Dev<HomeyButton>("b");
            Assert.Equal(new[] { "Button", "Button.2" }, b.Names());
            // Only pressing 2 is expected to send a PUT. Puts waits for that one line, then the
            // pause confirms that pressing 1 added nothing.
            b.setPress(2, null);
            b.setPress(1, null);
            Assert.Equal(new[] { "button.2 {\"value\":true}" }, home.Puts("b", 1));
        }

        [Fact]
        public void Cover()
        {
            var c = Dev<HomeyCover>("cv");
            // A hub position of 0.004 is expected to read as closed. The setters below expect
            // clamping to 1.0 (from 1.2) and rounding to three decimals (0.12345 to 0.123, 0.66666
            // to 0.667).
            Assert.Equal((SOLNOTECCoverCat.shade, SOLNOTECMoveState.closed, 0.004, 0.3, true), (c.Category, c.state, c.position, c.tilt, c.isOn));
            c.setPosition(1.2);
            c.setPosition(0.12345);
            c.setTiltPosition(0.66666);
            c.setStop();
            c.setOpen();
            Assert.Equal(new[] { "homeBlind_set {\"value\":1.0}", "homeBlind_set {\"value\":0.123}", "windowcoverings_tilt_up_set {\"value\":0.667}",
                "awning_set {\"value\":\"idle\"}", "awning_set {\"value\":\"up\"}" }, home.Puts("cv", 5));

            var g = Dev<HomeyCover>("g");
            // garagedoor_closed false reads as opened at position 1.0, with no stop, position or
            // tilt. setClose is expected to write true to that capability.
            Assert.Equal((SOLNOTECCoverCat.garagedoor, SOLNOTECMoveState.opened, 1.0, false), (g.Category, g.state, g.position, g.hasStop || g.hasPosition || g.hasTilt));
            g.setClose();
            Assert.Equal(new[] { "garagedoor_closed {\"value\":true}" }, home.Puts("g", 1));
        }

        [Fact]
        public void CoverWithoutPositionSnaps()
        {
            var c = Dev<HomeyCover>("aw");
            // With awning_up true the cover reads as closed at 0.0. Positions snap: 0.5 is
            // expected to send awning_up false and 0.49 to send true. setStop and setTiltPosition
            // are expected to send nothing.
            Assert.Equal((SOLNOTECMoveState.closed, 0.0), (c.state, c.position));
            c.setPosition(0.5);
            c.setPosition(0.49);
            c.setStop();
            c.setTiltPosition(1);
            Assert.Equal(new[] { "awning_up {\"value\":false}", "awning_up {\"value\":true}" }, home.Puts("aw", 2));
        }

        [Fact]
        public void Fan()
        {
            var f = Dev<HomeyFan>("f");
            // With fan_speed 0.5 and homeSteps 0.25 the fan has 4 steps and reads step 2 of 4.
            // Step 3 is expected to send 0.75, step 9 is expected to be clamped to 1.0, and step 0
            // is expected to switch onoff off instead of sending a speed.
            Assert.Equal((true, 4, 2.0, 4.0), (f.isOn, f.Steps, f.speed.value, f.speed.max));
            f.setFanSpeed(3);
            f.setFanSpeed(9);
            f.setFanSpeed(0);
            Assert.Equal(new[] { "fan_speed {\"value\":0.75}", "fan_speed {\"value\":1.0}", "onoff {\"value\":false}" }, home.Puts("f", 3));
        }

        [Fact]
        public void FanWithoutOnoffRunsBySpeed()
        {
            var f = Dev<HomeyFan>("f3");
            // Without homeSteps the fan has 3 steps, and fan_speed 0.1 reads as step 1. With no
            // onoff capability, both commands are expected to write fan_speed, with a third sent
            // as 0.333.
            Assert.Equal((true, 3, 1.0), (f.isOn, f.Steps, f.speed.value));
            f.setOpen();
            f.setClose();
            Assert.Equal(new[] { "fan_speed {\"value\":0}", "fan_speed {\"value\":0.333}" }, home.Puts("f3", 2));
        }

        [Fact]
        public void Light()
        {
            var l = Dev<HomeyLight>("l");
            Assert.Equal((true, 0.6, 0.5, 0.4, SOLNOTECLightMode.hsv), (l.isOn, l.I, l.H, l.S, l.Mode));
            // The values 0, 0, 128 are expected to send four PUTs in order: the mode, hue 0.667,
            // saturation 1.0, and dim 0.502, which is 128/255 rounded to three decimals.
            l.R = 0; l.G = 0; l.B = 128;
            l.setRGB();
            Assert.Equal(new[] { "light_mode {\"value\":\"color\"}", "light_hue {\"value\":0.667}", "light_saturation {\"value\":1.0}", "dim {\"value\":0.502}" }, home.Puts("l", 4));
            // Waits until the light reads the new 0.502 before the temperature step, so the next
            // batch starts from the updated model.
            Wait.Until(() => l.I == 0.502);
            l.T = 1500;
            l.setT();
            // Puts waits for six lines in total. Skipping the four from setRGB leaves the two sent
            // by setT: 1500 is expected to map to 1.0.
            Assert.Equal(new[] { "light_mode {\"value\":\"temperature\"}", "light_temperature {\"value\":1.0}" }, home.Puts("l", 6).Skip(4));
        }

        [Fact]
        public void Lock()
        {
            var l = Dev<HomeyLock>("lk");
            // checkmark_circled false reads as not on and opened. setLock is expected to write
            // true and setOpen false.
            Assert.Equal((false, SOLNOTECMoveState.opened), (l.isOn, l.state));
            l.setLock();
            l.setOpen();
            Assert.Equal(new[] { "checkmark_circled {\"value\":true}", "checkmark_circled {\"value\":false}" }, home.Puts("lk", 2));
        }

        [Fact]
        public void Relay()
        {
            var r = Dev<HomeyRelay>("r");
            var pump = Dev<HomeyRelay>("r:pump");
            var v = Dev<HomeyRelay>("v");
            // r is a settable sensor-category relay. Its onoff.pump sub-device and valve v carry
            // setable false, so they read as read-only. Opening those two is expected to send
            // nothing, while r.setClose is expected to write onoff true.
            Assert.Equal((false, SOLNOTECSwitchCat.sensor, false, SOLNOTECMoveState.closed), (r.isOn, r.Category, r.isReadOnly, r.state));
            Assert.Equal((true, true, SOLNOTECMoveState.opened), (pump.isOn, pump.isReadOnly, pump.state));
            Assert.Equal((true, true, SOLNOTECSwitchCat.null_), (v.isValve, v.isReadOnly, v.Category));
            pump.setOpen();
            v.setOpen();
            r.setClose();
            Assert.Equal(new[] { "onoff {\"value\":true}" }, home.Puts("r", 1));
            // Count 0 returns after the pause alone, so this asserts that nothing reached the hub
            // for v within that window.
            Assert.Empty(home.Puts("v", 0));
        }

        [Fact]
        public void Sensor()
        {
            var m = Dev<HomeySensor>("m");
            Assert.Equal((true, "No motion", "Motion", true, false), (m.isOn, m.TextOn, m.TextOff, m.isReadOnly, m.hasBatteryLevel));
            // The battery level of m is expected on its readings sub-device, not on the sensor
            // itself, which reports no battery level.
            Assert.Equal(55, Dev<HomeyReadings>("m:readings").batteryLevel);
            m.setOpen();
            Assert.Empty(home.Puts("m", 0));
        }

        [Fact]
        public void Readings()
        {
            var c = Dev<HomeyReadings>("c");
            // The readings are expected to be clamped into range: humidity 104.6 reads 100,
            // luminance -3.7 reads 0 and battery 100.4 reads 100. Temperature 21.44 is kept as it
            // is.
            Assert.Equal(("alarm_contact", false, 21.44, 100L, 0L, 100L), (c.Alarm, c.isOn, c.temperature, c.humidity, c.lightLevel, c.batteryLevel));
        }

        [Fact]
        public void MediaPlayer()
        {
            var p = Dev<HomeyMediaPlayer>("sp");
            Assert.Equal(("Song", "Artist", "Album", SOLNOTECMediaPlayerState.paused, SOLNOTECMediaKind.audio), (p.title, p.show, p.album, p.state, p.kind));
            p.setPlay();
            p.setPause();
            p.setNext();
            p.setPrevious();
            Assert.Equal(new[] { "speaker_playing {\"value\":true}", "speaker_playing {\"value\":false}", "speaker_next {\"value\":true}", "speaker_prev {\"value\":true}" }, home.Puts("sp", 4));
        }

        [Fact]
        public void Thermostat()
        {
            var t = Dev<HomeyThermostat>("t");
            // The mode names shown are expected in the hub's order. A name that isn't among them,
            // such as "Cool", is expected to send nothing, and 40 is expected to be clamped to the
            // max of 30.
            Assert.Equal(new[] { "Off=off", "Heat=heat", "ECO=eco" }, t.modes.Select(m => m.Key + "=" + m.Value));
            Assert.Equal(("ECO", 20.5, 45.0, 21.0, 30.0), (t.currentMode, t.currentTemp, t.humidity, t.auto.value, t.auto.max));
            t.sendModeCommand("Heat");
            t.sendModeCommand("Cool");
            t.setHeatTemp(40);
            Assert.Equal(new[] { "operation_mode {\"value\":\"heat\"}", "target_temperature {\"value\":30.0}" }, home.Puts("t", 2));
        }

        [Fact]
        public void ThermostatWithOnlyOnoffHasOffAndAuto()
        {
            var t = Dev<HomeyThermostat>("tl");
            Assert.Equal(("Off", false), (t.currentMode, t.isOn));
            // A thermostat with only onoff is expected to offer Off and Auto, with Auto writing
            // onoff true.
            Assert.Equal(new[] { "Off", "Auto" }, t.modes.Keys);
            t.sendModeCommand("Auto");
            Assert.Equal(new[] { "onoff {\"value\":true}" }, home.Puts("tl", 1));
        }
    }

    public class DeviceRuleTests
    {
        /// <summary>
        /// Each rule test builds its model straight from a parsed state of a hub device with id "x"
        /// and a fresh owner, without the shared hub.
        /// </summary>
        private static HomeyState State(string cls, params object[] caps) => HomeyState.parse(Hub.Dev("x", cls, caps));

        [Fact]
        public void FanStepsComeFromHomeSteps()
        {
            var owner = new SOLNOTECHomey();
            // A null homeSteps becomes an empty object, so fan_speed carries no step field.
            int steps(object homeSteps) => new HomeyFan(owner, State("fan", "fan_speed", homeSteps == null ? new JObject() : new JObject { ["homeSteps"] = JToken.FromObject(homeSteps) })).Steps;
            // Expected steps: 0.25 gives 4, 0.3 gives 3, 0.001 gives 100, and both a negative and
            // a missing homeSteps give 3.
            Assert.Equal(new[] { 4, 3, 100, 3, 3 }, new object[] { 0.25, 0.3, 0.001, -1, null }.Select(steps));
            var fan = new HomeyFan(owner, State("fan", "onoff", false, "fan_speed", 0.5));
            // Even with onoff false, fan_speed 0.5 over the default 3 steps reads as 2. After the
            // state is set to 0 and updated, it reads 0.
            Assert.Equal(2, fan.speed.value);
            fan.State.set("fan_speed", 0);
            fan.update();
            Assert.Equal(0, fan.speed.value);
        }

        [Fact]
        public void LightTemperatureMapsInversely()
        {
            var light = new HomeyLight(new SOLNOTECHomey(), State("light", "light_temperature", 0.5, "light_hue", 0.2, "light_saturation", 0.3));
            // light_temperature 0.5 is expected to give 4250 and cct mode while no light_mode is
            // present. Setting light_mode to color switches the mode to hsv.
            Assert.Equal((4250, SOLNOTECLightMode.cct), (light.T, light.Mode));
            light.State.set("light_mode", "color");
            light.update();
            Assert.Equal((0.2, SOLNOTECLightMode.hsv, false, 0.0), (light.H, light.Mode, light.isOn, light.I));
        }

        /// <summary>
        /// The expected values are hue, saturation and value as fractions of 1. For 102, 51, 0: the
        /// maximum 102/255 gives 0.4, a minimum of 0 gives saturation 1, and hue is 51/102/6 =
        /// 1/12. Gray and black have zero saturation, so hue is expected to be 0.
        /// </summary>
        [Theory]
        [InlineData(255, 0, 0, 0, 1, 1)]
        [InlineData(0, 255, 0, 1 / 3.0, 1, 1)]
        [InlineData(255, 0, 255, 5 / 6.0, 1, 1)]
        [InlineData(102, 51, 0, 1 / 12.0, 1, 0.4)]
        [InlineData(128, 128, 128, 0, 0, 128 / 255.0)]
        [InlineData(0, 0, 0, 0, 0, 0)]
        public void RGBtoHSVGivesFractions(int r, int g, int b, double h, double s, double i)
        {
            var light = new HomeyLight(new SOLNOTECHomey(), State("light", "dim", 0)) { R = r, G = g, B = b };
            SOLNOTECLightDevice.RGBtoHSV(light);
            // Rounding both sides to six places absorbs floating-point error in fractions such as
            // 1/3.
            Assert.Equal((Math.Round(h, 6), Math.Round(s, 6), Math.Round(i, 6)), (Math.Round(light.H, 6), Math.Round(light.S, 6), Math.Round(light.I, 6)));
        }

        [Fact]
        public void ReadingsRoundAndClamp()
        {
            var r = new HomeyReadings(new SOLNOTECHomey(), State("sensor", "alarm_generic", true, "measure_humidity", 50.5, "measure_co2", -4.2,
                "measure_pm25", 12.5, "measure_luminance", 10.5, "measure_battery", -3, "measure_pressure", 1013.25), false, "alarm_generic");
            // Expected values: humidity 50.5 reads 50, CO2 -4.2 and battery -3 clamp to 0, and
            // pm2.5 12.5 and luminance 10.5 drop to 12 and 10. Pressure keeps its decimals.
            Assert.Equal((true, 50L, 0L, 12L, 10L, 0L, 1013.25, "x"), (r.isOn, r.humidity, r.airQuality.carbonDioxide, r.airQuality.pm2p5, r.lightLevel, r.batteryLevel, r.pressure, r.ID));
            r.State.set("measure_humidity", "wet");
            r.update();
            // A humidity value that isn't a number is expected to leave the last reading of 50 in
            // place.
            Assert.Equal(50, r.humidity);
            // With both alarm_generic and alarm_contact present, alarm_contact is expected to be
            // picked.
            Assert.Equal("alarm_contact", HomeyReadings.alarmOf(State("s", "alarm_generic", true, "alarm_contact", false)));
            Assert.False(HomeyReadings.hasReadings(State("s", "measure_temperature", 1, "target_temperature", 2)));
        }

        [Fact]
        public void AlarmModeFollowsTheHubValue()
        {
            var alarm = new HomeyAlarm(new SOLNOTECHomey(), State("homealarm", "homealarm_state", "armed", "alarm_smoke", false, "alarm_tamper", true), false);
            var modes = new List<SOLNOTECSecuritySystemArmingMode>();
            foreach (string value in new[] { "armed", "disarmed", "partially_armed", "unknown" })
            {
                alarm.State.set("homealarm_state", value);
                alarm.update();
                modes.Add(alarm.Capabilities.securitySystem.armingMode);
            }
            // armed maps to Away, disarmed to Disarmed and partially_armed to Stay. An
            // unrecognized value is expected to read Stay here.
            Assert.Equal(new[] { SOLNOTECSecuritySystemArmingMode.Away, SOLNOTECSecuritySystemArmingMode.Disarmed, SOLNOTECSecuritySystemArmingMode.Stay, SOLNOTECSecuritySystemArmingMode.Stay }, modes);
            var a = alarm.Capabilities.securitySystem;
            Assert.Equal((true, false, true, "x:alarm", "Dev x"), (a.isAlarmActive, a.isFireAlarmActive, a.isTamperAlarmActive, alarm.ID, alarm.Name));
        }
    }
}
