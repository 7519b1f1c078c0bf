/*
 * A part device whose constructor creates only the pool-part block, with no values.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPoolPartDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolPartDevice() => Capabilities.poolPart = new SOLNOTECPoolPart();
    }
}
