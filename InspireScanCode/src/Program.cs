/*
 * Runs the tray form, first giving it the receiving window handle parsed from the first argument
 * as a 64-bit number.
 */
using System;
using System.Windows.Forms;

namespace InspireScanCode
{
    public static class Program
    {
        /// <summary>
        /// 启动托盘程序；第一个参数为接收扫码结果的窗口句柄
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Form1 form = new Form1();
            if (args.Length > 0)
            {
                form.MainHandle = new IntPtr(Convert.ToInt64(args[0]));
            }
            Application.Run(form);
        }
    }
}
