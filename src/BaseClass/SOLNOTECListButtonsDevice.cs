/*
 * A device whose constructor creates only the list-buttons block, leaving the others null.
 */
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECListButtonsDevice() => Capabilities.listButtons = new SOLNOTECListButtons();
    }
}
