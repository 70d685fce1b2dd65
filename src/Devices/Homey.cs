/*
 * Wraps each hub device's capability snapshot (HomeyState) in one of the control system's device
 * models: an alarm, button, cover, fan, light or lock. Each constructor copies identity through
 * HomeyDevice.establish, decides which features exist from the capabilities present, and calls
 * update once before setting isInitialized. update reads the current values from the shared State
 * and translates them into model fields; availability needs both the owner online and the device
 * available. Commands go the other way through Owner.set, with a capability name, a value and
 * sometimes a fourth transition argument. HomeyDevice holds the shared naming and label helpers,
 * and HomeyCommand describes a single capability write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.Devices
{
/// <summary>
/// Alarm state device driven by the "homealarm_state" capability, whose
/// values 'disarmed', 'partially_armed' and 'armed' map onto the arming
/// modes. Burglar, fire and tamper alarms come from the device's alarm
/// capabilities when it exposes them.
/// </summary>
public class HomeyAlarm : SOLNOTECSecuritySystemDevice, IHomeyDevice
{
	/// <summary>
	/// cId is appended to the hub device Id in the constructor, so this device's ID differs from
	/// the plain Id that establish assigns.
	/// </summary>
	public const string cState = "homealarm_state"; public const string cId = ":alarm"; public const string cName = " Security";

	/// <summary>
	/// Sensor capabilities that count as a burglar alarm. Any one of them reading true raises the
	/// flag, and the constructor offers the flag only when at least one is present.
	/// </summary>
	private static readonly string[] burglar = new string[]{ "alarm_motion", "alarm_contact" };
	private static readonly string[] fire = new string[]{ "alarm_smoke", "alarm_co" };
	/// <summary>
	/// Read by nameOf to add the " Security" suffix and compared by sameAs.
	/// </summary>
	public bool isBeside { get; private set; }

	public HomeyAlarm(SOLNOTECHomey owner, HomeyState state, bool beside)
	{
		// isBeside must be set before nameOf runs, because nameOf reads it to choose the suffix.
		Owner = owner; State = state; isBeside = beside;
		HomeyDevice.establish(this, owner, state);
		// Overwrites the plain ID and Name that establish just set.
		ID = state.Id + cId; Name = HomeyDevice.nameOf(this, state);
		var a = Capabilities.securitySystem;
		// Features that nothing in this class ever updates are switched off.
		a.hasEmulatedFunctionButtons = false; a.hasEmulatedIndicatorLights = false; a.hasTriggerFunctionButton = false;
		a.hasCustomArmingMode = false; a.hasSetCustomArmingMode = false;
		a.hasIsEntryDelayActive = false; a.hasIsExitDelayActive = false; a.hasIsMedicalAlarmActive = false;
		a.hasIsPowerFailure = false; a.hasIsReady = false; a.hasIsTelcoFailure = false;
		a.hasIsBurglarAlarmActive = burglar.Any(state.has); a.hasIsFireAlarmActive = fire.Any(state.has);
		a.hasIsTamperAlarmActive = state.has("alarm_tamper");
		// The overall alarm flag is offered whenever any of the three alarm kinds is.
		a.hasIsAlarmActive = a.hasIsBurglarAlarmActive || a.hasIsFireAlarmActive || a.hasIsTamperAlarmActive;
		// Only these three are offered, but SetArmingMode still maps Night, Vacation and Cottage
		// onto partially_armed if they arrive.
		a.supportedArmingOperations = new List<SOLNOTECSecuritySystemArmingOperation>
		{
			SOLNOTECSecuritySystemArmingOperation.Disarm,
			SOLNOTECSecuritySystemArmingOperation.Away,
			SOLNOTECSecuritySystemArmingOperation.Stay,
		};
		a.customArmingOperations = new List<string>();
		a.onSetArmingMode = SetArmingMode;
		var areas = Capabilities.securitySystemAreaContainer;
		areas.hasAreas = false; areas.hasSetArmingMode = false; areas.hasSetCustomArmingMode = false;
		// The first update fills in the mode and alarm flags from the current state before the
		// device is marked initialized.
		update(); isInitialized = true;
	}

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }

	public override string ToString()
	{
		return string.Format("Alarm[{0}] '{1}' mode={2} live={3}", ID, Name, Capabilities.securitySystem.armingMode, isAvailable);
	}

	/// <summary>
	/// Any device exposing homealarm_state counts as an alarm, whatever its class.
	/// </summary>
	public static bool isAlarm(HomeyState state)
	{
		return state.has("homealarm_state");
	}

	public bool sameAs(HomeyAlarm other)
	{
		onConsole?.Invoke("[Homey]HomeyAlarm: sameAs " + ID);
		// Two alarms match when they have the same side flag and the same set of alarm sensors.
		// The values of those sensors play no part.
		return other != null && isBeside == other.isBeside && composition() == other.composition();
	}

	private string composition()
	{
		onConsole?.Invoke("[Homey]HomeyAlarm: composition " + ID);
		// The order is always burglar, then fire, then tamper, whatever order the state holds. For
		// example, alarm_tamper plus alarm_contact gives "alarm_contact,alarm_tamper", so equal
		// sets give equal strings.
		string[] sensors = Enumerable.Concat(Enumerable.Concat(burglar, fire), new string[]{ "alarm_tamper" }).Where(State.has).ToArray();
		return string.Join(",", sensors);
	}

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyAlarm: update " + ID);
		try
		{
			HomeyDevice.available(this, Owner, State);
			var a = Capabilities.securitySystem;
			// A null value leaves the arming mode as it was. Unknown values are logged and also
			// leave it unchanged.
			switch (State.getString("homealarm_state"))
			{
				case "armed": a.armingMode = SOLNOTECSecuritySystemArmingMode.Away; break;
				case "partially_armed": a.armingMode = SOLNOTECSecuritySystemArmingMode.Stay; break;
				case "disarmed": a.armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed; break;
				case null: break;
				default: onConsole?.Invoke("[Homey]HomeyAlarm: update " + ID + " State unhandled"); break;
			}
			// A null reading counts as not active (see getBool below).
			a.isBurglarAlarmActive = burglar.Any(getBool);
			a.isFireAlarmActive = fire.Any(getBool);
			a.isTamperAlarmActive = State.getBool("alarm_tamper") == true;
			a.isAlarmActive = a.isBurglarAlarmActive || a.isFireAlarmActive || a.isTamperAlarmActive;
		}
		catch (Exception ex) { onException?.Invoke("[Homey]HomeyAlarm: update " + ID, ex); }
	}

	/// <summary>Homey holds one arm level at a time; mode is ignored.</summary>
	private void SetArmingMode(SOLNOTECSecuritySystemArmingOperation operation, string mode)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyAlarm '{0}'SetArmingMode {1}", ID, operation));
		// Away, and any operation not listed here, falls through to the default "armed" write.
		switch (operation)
		{
			case SOLNOTECSecuritySystemArmingOperation.Disarm: Owner.set(this, "homealarm_state", "disarmed"); break;
			case SOLNOTECSecuritySystemArmingOperation.Stay:
			case SOLNOTECSecuritySystemArmingOperation.Night:
			case SOLNOTECSecuritySystemArmingOperation.Vacation:
			case SOLNOTECSecuritySystemArmingOperation.Cottage: Owner.set(this, "homealarm_state", "partially_armed"); break;
			default: Owner.set(this, "homealarm_state", "armed"); break;
		}
	}

	/// <summary>
	/// Turns a nullable reading into a plain bool with null as false, so it can be passed straight
	/// to Any.
	/// </summary>
	private bool getBool(string name) { return State.getBool(name) == true; }
}

/// <summary>
/// Button device: the "button" capability and its sub-buttons; a press
/// sets the pressed button's capability to true.
/// </summary>
public class HomeyButton : SOLNOTECListButtonsDevice, IHomeyDevice
{
	public HomeyButton(SOLNOTECHomey owner, HomeyState state)
	{
		Owner = owner; State = state; usePress = true;
		HomeyDevice.establish(this, owner, state);
		// The main "button" capability, when present, takes index 0, followed by the sub-buttons
		// in the order subs returns them. setPress indexes into this same list.
		if (state.has("button")) Buttons.Add("button");
		Buttons.AddRange(state.subs("button"));
		update(); isInitialized = true;
	}

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }
	public List<string> Buttons { get; private set; } = new List<string>();

	public override string ToString()
	{
		return string.Format("Button[{0}] '{1}' buttons={2} live={3}", ID, Name, Buttons.Count, isAvailable);
	}

	public List<string> Names()
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyButton '{0}'Names {1}", ID, Buttons.Count));
		// Labels are display forms of the capability names, for example "button" becomes "Button".
		return Buttons.Select(name => HomeyDevice.label(name)).ToList();
	}

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyButton: update " + ID);
		// A button has no value of its own to read, so only availability is refreshed.
		HomeyDevice.available(this, Owner, State);
	}

	public override void setPress(int index, string[] values)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyButton '{0}()'setPress {1}", ID, index));
		// Out-of-range indexes are dropped without any write.
		if (index < 0 || index >= Buttons.Count) return;
		// A press writes true to that button's capability.
		Owner.set(this, Buttons[index], true);
	}
}

/// <summary>A capability value to write to a device, with a duration.</summary>
public class HomeyCommand
{
	public string deviceId { get; set; }
	public string capability { get; set; }
	public JToken value { get; set; }
	public int duration { get; set; }

	public override string ToString()
	{
		// The value prints as compact JSON, or as nothing when null. For example "abc:dim=0.5 for
		// 300ms".
		return string.Format("{0}:{1}={2} for {3}ms", deviceId, capability, value?.ToString(Formatting.None), duration);
	}
}

/// <summary>
/// Cover device: a garage door (true closes), or a window or shade with
/// an optional position (0..1, 1 open), tilt and stop.
/// </summary>
public class HomeyCover : SOLNOTECCoverDevice, IHomeyDevice
{
	public HomeyCover(SOLNOTECHomey owner, HomeyState state)
	{
	Owner = owner; State = state;
	HomeyDevice.establish(this, owner, state);
	// garagedoor_closed takes precedence over the device class, and anything that is neither a
	// garage door nor the window class becomes a shade.
	Category = state.has("garagedoor_closed") ? SOLNOTECCoverCat.garagedoor : state.isClass("window") ? SOLNOTECCoverCat.window : SOLNOTECCoverCat.shade;
	    // A garage door never gets stop, position or tilt, even when those capabilities are
	    // present.
	    hasStop = !garage() && state.has("awning_set");
	    hasPosition = !garage() && state.has("homeBlind_set");
	    hasTilt = !garage() && state.has("windowcoverings_tilt_up_set");
	    hasTransition = false;
	update(); isInitialized = true;
	}

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }

	private bool garage() { return Category == SOLNOTECCoverCat.garagedoor; }

	public override string ToString()
	{
		return string.Format("Cover[{0}] '{1}' cat={2} state={3} position={4:0.###} tilt={5:0.###} live={6}", ID, Name, Category, state, position, tilt, isAvailable);
	}

	/// <summary>
	/// Any one of these four capabilities makes the device a cover.
	/// </summary>
	public static bool isCover(HomeyState s) { return s.has("garagedoor_closed") || s.has("homeBlind_set") || s.has("awning_set") || s.has("awning_up"); }

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyCover: update " + ID);
		try
		{
			HomeyDevice.available(this, Owner, State);
			var p = State.getDouble("homeBlind_set", "value");
			// A garage door reads garagedoor_closed. Otherwise a position reading wins, with 0.01
			// or below counting as closed (0.005 closed, 0.02 open). Without a position, awning_up
			// is used, where true means closed.
			var closed = garage() ? State.getBool("garagedoor_closed") : p != null ? p <= 0.01 : State.getBool("awning_up");
			// When no closed value can be read, the previous move state is kept.
			if (closed != null) state = closed == true ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
			// A position reading is clamped to 0..1. Without one, the position follows the move
			// state: 1 when opened, 0 when closed.
			if (!garage() && p != null) position = Math.Min(1, Math.Max(0, (double)p));
			else if (state == SOLNOTECMoveState.opened) position = 1;
			else if (state == SOLNOTECMoveState.closed) position = 0;
			var t = State.getDouble("windowcoverings_tilt_up_set", "value");
			// Tilt is clamped the same way and is read only when the device advertises tilt.
			if (hasTilt && t != null) tilt = Math.Min(1, Math.Max(0, (double)t));
			// isOn mirrors closed, so the model's "on" means the cover is shut.
			isOn = state == SOLNOTECMoveState.closed;
		}
		catch (Exception ex) { onException?.Invoke("[Homey]HomeyCover: update " + ID, ex); }
	}

	public override void setOpen()
	{
		onConsole?.Invoke("[Homey]HomeyCover: setOpen " + ID);
		// Open is tried in order: awning_set "up", then homeBlind_set 1, then awning_up false.
		// setClose follows the same order with the opposite values.
		if (garage()) { Owner.set(this, "garagedoor_closed", false); return; }
		if (State.has("awning_set")) Owner.set(this, "awning_set", "up");
		else if (State.has("homeBlind_set")) Owner.set(this, "homeBlind_set", 1);
		else Owner.set(this, "awning_up", false);
	}

	public override void setClose()
	{
		onConsole?.Invoke("[Homey]HomeyCover: setClose " + ID);
		if (garage()) { Owner.set(this, "garagedoor_closed", true); return; }
		if (State.has("awning_set")) Owner.set(this, "awning_set", "down");
		else if (State.has("homeBlind_set")) Owner.set(this, "homeBlind_set", 0);
		else Owner.set(this, "awning_up", true);
	}

	public override void setStop()
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyCover: setStop '{0}' hasStop='{1}'", ID, this.hasStop));
		// Stop only exists as the "idle" value of awning_set; without it, the call does nothing.
		if (hasStop) Owner.set(this, "awning_set", "idle");
	}

	public override void setPosition(double value)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyCover: setPosition '{0}' value='{1}' hasPosition='{2}'", ID, value, this.hasPosition));
		// Without a position capability the request is snapped: 0.5 or above opens, so 0.5 opens
		// and 0.49 closes.
		if (!hasPosition) { if (value >= .5) setOpen(); else setClose(); return; }
		// The value is clamped to 0..1 and rounded to three places: 1.2 becomes 1 and 0.12345
		// becomes 0.123.
		Owner.set(this, "homeBlind_set", Math.Round(Math.Min(1, Math.Max(0, value)), 3));
	}

	public override void setTiltPosition(double value)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyCover: setTiltPosition '{0}' value='{1}' hasTilt='{2}'", ID, value, this.hasTilt));
		// Tilt requests are ignored when the device has no tilt.
		if (hasTilt) Owner.set(this, "windowcoverings_tilt_up_set", Math.Round(Math.Min(1, Math.Max(0, value)), 3));
	}
}

/// <summary>
/// Helpers shared by the Homey devices.
/// </summary>
public static class HomeyDevice
{
	/// <summary>
	/// Sets the base identity from the state. Callers may override ID and Name afterwards, as
	/// HomeyAlarm does.
	/// </summary>
	public static void establish(SOLNOTECBaseDevice device, SOLNOTECHomey owner, HomeyState state)
	{
		device.ID = state.Id;
		device.Name = state.Name;
		device.Address = owner.Address;
		device.Manufacturer = "Homey B.V.";
		// The model string is the labelled device class.
		device.Model = label(state.Class);
		device.hasPolling = false;
	}

	/// <summary>
	/// A relay on a sub-capability ("capability.sub") gets the sub name
	/// appended; the side devices for events and security get a suffix.
	/// </summary>
	public static string nameOf(SOLNOTECBaseDevice device, HomeyState state)
	{
		var relay = device as HomeyRelay;
		// pos stays -1 for non-relays and for capabilities without a dot. A dot at index 0 also
		// gets no suffix, because of the pos > 0 test.
		var pos = relay?.Capability == null ? -1 : relay.Capability.IndexOf('.');
		// For example, a relay on "onoff.output2" of a device named "Kitchen" becomes "Kitchen
		// Output2".
		if (pos > 0) return state.Name + " " + label(relay.Capability.Substring(pos + 1));
		// Checked only after the relay case, so a sub-capability relay name takes precedence.
		if ((device as HomeyReadings)?.isBeside == true) return state.Name + " Events";
		if ((device as HomeyAlarm)?.isBeside == true) return state.Name + " Security";
		return state.Name;
	}

	public static void available(SOLNOTECBaseDevice device, SOLNOTECHomey owner, HomeyState state)
	{
		// A device shows as available only when both the owner is online and the device reports
		// itself available.
		device.isAvailable = owner.isOnline && state.Available;
	}

	public static string label(string value)
	{
		if (string.IsNullOrEmpty(value)) return string.Empty;
		// Underscores and hyphens become spaces, and the text is lowercased and then title-cased:
		// "homealarm_state" gives "Homealarm State". Null or empty input gives an empty string.
		return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Replace('_', ' ').Replace('-', ' ').ToLowerInvariant());
	}
}

/// <summary>
/// Fan device: capabilities "onoff" and/or "fan_speed" (0..1), the speed
/// divided into Steps levels.
/// </summary>
public class HomeyFan : SOLNOTECFanDevice, IHomeyDevice
{
	public HomeyFan(SOLNOTECHomey owner, HomeyState state)
	{
		Owner = owner; State = state; hasTransition = false;
		HomeyDevice.establish(this, owner, state);
		// homeSteps is read as the fraction per step, and Steps is its reciprocal rounded and
		// clamped to 1..100. So 0.25 gives 4, 0.3 gives 3 and 0.001 gives 100. A missing or
		// non-positive value gives 3.
		double? steps = state.getDouble("fan_speed", "homeSteps");
		Steps = steps != null && steps > 0 ? (int)Math.Min(100, Math.Max(1, Math.Round(1 / (double)steps))) : 3;
		hasSetSpeed = state.has("fan_speed");
		// Without fan_speed the range is 1..1, so the fan can only be switched on or off.
		speed = new SOLNOTECRange { min = 1, max = hasSetSpeed ? Steps : 1, step = 1 };
		hasDirection = false;
		hasPresets = false; presets = new List<string>();
		update(); isInitialized = true;
	}

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }
	public int Steps { get; private set; }

	public override string ToString()
	{
		return string.Format("Fan[{0}] '{1}' on={2} speed={3}/{4} live={5}", ID, Name, isOn, speed.value, speed.max, isAvailable);
	}

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyFan: update " + ID);
		try
		{
			HomeyDevice.available(this, Owner, State);
			var fraction = State.getDouble("fan_speed", "value");
			// onoff wins when present. Otherwise any positive speed means on.
			isOn = State.getBool("onoff") ?? (fraction != null && fraction > 0);
			// The move state mirrors isOn, matching setClose starting the fan and setOpen stopping
			// it.
			state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
			// The fraction times Steps is rounded and clamped to 1..Steps. With 3 steps, 0.5 gives
			// 1.5, which rounds to 2, and 0.1 gives 0, which is raised to 1. A fan that is on
			// without a speed reading keeps its previous value.
			if (fraction != null && fraction > 0) speed.value = Math.Max(1, Math.Min(Steps, (long)Math.Round((double)fraction * Steps)));
			else if (!isOn) speed.value = 0;
		}
		catch (Exception ex) { onException?.Invoke("[Homey]HomeyFan: update " + ID, ex); }
	}

	public override void setClose()
	{
		onConsole?.Invoke("[Homey]HomeyFan: setClose " + ID);
		// Without onoff, the fan is started by speed, using the last level or at least 1.
		if (State.has("onoff")) Owner.set(this, "onoff", true);
		else setFanSpeed((long)Math.Max(1, speed.value));
	}

	public override void setOpen()
	{
		onConsole?.Invoke("[Homey]HomeyFan: setOpen " + ID);
		if (State.has("onoff")) Owner.set(this, "onoff", false);
		else Owner.set(this, "fan_speed", 0);
	}

	public override void setFanSpeed(long value)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyFan: setFanSpeed '{0}' value='{1}'", ID, value));
		// Zero or negative turns the fan off. Without a speed capability, any positive value just
		// turns it on.
		if (value <= 0) { setOpen(); return; }
		if (!hasSetSpeed) { setClose(); return; }
		long n = Math.Min(value, Steps);
		// The level becomes a fraction rounded to three places: 2 of 3 steps gives 0.667. Values
		// above Steps are capped.
		Owner.set(this, "fan_speed", Math.Round((double)n / Steps, 3));
		// onoff is sent only when the last update saw the fan off.
		if (State.has("onoff") && !isOn) Owner.set(this, "onoff", true);
	}
}

/// <summary>
/// Light device: capabilities "dim" (0..1), optional "light_hue"
/// (0..1), "light_saturation" (0..1) and temperature "light_temperature"
/// (0..1, scaled 6500K..2000K).
/// </summary>
public class HomeyLight : SOLNOTECLightDevice, IHomeyDevice
{
	/// <summary>
	/// Kelvin bounds for light_temperature: a value of 0 maps to 6500 and 1 maps to 2000.
	/// </summary>
	public const int defaultWarm = 2000, defaultCool = 6500;

	public HomeyLight(SOLNOTECHomey owner, HomeyState state)
	{
		Owner = owner; State = state;
		HomeyDevice.establish(this, owner, state);
		TTunitMs = 1;
		isDimmable = state.has("dim");
		isCCT = state.has("light_temperature");
		// Colour needs both hue and saturation, and a light without colour starts in cct mode.
		isColor = state.has("light_hue") && state.has("light_saturation");
		hasIntRamp = false; hasCCTRamp = false;
		cct = new SOLNOTECRange { min = defaultWarm, max = defaultCool };
		if (!isColor) Mode = SOLNOTECLightMode.cct;
		update(); isInitialized = true;
	}

	/// <summary>
	/// Remembers the last positive dim level, so a light turned on while dim reads 0 or is missing
	/// reports that level instead of 0.
	/// </summary>
	private double onLevel = 1;

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }

	public override string ToString()
	{
		return string.Format("Light[{0}] '{1}' cat={2} on={3} I={4:0.###} H={5:0.###} S={6:0.###} T={7} mode={8} live={9}", ID, Name, LightCategory, isOn, I, H, S, T, Mode, isAvailable);
	}

	public static bool isLight(HomeyState s) { return s.isClass("light") || s.has("dim") || s.has("light_hue") || s.has("light_temperature"); }

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyLight: update " + ID);
		try
		{
			HomeyDevice.available(this, Owner, State);
			var dim = State.getDouble("dim", "value");
			// onoff wins when present. Otherwise a positive dim means on.
			isOn = State.getBool("onoff") ?? (dim != null && dim > 0);
			// A non-dimmable light that is on reports full level.
			if (dim != null && dim > 0) onLevel = Math.Min(1, (double)dim);
			else if (isOn && !isDimmable) onLevel = 1;
			I = isOn ? onLevel : 0;
			var rt = State.getDouble("light_temperature", "value");
			var h = State.getDouble("light_hue", "value");
			var s = State.getDouble("light_saturation", "value");
			var mode = State.getString("light_mode");
			// HSV is chosen unless light_mode is "temperature", and on a light that also has
			// temperature only when light_mode is "color". So a colour and CCT light with no
			// light_mode shows temperature.
			bool hsvMode = mode != "temperature" && (!isCCT || mode == "color");
			// The temperature maps inversely: a reading of 0.5 gives 6500 - 0.5 × 4500 = 4250 K.
			// When neither branch applies, H, S, T and Mode stay unchanged.
			if (isColor && hsvMode && h != null && s != null) { H = (double)h; S = (double)s; Mode = SOLNOTECLightMode.hsv; }
			else if (isCCT && rt != null) { T = (int)Math.Round(defaultCool - (double)rt * (defaultCool - defaultWarm)); Mode = SOLNOTECLightMode.cct; }
		}
		catch (Exception ex) { onException?.Invoke("[Homey]HomeyLight: update " + ID, ex); }
	}

	/// <summary>
	/// A non-positive transition time is sent as 0.
	/// </summary>
	private int tt() { return TT > 0 ? (int)TT : 0; }

	public override void setOn() { onConsole?.Invoke("[Homey]HomeyLight: setOn " + ID); Owner.set(this, "onoff", true, tt()); }

	public override void setOff() { onConsole?.Invoke("[Homey]HomeyLight: setOff " + ID); Owner.set(this, "onoff", false, tt()); }

	public override void setI()
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyLight: setI '{0}' I='{1}'", ID, I));
		// Zero or below switches off, a non-dimmable light just switches on, and otherwise the
		// level is capped at 1 and rounded to three places.
		if (I <= 0) { setOff(); return; }
		if (!isDimmable) { setOn(); return; }
		Owner.set(this, "dim", Math.Round(Math.Min(1, I), 3), tt());
	}

	public override void setT()
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyLight: setT '{0}' T='{1}'", ID, T));
		if (!isCCT) return;
		// light_mode is switched to "temperature" before the value is written, but only when the
		// device has that capability.
		if (State.has("light_mode")) Owner.set(this, "light_mode", "temperature");
		Owner.set(this, "light_temperature", temperatureFraction(), tt());
	}

	public override void setTV()
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyLight: setTV '{0}' T='{1}' I='{2}'", ID, T, I));
		// Without temperature support only the level is applied. Temperature is written before the
		// level.
		if (!isCCT) { setI(); return; }
		if (I <= 0) { setOff(); return; }
		setT(); setI();
	}

	public override void setH() { onConsole?.Invoke("[Homey]HomeyLight: setH " + ID); setHSV(false); }
	public override void setS() { onConsole?.Invoke("[Homey]HomeyLight: setS " + ID); setHSV(false); }
	public override void setHSV() { onConsole?.Invoke("[Homey]HomeyLight: setHSV " + ID); setHSV(true); }
	/// <summary>
	/// Ignored on lights without colour. Otherwise the RGB values go through RGBtoHSV and are sent
	/// as HSV including level.
	/// </summary>
	public override void setRGB() { onConsole?.Invoke(string.Format("[Homey]HomeyLight: setRGB '{0}' R='{1}' G='{2}' B='{3}'", ID, R, G, B)); if (!isColor) return; RGBtoHSV(this); setHSV(true); }

	private void setHSV(bool withLevel)
	{
		onConsole?.Invoke(string.Format("[Homey]HomeyLight: setHSV '{0}' H='{1}' S='{2}' I='{3}' withLevel={4}", ID, H, S, I, withLevel));
		if (!isColor) return;
		if (State.has("light_mode")) Owner.set(this, "light_mode", "color");
		Owner.set(this, "light_hue", Math.Round(Math.Min(1, Math.Max(0, H)), 3), tt());
		Owner.set(this, "light_saturation", Math.Round(Math.Min(1, Math.Max(0, S)), 3), tt());
		if (withLevel && I > 0) setI();
	}

	private double temperatureFraction()
	{
		// The inverse of update's mapping, with T first clamped to the cct range: 4250 gives (6500
		// - 4250) / 4500 = 0.5, and 1500 is raised to 2000, giving 1.
		double k = Math.Min(Math.Max(T, cct.min), cct.max);
		return Math.Round((defaultCool - k) / (defaultCool - defaultWarm), 3);
	}
}

/// <summary>
/// Lock device: one boolean capability, true locks.
/// </summary>
public class HomeyLock : SOLNOTECLockDevice, IHomeyDevice
{
	public HomeyLock(SOLNOTECHomey owner, HomeyState state)
	{
		Owner = owner; State = state;
		hasTransition = false;
		HomeyDevice.establish(this, owner, state);
		update(); isInitialized = true;
	}

	public string DeviceId { get { return State.Id; } }
	public SOLNOTECHomey Owner { get; private set; }
	public HomeyState State { get; private set; }
	public SOLNOTECBaseDevice Device { get { return this; } }

	public override string ToString()
	{
		return string.Format("Lock[{0}] '{1}' locked={2} live={3}", ID, Name, isOn, isAvailable);
	}

	public void update()
	{
		onConsole?.Invoke("[Homey]HomeyLock: update " + ID);
		try
		{
			HomeyDevice.available(this, Owner, State);
			// Lock state comes from checkmark_circled, where true means locked.
			var locked = State.getBool("checkmark_circled");
            // A null reading leaves isOn and the move state as they were, although availability
            // has already been refreshed.
            if (locked == null) return;
			isOn = locked == true;
			state = locked == true ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
		}
		catch (Exception ex) { onException?.Invoke("[Homey]HomeyLock: update " + ID, ex); }
	}

	public override void setLock()
	{
		onConsole?.Invoke("[Homey]HomeyLock: setLock " + ID);
		Owner.set(this, "checkmark_circled", true);
	}

	public override void setUnlock()
	{
		onConsole?.Invoke("[Homey]HomeyLock: setUnlock " + ID);
		Owner.set(this, "checkmark_circled", false);
	}

	/// <summary>
	/// Close and open are treated as lock and unlock, matching update reporting locked as closed.
	/// </summary>
	public override void setClose() { setLock(); }
	public override void setOpen() { setUnlock(); }
}
}
