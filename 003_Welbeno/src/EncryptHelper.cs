using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Welbeno
{
    public class EncryptHelper
    {
        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] RSAEncry(string str, string _pemContent)
        {
            RSAParameters _rsaParameters = ConvertToRsaParameters(_pemContent);
            RSACryptoServiceProvider _rsaPrivateKey = new RSACryptoServiceProvider();
            _rsaPrivateKey.ImportParameters(_rsaParameters);
            return _rsaPrivateKey.Encrypt(Encoding.UTF8.GetBytes(str), false);
        }

        public static byte[] RSAEntryFromByte(string str, byte[] bs)
        {
            string _content = Encoding.UTF8.GetString(bs);
            return RSAEncry(str, _content);
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string AESDecrypt(string str, string key, bool LogHttpPostRaw = false)
        {
            byte[] keyArray;
            byte[] toEncryptArray=null;

            if (String.IsNullOrWhiteSpace(str))
            {
                return "";
            }
            keyArray = Encoding.UTF8.GetBytes(key);
            toEncryptArray = Convert.FromBase64String(str);
            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform cTransform = rDel.CreateDecryptor())
                {
                    byte[] rr = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                    string cResult = Encoding.UTF8.GetString(rr);

                    if (LogHttpPostRaw)
                    {
                        LogHelper.Log.Info("（debug查看http请求的原始请求内容）" + cResult);
                    }

                    return cResult;
                }
            }
        }

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string AESEncrypt(string str, string key)
        {            
            byte[] keyArray;

            byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);
            keyArray = Encoding.UTF8.GetBytes(key);
            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform cTransform = rDel.CreateEncryptor())
                {
                    byte[] rr = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                    return Convert.ToBase64String(rr, 0, rr.Length);
                }
            }
        }

        /// <summary>
        /// 解码公钥
        /// </summary>
        /// <param name="pemContent"></param>
        /// <returns></returns>
        private static RSAParameters ConvertToRsaParameters(object pemContent)
        {
            RSAParameters o = new RSAParameters();

            byte[] s = GetPemBytes(pemContent);

            int z, y;

            if (s[0] != 0x30)
            {
                throw new Exception(string.Format("格式错误 Actual result is:{0}", s[0].ToString("x2")));
            }

            y = 1;
            z = ReadLength(s, ref y);

            y = y + 1 + 16;
            z = ReadLength(s, ref y);

            y = y + 1 + 2;
            z = ReadLength(s, ref y);

            y = y + 1;
            o.Modulus = ReadInteger(s, ref y);

            o.Exponent = ReadInteger(s, ref y);

            return o;
        }

        /// <summary>
        /// 字符解码成长度
        /// </summary>
        /// <param name="e"></param>
        /// <param name="o"></param>
        /// <returns></returns>
        static int ReadLength(object e, ref int o)
        {
            int s, z, aa;
            s = ((byte[])e)[o];
            if (s == 0)
            {
                throw new ArgumentOutOfRangeException("length", "错误的格式");
            }
            if (s < 128)
            {
                return s;
            }

            s &= 127;
            z = 0;
            aa = s - 1;
            while (aa >= 0)
            {
                o = o + 1;
                z += ((byte[])e)[o] << (aa * 8);
                aa--;
            }
            return z;
        }

        static byte[] GetPemBytes(object e)
        {
            string y;
            string z;
            string footer;
            string aa;
            string body;

            //RSA公钥
            y = "PUBLIC KEY";
            aa = (string)e;
            z = string.Format("-----BEGIN {0}-----", y);
            footer = string.Format("-----END {0}-----", y);
            int start = aa.IndexOf(z) + z.Length;
            int end = aa.IndexOf(footer, start);
            body = aa;
            if (end > 0 && start > 0 && end - start > 0)
            {
                body = aa.Substring(start, end - start);
            }
            return Convert.FromBase64String(body);
        }

        private static byte[] ReadInteger(object e, ref int o)
        {
            EncryptHelper.DerSegment s = new EncryptHelper.DerSegment();
            int z;

            if (((byte[])e)[o] != 0x02)
            {
                throw new Exception("实体没有找到");
            }

            o = o + 1;
            z = ReadLength(e, ref o);
            s.StartIndex = o + 1;
            s.EndIndex = s.StartIndex + z - 1;
            o = s.StartIndex;

            while (((byte[])e)[o] == 0)
            {
                o = o + 1;
            }
            if (((byte[])e)[o] > 127)
            {
                s.StartIndex = o;
            }

            byte[] byteData = ((IEnumerable<byte>)e).Where(new Func<byte, int, bool>(s.IsInRange)).ToArray();
            o = s.EndIndex + 1;
            return byteData;
        }

        /// <summary>
        /// md5加密方法
        /// </summary>
        /// <param name="data">加密参数</param>
        /// <returns>加密结果</returns>
        public static string Md5Hex(string data)
        {
            StringBuilder sb = new StringBuilder();
            byte[] hash = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(data));
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2").ToLower());
            return sb.ToString();
        }

        /// <summary>
        /// 返回文件的SHA1哈希字符串
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileMD5(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    string str;
                    using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                    {
                        var r = sha1.ComputeHash(File.ReadAllBytes(filePath));
                        str = "";
                        for (int i = 0; i < r.Length; i++)
                        {
                            str += r[i].ToString("x2");
                        }
                    }
                    return str;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log.Fatal("获取文件的md检验码失败", ex);
                return "";
            }
            return "";
        }


        private sealed class DerSegment
        {
            public int StartIndex;
            public int EndIndex;

            internal bool IsInRange(byte key, int index)
            {
                return index >= this.StartIndex & index <= this.EndIndex;
            }
        }
    }
}
