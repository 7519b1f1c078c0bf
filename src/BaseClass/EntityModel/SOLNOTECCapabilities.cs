using Crestron.DeviceDrivers.EntityModel.EntityPropertyAttributes;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// The capability blocks of a device. A device sets its own block and leaves the others null.
    /// </summary>
    [SOLNOTECApi("capabilities")]
    public class SOLNOTECCapabilities
    {
        public SOLNOTECPoolController poolController { get; set; }
        public SOLNOTECPool pool { get; set; }
        public SOLNOTECPoolPart poolPart { get; set; }
        public SOLNOTECListButtons listButtons { get; set; }
    }
}
