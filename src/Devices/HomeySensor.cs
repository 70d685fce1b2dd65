/*
 * Turns an alarm, contact or motion capability into a read-only relay with display texts for its
 * two states. The constructor picks the first matching row of Kinds, passes its capability to
 * HomeyRelay and keeps the row's texts. update adds battery level on top of the relay update, but
 * only when no separate readings device would carry it.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.Devices.HomeyState;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Base contact/smoke/presence detector.
    /// 
    /// Readings are captured in ":readings"-device only.
    /// </summary>
    public class HomeySensor : HomeyRelay
    {
        /// <summary>
        /// Each row holds a capability key, the text for on and the text for off. Earlier rows win
        /// when a state has several of these capabilities, and null texts mean no text is given.
        /// </summary>
        public static readonly string[][] Kinds =
        {
            new[] {opHomeyCapAlarmWindowDoor, opClosed, opOpen},
            new[] {opHomeyCapAlarmGeneric, opNotDetected, opDetected},
            new[] {opHomeyCapAlarmVibrationWindowDoor, null, null},
            new[] {opHomeyCapAlarmSmoke, null, null},
            new[] {opHomeyCapAlarmWater, null, null},
            new[] {opHomeyCapAlarmLightIntensity4, null, null},
            new[] {opHomeyCapAlarmLightIntensity3, null, null},
            new[] {opHomeyCapAlarmLightIntensity2, null, null},
            new[] {opHomeyCapAlarmLightIntensity1, null, null},
            new[] {opHomeyCapAlarmOccupancyWindowWipers, null, null},
            new[] {opHomeyCapMotion, opNoMotion, opMotion},
            new[] {opHomeyCapAlarmTamper, null, null}
        };

        private string textOn;
        private string textOff;

        /// <summary>
        /// Requires a state with one of the Kinds capabilities; otherwise kindOf returns null and
        /// indexing its result throws.
        /// </summary>
        public HomeySensor(SOLNOTECHomey owner, HomeyState state) : base(owner, state, kindOf(state)[0])
        {
            // Forces read-only after the base constructor, whatever the setable flag says.
            isReadOnly = true;
            var kind = kindOf(state);

            setTextOn(kind[1]);
            setTextOff(kind[2]);
            // Battery level is kept here only when the state has no readings, so it is not
            // reported by both devices.
            hasBatteryLevel = state.has(opHomeyMeasBatteryLevel) && !HomeyReadings.hasReadings(state);

            // Runs update again now that hasBatteryLevel is known; the call made from the base
            // constructor ran before this flag was set.
            update();
        }
        
        public string TextOn => textOn;
        private void setTextOn(string b)
        {
            textOn = b;
        }


        public string TextOff => textOff;
        private void setTextOff(string b)
        {
            textOff = b;
        }

        /// <summary>
        /// Gets the detection device kind.
        /// </summary>
        public static string[] kindOf(HomeyState state)
        {
            return Kinds.FirstOrDefault(f => state.has(f[0]));
        }

        /// <summary>
        /// Updates state.
        /// </summary>
        public override void update()
        {
            onConsole?.Invoke($"{ID} base.update() hasBatteryLevel={hasBatteryLevel}");
            base.update();

            if (!hasBatteryLevel)
            {
                return;
            }

            // Battery powered sensors may have values for alarm and battery level
            try
            {
                double? b = State.getDouble(opHomeyMeasBatteryLevel, opHomeyValue);
                if (b != null)
                {
                    // Uses the same rounding and 0–100 clamp as the readings device, e.g. 100.4
                    // gives 100.
                    batteryLevel = (long) Math.Max(0, Math.Min(100, Math.Round(b.Value)));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(opHomeySensorUpdateFailed + ID, e);
            }
        }
    } /* class HomeySensor */
} /* namespace SOLNOTEC.Devices */
