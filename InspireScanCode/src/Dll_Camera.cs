/*
 * Imports the scanner SDK, which checks for a device and opens it bound to a window. That window's
 * messages are then routed through ISPHandleMessage, which reports decoded codes through the
 * callback, and ISPClose closes the device.
 */
using System;
using System.Runtime.InteropServices;

namespace InspireScanCode
{
    /// <summary>
    /// 扫码器 SDK
    /// </summary>
    public static class Dll_Camera
    {
        private const string DllName = "Dll_Camera.dll";

        /// <summary>
        /// 解码回调，参数为 UTF-16 码值
        /// </summary>
        public delegate bool HandleChar(IntPtr code);

        /// <summary>
        /// 设备状态，1、2、3 为已连接
        /// </summary>
        [DllImport(DllName)]
        public static extern byte IsISPDevice();

        [DllImport(DllName)]
        public static extern bool ISPOpenDevice(IntPtr hwnd);

        [DllImport(DllName)]
        public static extern void ISPClose();

        [DllImport(DllName)]
        public static extern int ISPHandleMessage(int msg, IntPtr wParam, IntPtr lParam, HandleChar callback);
    }
}
