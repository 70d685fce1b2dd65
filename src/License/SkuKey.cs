/*
 * One licence entry read back from its file name by SOLNOTECLicenseFiles.parse.
 */
namespace SOLNOTEC.License
{
    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        /// <summary>True when the name had the parts of an entry (2 to 5).</summary>
        public bool isEntry;
    }
}
