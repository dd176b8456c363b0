using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CommonHelper
{
    public partial class TaskBarUtil
    {
		private const uint WM_MOUSEMOVE = 0x0200;

		static TaskBarUtil() { wklBF0RreB9tEispEB.xiUQ4QbjNho6DoDcMP.kLjw4iIsCLsZtxc4lksN0j(); }
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);
		[DllImport("user32.dll")]
		private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

		/// <summary>
		/// Refreshes each of the two toolbars found below, skipping any zero handle so that a
		/// missing toolbar doesn't stop the other.
		/// </summary>
		public static void RefreshNotification()
		{
			IntPtr trayToolbar = GetTrayToolbar();
			if (trayToolbar != IntPtr.Zero)
			{
				RefreshWindow(trayToolbar);
			}
			IntPtr overflowToolbar = GetOverflowToolbar();
			if (overflowToolbar != IntPtr.Zero)
			{
				RefreshWindow(overflowToolbar);
			}
		}

		/// <summary>
		/// Sweeps the client area in a 5-pixel grid and sends a mouse-move message at every point.
		/// </summary>
		private static void RefreshWindow(IntPtr windowHandle)
		{
			RECT rect;
			GetClientRect(windowHandle, out rect);
			for (int x = 0; x < rect.Right; x += 5)
			{
				for (int y = 0; y < rect.Bottom; y += 5)
				{
					// lParam packs y into the high word and x into the low word, e.g. x=10, y=20
					// gives (20 << 16) + 10 = 1310730.
					SendMessage(windowHandle, WM_MOUSEMOVE, 0, (y << 16) + x);
				}
			}
		}

		private static IntPtr GetTrayToolbar()
		{
			// Walks four levels of child windows, each FindWindowEx searching under the handle the
			// inner call returned; the last lookup passes null, so it matches by class only.
			return FindWindowEx(FindWindowEx(FindWindowEx(FindWindowEx(IntPtr.Zero, IntPtr.Zero, GetString(840), string.Empty), IntPtr.Zero, GetString(870), string.Empty), IntPtr.Zero, GetString(900), string.Empty), IntPtr.Zero, GetString(920), null);
		}

		private static IntPtr GetOverflowToolbar()
		{
			// Two-level version of the same search, ending on the same class id 920 as the tray
			// lookup.
			return FindWindowEx(FindWindowEx(IntPtr.Zero, IntPtr.Zero, GetString(954), string.Empty), IntPtr.Zero, GetString(920), null);
		}

		private struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		public TaskBarUtil() { X67ktOTiaTP8vRm2Dl.SL08PUadUKoPVBUlWB.em3sFwWzOYPJB(); eDVwcmm1byMcIH8SEmY(this); }

		private static string GetString(int id)
		{
			// Resolves a numeric id through the helper and casts the result to string.
			return (string)aopWpo5KIUQYalLD2q.qVU62Kgh82qnvQdg0g.kjytHdusCS(id);
		}
	}
}
