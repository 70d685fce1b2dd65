/*
 * The settings of an SDK device: the style in which its lists are drawn.
 */
namespace SOLNOTEC.SDK.Device.Model
{
    public class CPLLCSDKDeviceSettings
    {
        public string coverType = string.Empty;
    }
}
