namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// A service switched on or off from the command line (--enable / --disable followed by the
    /// service name); 0, which has no name, means neither was given.
    /// </summary>
    public enum ServiceToggle
    {
        Enable = 1,
        Disable = 2
    }
}
