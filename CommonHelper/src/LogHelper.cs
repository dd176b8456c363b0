/*
 * Appends lines tagged with time and level to log.txt in the application base folder. Writes go
 * through one lock, and any write failure is swallowed so that logging never throws.
 */
using System;
using System.IO;

namespace LogHelper
{
    /// <summary>
    /// 日志：每行带时间与级别，追加写入程序启动目录下的 log.txt
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static void Info(string message, Exception ex = null)
        {
            Write("INFO", message, ex);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message, ex);
        }

        public static void Fatal(string message, Exception ex)
        {
            Write("FATAL", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            // Info("start") gives the time, "[INFO] start" and nothing after it; when an exception
            // is passed, its text follows after one space.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}", DateTime.Now, level, message, ex == null ? "" : " ", ex);
            try
            {
                // The lock only orders writers within this process.
                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(GlobalParams.GlobalMemory.AppStartPath, "log.txt"), line + Environment.NewLine);
                }
            }
            catch
            {
                // 日志写入失败不影响调用方
            }
        }
    }
}
