namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
    /// <summary>
    /// An open or save file dialog; the view sets Result to true when the user accepts a file.
    /// </summary>
    public interface IFileDialogViewModel : IDialogViewModel
    {
        bool? Result { get; set; }
    }
}
