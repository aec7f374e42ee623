/*
 * Sends WM_SETREDRAW to turn a control's painting off (0) or back on (1). Callers should pair each
 * suspend with a resume.
 */
using System;
using System.Windows.Forms;

namespace Gartetix.GartetixX.Tools
{
    public static class ControlHelper
    {
        public static void SuspendRedraw(Control control)
        {
            // Null, disposed or handle-less controls are skipped, because reading Handle would
            // create one.
            if (control == null || control.IsDisposed || !control.IsHandleCreated)
                return;
            Win32API.SendMessage(control.Handle, Messages.WM_SETREDRAW, (IntPtr)0, IntPtr.Zero);
        }
        public static void ResumeRedraw(Control control)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated)
                return;
            Win32API.SendMessage(control.Handle, Messages.WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
        }
    }
    public sealed class Messages
    {
        public const int WM_SETREDRAW = 0x000B;
    }
}
