/*
 * Downloads files over HTTP or HTTPS, either blocking or through WebClient callbacks, and posts
 * JSON text. Every request goes through the proxy string chosen by GetProxy, which is built by
 * SetProxy and SetAutoProxy and read again at the start of each call. Each public call first
 * installs ValidateServerCertificate as the certificate callback. Both download methods write to a
 * .tmp file beside savePath and move it over savePath only when the download succeeds. Errors
 * raised inside these methods are caught and reported as a false result, an empty string or a
 * failed completion callback.
 */
#pragma warning disable 1591,1570

namespace Welbeno
{
    using LogHelper;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    public class HttpTransferData
    {
        /// <summary>
        /// Timeout starts at 10000 ms (10 seconds). Only HttpPostRaw reads it, as the read/write
        /// timeout.
        /// </summary>
        public HttpTransferData()
        {
            this.Timeout = 10000;
        }

        public int Timeout { get; set; }

        public string ProxyURL { get; private set; }

        public string AutoProxyURL { get; private set; }

        public void SetProxy(string ip, int port)
        {
            this.ProxyURL = "";
            if (!string.IsNullOrWhiteSpace(ip))
            {
                this.ProxyURL = "http://" + ip + ":" + port;
            }
        }

        /// <summary>
        /// Uses the same format as SetProxy, but this value is used only when no ProxyURL is set.
        /// </summary>
        public void SetAutoProxy(string ip, int port)
        {
            this.AutoProxyURL = "";
            if (!string.IsNullOrWhiteSpace(ip))
            {
                this.AutoProxyURL = "http://" + ip + ":" + port;
            }
        }

        /// <summary>
        /// ProxyURL wins over AutoProxyURL. An empty result means the request keeps its default
        /// proxy settings, because callers assign a WebProxy only for a non-blank string.
        /// </summary>
        private string GetProxy()
        {
            if (!string.IsNullOrWhiteSpace(this.ProxyURL))
            {
                return this.ProxyURL;
            }
            if (string.IsNullOrWhiteSpace(this.AutoProxyURL))
            {
                return "";
            }
            return this.AutoProxyURL;
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reports no policy error of any kind.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Blocks until the whole body is written, then returns true. Any exception, including an
        /// HTTP error status thrown by GetResponse, is logged as fatal, removes the temporary file
        /// and gives false.
        /// </summary>
        public bool DownFile(string url, string savePath)
        {
            string proxy = this.GetProxy();
            string tempPath = savePath + ".tmp";
            try
            {
                // This sets a static on ServicePointManager, so it replaces the callback for every
                // later HTTPS request in the process, not just this one.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                // Creating the missing folder first lets the FileStream below open a path in a
                // directory that did not exist yet.
                DirectoryInfo directory = new FileInfo(savePath).Directory;
                if (!directory.Exists)
                {
                    directory.Create();
                }
                // The download goes to a temporary file, emptied first so the Append mode below
                // starts from an empty file. Only a finished download replaces the old file.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                FileStream fileStream = new FileStream(tempPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                try
                {
                    HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                    // 100000 ms is 100 seconds. This covers only getting the response and ignores
                    // this.Timeout.
                    request.Timeout = 100000;
                    if (!string.IsNullOrWhiteSpace(proxy))
                    {
                        request.Proxy = new WebProxy(proxy);
                    }
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    try
                    {
                        Stream stream = response.GetResponseStream();
                        try
                        {
                            byte[] buffer = new byte[1024];
                            int count = stream.Read(buffer, 0, buffer.Length);
                            // The read timeout is set only after the first read, so the first read
                            // is not covered by it. 100000 ms is 100 seconds.
                            stream.ReadTimeout = 100000;
                            // Read returns 0 only at the end of the stream, so the loop copies
                            // chunks of at most 1024 bytes until the body ends.
                            while (count > 0)
                            {
                                fileStream.Write(buffer, 0, count);
                                count = stream.Read(buffer, 0, buffer.Length);
                            }
                        }
                        finally
                        {
                            if (stream != null)
                            {
                                stream.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (response != null)
                        {
                            response.Dispose();
                        }
                    }
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                    }
                }
                // The file stream is closed by now, which the move needs. The old savePath is
                // deleted because File.Move will not overwrite an existing file.
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
                File.Move(tempPath, savePath);
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.Log.Fatal("Exception DownFile url=" + url + " proxy=" + proxy + " error=", exception);
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true once the download has started, not when it finishes. The outcome arrives
        /// later through DownloadFileCompleted as a success flag, the savePath passed as user
        /// state, and an error text that is empty on success.
        /// </summary>
        public bool DownFileAsync(string url, string savePath, Action<DownloadProgressChangedEventArgs> DownloadProgressChanged, Action<bool, string, string> DownloadFileCompleted)
        {
            string proxy = this.GetProxy();
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                FileInfo fileInfo = new FileInfo(savePath);
                string tempPath = fileInfo.FullName + ".tmp";
                DirectoryInfo directory = fileInfo.Directory;
                if (!directory.Exists)
                {
                    directory.Create();
                }
                using (WebClient client = new WebClient())
                {
                    if (!string.IsNullOrWhiteSpace(proxy))
                    {
                        client.Proxy = new WebProxy(proxy);
                    }
                    client.DownloadFileCompleted += delegate (object s, AsyncCompletedEventArgs e) {
                        // savePath is passed as the user state in DownloadFileAsync, so path comes
                        // back here as the requested target path.
                        string path = e.UserState as string;
                        bool success = true;
                        string error = "";
                        if (e.Error != null)
                        {
                            success = false;
                            // The error text is the message, a line break, then the stack trace.
                            error = e.Error.Message + @"
" + e.Error.StackTrace;
                        }
                        try
                        {
                            // The download goes to a temporary file. Only a finished one replaces the
                            // old file; a failed one is removed and leaves the old file as it was.
                            if (success)
                            {
                                // File.Delete does nothing when the file is missing, so the first
                                // download to a path needs no existence check here.
                                File.Delete(fileInfo.FullName);
                                File.Move(tempPath, fileInfo.FullName);
                            }
                            else if (File.Exists(tempPath))
                            {
                                File.Delete(tempPath);
                            }
                        }
                        catch (Exception replaceError)
                        {
                            // A failed delete or move turns the result into a failure even though
                            // the download itself succeeded.
                            success = false;
                            error = replaceError.Message + @"
" + replaceError.StackTrace;
                        }
                        if (DownloadFileCompleted != null)
                        {
                            DownloadFileCompleted(success, path, error);
                        }
                    };
                    client.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs e) {
                        if (DownloadProgressChanged != null)
                        {
                            DownloadProgressChanged(e);
                        }
                    };
                    // The file is written to tempPath. Exceptions raised while starting, such as a
                    // malformed url rejected by new Uri, reach the catch below and return false
                    // without any callback.
                    client.DownloadFileAsync(new Uri(url), tempPath, savePath);
                }
                return true;
            }
            catch (Exception exception)
            {
                LogHelper.Log.Fatal("Exception DownFileAsync url=" + url + " proxy=" + proxy + " error=", exception);
            }
            return false;
        }

        /// <summary>
        /// Sends data as a UTF-8 JSON body and returns the response read as UTF-8. On any failure
        /// it returns an empty string, so an empty reply and an error look the same to the caller.
        /// RecordLog only picks the log level for failures.
        /// </summary>
        public string HttpPostRaw(string url, string data, Dictionary<string, string> dcHeader = null, bool RecordLog = true)
        {
            string responseText = "";
            string proxy = this.GetProxy();
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                // With KeepAlive false, the connection is closed after this one exchange.
                request.KeepAlive = false;
                request.ContentType = "application/json";
                // ReadWriteTimeout limits each read or write on the request and response streams,
                // using Timeout (10000 ms unless changed).
                request.ReadWriteTimeout = this.Timeout;
                if (!string.IsNullOrWhiteSpace(proxy))
                {
                    request.Proxy = new WebProxy(proxy);
                }
                if (dcHeader != null)
                {
                    foreach (KeyValuePair<string, string> pair in dcHeader)
                    {
                        // Headers.Add throws for a header that HttpWebRequest sets through its own
                        // properties. That exception ends in the catch with an empty result.
                        request.Headers.Add(pair.Key, pair.Value);
                    }
                }
                using (Stream requestStream = request.GetRequestStream())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(data);
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Flush();
                    // GetResponse throws a WebException for error status codes, so a non-success
                    // reply also ends as an empty string.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            responseText = reader.ReadToEnd();
                        }
                    }
                    // The response is logged at Info on success, whatever RecordLog says.
                    LogHelper.Log.Info("no error,a response:" + responseText);
                    return responseText;
                }
            }
            catch (Exception exception)
            {
                if (RecordLog)
                {
                    LogHelper.Log.Error("Exception HttpPostRaw url=" + url + " proxy=" + proxy + " error=", exception);
                }
                else
                {
                    LogHelper.Log.Info("Exception HttpPostRaw url=" + url + " proxy=" + proxy + " error=", exception);
                }
                return "";
            }
        }
    }
}
