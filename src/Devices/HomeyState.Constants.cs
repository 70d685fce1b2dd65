/*
 * The hub's JSON and capability names, and the texts of the device models and their log lines.
 */
namespace SOLNOTEC.Devices
{
    public partial class HomeyState
    {
        // JSON
        public const string opHomeyDeviceId = "id";
        public const string opHomeyDeviceName = "name";
        public const string opHomeyClsClass = "class";
        public const string opHomeyClsVirtualClass = "virtualClass";
        public const string opHomeyDeviceZone = "zone";
        public const string opHomeyDeviceDriver = "driverId";
        public const string opHomeyCapAvailable = "available";
        public const string opHomeyDeviceCapabilities = "capabilities";
        public const string opHomeyDeviceValues = "capabilitiesObj";
        public const string opHomeyNameSeparator = ".";
        public const string opHomeyValue = "value";
        public const string opValues = "values";
        public const string opTitle = "title";
        public const string opEn = "en";
        public const string opSetable = "setable";
        public const string opTrue = "true";
        public const string opFalse = "false";

        // Readings
        public const string opHomeyMeasTemperature = "measure_temperature";
        public const string opHomeyMeasHumidity = "measure_humidity";
        public const string opHomeyMeasLightLevel = "measure_luminance";
        public const string opHomeyMeasPressure = "measure_pressure";
        public const string opHomeyMeasCO2 = "measure_co2";
        public const string opHomeyMeasCO = "measure_co";
        public const string opHomeyMeasPM25 = "measure_pm25";
        public const string opHomeyMeasPower = "measure_power";
        public const string opHomeyMeasEnergy = "meter_power";
        public const string opHomeyVarVoltage = "measure_voltage";
        public const string opHomeyVarAmperage = "measure_current";
        public const string opHomeyMeasBatteryLevel = "measure_battery";
        public const string opHomeyVarPa = "Pa";
        public const string opHomeyCapExcludeReadings = "target_temperature";
        public const string opTemperature = "temperature";
        public const string opHumidity = "humidity";
        public const string opLightLevel = "lightLevel";
        public const string opPressure = "pressure";
        public const string opCarbonDioxide = "carbonDioxide";
        public const string opCarbonMonoxide = "carbonMonoxide";
        public const string opPm2p5 = "pm2p5";
        public const string opPower = "power";
        public const string opEnergy = "energy";
        public const string opVoltage = "voltage";
        public const string opAmperage = "amperage";
        public const string opBatteryLevel = "batteryLevel";
        public const string opReadingsIdSuffix = ":readings";

        // Alarms
        public const string opHomeyCapAlarmWindowDoor = "alarm_contact";
        public const string opHomeyCapAlarmVibrationWindowDoor = "alarm_vibration";
        public const string opHomeyCapAlarmGeneric = "alarm_generic";
        public const string opHomeyCapAlarmSmoke = "alarm_smoke";
        public const string opHomeyCapAlarmWater = "alarm_water";
        public const string opHomeyCapMotion = "alarm_motion";
        public const string opHomeyCapAlarmTamper = "alarm_tamper";
        public const string opHomeyCapAlarmLightIntensity1 = "alarm_light_intensity1";
        public const string opHomeyCapAlarmLightIntensity2 = "alarm_light_intensity2";
        public const string opHomeyCapAlarmLightIntensity3 = "alarm_light_intensity3";
        public const string opHomeyCapAlarmLightIntensity4 = "alarm_light_intensity4";
        public const string opHomeyCapAlarmOccupancyWindowWipers = "alarm_occupancy_window_wipers";

        // Relay
        public const string opDeviceColon = ":";
        public const string opHomeyClsOther = "other";
        public const string opHomeyClsTap = "tap";
        public const string opHomeyClsValve = "valve";
        public const string opHomeyClsSensorContact = "sensor";

        // Media
        public const string opHomeyMediaCapPlay = "speaker_playing";
        public const string opHomeyMediaCapNext = "speaker_next";
        public const string opHomeyMediaCapPrevious = "speaker_prev";
        public const string opHomeyMediaCapTitle = "speaker_track";
        public const string opHomeyMediaCapArtist = "speaker_artist";
        public const string opHomeyMediaCapAlbum = "speaker_album";

        // Texts
        public const string opClosed = "Closed";
        public const string opOpen = "Open";
        public const string opDetected = "Detected";
        public const string opNotDetected = "Not detected";
        public const string opMotion = "Motion";
        public const string opNoMotion = "No motion";
        public const string opNotAvailable = "n/a";
        public const string opComma = ",";

        // Log lines
        public const string opHomeyReadingsUpdate = "[Homey]HomeyReadings: update ";
        public const string opHomeyReadingsSameAs = "[Homey]HomeyReadings: sameAs ";
        public const string opHomeyReadingsKey = "[Homey]HomeyReadings: key ";
        public const string opHomeyReadingsMeasure = "[Homey]HomeyReadings: measure ";
        public const string opHomeyReadingsMeasureOf = " of ";
        public const string opHomeySensorUpdateFailed = "[Homey]HomeySensor: update ";
        public const string opRelayUpdate = ": update ";
        public const string opHomeyMediaUpdate = "[Homey]HomeyMediaPlayer: update ";
        public const string opHomeyMediaSetPlay = "[Homey]HomeyMediaPlayer: setPlay ";
        public const string opHomeyMediaSetPause = "[Homey]HomeyMediaPlayer: setPause ";
        public const string opHomeyMediaSetNext = "[Homey]HomeyMediaPlayer: setNext ";
        public const string opHomeyMediaSetPrevious = "[Homey]HomeyMediaPlayer: setPrevious ";
    }
}
