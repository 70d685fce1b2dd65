/*
 * Builds a read-only sensor device from the measurement capabilities of a hub device, optionally
 * tied to one alarm capability. The constructor records which measurements exist and runs update
 * once. The static helpers hasReadings and alarmOf let callers decide whether to create such a
 * device for a state and which alarm it carries. Each update re-reads every present measurement
 * from the shared HomeyState, rounding and clamping the integer ones, and turns the alarm
 * capability into isOn. sameAs compares two instances by alarm, beside flag and the set of present
 * measurements, which tells whether a rebuilt device describes the same information.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.Devices.HomeyState;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The readings of a sensor: SOLNOTECSensorDevice (including aggregated alarms).
    /// 
    /// Caterogies: Alarms exclusively, absent / contact / vibration,
    /// and otherwise readings with and without alarms..
    /// </summary>
    public class HomeyReadings : SOLNOTECSensorDevice, IHomeyDevice
    {
        public const string cId = ":readings";
        public const string cName = " Readings";

        private SOLNOTECHomey homey;
        private HomeyState homeyState;
        private bool beside;

        private string alarmCapability;

        /// <summary>
        /// Readings device. An Alarm may have readings, too, just by intention or capable of aggregating several individual alarms.
        /// </summary>
        /// <param name="owner">Owning Hub.</param>
        /// <param name="state">State.</param>
        /// <param name="beside">Readings that are subject of an Alarm are shown by default.</param>
        /// <param name="alarm">null or a capability denoting an alarm.</param>
        public HomeyReadings(SOLNOTECHomey owner, HomeyState state, bool beside = false, string alarm = null)
        {
            setOwner(owner);
            setState(state);
            isReadOnly = true;
            hasTransition = false;

            HomeyDevice.establish(this, owner, state); // onConsole, onException, init: ID, Room, Owner etc.
            setAlarm(alarm);
            // Overrides the ID set by establish. A plain readings device gets the suffix, while an
            // alarm-bound instance keeps the bare state id, so the two never share an ID.
            ID = alarm == null ? state.Id + opReadingsIdSuffix : state.Id;
            setBeside(beside);
            Name = HomeyDevice.nameOf(this, state);

            // Capability flags are fixed here, at construction; update fills in values only for
            // capabilities that are present in the state at that time.
            hasTemperature = state.has(opHomeyMeasTemperature);
            hasHumidity = state.has(opHomeyMeasHumidity);
            hasLightLevel = state.has(opHomeyMeasLightLevel);
            hasPressure = state.has(opHomeyMeasPressure);
            airQuality.hasCarbonDioxide = state.has(opHomeyMeasCO2);
            airQuality.hasCarbonMonoxide = state.has(opHomeyMeasCO);
            airQuality.hasPm2p5 = state.has(opHomeyMeasPM25);
            powerMeter.hasPower = state.has(opHomeyMeasPower);
            powerMeter.hasEnergy = state.has(opHomeyMeasEnergy);
            powerMeter.hasVoltage = state.has(opHomeyVarVoltage);
            powerMeter.hasAmperage = state.has(opHomeyVarAmperage);
            hasBatteryLevel = state.has(opHomeyMeasBatteryLevel); // See below, Some have batterylevel and a reading at the same time.
            pressureUnits = opHomeyVarPa;
            update();
            isInitialized = true;
        }


        /// <summary>
        /// The first column is the hub capability key, and it is the only column that hasReadings,
        /// key and has read. The row order also sets the order of the string built by key().
        /// </summary>
        public static readonly string[][] Readings = {
            new[] {opHomeyMeasTemperature, opTemperature},
            new[] {opHomeyMeasHumidity, opHumidity},
            new[] {opHomeyMeasLightLevel, opLightLevel},
            new[] {opHomeyMeasPressure, opPressure},
            new[] {opHomeyMeasCO2, opCarbonDioxide},
            new[] {opHomeyMeasCO, opCarbonMonoxide},
            new[] {opHomeyMeasPM25, opPm2p5},
            new[] {opHomeyMeasPower, opPower},
            new[] {opHomeyMeasEnergy, opEnergy},
            new[] {opHomeyVarVoltage, opVoltage},
            new[] {opHomeyVarAmperage, opAmperage},
            new[] {opHomeyMeasBatteryLevel, opBatteryLevel}
        };

        public string DeviceId { get { return State.Id; } }

        public SOLNOTECHomey Owner => homey;
        private void setOwner(SOLNOTECHomey b)
        {
            homey = b;
        }

        public HomeyState State => homeyState;
        private void setState(HomeyState b)
        {
            homeyState = b;
        }

        public SOLNOTECBaseDevice Device => this;

        /// <summary>
        /// False for alarms by Homey capability convention, true for readings other than alarms.
        /// </summary>
        public bool isBeside => beside;
        private void setBeside(bool b)
        {
            beside = b;
        }

        /// <summary>
        /// The capability defining the alarm captured by this instance:
        /// null, "alarm_..."
        /// </summary>
        public string Alarm => alarmCapability;
        private void setAlarm(string b)
        {
            alarmCapability = b;
        }

        public override string ToString()
        {
            return
                $"readings {ID} {Name} temperature={(hasTemperature ? $"{temperature}" : opNotAvailable)} humidity={(hasHumidity ? $"{humidity}" : opNotAvailable)} lightLevel={(hasLightLevel ? $"{lightLevel}" : opNotAvailable)} power={(powerMeter.hasPower ? $"{powerMeter.power}" : opNotAvailable)} battery={(hasBatteryLevel ? $"{batteryLevel}" : opNotAvailable)} available={isAvailable}";
        }

        /// <summary>
        /// Determines whether this instance has any measuring capabilities.
        /// </summary>
        public static bool hasReadings(HomeyState s)
        {
            // An exclusion capability vetoes readings entirely. Otherwise any single listed
            // measurement is enough, so a device whose only measurement is battery level still
            // counts as having readings.
            return !s.has(opHomeyCapExcludeReadings) && Readings.Any(r => s.has(r[0]));
        }

        /// <summary>
        /// Gets the Alarm capability.
        /// </summary>
        /// <param name="s">The State of the device</param>
        /// <returns>The capability key of the alarm.</returns>
        public static string alarmOf(HomeyState s)
        {
            // The order sets priority: a state with both the window/door and the generic alarm
            // capabilities yields the window/door key. The result is null when none is present.
            string[] alarmKeys =
            {
                opHomeyCapAlarmWindowDoor,
                opHomeyCapAlarmVibrationWindowDoor,
                opHomeyCapAlarmGeneric
            };

            return alarmKeys.FirstOrDefault(s.has);
        }

        public void update()
        {
            onConsole?.Invoke(opHomeyReadingsUpdate + ID);
            try
            {
                HomeyDevice.available(this, Owner, State);
                lastSeen = DateTime.Now;

                // A missing alarm capability or an unparseable value leaves isOn unchanged.
                bool? a = Alarm != null ? State.getBool(Alarm) : null;
                if (a != null)
                {
                    // For the window/door alarm, isOn is the inverse of the alarm value, so a true
                    // alarm gives isOn false; every other alarm copies its value directly.
                    isOn = Alarm == opHomeyCapAlarmWindowDoor ? !a.Value : a.Value; // 2021-12-25 Alarm Kontakt != Alarm.
                }

                double? v;

                // Each measurement is assigned only when measure returns a number. An absent or
                // non-numeric value therefore keeps the previous reading instead of resetting it.
                if ((v = measure(opHomeyMeasTemperature)) != null)
                {
                    temperature = v.Value;
                    isCelsius = true;
                }

                if ((v = measure(opHomeyMeasHumidity)) != null)
                {
                    // Rounded and clamped to 0–100: 104.6 rounds to 105 and becomes 100, and -2
                    // becomes 0. Math.Round rounds halves to even, so 50.5 becomes 50.
                    humidity = (long)Math.Max(0, Math.Min(100, Math.Round(v.Value)));
                }

                if ((v = measure(opHomeyMeasLightLevel)) != null)
                {
                    // Only a lower bound applies here: -3.7 rounds to -4 and is clamped to 0.
                    lightLevel = (long)Math.Max(0, Math.Round(v.Value));
                }

                if ((v = measure(opHomeyMeasPressure)) != null)
                {
                    // Pressure, power, energy, voltage and amperage are stored as read, with no
                    // rounding or clamping.
                    pressure = v.Value;
                }

                if ((v = measure(opHomeyMeasCO2)) != null)
                {
                    airQuality.carbonDioxide = (long)Math.Max(0, Math.Round(v.Value));
                }

                if ((v = measure(opHomeyMeasCO)) != null)
                {
                    airQuality.carbonMonoxide = (long)Math.Max(0, Math.Round(v.Value));
                }

                if ((v = measure(opHomeyMeasPM25)) != null)
                {
                    airQuality.pm2p5 = (long)Math.Max(0, Math.Round(v.Value));
                }

                if ((v = measure(opHomeyMeasPower)) != null)
                {
                    powerMeter.power = v.Value;
                }

                if ((v = measure(opHomeyMeasEnergy)) != null)
                {
                    powerMeter.energy = v.Value;
                }

                if ((v = measure(opHomeyVarVoltage)) != null)
                {
                    powerMeter.voltage = v.Value;
                }

                if ((v = measure(opHomeyVarAmperage)) != null)
                {
                    powerMeter.amperage = v.Value;
                }

                if ((v = measure(opHomeyMeasBatteryLevel)) != null)
                {
                    batteryLevel = (long)Math.Max(0, Math.Min(100, Math.Round(v.Value)));
                }
            }
            catch (Exception e)
            {
                // An exception aborts the rest of the pass, but readings assigned before it keep
                // their new values.
                onException?.Invoke(opHomeyReadingsUpdate + ID, e);
            }
        }

        /// <summary>
        /// Determines if this instance represents the same information as current.
        /// </summary>
        /// <param name="other">The other Readings devices.</param>
        public bool sameAs(HomeyReadings other)
        {
            onConsole?.Invoke(opHomeyReadingsSameAs + ID);
            // Two instances match when the alarm key, the beside flag and the list of present
            // measurement keys are equal; the measured values themselves are not compared.
            return
                other != null && Alarm == other.Alarm && isBeside == other.isBeside && key() == other.key();
        }

        /// <summary>
        /// Returns a string representing the readings of the device for comparison with another device.
        /// </summary>
        private string key()
        {
            onConsole?.Invoke(opHomeyReadingsKey + ID);
            // The keys are joined with opComma in Readings table order. A state with battery level
            // and temperature yields the temperature key first, whatever order the state lists its
            // capabilities in.
            return string.Join(opComma,
                Readings.Where(has).Select(r => r[0]));
        }

        private double? measure(string b)
        {
            onConsole?.Invoke(opHomeyReadingsMeasure + ID + opHomeyReadingsMeasureOf + b);
            // Reads the opHomeyValue attribute; an absent capability or a non-numeric value yields
            // null.
            return State.has(b) ? State.getDouble(b, opHomeyValue) : null;
        }

        /// <summary>
        /// Determines whether this instance has the specified measurement b.
        /// </summary>
        /// <param name="b">A Homey Measurement Capability.</param>
        private bool has(string[] b)
        {
            return State.has(b[0]);
        }
    
    }
    /* class HomeyReadings */
} /* namespace SOLNOTEC.Devices */
