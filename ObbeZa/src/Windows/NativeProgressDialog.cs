/*
 * Wraps the shell progress dialog so its texts and progress can be set before or after it is
 * shown. Each property keeps its value in a field and, once ShowDialog has created the COM object,
 * passes it on at once. ShowDialog replays every stored value into the new object. CloseDialog
 * stops and releases it, after which the setters only store again.
 */
using System;
using System.Runtime.InteropServices;

namespace ObbeZa
{
    /// <summary>
    /// The Windows shell's progress dialog (the IProgressDialog COM object): a title, three text
    /// lines, a progress bar and a Cancel button. Create and use it on one STA thread.
    /// </summary>
    public class NativeProgressDialog
    {
        /// <summary>
        /// Bit flags; ShowDialog ORs the ones it is given, and passing none gives Normal.
        /// </summary>
        [Flags]
        public enum PROGDLG : uint
        {
            Normal = 0x00000000,
            Modal = 0x00000001,
            AutoTime = 0x00000002,
            NoTime = 0x00000004,
            NoMinimize = 0x00000008,
            NoProgressBar = 0x00000010
        }

        /// <summary>
        /// COM calls go through the vtable by position, so these methods must stay in this order
        /// and with these signatures.
        /// </summary>
        [ComImport]
        [Guid("EBBC7C04-315E-11d2-B62F-006097DF5BD4")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProgressDialog
        {
            void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, PROGDLG dwFlags, IntPtr pvResevered);

            void StopProgressDialog();

            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);

            void SetAnimation(IntPtr hInstAnimation, ushort idAnimation);

            /// <summary>
            /// PreserveSig makes this call return the BOOL itself; on the other methods a failing
            /// HRESULT is turned into an exception.
            /// </summary>
            [PreserveSig]
            [return: MarshalAs(UnmanagedType.Bool)]
            bool HasUserCancelled();

            void SetProgress(uint dwCompleted, uint dwTotal);

            void SetProgress64(ulong ullCompleted, ulong ullTotal);

            void SetLine(uint dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, [MarshalAs(UnmanagedType.VariantBool)] bool fCompactPath, IntPtr pvResevered);

            void SetCancelMsg([MarshalAs(UnmanagedType.LPWStr)] string pwzCancelMsg, IntPtr pvResevered);

            void Timer(uint dwTimerAction, IntPtr pvResevered);
        }

        /// <summary>
        /// Creating this class with new makes the runtime create the COM object of this CLSID;
        /// ShowDialog casts it to IProgressDialog.
        /// </summary>
        [ComImport]
        [Guid("F8383852-FCD3-11d1-A6B9-006097DF5BD4")]
        private class ProgressDialogCoClass
        {
        }

        /// <summary>
        /// Null until ShowDialog and again after CloseDialog; every setter checks it with ?. before
        /// calling it.
        /// </summary>
        private IProgressDialog dialog;
        private string title = string.Empty;
        private string cancelMessage = string.Empty;
        private string line1 = string.Empty;
        private string line2 = string.Empty;
        private string line3 = string.Empty;
        private uint maximum = 100;
        private uint value;

        public string Title
        {
            get { return title; }
            set { title = value; dialog?.SetTitle(value); }
        }

        /// <summary>Shown in place of the lines once the user has pressed Cancel.</summary>
        public string CancelMessage
        {
            get { return cancelMessage; }
            set { cancelMessage = value; dialog?.SetCancelMsg(value, IntPtr.Zero); }
        }

        public string Line1
        {
            get { return line1; }
            set { line1 = value; dialog?.SetLine(1, value, false, IntPtr.Zero); }
        }

        /// <summary>The second line; a long path is shortened to fit.</summary>
        public string Line2
        {
            get { return line2; }
            set { line2 = value; dialog?.SetLine(2, value, true, IntPtr.Zero); }
        }

        public string Line3
        {
            get { return line3; }
            set { line3 = value; dialog?.SetLine(3, value, false, IntPtr.Zero); }
        }

        public uint Maximum
        {
            get { return maximum; }
            // The bar shows value out of maximum; with the default 100, a Value of 25 fills a
            // quarter.
            set { maximum = value; dialog?.SetProgress(this.value, maximum); }
        }

        public uint Value
        {
            get { return value; }
            set { this.value = value; dialog?.SetProgress(value, maximum); }
        }

        /// <summary>Whether the user has pressed Cancel (false while the dialog is not shown).</summary>
        public bool HasUserCancelled
        {
            get { return dialog != null && dialog.HasUserCancelled(); }
        }

        /// <summary>Shows the dialog with the values set so far and the given flags.</summary>
        public void ShowDialog(params PROGDLG[] flags)
        {
            PROGDLG combined = PROGDLG.Normal;
            foreach (PROGDLG flag in flags)
            {
                combined |= flag;
            }
            // A new dialog object is made on each call, and the stored texts are applied before
            // StartProgressDialog so the dialog opens with them.
            dialog = (IProgressDialog)new ProgressDialogCoClass();
            dialog.SetTitle(title);
            dialog.SetCancelMsg(cancelMessage, IntPtr.Zero);
            dialog.SetLine(1, line1, false, IntPtr.Zero);
            dialog.SetLine(2, line2, true, IntPtr.Zero);
            dialog.SetLine(3, line3, false, IntPtr.Zero);
            // No parent window is given, so the dialog is not owned by any window.
            dialog.StartProgressDialog(IntPtr.Zero, null, combined, IntPtr.Zero);
            dialog.SetProgress(value, maximum);
        }

        public void CloseDialog()
        {
            if (dialog != null)
            {
                dialog.StopProgressDialog();
                // FinalReleaseComObject frees the runtime wrapper at once; the field is cleared so
                // no later call reaches the released object.
                Marshal.FinalReleaseComObject(dialog);
                dialog = null;
            }
        }
    }
}
