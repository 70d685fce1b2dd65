/*
 * Adapts a Homey thermostat's capability state to the base HVAC device model. The constructor
 * reads the target_temperature limits into identical heat, cool and auto ranges, builds the mode
 * map with reload, then mirrors current state with update before marking the device initialized.
 * update copies mode, temperatures and humidity from State into inherited fields, and the command
 * methods send user choices back through Owner.set. Devices with onoff but no operation_mode are
 * handled as on/off only, both when reading and when sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;
namespace SOLNOTEC.Devices
{
	public class HomeyThermostat
	: CPLLCHVACDevice
	, IHomeyDevice
	{
		private SOLNOTECHomey _owner;
		private HomeyState _state;

		public HomeyThermostat(SOLNOTECHomey owner, HomeyState state)
		{
			Owner = owner;
			State = state;
			HomeyDevice.establish(this, owner, state);
			isCentigrade = true;
			useSingleSetPoint = true;
			hasThermostat = true;
			hasSync = false;

			// Missing limits fall back to a 5 to 35 range in 0.5 steps.
			double min = state.getDouble(
				"target_temperature",
				"min"
				).GetValueOrDefault(5);
			double max = state.getDouble(
				"target_temperature",
				"max"
				).GetValueOrDefault(35);
			double step = state.getDouble(
				"target_temperature",
				"step"
				).GetValueOrDefault(0.5);
			// An empty or inverted range is widened, so min 20 and max 20 becomes 20 to 50.
			if(max <= min) { max = min + 30; }
			if(step <= 0) { step = 0.5; }

			heat
				= new SOLNOTECRange() { min = min, max = max, step = step };
			cool
				= new SOLNOTECRange() { min = min, max = max, step = step };
			auto
				= new SOLNOTECRange() { min = min, max = max, step = step };

			reload();

			update();
			isInitialized = true;
		}
		public string DeviceId { get { return State.Id; } }
		public SOLNOTECHomey Owner { get {	return _owner; } private set { _owner = value; } }
		public HomeyState State { get { return _state; } private set { _state = value; } }
		public SOLNOTECBaseDevice Device { get { return this; } }

		private bool isLegacyOnOff()
		{
			return
				!State.has("operation_mode")
				&& State.has("onoff");
		}
		public override string ToString()
		{
			return string.Format(
				"Homey({0}, {1}, {2}, {3}, {4}, {5})",
				ID, Name,
				currentMode,
				currentTemp,
				auto.value,
				isAvailable
			);
		}
		private void reload()
		{
			onConsole?.Invoke("ONCONSOLE HomeyThermostat.Load " + ID);
			// modes maps a display label to the Homey value; fanModes stays empty.
			modes = new Dictionary<string, string>();
			fanModes = new Dictionary<string, string>();
			if(isLegacyOnOff())
			{
				modes["Off"] = "off";
				modes["Auto"] = "auto";
				return;
			}

			foreach(var pair in State.getValues("operation_mode"))
			{
				switch(pair.Key)
				{
				// Standard values get fixed labels and skip the label lookup below.
				case "off": modes["Off"] = pair.Key; continue;
				case "auto": modes["Auto"] = pair.Key; continue;
				case "cool": modes["Cool"] = pair.Key; continue;
				case "heat": modes["Heat"] = pair.Key; continue;
				}
				// Other values use their given title, or a label made from the key; if two share a
				// label the first one kept wins.
				var friendly = (pair.Value != string.Empty) ? pair.Value : HomeyDevice.label(pair.Key);
				if(!modes.ContainsKey(friendly))
				{
					modes[friendly] = pair.Key;
				}
			}
		}
		static private string friendlyMode(Dictionary<string,string> modes, string key)
		{
			if(string.IsNullOrEmpty(key))
			{
				return string.Empty;
			}
			// A missing value yields a default pair whose Key is null, so the lookup falls back to
			// a label made from the key.
			return modes.FirstOrDefault(x => x.Value == key).Key ?? HomeyDevice.label(key);
		}
		public void update()
		{
			onConsole?.Invoke("ONCONSOLE HomeyThermostat.Update " + ID);
			try
			{
				HomeyDevice.available(this, Owner, State);

				// A null onoff counts as on, since only an explicit false gives "off". With no
				// operation_mode, "auto" is assumed only when no modes exist; otherwise the empty
				// string leaves currentMode empty.
				var state
					= isLegacyOnOff()
					? ((State.getBool("onoff") == false) ? "off"
						: "auto")
					: (State.getString("operation_mode") ?? ((modes.Count == 0) ? "auto" : string.Empty));
				isOn = (state != "off");
				currentMode = friendlyMode(modes, state);
				var temp = State.getDouble(
					"measure_temperature",
					"value"
				);
				hasCurrentTemp = temp.HasValue;
				if(temp.HasValue)
				{
					currentTemp = temp.Value;
				}
				var hum = State.getDouble(
					"measure_humidity",
					"value"
				);
				hasHumidity = hum.HasValue;
				if(hum.HasValue)
				{
					humidity = hum.Value;
				}
				var sel = State.getDouble(
					"target_temperature",
					"value"
				);
				// The one target value is mirrored into all three ranges, matching the single set
				// point.
				if(sel.HasValue)
				{
					auto.value = sel.Value;
					heat.value = sel.Value;
					cool.value = sel.Value;
				}
			}
			catch(Exception ex)
			{
				// Errors are reported, not rethrown, so fields set before the failure keep their
				// new values.
				onException?.Invoke("ONCONSOLE HomeyThermostat.Update " + ID, ex);
			}
		}
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke("HomeyThermostat #" + ID + " Command mode=" + mode + "");
			string sendMode;
			// mode is a display label; unknown or null labels send nothing.
			if(!modes.TryGetValue(mode ?? string.Empty, out sendMode))
			{
				return;
			}
			if(isLegacyOnOff())
			{
				// On legacy devices any mode but off switches the device on.
				Owner.set(this, "onoff", sendMode != "off");
				return;
			}
			Owner.set(this, "operation_mode", sendMode);
		}
		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke($"HomeyThermostat<{ID}> setHeatTemp {temp}");
			// Heat and cool share the one set point, so both route here.
			setAutoTemp(temp);
		}
		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke($"HomeyThermostat<{ID}> setCoolTemp {temp}");
			setAutoTemp(temp);
		}
		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke($"HomeyThermostat<{ID}> setAutoTemp {temp}");
			// The value is clamped to the auto range, e.g. 40 with limits 5 to 35 sends 35, and
			// all three ranges are updated locally before sending.
			var setTemp = Math.Min(auto.max, Math.Max(auto.min, temp));
			this.auto.value = setTemp;
			this.heat.value = setTemp;
			this.cool.value = setTemp;
			Owner.set(this, "target_temperature", setTemp);

		}
	}
}
