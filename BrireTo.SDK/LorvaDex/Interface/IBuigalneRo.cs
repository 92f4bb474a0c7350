namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Build information of the running program; the options file records its version.
    /// </summary>
    public interface IBuigalneRo
    {
        string Version { get; }
    }
}
