/*
 * Extracts an archive by running winrar.exe from a WinRar folder under the application start path,
 * and judges success only by the process exit code. Unzip first checks that the archive exists,
 * can clear the target folder, then starts the extractor and waits for it to exit.
 */
using System;
using System.IO;
using System.Diagnostics;
namespace CommonHelper
{
    /// <summary>
    /// 调用 WinRar 处理压缩包
    /// </summary>
    public static class ZipFileHelper
    {
        /// <summary>
        /// 执行解压动作
        /// </summary>
        /// <param name="pathzipFile">源压缩包路径</param>
        /// <returns></returns>
        public static bool Unzip(string UnzipPath, string pathzipFile, bool isDeleteDir=true)
        {
            #region 判断压缩包是否存在

            // A missing archive returns false before the target folder is touched.
            if (!File.Exists(pathzipFile))
                return false;

            #endregion

            #region 判断文件是否存在

            // With isDeleteDir true, which is the default, an existing target folder is removed
            // with all its contents; with false, files are extracted into the existing folder.
            if (Directory.Exists(UnzipPath) && isDeleteDir)
            {
                Directory.Delete(UnzipPath, true);
            }

            #endregion

            string file = Path.Combine(GlobalParams.GlobalMemory.AppStartPath, "WinRar\\winrar.exe");
            if (!Directory.Exists(UnzipPath))
                Directory.CreateDirectory(UnzipPath);

            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = file;
            // Both paths are quoted so paths with spaces stay single arguments.
            info.Arguments = $"x \"{pathzipFile}\"  \"{UnzipPath}\"  -r -s -ep";
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;

            p.StartInfo = info;
            p.Exited += OnProcessExited;
            p.OutputDataReceived += OnOutputDataReceived;
            p.ErrorDataReceived += OnErrorDataReceived;
            p.EnableRaisingEvents = true;
            p.Start();
            p.BeginOutputReadLine();

            // This blocks the caller until the extractor ends, and only exit code 0 counts as
            // success.
            p.WaitForExit();
            int code = p.ExitCode;
            p.Dispose();
            return code == 0;
        }

        private static void OnErrorDataReceived(object o, DataReceivedEventArgs p)
        {
            string data = p.Data;
        }

        private static void OnOutputDataReceived(object o, DataReceivedEventArgs p)
        {
            string data = p.Data;
        }

        private static void OnProcessExited(object o, EventArgs p)
        {
            p.ToString();
        }
    }
}
