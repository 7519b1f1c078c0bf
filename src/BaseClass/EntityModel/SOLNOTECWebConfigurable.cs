using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{    
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        /// <summary>
        /// Defaults to false while url starts empty, so a new instance claims no URL before one is
        /// assigned.
        /// </summary>
        private bool hasUrlprop = false;
        private string urlprop = string.Empty;

        public SOLNOTECWebConfigurable() { }
        
        public bool hasUrl { get { return hasUrlprop; } set { hasUrlprop = value; } }
        
        /// <summary>
        /// Setter stores any value, including null.
        /// </summary>
        public string url { get { return urlprop; } set { urlprop = value; } }
    }
}
