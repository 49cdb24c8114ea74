/*
 * Fakes user input and reads screen state. PressKey sends a keystroke for a platform key code, a
 * Windows Forms key or a raw byte, and all three overloads end up in the byte version. TapScreen
 * taps a pixel position, and GetActiveWindowTitle returns the caption of the foreground window.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Touch_InCall_Screen_Tweak
{
    class UserInterface
    {
        #region Enums
        [Flags]
        private enum MOUSEEVENTF
        {
            MOVE = 0x1,
            LEFTDOWN = 0x2,
            LEFTUP = 0x4,
            RIGHTDOWN = 0x8,
            RIGHTUP = 0x10,
            MIDDLEDOWN = 0x20,
            MIDDLEUP = 0x40,
            WHEEL = 0x800,
            VIRTUALDESK = 0x4000,
            ABSOLUTE = 0x8000,
            TOUCH = 0x100000
        }
        #endregion

        #region DLL Imports
        [DllImport("coredll", SetLastError = true)]
        private static extern void keybd_event(Byte bVk, Byte bScan, int dwFlags, int dwExtraInfo);

        [DllImport("coredll")]
        private static extern void mouse_event(MOUSEEVENTF dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        [DllImport("coredll")]
        private static extern int GetForegroundWindow();

        [DllImport("coredll")]
        private static extern int GetWindowText(int hWnd, StringBuilder text, int count);
        #endregion

        #region Keyboard
        public static void PressKey(PocketPCKeys key)
        {
            PressKey((byte)key);
        }

        public static void PressKey(Keys key)
        {
            PressKey((byte)key);
        }

        public static void PressKey(byte key)
        {
            // Each key becomes two keybd_event calls that differ only in the flags value, 0 then
            // 2, with scan code and extra info left at 0; the byte cast in the other overloads
            // keeps only the low byte of the key value.
            keybd_event(key, 0, 0,  0);
            keybd_event(key, 0, 2, 0);
        }
        #endregion

        #region Mouse
        public static void TapScreen(int x, int y)
        {
            // Scales pixels into the 0 to 65535 absolute range, dividing before multiplying: on a
            // 480-pixel-wide screen 65535 / 480 is 136, so x = 240 becomes 32640. The down and up
            // events go to the same point to make one tap.
            mouse_event(MOUSEEVENTF.LEFTDOWN | MOUSEEVENTF.ABSOLUTE,
                65535 / Screen.PrimaryScreen.Bounds.Width * x,
                65535 / Screen.PrimaryScreen.Bounds.Height * y, 0, 0);

            mouse_event(MOUSEEVENTF.LEFTUP | MOUSEEVENTF.ABSOLUTE,
                65535 / Screen.PrimaryScreen.Bounds.Width * x,
                65535 / Screen.PrimaryScreen.Bounds.Height * y, 0, 0);
        }
        #endregion

        /// <summary>
        /// Returns the active window title
        /// </summary>
        /// <returns></returns>
        public static string GetActiveWindowTitle()
        {
            int hWnd = 0;
            StringBuilder title = new StringBuilder(256);

            hWnd = GetForegroundWindow();

            // A zero return, for no window or an empty caption, gives an empty string; longer
            // titles are truncated to fit the 256-character buffer.
            if (GetWindowText(hWnd, title, 256) > 0)
            {
                return title.ToString();
            }
            else
                return string.Empty;
        }
    }
}
