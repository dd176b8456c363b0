using System.Text;
using System.IO;
namespace CommonHelper
{
    public class cmdHelper
    {
        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="content">ZPL格式内容</param>
        /// <param name="file">文件路径</param>
        /// <param name="_encode">编辑格式</param>
        /// <returns>true or false</returns>
        public static bool WriteFile(string content, string file, Encoding _encode)
        {
            // Any I/O failure is swallowed and reported as false, so the caller cannot tell which
            // error happened.
            try
            {
                // The existing file is deleted first, so a failed write can leave no file at all.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.WriteAllText(file, content, _encode);
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// 根据ZPL格式的内容，写入文件，生成cmd文件
        /// </summary>
        /// <param name="content">ZPL格式内容</param>
        /// <param name="path">存储文件名</param>
        /// <returns>true or false</returns>
        public static bool WriteCMDContent(string content, string path)
        {
            // The file is written as UTF-8 without a BOM, which the command interpreter would read
            // as part of the first command.
            if (!WriteFile(content, path, new UTF8Encoding(false)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 执行指定文件下的cmd文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>true or false</returns>
        public static bool ExcuteCMD(string path)
        {
            // Returns true as soon as the process is started. The result of StartProcess is not
            // checked.
            if (File.Exists(path))
            {
                ProcessHelper.StartProcess(path, "", true);
                return true;
            }
            return false;
        }
    }
}
