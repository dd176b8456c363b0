/*
 * Holds lazily created drawing objects and paints a highlight over a region of the screen. Each
 * property builds its object on the first read and returns the same cached instance afterwards.
 * CreateRectangleRegion builds either a solid rectangle or a hollow frame. DrawRegion clips the
 * whole-screen device context to a region and paints the region with HighlightBrush. On every
 * second call, it also takes the window's own rectangle out of the region.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
namespace CommonHelper
{
    public static partial class GdiHelper
    {
        /// <summary>
        /// This is a native brush handle, and IntPtr.Zero means it has not been created yet.
        /// </summary>
        private static IntPtr _highlightBrush;
        private static Pen _dashedPen;
        private static Font _boldFont;
        private static Font _underlineFont;
        private static StringFormat _centerFormat;
        /// <summary>
        /// It is flipped on each DrawRegion(Region, IntPtr) call and shared by all callers, so the
        /// window rectangle is excluded on every second call, whatever region is passed.
        /// </summary>
        private static bool _toggleState = false;
        public static IntPtr HighlightBrush
        {
            get
            {
                // The brush is made once through CreateHighlightBrush and kept. Callers should not
                // delete the handle, because later reads return it again.
                if (_highlightBrush == IntPtr.Zero)
                {
                    _highlightBrush = CreateHighlightBrush();
                }
                return _highlightBrush;
            }
        }
        public static Pen DashedPen
        {
            get
            {
                if (_dashedPen == null)
                {
                    _dashedPen = new Pen(Color.DarkGray);
                    _dashedPen.DashStyle = DashStyle.Dot;
                }
                return _dashedPen;
            }
        }
        public static Font BoldFont
        {
            get
            {
                if (_boldFont == null)
                {
                    _boldFont = new Font("宋体", 8.25f, FontStyle.Bold, GraphicsUnit.Point);
                }
                return _boldFont;
            }
        }
        public static Font UnderlineFont
        {
            get
            {
                if (_underlineFont == null)
                {
                    _underlineFont = new Font("宋体", 8.25f, FontStyle.Underline, GraphicsUnit.Point);
                }
                return _underlineFont;
            }
        }
        public static StringFormat CenterFormat
        {
            get
            {
                if (_centerFormat == null)
                {
                    // Text is not wrapped, starts at the near edge horizontally and is centred
                    // vertically.
                    _centerFormat = new StringFormat(StringFormatFlags.NoWrap);
                    _centerFormat.Alignment = StringAlignment.Near;
                    _centerFormat.LineAlignment = StringAlignment.Center;
                }
                return _centerFormat;
            }
        }

        /// <summary>
        /// 描述区域遮罩区
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="thickness"></param>
        /// <returns></returns>
        public static Region CreateRectangleRegion(Rectangle rect, int thickness)
        {
            // The starting region covers the whole rectangle. It is returned as it is when no
            // frame fits.
            Region region = new Region(rect);
            if (thickness <= 0)
            {
                return region;
            }
            // A frame needs some inner area. For example, a width of 6 with a thickness of 3
            // leaves nothing inside, so the solid rectangle is returned.
            if (rect.Width <= 2 * thickness)
            {
                return region;
            }
            if (rect.Height <= 2 * thickness)
            {
                return region;
            }
            // rect is a copy of the caller's value, so shrinking it does not change the caller's
            // rectangle. For example, 0,0,100,50 with a thickness of 3 becomes 3,3,94,44.
            rect.X += thickness;
            rect.Y += thickness;
            rect.Width -= 2 * thickness;
            rect.Height -= 2 * thickness;
            // XOR with the inner rectangle removes it, leaving a frame 3 pixels thick in that
            // example.
            region.Xor(rect);
            return region;
        }

        /// <summary>
        /// 描述区域
        /// </summary>
        /// <param name="rct"></param>
        /// <param name="handle"></param>
        public static void DrawRegion(Rectangle rct, IntPtr handle)
        {

        }

        /// <summary>
        /// 描述选区焦点框 不残影
        /// </summary>
        /// <param name="region"></param>
        /// <param name="handle"></param>
        public static void DrawRegion(Region region, IntPtr handle)
        {
            if (region == null)
            {
                return;
            }
            _toggleState = !_toggleState;
            if (_toggleState == true)
            {
                WinAPI.RECT wRectWin;
                // GetWindowRect gives screen coordinates, which match the whole-screen DC used
                // below.
                WinAPI.GetWindowRect(handle, out wRectWin);
                Rectangle rect = new Rectangle(wRectWin.Left, wRectWin.Top, wRectWin.Width, wRectWin.Height);
                // Exclude changes the caller's Region, so the window area stays removed from it
                // after this call.
                region.Exclude(rect);
            }
            // Passing IntPtr.Zero gets a device context for the whole screen, so painting is not
            // confined to one window.
            IntPtr hdc = WinAPI.GetDC(IntPtr.Zero);
            // SelectClipRgn keeps its own copy, so the region handle and the Graphics are released
            // at once.
            Graphics screen = Graphics.FromHdc(hdc);
            IntPtr hrgn = region.GetHrgn(screen);
            WinAPI.SelectClipRgn(hdc, hrgn);
            region.ReleaseHrgn(hrgn);
            screen.Dispose();
            WinAPI.RECT wRectGDI = new WinAPI.RECT();
            // The clip box is the bounding rectangle of the selected clip. PatBlt covers that
            // rectangle, and the clip limits the painting to the region's shape.
            WinAPI.GetClipBox(hdc, ref wRectGDI);
            IntPtr highlightBrush = HighlightBrush;
            // The object that was selected before is kept so that it can be put back before the DC
            // is released.
            IntPtr old = WinAPI.SelectObject(hdc, highlightBrush);
            WinAPI.PatBlt(hdc, wRectGDI.Left, wRectGDI.Top, wRectGDI.Right - wRectGDI.Left, wRectGDI.Bottom - wRectGDI.Top, 0x005A0049);
            WinAPI.SelectObject(hdc, old);
            // The clip is cleared and the old object restored before the DC is given back, leaving
            // the shared screen context as it was.
            WinAPI.SelectClipRgn(hdc, IntPtr.Zero);
            WinAPI.ReleaseDC(IntPtr.Zero, hdc);
        }
    }
}
