using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.UI
{
    /// <summary>
    /// An interlocked list: one entry is current at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int id, string item, int number)
            : base(owner, coverType, id, item, number)
        {
        }

        public string Current { get; private set; }                                       // null before any mode is set

        public void setMode(string mode) => Current = mode;                               // mode becomes the one current entry
    }
}
