namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Merges two Spartan files of a 730 meter (overall section version 7).
    /// </summary>
    public interface IM730FileMerge : IFileMerge
    {
    }
}
