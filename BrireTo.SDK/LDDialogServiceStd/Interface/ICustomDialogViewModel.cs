namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
    /// <summary>
    /// An application-defined dialog; the view sets Result to true when the user accepts it.
    /// </summary>
    public interface ICustomDialogViewModel : IDialogViewModel
    {
        bool? Result { get; set; }
    }
}
