/*
 * Holds process-wide ReactiveUI interactions that views can handle: reporting unhandled
 * exceptions, showing open and save file dialogs that hand back their view model, and showing a
 * message dialog that returns its result.
 */
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using ReactiveUI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;

namespace BrireTo.SDK.LDDialogServiceStd.Utilities
{
	[ExcludeFromCodeCoverage]
	public static class SharedInteractions
	{
		public static readonly Interaction<Exception, Unit> UnhandledException = new();
		public static readonly Interaction<OpenFileDialogViewModel, OpenFileDialogViewModel> ShowOpenFileDialog = new();
		public static readonly Interaction<SaveFileDialogViewModel, SaveFileDialogViewModel> ShowSaveFileDialog = new();
		public static readonly Interaction<MessageDialogViewModel, LDMessageBoxResult> ShowMessageDialog = new();
	}
}
