/*
 * Declares SendMessage with a COPYDATASTRUCT whose text is marshalled as a pointer to an ANSI
 * string, for passing text to another window.
 */
using System;
using System.Runtime.InteropServices;

namespace InspireScanCode
{
    public static class SmallHelper
    {
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);
    }
}
