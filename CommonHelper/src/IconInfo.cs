/*
 * Holds the position and size of one notification-area icon, along with the handle of the window
 * that contains it. InIconRect tests whether a point falls inside that rectangle. ToString joins
 * the field values with label text looked up by id.
 */
using System;
using System.Drawing;

namespace CommonHelper
{
	//
	// 摘要:
	//     任务栏图标信息
	public class IconInfo
	{
		//
		// 摘要:
		//     任务栏句柄
		public nint hWnd;

		//
		// 摘要:
		//     X
		public int X;

		//
		// 摘要:
		//     Y
		public int Y;

		//
		// 摘要:
		//     宽
		public int Width;

		//
		// 摘要:
		//     高
		public int Height;

		//
		// 摘要:
		//     鼠标点击点是否在图标区域内
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool InIconRect(Point p)
		{
			// Both bounds are inclusive. With X=10 and Width=16, any p.X from 10 to 26 passes,
			// which covers Width+1 pixels.
			if (p.X < X || p.X > X + Width)
			{
				return false;
			}
			if (p.Y < Y || p.Y > Y + Height)
			{
				return false;
			}
			return true;
		}

		//
		// 摘要:
		//     返回此实例的完全限定类型名.
		//
		// 返回结果:
		//     包含完全限定的类型名称的 System.String。
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return string.Concat(new object[10]
			{
				GetString(768),
				hWnd.ToString(),
				GetString(782),
				X,
				GetString(792),
				Y,
				GetString(802),
				Width,
				GetString(820),
				Height
			});
		}

		//
		// 摘要:
		//     IconInfo 类
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public IconInfo()
		{
			// The handle stays zero until a caller assigns a window.
			hWnd = IntPtr.Zero;
		}

		private static string GetString(int id)
		{
			return (string)aopWpo5KIUQYalLD2q.qVU62Kgh82qnvQdg0g.kjytHdusCS(id);
		}
	}
}
