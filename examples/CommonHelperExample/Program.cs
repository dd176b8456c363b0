using System;
using System.Linq;
using System.Text;
using CommonHelper;
using CommonHelper.SingleClass;

namespace CommonHelperExample
{
    /// <summary>
    /// Prints a bar code and a QR code from BarCodes as text rows, and cleans a scale's weight text.
    /// </summary>
    internal static class Program
    {
        // The printer stream starts with 16 control bytes and ends with 2.
        private static string AsText(byte[] printerBytes)
        {
            var text = new StringBuilder();
            foreach (byte b in printerBytes.Skip(16).Take(printerBytes.Length - 18))
            {
                text.Append(b == 219 ? '█' : b == 223 ? '▀' : b == 220 ? '▄' : (char)b);
            }
            return text.ToString().Replace("\r", "");
        }

        private static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.WriteLine("Bar code of 6901234567892:");
            Console.Write(AsText(BarCodes.GetBarCode("6901234567892", 120, 4)));
            Console.WriteLine("QR code of https://example.com/scan:");
            Console.Write(AsText(BarCodes.GetQrCode("https://example.com/scan")));
            Console.WriteLine("OnlyNumber(\" 12/3.5kg \") = " + CharDeal.OnlyNumber(" 12/3.5kg "));
        }
    }
}
