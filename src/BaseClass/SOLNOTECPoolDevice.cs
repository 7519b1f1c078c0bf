/*
 * A body-of-water device whose constructor creates only the pool block.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolDevice() => Capabilities.pool = new SOLNOTECPool();
    }
}
