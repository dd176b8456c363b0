using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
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
        private static void Show(Form1 form, string code)
        {
            IntPtr text = Marshal.StringToHGlobalUni(code);
            Assert.True(form.ShowMsg(text));
            Marshal.FreeHGlobal(text);
        }

        [Fact]
        public void ShowMsgForwardsCodesToMainHandle()
        {
            using (Form receiver = new Form())
            using (Form1 form = new Form1 { MainHandle = receiver.Handle })
            {
                var received = new List<string>();
                new GetSendMessage(receiver.Handle).GetMessage += e => received.Add(e.ToString());

                Show(form, "123456789012");
                Show(form, "1234567890123");
                Show(form, "1234567890abc#0");
                Show(form, "  ");
                Assert.Equal(new[] { "0-123456789012", "0-1234567890123#0", "0-1234567890abc#0" }, received);
                Assert.Contains("#61234567890123#0", File.ReadAllText(LogHelper.Log.LogFile));
            }
        }
    }
}
