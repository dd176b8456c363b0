/*
 * Hooks a window's message procedure so that WM_COPYDATA messages sent to it are raised as
 * GetMessage events, and sends strings to other windows the same way. The constructor swaps in
 * NewWindowProc and saves the previous procedure in OldProc. Every message then passes through
 * NewWindowProc and on to that previous procedure. Stop puts the saved procedure back and drops
 * the message-filter entry added at construction, so call it before the window goes away.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonHelper
{
    public class GetSendMessage
    {
        private const int WM_COPYDATA = 74;

        private readonly int OldProc;
        private readonly IntPtr hwnd;
        /// <summary>
        /// Keeping the delegate in a field stops it from being garbage-collected while native code
        /// still calls it through the window procedure.
        /// </summary>
        private readonly NewProc newProc;

        /// <summary>
        /// 获取消息事件
        /// </summary>
        public event Action<GetMessageEventArgs> GetMessage;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="handle">需要接收消息的窗体句柄</param>
        public GetSendMessage(IntPtr handle)
        {
            //1、APP本身高权限时无需设置可扫描其他APP
            //2、WIN 7下如果需要扫描低权限(普通)级别APP下的Wm_CopyData消息,需要调用下述方法
            if (Environment.OSVersion.Version.Major > 5)
            {
                // Flag 1 adds WM_COPYDATA to the process message filter (major version above 5),
                // so windows with lower privilege can still deliver it; Stop removes it again with
                // flag 2.
                ChangeWindowMessageFilter(WM_COPYDATA, 1);//WIN 7及以上 
            }

            this.hwnd = handle;
            this.newProc = new NewProc(NewWindowProc);
            // Index -4 selects the window procedure; the return value is the previous procedure,
            // or 0 on failure.
            this.OldProc = SetWindowLong(handle, -4, this.newProc);
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // A zero OldProc means the hook was never installed, so there is nothing to restore.
            if (this.OldProc != 0)
            {
                if (this.hwnd!=IntPtr.Zero)
                {
                    SetWindowLong(this.hwnd, -4, this.OldProc);
                }
            }

            if (Environment.OSVersion.Version.Major > 5)
            {
                ChangeWindowMessageFilter(WM_COPYDATA, 2);//WIN 7及以上 
            }
        }

        /// <summary>
        /// 新的窗口处理
        /// </summary>
        private int NewWindowProc(IntPtr h, int m, int wp, IntPtr lp)
        {
            if (m == WM_COPYDATA)
            {
                // lp points to the sender's COPYDATASTRUCT; lpData is read back as an ANSI string.
                COPYDATASTRUCT copyData = (COPYDATASTRUCT)(Marshal.PtrToStructure(lp, typeof(COPYDATASTRUCT)));
                if (this.GetMessage != null)
                {
                    // The wParam value becomes MsgID; SendMessage in this class always puts 1280
                    // there.
                    this.GetMessage(new GetMessageEventArgs(wp,copyData.lpData));
                }    
            }

            // Every message, WM_COPYDATA included, is still passed to the previous procedure, so
            // the window keeps its normal behaviour.
            return CallWindowProc(OldProc,  h,  m,  wp,  lp);
        }

        /// <summary>
        /// 发送字符串，超过300字符时请分包发送（如100左右1包）
        /// </summary>
        public void SendMessage(IntPtr ptr, string format,params object[] args)
        {
            SendMessage(ptr, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// 发送字符串，超过300字符时请分包发送（如100左右1包）
        /// </summary>
        public void SendMessage(IntPtr ptr,string mess)
        {
            COPYDATASTRUCT data = new COPYDATASTRUCT();
            //发送消息
            data.dwData = IntPtr.Zero;//自定义，类型：指针
            // The byte count includes the terminating null added by LPStr marshaling, e.g. "abc"
            // in a one-byte-per-character encoding gives 3 + 1 = 4.
            data.cbData = 1 + System.Text.Encoding.Default.GetBytes(mess).Length;//字符串长度+1
            data.lpData = mess;

            SendMessage(ptr, WM_COPYDATA, 1280, ref data);
        }        

        #region 辅助方法
        private struct COPYDATASTRUCT
        {
            /// <summary>
            /// 需要区分消息时定义为一个自定义的数值,不需要则默认为0
            /// </summary>
            public IntPtr dwData;//类型：指针
            /// <summary>
            /// 指定lpData内存区域的字节数
            /// </summary>
            public int cbData;

            /// <summary>
            /// 调用者自定义局部内存字符串
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        //发送消息
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        //处理消息
        [DllImport("user32.dll")]
        private static extern int CallWindowProc(int lpPrevWndFunc, IntPtr hWnd, int Msg, int wParam, IntPtr lParam);

        //设置消息
        [DllImport("user32.dll", EntryPoint = "SetWindowLongA")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, NewProc dwNewLong);

        //设置消息
        [DllImport("user32.dll", EntryPoint = "SetWindowLongA")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        //过滤消息是对用户权限
        [DllImport("user32")]
        private static extern bool ChangeWindowMessageFilter(uint msg, int flags);

        /// <summary>
        /// Matches the window-procedure signature that SetWindowLong installs and CallWindowProc
        /// forwards to.
        /// </summary>
        private delegate int NewProc(IntPtr hWnd, int msg, int wParam, IntPtr lParam);
        #endregion


    }

    /// <summary>
    /// 发送与获取的消息
    /// </summary>
    public class GetMessageEventArgs : EventArgs
    {
        public GetMessageEventArgs(int msgID, string msg)
        {
            this.MsgID = msgID;
            this.Msg = msg;
        }

        public override string ToString()
        {
            // For MsgID 1280 and Msg "hi" this gives "1280-hi".
            return string.Format("{0}-{1}",this.MsgID,this.Msg);
        }

        /// <summary>
        /// 消息ID
        /// </summary>
        public int MsgID { get; private set; }

        /// <summary>
        ///消息内容 
        /// </summary>
        public string Msg { get; private set; }
    }
}
