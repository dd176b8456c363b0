/*
 * Creates a GDI solid brush in the system highlight colour and returns its raw handle, which the
 * caller must delete.
 */
using System;
using System.Drawing;

namespace CommonHelper
{
    public static partial class GdiHelper
    {
        /// <summary>
        /// 选区高亮画刷（系统高亮色）
        /// </summary>
        private static IntPtr CreateHighlightBrush()
        {
            return WinAPI.CreateSolidBrush(ColorTranslator.ToWin32(SystemColors.Highlight));
        }
    }
}
