/*
 * Demonstrates the Welbeno helpers in the console. It saves a setting through ConfigXml and
 * reloads it from disk, encrypts and decrypts a string with AES, and prints a few string
 * conversions.
 */
using System;
using System.IO;
using System.Text;
using Welbeno;

namespace WelbenoExample
{
    /// <summary>
    /// Writes and reads back a ConfigXml value, makes an AES round trip and shows a few conversions.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string folder = Path.Combine(Path.GetTempPath(), "WelbenoExample");
            Directory.CreateDirectory(folder);
            ConfigXml config = ConfigXml.LoadFile(folder, "config.xml", "config.bak");
            config.SetInt("ScanDelay", 250);
            // A fresh LoadFile reads the file again, so the printed value shows whether SetInt
            // stored the setting on disk.
            Console.WriteLine("ScanDelay read back: " + ConfigXml.LoadFile(folder, "config.xml").GetInt("ScanDelay"));

            string key = "0123456789abcdef";
            string cipher = EncryptHelper.AESEncrypt("扫码 6901234567892", key);
            Console.WriteLine("AES: " + cipher + " -> " + EncryptHelper.AESDecrypt(cipher, key));

            Console.WriteLine("\"42\".ToInt() = " + "42".ToInt());
            // The last part, 300, is above 255, to show how validation treats a part that is out
            // of range.
            Console.WriteLine("\"192.168.1.300\".CheckIPValidate() = " + "192.168.1.300".CheckIPValidate());
            Console.WriteLine("\"255,128,0\".ToColor() = " + "255,128,0".ToColor());
            Console.WriteLine("\"10,20,300,200\".ToRectangle() = " + "10,20,300,200".ToRectangle());
        }
    }
}
