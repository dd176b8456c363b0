/*
 * Runs as a hidden, tray-only window that watches a scanner device through the native Dll_Camera
 * library and forwards each scan to another window. The constructor starts a background thread
 * that polls the device state, opens the device with this form's handle and sets deviceReady.
 * While that flag is set, WndProc passes every window message to the library, which calls ShowMsg
 * back with the scanned text. ShowMsg then sends that text to MainHandle as a WM_COPYDATA message.
 * Closing the form clears deviceReady and closes the device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace InspireScanCode
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// ShowMsg sends scans to this window, and nothing in this class assigns it, so it is set
        /// from outside through MainHandle.
        /// </summary>
        private IntPtr mainHandle;

        public IntPtr MainHandle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return mainHandle;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mainHandle = value;
            }
        }

        /// <summary>
        /// Holds every text the polling loop has already logged, so each distinct message is
        /// written once for the life of the form and repeated polls don't flood the log.
        /// </summary>
        private List<string> loggedMessages;

        /// <summary>
        /// This is reset whenever the device is not found, so the next poll that finds it opens it
        /// again.
        /// </summary>
        private bool deviceOpened;

        private bool initialized;

        /// <summary>
        /// The polling thread writes this flag and WndProc reads it on the UI thread, so it decides
        /// whether messages go to the library.
        /// </summary>
        private bool deviceReady;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Form1()
        {
            loggedMessages = new List<string>();
            InitializeComponent();
            Control.CheckForIllegalCrossThreadCalls = false;
            // Each miss adds 100 ms to the poll interval, which starts at 1000 ms, so three misses
            // give 1300 ms.
            int TimeSleep = 1000;
            Thread thread = new Thread((ThreadStart)delegate
            {
                while (true)
                {
                    string text = "";
                    try
                    {
                        EnsureInitialized();
                        byte deviceState = Dll_Camera.IsISPDevice();
                        bool deviceFound = false;
                        // Only states 1, 2 and 3 count as present; any other value closes the
                        // device and clears deviceOpened.
                        if (deviceState == 3 || deviceState == 1 || deviceState == 2)
                        {
                            deviceFound = true;
                        }
                        else
                        {
                            deviceOpened = false;
                            Dll_Camera.ISPClose();
                        }
                        // If ISPOpenDevice returns false, the open is retried on every later poll
                        // while the device is present.
                        if (deviceFound && !deviceOpened)
                        {
                            deviceOpened = Dll_Camera.ISPOpenDevice(Handle);
                        }
                        if (deviceFound && deviceOpened)
                        {
                            deviceReady = true;
                            text = GetResourceString(428);
                            if (!loggedMessages.Contains(text))
                            {
                                LogHelper.Log.Info(text);
                                loggedMessages.Add(text);
                            }
                            // This branch sleeps here and again in finally, so a ready device is
                            // polled about every 10 s, and a later miss grows the interval from
                            // 5000 ms.
                            TimeSleep = 5000;
                            Thread.Sleep(TimeSleep);
                        }
                        else
                        {
                            deviceReady = false;
                            text = GetResourceString(448);
                            if (!loggedMessages.Contains(text))
                            {
                                LogHelper.Log.Info(text);
                                loggedMessages.Add(text);
                            }
                            // Growth stops at 20000 ms; starting from 1000 ms, that takes 190
                            // misses.
                            if (TimeSleep < 20000)
                            {
                                TimeSleep += 100;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After an exception, deviceReady and the interval keep their values, and
                        // the loop goes on after the finally sleep.
                        text = GetResourceString(468);
                        if (!loggedMessages.Contains(text))
                        {
                            LogHelper.Log.Error(text, ex);
                            loggedMessages.Add(text);
                        }
                    }
                    finally
                    {
                        Thread.Sleep(TimeSleep);
                    }
                }
            });
            // The window is made here, on the UI thread, so the polling thread hands the library
            // a handle whose messages reach WndProc, also when the device is there at start.
            CreateHandle();
            thread.IsBackground = true;
            thread.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureInitialized()
        {
            try
            {
                // The flag is set on the first call, later calls return here, and the method does
                // no other work.
                if (initialized)
                {
                    return;
                }
                initialized = true;
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShowMsg(IntPtr code)
        {
            bool result = true;
            string text = "";
            try
            {
                // A zero pointer gives null here, which the whitespace check skips.
                text = Marshal.PtrToStringUni(code);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    string terminator = GetResourceString(0);
                    // Only texts longer than 12 characters get the terminator, and only when they
                    // don't already end with it.
                    if (text.Length > 12 && !text.EndsWith(terminator))
                    {
                        text = string.Concat(text, terminator);
                    }
                    SmallHelper.COPYDATASTRUCT copyData = default(SmallHelper.COPYDATASTRUCT);
                    copyData.dwData = IntPtr.Zero;
                    copyData.lpData = text;
                    // The byte count uses the default ANSI encoding, plus one for a terminating
                    // zero; 74 is WM_COPYDATA, and SendMessage waits until the target handles it.
                    copyData.cbData = 1 + Encoding.Default.GetBytes(text).Length;
                    SmallHelper.SendMessage(MainHandle, 74, 0, ref copyData);
                }
            }
            catch (Exception)
            {
                result = false;
            }
            // The scan is logged only when extracting and sending raised no exception, and the
            // library is told whether they did.
            if (result)
            {
                LogHelper.Log.Info(string.Concat(GetResourceString(6), text));
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void WndProc(ref Message m)
        {
            try
            {
                // Exceptions from the library are swallowed so that base.WndProc always runs.
                if (deviceReady)
                {
                    Dll_Camera.ISPHandleMessage(m.Msg, m.WParam, m.LParam, new Dll_Camera.HandleChar(ShowMsg));
                }
            }
            catch
            {
            }
            base.WndProc(ref m);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clearing the flag before ISPClose stops WndProc from handing messages to a closing
            // device.
            deviceReady = false;
            Dll_Camera.ISPClose();
            notifyIcon.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Form1_Load(object sender, EventArgs e)
        {
            // BeginInvoke runs ShrinkWindow after Load returns.
            BeginInvoke(new Action(ShrinkWindow));
            Hide();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShrinkWindow()
        {
            try
            {
                // A 1x1 size and 0.01 opacity keep the window a real message target while it is
                // nearly invisible.
                Size = new Size(1, 1);
                base.Opacity = 0.01;
            }
            catch
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // This releases only the tray components; the device is closed in Form1_FormClosed.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a tray icon whose menu holds only the exit item, on a borderless form that is
        /// kept out of the taskbar.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            contextMenuStrip = new ContextMenuStrip(components);
            exitMenuItem = new ToolStripMenuItem();
            notifyIcon = new NotifyIcon(components);
            contextMenuStrip.SuspendLayout();
            base.SuspendLayout();
            contextMenuStrip.Items.AddRange(new ToolStripItem[] { exitMenuItem });
            contextMenuStrip.Name = GetResourceString(52);
            contextMenuStrip.Size = new Size(153, 48);
            exitMenuItem.Name = GetResourceString(90);
            exitMenuItem.Size = new Size(152, 22);
            exitMenuItem.Text = GetResourceString(132);
            exitMenuItem.Click += new EventHandler(exitMenuItem_Click);
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon.BalloonTipText = GetResourceString(140);
            notifyIcon.BalloonTipTitle = GetResourceString(140);
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Icon = (Icon)resources.GetObject(GetResourceString(156));
            notifyIcon.Text = GetResourceString(140);
            notifyIcon.Visible = true;
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(284, 261);
            FormBorderStyle = FormBorderStyle.None;
            base.Icon = (Icon)resources.GetObject(GetResourceString(192));
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = GetResourceString(216);
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            base.Text = GetResourceString(230);
            base.FormClosed += new FormClosedEventHandler(Form1_FormClosed);
            base.Load += new EventHandler(Form1_Load);
            contextMenuStrip.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Every name, text, log message and resource key in this class comes through this lookup,
        /// and its result is cast from object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetResourceString(int index)
        {
            return (string)n1C67ScPmalPuZyoVp.kj7qpN1TDhLHAFkRhc.DqGWhaJvq(index);
        }
    }
}
