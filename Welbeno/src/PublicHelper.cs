/*
 * Builds a random string of the requested length from 62 characters (digits and ASCII letters).
 * Each character is picked with four bytes from a cryptographic random generator.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing.Imaging;

namespace Welbeno
{
    public class PublicHelper
    {



        /// <summary>
        /// 获取随机字符串
        /// </summary>
        /// <param name="lengthCount"></param>
        /// <returns></returns>
        public static string GetRandomChar(int lengthCount)
        {
            char start0 = '0';
            char end9 = '9';
            // The pool is ordered digits, lowercase, uppercase, so indexes 0-9, 10-35 and 36-61.
            List<char> characters = new List<char>();
            for (int i1 = start0; i1 <= end9; i1++)
            {
                //数字
                characters.Add((char)i1);
            }

            char startLower = 'a';
            char endLower = 'z';
            for (int i2 = startLower; i2 <= endLower; i2++)
            {
                //小写字母
                characters.Add((char)i2);
            }


            char startUpper = 'A';
            char endUpper = 'Z';
            for (int i2 = startUpper; i2 <= endUpper; i2++)
            {
                //大写字母
                characters.Add((char)i2);
            }


            int count = lengthCount;
            string result = "";
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                // A zero or negative length skips the loop and leaves an empty string.
                while (count > 0)
                {
                    random.GetBytes(buffer);
                    // The four bytes are read as an unsigned int and taken modulo 62. For example,
                    // 100 gives 38, which is 'C'.
                    int index = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)characters.Count);
                    result += characters[index];
                    count--;
                }
            }

            // A negative length makes PadLeft throw ArgumentOutOfRangeException.
            result = result.PadLeft(lengthCount, '0');
            return result;
        }
    }
}
