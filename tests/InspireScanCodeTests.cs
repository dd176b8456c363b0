/*
 * Tests Form1 and the InspireScanCode program end to end. What they forward is caught by a
 * GetSendMessage hook on a receiving form, and log.txt is checked for matching entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CommonHelper;
using InspireScanCode;
using Xunit;

namespace Tests
{
    // Mono's Windows Forms must not make windows on two threads at once.
    [Collection("Windows")]
    public class InspireScanCodeTests
    {
        /// <summary>
        /// The same log.txt that Log writes in the application base folder.
        /// </summary>
        private static readonly string LogFile = Path.Combine(GlobalParams.GlobalMemory.AppStartPath, "log.txt");

        private static void Show(Form1 form, string code)
        {
            IntPtr text = Marshal.StringToHGlobalUni(code);
            Assert.True(form.ShowMsg(text));
            // Freed only after ShowMsg returns, since the form reads the string through this
            // pointer.
            Marshal.FreeHGlobal(text);
        }

        [Fact]
        public void ShowMsgForwardsCodesToMainHandle()
        {
            using (Form receiver = new Form())
            using (Form1 form = new Form1 { MainHandle = receiver.Handle })
            {
                var received = new List<string>();
                var hook = new GetSendMessage(receiver.Handle);
                hook.GetMessage += e => received.Add(e.ToString());

                Show(form, "123456789012");
                Show(form, "1234567890123");
                Show(form, "1234567890abc#0");
                Show(form, "  ");
                // A 12-character code arrives unchanged and a 13-character one gains "#0". A code
                // already ending in "#0" is not extended. A blank code sends nothing, though
                // ShowMsg still returns true.
                Assert.Equal(new[] { "0-123456789012", "0-1234567890123#0", "0-1234567890abc#0" }, received);
                Assert.Contains("#61234567890123#0", File.ReadAllText(LogFile));
                GC.KeepAlive(hook);
            }
        }

        private static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProgramPollsTheScannerAndForwardsScansUntilExit(bool pluggedAtStart)
        {
            string scanner = Path.Combine(WelbenoTests.NewTempDir(), "scanner.txt");
            // The test treats this file as the scanner: creating it plugs the device in, and each
            // appended line is a scan.
            Environment.SetEnvironmentVariable("ISP_SCANNER_FILE", scanner);
            if (pluggedAtStart)
            {
                File.WriteAllText(scanner, "");
            }
            File.AppendAllText(LogFile, "");
            // Only log text written after this offset counts, so earlier runs do not affect the
            // counts.
            int logStart = File.ReadAllText(LogFile).Length;
            Func<string> newLog = () => File.ReadAllText(LogFile).Substring(logStart);
            using (Form receiver = new Form())
            {
                var received = new List<string>();
                var hook = new GetSendMessage(receiver.Handle);
                hook.GetMessage += e => { lock (received) received.Add(e.Msg); };
                // Main runs on its own STA thread with the receiver's handle as its first
                // argument, as the tray program would be started.
                Thread program = new Thread(() => Program.Main(new[] { receiver.Handle.ToInt64().ToString() }));
                program.SetApartmentState(ApartmentState.STA);
                program.Start();
                MqttAliBaseTests.WaitFor(() => Application.OpenForms.OfType<Form1>().Any());
                Form1 form = Application.OpenForms.OfType<Form1>().Single();
                try
                {
                    if (!pluggedAtStart)
                    {
                        MqttAliBaseTests.WaitFor(() => newLog().Contains("#448"));
                        // Creates the file some time after the first #448 entry; the assertions
                        // below expect #448 only once despite this wait.
                        Thread.Sleep(2500);
                        File.WriteAllText(scanner, "");
                    }
                    MqttAliBaseTests.WaitFor(() => newLog().Contains("#428"));
                    Assert.Equal(pluggedAtStart ? 0 : 1, Count(newLog(), "#448"));
                    Assert.Equal(1, Count(newLog(), "#428"));

                    File.AppendAllText(scanner, "6901234567892\n");
                    MqttAliBaseTests.WaitFor(() => { lock (received) return received.Count == 1; });
                    // The forwarded text gains "#0", and the log records it after "#6".
                    Assert.Equal("6901234567892#0", received[0]);
                    Assert.Contains("#66901234567892#0", newLog());
                }
                finally
                {
                    // Watches the private tray icon so the test can confirm that exiting disposes
                    // it.
                    FieldInfo field = typeof(Form1).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance);
                    bool iconDisposed = false;
                    ((NotifyIcon)field.GetValue(form)).Disposed += (s, e) => iconDisposed = true;
                    var exit = (ToolStripMenuItem)typeof(Form1).GetField("exitMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // The exit item is clicked on the form's own thread, and Main must then return
                    // within ten seconds.
                    form.BeginInvoke(new Action(exit.PerformClick));
                    Assert.True(program.Join(10000));
                    Assert.True(iconDisposed);
                    File.Delete(scanner);
                    // Keeps the hook reachable to the end, so it is not collected while messages
                    // may still arrive.
                    GC.KeepAlive(hook);
                }
            }
        }
    }
}
