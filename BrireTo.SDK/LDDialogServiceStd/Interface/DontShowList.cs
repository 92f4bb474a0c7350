namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
    /// <summary>
    /// Which "don't show again" entry a message dialog belongs to; ShowAlways has none, so the
    /// message is shown every time.
    /// </summary>
    public enum DontShowList
    {
        ShowAlways = 0
    }
}
