/*
 * Holds the cover type that a button list for this device is built with.
 */
using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("listButtons")]
    public class SOLNOTECListButtons
    {
        public string coverType { get; set; }
    }
}
