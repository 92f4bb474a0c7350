/*
 * Holds a message box's content and the result chosen in it. Its static helpers fill one in, send
 * it through DialogService and read back the Result the registered handler wrote. The Show
 * overloads block until the handler finishes.
 */
using BrireTo.SDK.LDDialogServiceStd.Interface;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

#nullable enable
namespace BrireTo.SDK.LDDialogServiceStd.ViewModels
{
    [ExcludeFromCodeCoverage]
    public class MessageDialogViewModel : IMessageDialogViewModel
	{
		public LDMessageBoxResult Result { get; set; }
		public string Title { get; set; } = null!;
		public string Message { get; set; } = null!;
		public LDMessageBoxButton Button { get; set; }
		/// <summary>
		/// Only the params Show overload sets this, for custom buttons; the other overload sets
		/// Button instead.
		/// </summary>
		public ButtonDescription[] Buttons { get; set; } = null!;
		public LDMessageBoxImage Image { get; set; }
		public DontShowList DontShowType { get; set; }

		public static LDMessageBoxResult Show(string message, string title = null!,
			LDMessageBoxButton button = LDMessageBoxButton.OK, LDMessageBoxImage image = LDMessageBoxImage.None,
			DontShowList dontShow = DontShowList.ShowAlways)
		{
			var m = new MessageDialogViewModel()
			{ Title = title, Message = message, Button = button, Image = image, DontShowType = dontShow };
			// Blocks until the handler's task finishes, and a failure surfaces as an
			// AggregateException. With no handler registered, Result keeps its default.
			DialogService.InvokeDialog(m, null).Wait();
			return m.Result;
		}

		public static LDMessageBoxResult Show(string message, string title = null!, LDMessageBoxImage image = LDMessageBoxImage.None, DontShowList dontShow = DontShowList.ShowAlways, params ButtonDescription[] buttons)
		{
			var m = new MessageDialogViewModel()
				{ Title = title, Message = message, Buttons = buttons, Image = image, DontShowType = dontShow };
			DialogService.InvokeDialog(m, null).Wait();
			return m.Result;
		}

		/// <summary>
		/// Calls are compiled away unless DEBUG is defined for the calling code.
		/// </summary>
		[Conditional("DEBUG")]
		public static void ShowDebug(string message, string title = null!)
		{
			var m = new MessageDialogViewModel()
			{
				Title = title,
				Message = message,
				Button = LDMessageBoxButton.OK,
				Image = LDMessageBoxImage.Asterisk,
				DontShowType = DontShowList.ShowAlways
			};
			// The task is not awaited, so this returns at once and any result is dropped.
			DialogService.InvokeDialog(m, null);
		}
	}
}
