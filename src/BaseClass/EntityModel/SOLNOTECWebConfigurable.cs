/*
 * Stores a flag and an address that are set independently, with nothing tying them together, so
 * hasUrl can be true while url is still empty.
 */
using Crestron.SimplSharpPro.SOLNOTEC.Utility;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {       
        bool _hasUrl = true;       
        public bool hasUrl
        {
            get
            {
                return _hasUrl;
            }
            set
            {                
                _hasUrl = value;              
            }
        }
        /// <summary>
        /// Starts as an empty string, so url never returns null until a caller sets it to null.
        /// </summary>
        string _url = string.Empty;
        public string url
        {
            get
            {
                return _url;
            }
            set
            {                
                _url = value;                
            }
        }
    }
}
