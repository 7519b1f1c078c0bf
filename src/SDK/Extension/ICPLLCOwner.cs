namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The host-side owner that an SDK device is made for. The host hands it in.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
