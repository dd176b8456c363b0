/*
 * Builds a printer byte stream that draws a QR code or a Code 128 barcode as text characters.
 * Create writes a fixed run of control sequences that begin with byte 27, and has ZXing encode the
 * value into a BitMatrix. It then walks that matrix two pixel rows at a time, emitting one byte
 * per column and CR LF after each row pair. It ends with the same two-byte sequence it began with.
 * GetBarCode and GetQrCode only pick the branch and forward the sizes.
 */
using System;
using System.Collections.Generic;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace CommonHelper
{
    /// <summary>
    /// 条码管理器
    /// </summary>
    public class BarCodes
    {
        /// <summary>
        /// option selects the branch, and any value other than "qrcode" or "barcode" yields only
        /// the header and trailer bytes. left is the number of spaces put before each text line. A
        /// null width or height falls back to 500, or to 150 for the barcode height.
        /// </summary>
        private static byte[] Create(string option, string value, int? width, int? height, int left = 0)
        {
            var bc = new List<byte>();
            // Fixed setup sequences go out before any image data, in this order. The trailer
            // repeats the first of them.
            bc.AddRange(new byte[] { 27, 64 });
            bc.AddRange(new byte[] { 28, 46 });
            bc.AddRange(new byte[] { 27, 82, 0 });
            bc.AddRange(new byte[] { 27, 116, 0 });
            bc.AddRange(new byte[] { 27, 77, 0 });
            bc.AddRange(new byte[] { 27, 51, 16 });
            BarcodeWriter write = new BarcodeWriter();
            if (option == "qrcode")
            {
                write.Options = new QrCodeEncodingOptions()
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width == null ? 500 : Convert.ToInt32(width),
                    Height = height == null ? 500 : Convert.ToInt32(height),
                    ErrorCorrection = ErrorCorrectionLevel.M
                };
                write.Format = BarcodeFormat.QR_CODE;
                // The loops below read m[i, j] as column i and row j, and they also use Width as
                // the row count, so they rely on the matrix being square.
                BitMatrix m = write.Encode(value);
                // Each text line covers pixel rows j and j+1. A 25-row matrix therefore gives 13
                // lines, and the last line has only its upper half.
                for (var j = 0; j < m.Width; j += 2)
                {
                    for (int k = 0; k < left; k++)
                    {
                        bc.Add(32);
                    }
                    for (var i = 0; i < m.Width; i++)
                    {

                        // The m.Width > j + 1 test keeps row j + 1 from being read when j is the
                        // last row of an odd count. The four branches pick a byte by which of the
                        // two stacked pixels are dark: both, upper only, lower only, or neither
                        // (space 32).
                        if (m[i, j] && m.Width > j + 1 && m[i, j + 1])
                        {
                            bc.Add(219);
                        }
                        else if (m[i, j] == true)
                        {
                            bc.Add(223);
                        }
                        else if (m.Width > j + 1 && m[i, j + 1])
                        {
                            bc.Add(220);
                        }
                        else
                        {
                            bc.Add(32);
                        }

                    }
                    // CR LF ends each line, so the next row pair starts again at the left margin.
                    bc.Add(13);
                    bc.Add(10);
                }
            }
            else if (option == "barcode")
            {
                write.Options = new Code128EncodingOptions()
                {
                    Width = width == null ? 500 : Convert.ToInt32(width),
                    Height = height == null ? 150 : Convert.ToInt32(height),
                };
                write.Format = BarcodeFormat.CODE_128;
                // The matrix is encoded through MultiFormatWriter with the sizes taken from the
                // options. Below, b[j, i] is column j and row i.
                BitMatrix b = new MultiFormatWriter().encode(value, BarcodeFormat.CODE_128, write.Options.Width, write.Options.Height);
                // As in the QR branch, each text row pairs row i with row i+1, so the loop steps by
                // 2.
                for (var i = 0; i < b.Height; i += 2)
                {
                    for (int k = 0; k < left; k++)
                    {
                        bc.Add(32);
                    }
                    for (var j = 0; j < b.Width; j++)
                    {
                        // This is the same four-way choice as in the QR loop, with bounds checks
                        // on i + 1 for the final row. With the default height of 10, rows 0, 2, 4,
                        // 6 and 8 give five text lines.
                        if (b[j, i] && i + 1 < b.Height && b.Width > i + 1 && b[j, i + 1])
                        {
                            bc.Add(219);
                        }
                        else if (b[j, i])
                        {
                            bc.Add(223);
                        }
                        else if (i + 1 < b.Height && b.Width > i + 1 && b[j, i + 1])
                        {
                            bc.Add(220);
                        }
                        else
                        {
                            bc.Add(32);
                        }
                    }
                    bc.Add(13);
                    bc.Add(10);
                }
            }
            bc.AddRange(new byte[] { 27, 64 });
            return bc.ToArray();
        }

        /// <summary>
        /// 生成一维码
        /// </summary>
        public static byte[] GetBarCode(string value, int? width = 40, int? height = 10)
        {
            return Create("barcode", value, width, height);
        }

        /// <summary>
        /// 生成qr码
        /// </summary>
        public static byte[] GetQrCode(string value, int? sideLength = 25)
        {
            // The one side length is used as both width and height so that the QR matrix is
            // square, which the QR loop in Create depends on.
            return Create("qrcode", value, sideLength, sideLength);
        }

    }
}
