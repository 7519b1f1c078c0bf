/*
 * Makes a button-list device build an interlock list as its list, and passes reads of that list's
 * current value and mode changes through to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.UI;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item,
            int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"[{cfw().Name}]:ADDING NEW LIST INTERLOCK FOR ITEM:{item}, AND NUM: {number}");
            return new CPLLCSDKExtensionUIListInterlock(fuj(), fuk().coverType, 100, item,
                number);
        }

        /// <summary>
        /// Yields an empty string when the list is not an interlock list or its current value is
        /// null.
        /// </summary>
        public string Current
            => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// The request is logged first, and the mode change is silently skipped if the list is not
        /// an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock:" + cfw().Name + ":setMode to " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
