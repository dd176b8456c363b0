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
            char start0 = (char)48;
            char end9 = (char)57;
            List<char> newRandom1 = new List<char>();
            // Pool order is digits 0-9, then lowercase a-z, then uppercase A-Z, 62 characters in
            // total.
            for (int i1 = start0; i1 <= end9; i1++)
            {
                //数字
                newRandom1.Add((char)i1);
            }

            char startA = (char)97;
            char endZ = (char)122;
            for (int i2 = startA; i2 <= endZ; i2++)
            {
                //小写字母
                newRandom1.Add((char)i2);
            }


            char startA1 = (char)65;
            char endZ1 = (char)90;
            for (int i2 = startA1; i2 <= endZ1; i2++)
            {
                //大写字母
                newRandom1.Add((char)i2);
            }


            int count1 = lengthCount;
            string result = "";
            using (RNGCryptoServiceProvider rm1 = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                while (count1 > 0)
                {
                    rm1.GetBytes(buffer);
                    // Four random bytes form a UInt32, reduced modulo 62 to pick an index into the
                    // pool.
                    int index1 = (int)(BitConverter.ToUInt32(buffer, 0) % (uint)newRandom1.Count);
                    result += newRandom1[index1];
                    count1--;
                }
            }

            // The loop already makes exactly lengthCount characters, so the padding adds nothing
            // for positive lengths. Zero gives "", and a negative length throws here.
            result = result.PadLeft(lengthCount, '0');
            return result;
        }
    }
}
