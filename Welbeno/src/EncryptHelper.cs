/*
 * Provides static helpers for RSA public-key encryption, AES string encryption and decryption, and
 * hex digests. RSA encryption decodes a PEM or bare Base64 public key to DER, then walks the DER
 * bytes by hand: ConvertToRsaParameters steps through fixed offsets and uses ReadLength and
 * ReadInteger to pull out the modulus and exponent. A shared position index is passed by ref, so
 * each read leaves it where the next read expects to begin. The AES pair uses UTF-8 key bytes in
 * ECB mode with PKCS7 padding and exchanges ciphertext as Base64.
 */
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
            // The key text is parsed again on every call; nothing is cached between encryptions.
            RSAParameters _rsaParameters = ConvertToRsaParameters(_pemContent);
            RSACryptoServiceProvider _rsaPublicKey = new RSACryptoServiceProvider();
            _rsaPublicKey.ImportParameters(_rsaParameters);
            // Passing false selects PKCS#1 v1.5 padding, so the UTF-8 input can be at most the
            // modulus length minus 11 bytes; for a 2048-bit key that is 245 bytes, and anything
            // longer throws.
            return _rsaPublicKey.Encrypt(Encoding.UTF8.GetBytes(str), false);
        }

        public static byte[] RSAEntryFromByte(string str, byte[] bs)
        {
            // The bytes are treated as UTF-8 PEM or Base64 text, not as raw DER.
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
            byte[] toDecryptArray=null;

            // Blank input returns an empty string before the key is touched, so an invalid key
            // goes unnoticed in that case.
            if (String.IsNullOrWhiteSpace(str))
            {
                return "";
            }
            keyArray = Encoding.UTF8.GetBytes(key);
            toDecryptArray = Convert.FromBase64String(str);
            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                // The UTF-8 key must come to 16, 24 or 32 bytes, or this assignment throws.
                rDel.Key = keyArray;
                // ECB uses no IV, so the same key alone is enough to decrypt what AESEncrypt
                // produced.
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform cTransform = rDel.CreateDecryptor())
                {
                    byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
                    string cResult = Encoding.UTF8.GetString(resultArray);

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

            // Empty input still yields one full padding block: 16 bytes, which is 24 Base64
            // characters.
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);
            keyArray = Encoding.UTF8.GetBytes(key);
            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform cTransform = rDel.CreateEncryptor())
                {
                    byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                    return Convert.ToBase64String(resultArray, 0, resultArray.Length);
                }
            }
        }

        /// <summary>
        /// 解码公钥
        /// </summary>
        /// <param name="pemContent"></param>
        /// <returns></returns>
        private static RSAParameters ConvertToRsaParameters(string pemContent)
        {
            RSAParameters parameters = new RSAParameters();

            byte[] der = GetPemBytes(pemContent);

            int length, position;

            // 0x30 is the DER SEQUENCE tag that a public key structure begins with.
            if (der[0] != 0x30)
            {
                throw new Exception(string.Format("格式错误 Actual result is:{0}", der[0].ToString("x2")));
            }

            position = 1;
            // After each ReadLength call, position sits on the last length byte, which is why each
            // following step adds 1.
            length = ReadLength(der, ref position);

            // Jumps past the algorithm identifier as a fixed-size block, landing on the BIT STRING
            // length byte; keys with a different identifier length will be misread.
            position = position + 1 + 16;
            length = ReadLength(der, ref position);

            // Skips the BIT STRING unused-bits byte and the inner SEQUENCE tag to reach that
            // sequence's length byte.
            position = position + 1 + 2;
            length = ReadLength(der, ref position);

            // Moves onto the INTEGER tag of the modulus; the exponent integer follows it directly.
            position = position + 1;
            parameters.Modulus = ReadInteger(der, ref position);

            parameters.Exponent = ReadInteger(der, ref position);

            return parameters;
        }

        /// <summary>
        /// 字符解码成长度
        /// </summary>
        /// <param name="der"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        static int ReadLength(byte[] der, ref int position)
        {
            int lengthByte, length, byteIndex;
            lengthByte = der[position];
            if (lengthByte == 0)
            {
                throw new ArgumentOutOfRangeException("length", "错误的格式");
            }
            // Short form: below 128 the byte is the length itself, and position stays on it.
            if (lengthByte < 128)
            {
                return lengthByte;
            }

            // Long form: the low 7 bits count the big-endian length bytes that follow. For 0x82
            // 0x01 0x0F the count is 2 and the length is 0x01<<8 + 0x0F = 271, with position left
            // on 0x0F.
            lengthByte &= 127;
            length = 0;
            byteIndex = lengthByte - 1;
            while (byteIndex >= 0)
            {
                position = position + 1;
                length += der[position] << (byteIndex * 8);
                byteIndex--;
            }
            return length;
        }

        static byte[] GetPemBytes(string pem)
        {
            string keyType;
            string header;
            string footer;
            string body;

            //RSA公钥
            keyType = "PUBLIC KEY";
            header = string.Format("-----BEGIN {0}-----", keyType);
            footer = string.Format("-----END {0}-----", keyType);
            // If the header is missing, IndexOf gives -1, so start becomes header.Length - 1 and
            // not a negative number.
            int start = pem.IndexOf(header) + header.Length;
            int end = pem.IndexOf(footer, start);
            body = pem;
            // Without a matching header and footer, the whole input is decoded as bare Base64;
            // line breaks inside the body are allowed because FromBase64String ignores whitespace.
            if (end > 0 && start > 0 && end - start > 0)
            {
                body = pem.Substring(start, end - start);
            }
            return Convert.FromBase64String(body);
        }

        private static byte[] ReadInteger(byte[] der, ref int position)
        {
            DerSegment segment = new DerSegment();
            int length;

            if (der[position] != 0x02)
            {
                throw new Exception("实体没有找到");
            }

            position = position + 1;
            length = ReadLength(der, ref position);
            // StartIndex is the first content byte and EndIndex the last, both inclusive array
            // indexes.
            segment.StartIndex = position + 1;
            segment.EndIndex = segment.StartIndex + length - 1;
            position = segment.StartIndex;

            // Leading zero bytes are skipped to find the first significant byte.
            while (der[position] == 0)
            {
                position = position + 1;
            }
            // The start moves up only when the first non-zero byte has its high bit set, which
            // drops the DER sign padding. For example, 02 82 01 01 00 C3… gives a 256-byte
            // modulus, while 02 03 01 00 01 gives exponent bytes 01 00 01 unchanged.
            if (der[position] > 127)
            {
                segment.StartIndex = position;
            }

            byte[] byteData = der.Where(segment.IsInRange).ToArray();
            // Leaves position on the tag byte after this integer, ready for the next ReadInteger.
            position = segment.EndIndex + 1;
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
            // Produces 16 hash bytes, so the result is always 32 lowercase hex characters.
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
                // A missing file returns an empty string without logging.
                if (File.Exists(filePath))
                {
                    string str;
                    using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                    {
                        // Reads the whole file into memory and hashes it with SHA1, giving 20
                        // bytes, or 40 hex characters.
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
                // Any read or hash failure is logged and turned into an empty string, so callers
                // cannot tell a failure apart from a missing file.
                LogHelper.Log.Fatal("获取文件的md检验码失败", ex);
                return "";
            }
            return "";
        }


        private sealed class DerSegment
        {
            public int StartIndex;
            public int EndIndex;

            /// <summary>
            /// Used as an indexed Where predicate: the index is the position in the whole DER
            /// array, and the range includes both ends.
            /// </summary>
            internal bool IsInRange(byte key, int index)
            {
                return index >= this.StartIndex & index <= this.EndIndex;
            }
        }
    }
}
