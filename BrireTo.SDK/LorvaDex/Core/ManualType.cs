namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The manuals; a member's name is its key in the Docs section of VersionedFilesIndex.json.
    /// </summary>
    public enum ManualType
    {
        G4,
        LxT,
        M831C,
        M821,
        M730,
        HVM200
    }
}
