namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A bridge target that carries a header for older pages.
    /// </summary>
    public interface ILegacyCompliant
    {
        string Header { get; }
    }
}
