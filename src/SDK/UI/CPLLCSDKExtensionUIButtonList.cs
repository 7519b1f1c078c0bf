using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.UI
{
    /// <summary>
    /// The UI list of number buttons named item, for one owner.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int id, string item, int number)
        {
            Owner = owner;
            CoverType = coverType;
            Id = id;
            Item = item;
            Number = number;
        }

        public ICPLLCOwner Owner { get; }
        public string CoverType { get; }
        public int Id { get; }
        public string Item { get; }
        public int Number { get; }
    }
}
