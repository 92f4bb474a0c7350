namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
    /// <summary>
    /// Marks a view model that DialogService can show through a registered view.
    /// </summary>
    public interface IDialogViewModel
    {
    }
}
