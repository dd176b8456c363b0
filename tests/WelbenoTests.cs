/*
 * Covers the Welbeno helpers: ConfigXml persistence with a backup file, EncryptHelper's RSA, AES
 * and hash functions, random strings, conversion extension methods, and HttpTransferData against a
 * local HttpListener. NewTempDir gives each test a fresh directory under the temp path and is
 * shared by the other test classes. Der and PublicKeyPem build a PEM public key from an RSA key by
 * hand, so the helper can encrypt with it while the framework's provider decrypts with the private
 * half. Serve picks a free port and answers each request on a background thread until the listener
 * is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Welbeno;
using Xunit;

namespace Tests
{
    public class WelbenoTests
    {
        /// <summary>
        /// "N" formats the GUID as 32 hex digits without dashes; the directory is never removed.
        /// </summary>
        internal static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ConfigXmlSavesReloadsAndFallsBackToBackup()
        {
            string dir = NewTempDir();
            // The file does not exist yet; the test starts from an empty config.
            ConfigXml config = ConfigXml.LoadFile(dir, "c.xml", "c.bak");
            config["name"] = "scanner";
            config.SetInt("count", 42);
            config.SetBool("on", true);
            config.SetDecimal("weight", 3m);
            config["text"] = "abc";
            config["a/b"] = "nested";

            // No save call is made, yet the reload sees every value, so each setter writes the
            // file.
            ConfigXml reloaded = ConfigXml.LoadFile(dir, "c.xml", "c.bak");
            Assert.Equal("scanner", reloaded["name"]);
            Assert.Equal(42, reloaded.GetInt("count"));
            // A value set as a string is read back by GetInt as a parsed number.
            reloaded["count"] = "43";
            Assert.Equal(43, reloaded.GetInt("count"));
            Assert.Equal("nested", reloaded["a/b"]);
            Assert.True(reloaded.GetBool("on"));
            Assert.Equal(3m, reloaded.GetDecimal("weight"));
            // "abc" does not parse as an int, so GetInt returns the given default 7.
            Assert.Equal(7, reloaded.GetInt("text", 7));
            Assert.Equal("none", reloaded.GetString("missing", "none"));

            // With the main file corrupt, naming the backup recovers the saved values; without a
            // backup, a missing key reads as "".
            File.WriteAllText(Path.Combine(dir, "c.xml"), "<broken");
            Assert.Equal("scanner", ConfigXml.LoadFile(dir, "c.xml", "c.bak")["name"]);
            Assert.Equal("", ConfigXml.LoadFile(dir, "c.xml")["name"]);
        }

        /// <summary>
        /// Emits the tag, 0x82, then the content length as two big-endian bytes, always that long
        /// form; 300 bytes of content give 0x82, 0x01, 0x2C.
        /// </summary>
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            var result = new List<byte> { tag, 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            result.AddRange(content);
            return result.ToArray();
        }

        private static string PublicKeyPem(RSAParameters key)
        {
            byte[] algorithm = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            // The leading zero keeps the modulus's top bit from marking the integer as negative.
            byte[] modulus = new byte[] { 0 }.Concat(key.Modulus).ToArray();
            // The exponent uses the one-byte length form directly, since its length fits in a
            // single byte.
            byte[] rsaKey = Der(0x30, Der(0x02, modulus), new byte[] { 0x02, (byte)key.Exponent.Length }, key.Exponent);
            // The zero byte opening the bit string is its count of unused bits.
            byte[] spki = Der(0x30, algorithm, Der(0x03, new byte[] { 0 }, rsaKey));
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki) + "\n-----END PUBLIC KEY-----";
        }

        [Fact]
        public void EncryptHelperRsaAesAndHashes()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string pem = PublicKeyPem(rsa.ExportParameters(false));
                // Decrypt with fOAEP false uses PKCS#1 v1.5 padding, so the helper's ciphertext
                // must use that padding to decrypt.
                Assert.Equal("秘密 text", Encoding.UTF8.GetString(rsa.Decrypt(EncryptHelper.RSAEncry("秘密 text", pem), false)));
                // This overload takes the PEM text as UTF-8 bytes instead of a string.
                byte[] fromBytes = EncryptHelper.RSAEntryFromByte("x", Encoding.UTF8.GetBytes(pem));
                Assert.Equal("x", Encoding.UTF8.GetString(rsa.Decrypt(fromBytes, false)));
            }

            string cipher = EncryptHelper.AESEncrypt("扫码 123", "0123456789abcdef");
            Assert.Equal("扫码 123", EncryptHelper.AESDecrypt(cipher, "0123456789abcdef"));
            // A blank ciphertext decrypts to "" instead of throwing.
            Assert.Equal("", EncryptHelper.AESDecrypt(" ", "0123456789abcdef"));

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptHelper.Md5Hex("abc"));
            string file = Path.Combine(NewTempDir(), "f.txt");
            File.WriteAllText(file, "abc");
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", EncryptHelper.GetFileMD5(file));
            // A missing file gives "" rather than an exception.
            Assert.Equal("", EncryptHelper.GetFileMD5(file + ".missing"));
        }

        [Fact]
        public void GetRandomCharGivesAlphanumericsOfLength()
        {
            string text = PublicHelper.GetRandomChar(64);
            Assert.Equal(64, text.Length);
            // Every character must be an ASCII letter or digit, and two calls must differ.
            Assert.All(text, c => Assert.True(char.IsLetterOrDigit(c) && c < 128));
            Assert.NotEqual(text, PublicHelper.GetRandomChar(64));
            Assert.Equal("", PublicHelper.GetRandomChar(0));
        }

        /// <summary>
        /// Pack = 1 removes the padding after the short, so the struct is six bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Packet
        {
            public short Id;
            public int Value;
        }

        [Fact]
        public void CoreExtensionsConvert()
        {
            Assert.Equal(12, "12".ToInt());
            // 3000000000 does not fit an int, so the default 5 is returned.
            Assert.Equal(5, "3000000000".ToInt(5));
            Assert.Equal(0m, ((object)null).ToDecimal());
            // Text that does not parse yields double.MinValue, not zero.
            Assert.Equal(double.MinValue, "x".ToDouble());
            Assert.Equal("", ((object)null).ToStringNew());
            // Uppercase hex, two digits per byte, with no separator.
            Assert.Equal("0AFF", new byte[] { 0x0A, 0xFF }.ByteToString());
            // GetEndTime keeps the date and sets the time to 23:59:59.
            Assert.Equal("2024-05-01 23:59:59", new DateTime(2024, 5, 1, 8, 0, 0).GetEndTime().ToDateTimeFormat());

            Assert.True("192.168.1.1".CheckIPValidate());
            // A first octet of 0, three parts, a part over 255, blank text, letters and an empty
            // part are all rejected.
            Assert.False("0.1.2.3".CheckIPValidate());
            Assert.False("1.2.3".CheckIPValidate());
            Assert.False("1.2.3.256".CheckIPValidate());
            Assert.False(" ".CheckIPValidate());
            Assert.False("1.a.2.3".CheckIPValidate());
            Assert.False("1..2.3.4".CheckIPValidate());

            // A fullwidth comma and a pipe both separate parts; a component outside 0 to 255 or a
            // count other than three gives null.
            Assert.Equal(Color.FromArgb(255, 0, 128), "255，0|128".ToColor());
            Assert.Null("300,-1,0".ToColor());
            Assert.Null("1,2".ToColor());
            Assert.Equal(new Point(1, 2), "1,2".ToPoint());
            // A wrong part count yields the empty value instead of null.
            Assert.Equal(Point.Empty, "1,2,3".ToPoint());
            Assert.Equal(new Rectangle(1, 2, 100, 200), "1,2,100,200".ToRectangle());
            Assert.Equal(Rectangle.Empty, "1,2".ToRectangle());

            byte[] bytes = new Packet { Id = 1, Value = 0x01020304 }.StructToBytes();
            // On a little-endian machine Id 1 is stored as 1, 0 and Value 0x01020304 as 4, 3, 2,
            // 1.
            Assert.Equal(new byte[] { 1, 0, 4, 3, 2, 1 }, bytes);
            Assert.Equal(0x01020304, ((Packet)bytes.BytesToStruct(typeof(Packet))).Value);
        }

        private static string Serve(out HttpListener listener, Func<HttpListenerRequest, string> reply)
        {
            // Binding port 0 lets the system choose a free port, which is read and released for
            // the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";
            var server = new HttpListener();
            server.Prefixes.Add(prefix);
            server.Start();
            listener = server;
            new Thread(() =>
            {
                try
                {
                    // Once the listener closes, GetContext throws; the empty catch ends the thread
                    // quietly.
                    while (server.IsListening)
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(reply(context.Request));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        [Fact]
        public void HttpTransferDataDownloadsAndPosts()
        {
            HttpListener listener;
            string prefix = Serve(out listener, request =>
                request.HttpMethod == "POST" ? "got:" + new StreamReader(request.InputStream).ReadToEnd() : "file " + request.Url.AbsolutePath);
            var http = new HttpTransferData();
            string dir = NewTempDir();
            string file = Path.Combine(dir, "sub", "a.txt");
            try
            {
                // DownFile creates the missing "sub" directory for the target.
                Assert.True(http.DownFile(prefix + "a", file));
                Assert.Equal("file /a", File.ReadAllText(file));

                var done = new ManualResetEvent(false);
                bool success = false;
                string asyncFile = Path.Combine(dir, "b.txt");
                // The call returns true once the download starts; the callback reports the outcome
                // later.
                Assert.True(http.DownFileAsync(prefix + "b", asyncFile, null, (ok, path, error) => { success = ok; done.Set(); }));
                Assert.True(done.WaitOne(20000));
                Assert.True(success);
                Assert.Equal("file /b", File.ReadAllText(asyncFile));

                Assert.Equal("got:{\"a\":\"值\"}", http.HttpPostRaw(prefix + "post", "{\"a\":\"值\"}"));
            }
            finally
            {
                listener.Close();
            }
            // After the listener closes, HttpPostRaw returns "" instead of throwing.
            Assert.Equal("", new HttpTransferData().HttpPostRaw(prefix + "post", "{}"));
            // Failed downloads, sync and async, leave the earlier file's content intact and no
            // extra file beside it.
            Assert.False(http.DownFile(prefix + "a", file));
            Assert.Equal("file /a", File.ReadAllText(file));
            var failed = new ManualResetEvent(false);
            Assert.True(http.DownFileAsync(prefix + "b", file, null, (ok, path, error) => failed.Set()));
            Assert.True(failed.WaitOne(20000));
            Assert.Equal("file /a", File.ReadAllText(file));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
        }
    }
}
