/*
 * Starts an executable directly, without the shell and optionally with no window, and reports
 * success as a bool while logging any failure to start.
 */
using System;
using System.Diagnostics;

namespace CommonHelper
{
    public static class ProcessHelper
    {
        /// <summary>
        /// 启动进程，不等待其结束
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="arguments">参数</param>
        /// <param name="hideWindow">是否隐藏窗口</param>
        /// <returns>进程已启动返回true</returns>
        public static bool StartProcess(string path, string arguments, bool hideWindow)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(path, arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = hideWindow;
                // Disposing the Process object only frees this handle; the started program keeps
                // running and is not waited for.
                using (Process.Start(info))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Log.Error("StartProcess " + path, ex);
                return false;
            }
        }
    }
}
