/*
 * The markers that come before the version in the control system's "version" reply: a processor's
 * reads "CP4 Cntrl Eng [v2.8000.00020 (Jan 10 2024), #00000000]", and a device's "Device Eng [v...".
 */
namespace SOLNOTEC.Support
{
    public static class SOLNOTECVersions
    {
        public const string cController = "Cntrl Eng [";
        public const string cDevice = "Device Eng [";
    }
}
