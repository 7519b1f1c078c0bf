using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.UI;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Shows a list-buttons device in the host's UI as a list of buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : SOLNOTECBaseObject
    {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        protected CPLLCSDKExtensionUIButtonList _list;                                    // the UI list shown

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);                                                // owner and device are set first: the list is built from them
        }

        /// <summary>
        /// Builds the list of number buttons named item. Derived classes build other kinds.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) =>
            new CPLLCSDKExtensionUIButtonList(fuj(), fuk().coverType, 0, item, number);

        protected SOLNOTECListButtonsDevice cfw() => _device;                             // the device shown

        protected ICPLLCOwner fuj() => _owner;                                            // the owner it is shown for

        protected SOLNOTECListButtons fuk() => _device.Capabilities.listButtons;         // the device's list-buttons block
    }
}
