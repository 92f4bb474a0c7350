using System.Linq;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LDDialogServiceStd
{
    [ComVisible(true)]
    public enum LDMessageBoxButton
    {
      //
      // Summary:
      //     The message box displays an OK button.
        OK = 0,
    
        OKCancel = 1,
        
        YesNoCancel = 3,

        YesNo = 4
    }

    [ComVisible(true)]
    public enum LDMessageBoxImage
    {
        /// <summary>
        /// Several names share a value (Hand, Stop and Error are all 16), so converting a value
        /// back to a name is ambiguous.
        /// </summary>
        None = 0,
        Hand = 16,
        Stop = 16,
        Error = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64,

    }

    [ComVisible(true)]
    public enum LDMessageBoxResult
    {
        //
        // Summary:
        //     Nothing is returned from the dialog box. This means that the modal dialog continues
        //     running.
        None = 0,
        //
        // Summary:
        //     The message box returns a value of OK.
        OK = 1,
        //
        // Summary:
        //     The message box returns a value of Cancel.
        Cancel = 2,

        /// <summary>
        /// Yes and No keep the values 6 and 7 so that they line up with the standard dialog result
        /// codes.
        /// </summary>
        Yes = 6,

        No = 7
    }

}
