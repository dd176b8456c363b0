/*
 * Checks that GetSendMessage raises GetMessage for text sent to its window, and that it raises
 * nothing after Stop.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using CommonHelper;
using Xunit;

namespace Tests
{
    [Collection("Windows")]
    public class GetSendMessageTests
    {
        [Fact]
        public void CopyDataMessagesRaiseGetMessageUntilStopped()
        {
            using (Form window = new Form())
            {
                var received = new List<string>();
                var hook = new GetSendMessage(window.Handle);
                hook.GetMessage += e => received.Add(e.ToString());

                // Under German culture 2.5 would format as 2,5, so the expected "2.5" shows the
                // arguments are not formatted with the thread culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                hook.SendMessage(window.Handle, "abc");
                hook.SendMessage(window.Handle, "{0}-{1}", 1, 2.5);
                Assert.Equal(new[] { "1280-abc", "1280-1-2.5" }, received);

                hook.Stop();
                hook.SendMessage(window.Handle, "after");
                // The message sent after Stop is not seen.
                Assert.Equal(2, received.Count);
            }
        }
    }
}
