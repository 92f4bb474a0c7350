namespace BrireTo.SDK.LorvaDex.Archive
{
    /// <summary>
    /// Marks a party to legacy archive serialization: an archive itself (MfcArchive) or an object
    /// that is read from one (SoundRecord).
    /// </summary>
    public interface IArchive
    {
    }
}
