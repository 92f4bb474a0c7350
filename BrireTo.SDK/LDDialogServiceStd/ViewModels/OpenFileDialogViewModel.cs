/*
 * File dialog view model for opening files that adds a Multiselect option; OpenFile stays false.
 */
using System.Diagnostics.CodeAnalysis;


namespace BrireTo.SDK.LDDialogServiceStd.ViewModels
{
    [ExcludeFromCodeCoverage]
    public class OpenFileDialogViewModel : FileDialogViewModel
    {
		public bool Multiselect { get; set; }
		public OpenFileDialogViewModel() : base() { }
	}
}
