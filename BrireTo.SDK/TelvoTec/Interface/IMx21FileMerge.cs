namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Merges two Spartan files of an X21 meter (overall section version 8).
    /// </summary>
    public interface IMx21FileMerge : IM730FileMerge
    {
    }
}
