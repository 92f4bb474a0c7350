namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
    /// <summary>
    /// A message box; the view sets Result to the button the user chose.
    /// </summary>
    public interface IMessageDialogViewModel : IDialogViewModel
    {
        LDMessageBoxResult Result { get; set; }
    }
}
