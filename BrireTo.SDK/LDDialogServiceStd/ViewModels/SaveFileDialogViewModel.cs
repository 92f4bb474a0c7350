/*
 * File dialog view model for saving files that adds an OverwritePrompt flag; OpenFile stays false.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.LDDialogServiceStd.ViewModels
{
	[ExcludeFromCodeCoverage]
	public class SaveFileDialogViewModel : FileDialogViewModel
	{
		public bool OverwritePrompt { get; set; }
		public SaveFileDialogViewModel() : base() { }
	}
}
