using System;

namespace GlobalParams
{
    /// <summary>
    /// 全局参数
    /// </summary>
    public static class GlobalMemory
    {
        /// <summary>
        /// 程序启动目录
        /// </summary>
        public static string AppStartPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
