/*
 * Unit tests for CommonHelper: printer byte streams from BarCodes, GDI frame regions, icon hit
 * testing, number cleanup and the credentials that MqttSign calculates.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommonHelper;
using CommonHelper.SingleClass;
using Xunit;

namespace Tests
{
    public class CommonHelperTests
    {
        private static readonly byte[] Start = { 27, 64, 28, 46, 27, 82, 0, 27, 116, 0, 27, 77, 0, 27, 51, 16 };

        /// <summary>
        /// Checks the fixed 16-byte start and 2-byte end of a printer stream. The body may hold
        /// only bytes 219, 223, 220, space, CR and LF, and must contain at least one 219. Returns
        /// the number of CRLF-ended rows, which is one less than the pieces left by splitting on
        /// CRLF.
        /// </summary>
        private static int CheckPrinterStream(byte[] data)
        {
            Assert.Equal(Start, data.Take(Start.Length).ToArray());
            Assert.Equal(new byte[] { 27, 64 }, data.Skip(data.Length - 2).ToArray());
            byte[] body = data.Skip(Start.Length).Take(data.Length - Start.Length - 2).ToArray();
            Assert.All(body, b => Assert.Contains(b, new byte[] { 219, 223, 220, 32, 13, 10 }));
            Assert.Contains((byte)219, body);
            return Encoding.ASCII.GetString(body).Split(new[] { "\r\n" }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void BarCodesDrawRowsOfBlocksBetweenControlBytes()
        {
            // A QR text row covers two matrix rows: "hello" is a 21-module code with a 4-module
            // quiet zone on each side, 29 rows in all, so 15 text rows.
            Assert.Equal(15, CheckPrinterStream(BarCodes.GetQrCode("hello", 25)));
            // The bar code pairs matrix rows the same way: 10 rows give 5 text rows.
            Assert.Equal(5, CheckPrinterStream(BarCodes.GetBarCode("12345", 40, 10)));
        }

        [Fact]
        public void CreateRectangleRegionMakesFrameOrFullRegion()
        {
            Rectangle rect = new Rectangle(0, 0, 100, 50);
            // With a frame 3 pixels thick, (1,1) lies in the border and the centre (50,25) lies in
            // the hole.
            Region frame = GdiHelper.CreateRectangleRegion(rect, 3);
            Assert.True(frame.IsVisible(1, 1));
            Assert.False(frame.IsVisible(50, 25));
            // Thickness 0, and 25 (half the 50-pixel height), both give a region that covers the
            // centre.
            Assert.True(GdiHelper.CreateRectangleRegion(rect, 0).IsVisible(50, 25));
            Assert.True(GdiHelper.CreateRectangleRegion(rect, 25).IsVisible(50, 25));
        }

        [Fact]
        public void InIconRectCountsBothEdges()
        {
            // The icon spans x 10 to 15 and y 20 to 25 with both ends included, so x 16 and y 26
            // fall outside.
            IconInfo icon = new IconInfo { X = 10, Y = 20, Width = 5, Height = 5 };
            Assert.True(icon.InIconRect(new Point(10, 20)));
            Assert.True(icon.InIconRect(new Point(15, 25)));
            Assert.False(icon.InIconRect(new Point(16, 20)));
            Assert.False(icon.InIconRect(new Point(9, 20)));
            Assert.False(icon.InIconRect(new Point(10, 26)));
        }

        [Fact]
        public void OnlyNumberKeepsDigitsAndPoints()
        {
            Assert.Equal("123.5", CharDeal.OnlyNumber(" 12/3.5kg "));
        }

        [Fact]
        public void MqttSignCalculatesSignatureFromOneTimestamp()
        {
            MqttSign sign = new MqttSign();
            // A null device name fails and leaves Username unset.
            Assert.False(sign.calculate("pk", null, "secret"));
            Assert.Null(sign.Username);

            Assert.True(sign.calculate("pk", "dev", "secret"));
            Assert.Equal("dev#524pk", sign.Username);
            Assert.StartsWith("pk#550dev#626", sign.Clientid);
            // The timestamp is cut from the client id between the fixed prefix and the #652
            // suffix, and it must fall within the last minute. The password must then equal the
            // dash-separated hex HMAC-SHA256, keyed with the secret, of text built from that same
            // timestamp.
            string timestamp = sign.Clientid.Substring("pk#550dev#626".Length).Replace("#652", "");
            Assert.InRange(long.Parse(timestamp), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1);
            string text = "#530pk#550dev#556dev#580pk#604" + timestamp;
            byte[] hash = new HMACSHA256(Encoding.UTF8.GetBytes("secret")).ComputeHash(Encoding.UTF8.GetBytes(text));
            Assert.Equal(BitConverter.ToString(hash), sign.Password);
        }
    }
}
