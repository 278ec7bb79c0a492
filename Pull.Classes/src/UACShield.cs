/*
 * Marks a button with the Windows elevation shield when the process lacks the Administrator role.
 * AddShieldToButton calls IsAdmin first, so admins see an unchanged button.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Pull.Classes
{
    public class UACShield
    {
        #region NativeMethods
        private class NativeMethods
        {
            public const int BCM_SETSHIELD = 0x0000160C;
            [DllImport("user32", EntryPoint = "SendMessage")]
            public static extern uint SendMessage(
                IntPtr hWnd, uint msg, uint wParam, uint lParam);
        }
        #endregion


        public static bool IsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // With UAC on, an unelevated admin token usually fails this check.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }


        public static void AddShieldToButton(Button button)
        {
            if (IsAdmin()) return;

            // The native control draws the shield only under FlatStyle.System.
            button.FlatStyle = FlatStyle.System;
            // Reading Handle creates the window if needed; a nonzero lParam turns the shield on.
            NativeMethods.SendMessage(
                button.Handle, NativeMethods.BCM_SETSHIELD, 0, 0xFFFFFFFF);
        }


    }
}
