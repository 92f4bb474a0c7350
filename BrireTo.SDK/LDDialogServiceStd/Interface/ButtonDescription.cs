/*
 * Describes one custom message-box button: its label, tooltip, returned result, and default or
 * cancel role.
 */
namespace BrireTo.SDK.LDDialogServiceStd.Interface
{
	public struct ButtonDescription
	{
		public string Text { get; set; }
		public string ToolTip { get; set; }
		public LDMessageBoxResult Result { get; set; }
		public bool IsDefault { get; set; }
		public bool IsCancel { get; set; }
	}
}
