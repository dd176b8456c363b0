using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Welbeno
{
    /// <summary>
    /// 类型扩展方法类
    /// </summary>
    public static class WelbenoCoreExtensions
    {
        # region 数字

        /// <summary>
        /// 转成Double类型
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="_default">转换失败返回默认值</param>
        /// <returns></returns>
        public static double ToDouble(this object obj, double _default = Double.MinValue)
        {
            // A null input gives the default directly, so null never reaches ToString.
            if (obj == null)
            {
                return _default;
            }

            double result;
            // Parsing uses the current culture, so "1,5" and "1.5" may read differently on
            // different machines. On failure the result is Double.MinValue unless a default is
            // given.
            if (!double.TryParse(obj.ToString(), out result))
            {
                result = _default;
            }
            return result;
        }


        /// <summary>
        /// 转成Decimal类型
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="_default">转换失败返回默认值</param>
        /// <returns></returns>
        public static decimal ToDecimal(this object obj, decimal _default = 0)
        {
            if (obj == null)
            {
                return _default;
            }

            decimal result;
            // Parses the object's ToString text, so a boxed number round-trips through its
            // culture-formatted string. Unparseable text yields the default, 0 unless given.
            if (!decimal.TryParse(obj.ToString(), out result))
            {
                result = _default;
            }
            return result;
        }

        /// <summary>
        /// 转成Int类型
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="_default">转换失败返回默认值</param>
        /// <returns></returns>
        public static int ToInt(this object obj, int _default = 0)
        {
            if (obj == null)
            {
                return _default;
            }

            int result;
            // Text outside the Int32 range, such as "3000000000", fails to parse and returns the
            // default rather than wrapping.
            if (!int.TryParse(obj.ToString(), out result))
            {
                result = _default;
            }
            return result;
        }





        # endregion

        # region 时间日期相关

        /// <summary>
        /// 将对象转为字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToStringNew(this object obj)
        {
            // Null becomes an empty string, so callers can concatenate without a null check.
            if (null == obj)
            {
                return "";
            }

            return obj.ToString();
        }


        /// <summary>
        /// 按ShortDate的格式格式化成字符成字符
        /// </summary>
        public static string ToDateFormat(this DateTime dt)
        {
            // "yyy" pads the year to at least three digits, so year 2024 prints as "2024-05-01"
            // and year 99 as "099-05-01".
            return dt.ToString("yyy-MM-dd");
        }

        /// <summary>
        /// 按日期时间的格式格式化成字符
        /// </summary>
        public static string ToDateTimeFormat(this DateTime dt)
        {
            return dt.ToString("yyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 获取指定时间的年月日的开始时间
        /// </summary>
        public static DateTime GetStartTime(this DateTime dt)
        {
            // Only the date parts are kept. The result has an unspecified Kind, whatever the input
            // Kind was.
            return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
        }

        /// <summary>
        /// 获取指定时间的年月日的结束时间
        /// </summary>
        public static DateTime GetEndTime(this DateTime dt)
        {
            // The end is 23:59:59 with zero milliseconds, so a time such as 23:59:59.500 is later
            // than this value.
            return new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);
        }


        # endregion

        # region 字符串类型


        /// <summary>
        /// 判断是否是ip
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool CheckIPValidate(this string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                //ip地址不能为空
                return false;
            }

            // Empty entries are kept, so "1..2.3.4" splits into five parts and fails the count check.
            string[] segments = str.Split(new string[] { "." }, StringSplitOptions.None);
            if (4 != segments.Length)
            {
                //ip地址必须包括4段
                return false;
            }


            // A segment that is not a number, or is empty, fails the range check: it reads as 0 in
            // the first position and as -1 in the others. Leading or trailing spaces inside a
            // segment are accepted by int parsing.
            int first = ToInt(segments[0], 0);
            if (first <= 0 || first > 255)
            {
                //第一段IP地址的范围：0-255，且该段不为0
                return false;
            }

            int second = ToInt(segments[1], -1);
            if (second < 0 || second > 255)
            {
                //第二段IP地址的范围：0-255
                return false;
            }


            int third = ToInt(segments[2], -1);
            if (third < 0 || third > 255)
            {
                //第三段IP地址的范围：0-255
                return false;
            }


            int fourth = ToInt(segments[3], -1);
            // "fourth >= 256" is the same range check as "> 255" in the other segments.
            if (fourth < 0 || fourth >= 256)
            {
                //第四段IP地址的范围：0-255
                return false;
            }

            return true;
        }



        /// <summary>
        /// 将byte数组转换为16进制字符串
        /// </summary>
        /// <param name="bsArray"></param>
        /// <returns></returns>
        public static string ByteToString(this byte[] bsArray)
        {
            string result = "";

            if (null == bsArray)
            {
                return "";
            }

            // Each byte gives two uppercase hex digits, so { 0x0A, 0xFF } becomes "0AFF". An empty
            // array gives "".
            foreach (byte item in bsArray)
            {
                result += item.ToString("X2");
            }

            return result;
        }






        /// <summary>
        /// 结构类型转字节流
        /// </summary>
        /// <param name="structObj"></param>
        /// <returns></returns>
        public static byte[] StructToBytes(this object structObj)
        {
        
            //得到结构体的大小
            int size = Marshal.SizeOf(structObj);

            //创建byte数组
            byte[] bytes = new byte[size];

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // The unmanaged block is always freed in finally, even when marshalling throws.
            try
            {
                //将结构体拷到分配好的内存空间
                Marshal.StructureToPtr(structObj, structPtr, false);

                //从内存空间拷到byte数组
                Marshal.Copy(structPtr, bytes, 0, size);

                //返回byte数组
                return bytes;
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

        




        /// <summary>
        /// 字节流转结构类型
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="strcutType"></param>
        /// <returns></returns>
        public static object BytesToStruct(this byte[] bytes, Type strcutType)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(strcutType);

            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);

            try
            {
                //将byte数组拷到分配好的内存空间
                Marshal.Copy(bytes, 0, structPtr, size);

                //将内存空间转换为目标结构体
                return Marshal.PtrToStructure(structPtr, strcutType);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }

















        # endregion

        #region 扩展类型转换
      
        /// <summary>
        /// 字符串类型：255,255,0
        /// </summary>
        /// <param name="_str"></param>
        /// <returns></returns>
        public static Color? ToColor(this string _str)
        {
            // Blank text gives null instead of a colour, so callers must handle a missing value.
            if (string.IsNullOrWhiteSpace(_str))
            {
                return null;
            }

            // Comma, full-width comma and "|" are all separators, so "255，0|128" parses as three
            // parts.
            string[] strs = _str.Split(new string[] { ",", "，", "|" }, StringSplitOptions.RemoveEmptyEntries);
            if (3 != strs.Length)
            {
                return null;
            }

            int[] rgb = new int[3];
            for (int i = 0; i < strs.Length; i++)
            {
                // A part outside 0-255 gives null, as other bad text does. Non-numeric parts become 0.
                rgb[i] = strs[i].ToInt();
                if (rgb[i] < 0 || rgb[i] > 255)
                {
                    return null;
                }
            }

            return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }


        /// <summary>
        /// 扩展：获取转成Point类型
        /// </summary>
        /// <param name="value">
        /// 格式："1,2" >> 1,2  
        /// null >> Point(0,0)
        /// 非int值 >> (0,0)
        /// </param>
        /// <returns></returns>
        public static Point ToPoint(this string value)
        {
            Point result = Point.Empty;
            // Null or empty text, a part count other than two, and non-numeric parts all end in
            // zero coordinates.
            if (string.IsNullOrEmpty(value))
            {
                return result;
            }

            string[] strs = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (strs.Length != 2)
            {
                return result;
            }

            result.X = strs[0].ToInt();
            result.Y = strs[1].ToInt();
            return result;
        }



        /// <summary>
        /// 扩展：获取转成Rectangle类型
        /// </summary>
        /// <param name="value">
        /// 格式："1,2,100,200" >> new Rectangle(1,2,100,200)  
        /// null >> Rectangle.Empty
        /// 非int值 >> Rectangle.Empty
        /// </param>
        /// <returns></returns>
        public static Rectangle ToRectangle(this string value)
        {
            Rectangle result = new Rectangle();
            if (string.IsNullOrEmpty(value))
            {
                // The same all-zero value as result, returned early for null or empty text.
                return Rectangle.Empty;
            }

            string[] strs = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (strs.Length != 4)
            {
                return result;
            }

            result.X = strs[0].ToInt();
            result.Y = strs[1].ToInt();
            // Negative width or height passes through unchanged; non-numeric parts become 0.
            result.Width = strs[2].ToInt();
            result.Height = strs[3].ToInt();
            return result;
        }
        #endregion
    }
}
