/*
 * Finds the notification-area icon under the mouse cursor. GetIconInfo takes the window at the
 * cursor and sends it message 1082. It reads the reply as a packed cell size, then snaps the
 * cursor to the grid of cells inside the window rectangle. The results are written into MyIcon.
 * borderOffset is 2 on Windows NT version 6 or later, otherwise 0, and shifts the grid origin.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CommonHelper
{
	//
	// 摘要:
	//     获取通知区域图标信息
	public class NotifyIconRectangle
	{
		private int borderOffset;

		//
		// 摘要:
		//     图标信息
		public IconInfo MyIcon;

		//
		// 摘要:
		//     发送消息
		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		public static extern int SendMessage(nint hwnd, int wMsg, nint wParam, nint lParam);

		//
		// 摘要:
		//     NotifyIconRectangle 类
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public NotifyIconRectangle()
		{
			MyIcon = new IconInfo();
			OperatingSystem oSInfo = Environment.OSVersion;
			if (oSInfo.Platform == PlatformID.Win32NT && oSInfo.Version.Major >= 6)
			{
				borderOffset = 2;
			}
		}

		//
		// 摘要:
		//     获取任务栏信息
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void GetIconInfo()
		{
			Point point = Cursor.Position;
			MyIcon.hWnd = WinAPI.WindowFromPoint(point);
			int buttonSize = SendMessage(MyIcon.hWnd, 1082, IntPtr.Zero, IntPtr.Zero);
			MyIcon.Width = (buttonSize & 0xFFFF);
			// Low 16 bits give the width and the next 16 the height. A reply of 0x00180010 gives
			// Width 16 and Height 24.
			MyIcon.Height = (buttonSize / 65536 & 0xFFFF);
			WinAPI.RECT rect = default(WinAPI.RECT);
			if (!WinAPI.GetWindowRect(MyIcon.hWnd, out rect))
			{
				return;
			}
			// Guards the divisions below. On failure, X and Y keep their previous values, while
			// Width and Height have already been overwritten.
			if (MyIcon.Width == 0 || MyIcon.Height == 0)
			{
				return;
			}
			// Integer division rounds down to a cell edge. With Left 100, offset 2, Width 16 and
			// cursor X 140: 38/16=2, so X = 32+102 = 134.
			MyIcon.X = (point.X - rect.Left - borderOffset) / MyIcon.Width * MyIcon.Width + rect.Left + borderOffset;
			MyIcon.Y = (point.Y - rect.Top - borderOffset) / MyIcon.Height * MyIcon.Height + rect.Top + borderOffset;
		}
	}
}
