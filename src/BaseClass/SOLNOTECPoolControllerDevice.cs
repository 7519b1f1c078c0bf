/*
 * A controller device. Its constructor creates the pool-controller block with empty pool and part
 * lists, and the class adds address and firmware fields.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolControllerDevice() => Capabilities.poolController = new SOLNOTECPoolController();

        public string Address { get; set; }                                               // the controller's IP address
        public string FirmwareVersion { get; set; }
    }
}
