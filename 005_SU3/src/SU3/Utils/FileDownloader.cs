/*
 * Downloads a file over HTTP to a local path, with retries, resume for ZIP targets, cancellation
 * and progress reporting. DownloadFileAsync runs DownloadFileTaskAsync on the thread pool once per
 * attempt, up to MAX_RETRY attempts. It raises DownloadCompleted once with the last attempt's
 * result. Each attempt streams the response into the target file through a 5 KB buffer and raises
 * ProgressChanged when the whole-number percentage changes. The URL, target path, length and
 * buffer are instance fields, so one instance runs one download at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// Web downloader information class
    /// </summary>
    public class WebDownloadProgress
    {
        private Int64 _processed;
        private int _ratio;

        /// <summary>
        /// Downloaded bytes
        /// </summary>
        public Int64 Processed
        {
            get
            {
                return _processed;
            }

            set
            {
                _processed = value;
            }
        }

        /// <summary>
        /// Download ratio
        /// </summary>
        public int Ratio
        {
            get
            {
                return _ratio;
            }

            set
            {
                _ratio = value;
            }
        }
    }

    /// <summary>
    /// Web download result information class
    /// </summary>
    public class WebDownloadResult
    {
        /// <summary>
        /// Filled in by each download attempt. Result true means the file is complete, and
        /// Cancelled means the token stopped the attempt.
        /// </summary>
        private Boolean _cancelled;
        private Boolean _finished;
        private Boolean _result;
        private ErrorMessageType _errorCode;

        /// <summary>
        /// Download finished
        /// </summary>
        public bool Finished
        {
            get
            {
                return _finished;
            }

            set
            {
                _finished = value;
            }
        }

        /// <summary>
        /// Download Result
        /// </summary>
        public bool Result
        {
            get
            {
                return _result;
            }

            set
            {
                _result = value;
            }
        }

        /// <summary>
        /// Error Code
        /// </summary>
        public ErrorMessageType ErrorCode
        {
            get
            {
                return _errorCode;
            }

            set
            {
                _errorCode = value;
            }
        }

        /// <summary>
        /// Cancelled by user
        /// </summary>
        public bool Cancelled
        {
            get
            {
                return _cancelled;
            }

            set
            {
                _cancelled = value;
            }
        }
    }

    /// <summary>
    /// File downloader
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Download Progress change callback
        /// </summary>
        public event Action<FileDownloader, WebDownloadProgress> ProgressChanged;

        /// <summary>
        /// Download Complete callback
        /// </summary>
        public event Action<FileDownloader, WebDownloadResult> DownloadCompleted;

        /// <summary>
        /// While this is the default token, the read loop never checks for cancellation.
        /// </summary>
        private CancellationToken _ct;
        private string _url;
        private string _targetPath;
        private Int64 _contentLength;
        /// <summary>
        /// The downloader only stores this object. Handlers can read it back from the
        /// FileDownloader passed as the first event argument.
        /// </summary>
        private Object _content;
        /// <summary>
        /// Upper bound on attempts per DownloadFileAsync call. After ten failed attempts, the last
        /// failure is reported.
        /// </summary>
        private static int MAX_RETRY = 10;


        /// <summary>
        /// User data object. (Do not change)
        /// </summary>
        public Object Content
        {
            get
            {
                return _content;
            }

            set
            {
                _content = value;
            }
        }

        /// <summary>
        /// Download cancellation token
        /// </summary>
        public CancellationToken CancelToken
        {
            get
            {
                return _ct;
            }

            set
            {
                _ct = value;
            }
        }

        /// <summary>
        /// Download file with HTTP
        /// </summary>
        /// <param name="url">Download URL</param>
        /// <param name="targetPath">Target(Local) path</param>
        /// <returns>void</returns>
        public async Task DownloadFileAsync(string url, string targetPath)
        {
            // Counts failed attempts only. Success or cancellation leaves the loop at once.
            int retry = 0;

            Log.Verbose("Enter FileDownloader::DownloadFileAsync");
            _url = url;
            _targetPath = targetPath;
            _contentLength = 0;

            Log.Debug("URL: {0}", _url);
            Log.Debug("Target Path: {0}", targetPath);
            WebDownloadResult result;
            do
            {
                // Each attempt is awaited before the next starts, so attempts never overlap on the
                // shared fields and buffer.
                result = await Task.Run(() => DownloadFileTaskAsync());
                if (result.Result == true)
                {
                    break;
                }
                else if (result.Cancelled == true)
                {
                    break;
                }
                else
                {
                    // After the fourth failed attempt the partial file is deleted, so the fifth
                    // attempt downloads from the start instead of resuming.
                    if (retry == 3)
                    {
                        if (File.Exists(_targetPath) == true)
                        {
                            try
                            {
                                File.Delete(_targetPath);
                            }
                            catch (Exception e)
                            {
                                var className = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                                var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                                Log.Error(className + ">" + methodName + " : " + e.Message);
                                Log.Verbose(e.StackTrace);
                            }
                        }
                    }
                    retry++;
                }
            }
            while (retry < MAX_RETRY);

            // Raised once per call, after success, cancellation or the last failed attempt.
            DownloadCompleted?.Invoke(this, result);
            Log.Verbose("Leave FileDownloader::DownloadFileAsync");
            return;
        }

        /// <summary>
        /// Runs one attempt and returns a result object instead of throwing. An existing ZIP target
        /// is resumed with a Range request from its current length, and any other existing target
        /// is deleted first. Statuses other than 200 and 206 give Network_DownloadFail, and
        /// exceptions give Network_Error.
        /// </summary>
        private WebDownloadResult DownloadFileTaskAsync()
        {
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(_url);
            FileInfo info = new FileInfo(_targetPath);
            WebDownloadProgress dpi = new WebDownloadProgress();
            WebDownloadResult dinf = new WebDownloadResult();
            Log.Verbose("Enter FileDownloader::DownloadFileAsync");
            httpReq.AllowAutoRedirect = true;
            dinf.Cancelled = false;
            dinf.Finished = false;
            dinf.ErrorCode = ErrorMessageType.Success;
            dinf.Result = false;

            if (File.Exists(_targetPath) == true)
            {
                // The extension test is a substring match, so any extension containing ZIP after
                // upper-casing is resumed.
                if (Path.GetExtension(_targetPath).ToUpper().Contains("ZIP") == true)
                {
                    // Requests bytes from the existing length onward. A 206 answer then carries
                    // only the remainder.
                    httpReq.AddRange(info.Length);
                    dpi.Processed = info.Length;
                    // On the first attempt _contentLength is still 0 from DownloadFileAsync, so
                    // the ratio starts at 0. Later attempts use the length from the previous
                    // response.
                    dpi.Ratio = (_contentLength == 0) ? 0 : (int)((double)info.Length / (double)_contentLength * 100);
                }
                else
                {
                    File.Delete(_targetPath);
                }
            }
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)httpReq.GetResponse();
                dinf.ErrorCode = ErrorMessageType.Success;
                if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.PartialContent)
                {
                    dinf.Result = false;
                    dinf.ErrorCode = ErrorMessageType.Network_DownloadFail;
                    Log.Warning("HTTP Response Code: " + string.Format("{0}", dinf.ErrorCode) +  "(" + _url + ")");
                    Log.Verbose("Leave FileDownloader::DownloadFileAsync");
                    return dinf;
                }
                // The length is set on each attempt. On a resumed 206 response, ContentLength
                // counts only the remaining bytes, so the total is taken as _contentLength plus
                // the existing length. An unknown length (-1) counts as 0, which keeps the ratio
                // at 0.
                _contentLength = Math.Max(resp.ContentLength, 0);
                Log.Information("Download start : {0}", _targetPath);
                // OpenOrCreate keeps the bytes already on disk, which the resume path appends to.
                using (FileStream fs = new FileStream(_targetPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    Stream rs = resp.GetResponseStream();
                    BinaryReader rd = new BinaryReader(rs);
                    
                     
                    int bytesRead = 0;
                    int nRatio = 0;
                    if (resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        dpi.Ratio = (_contentLength == 0) ? 0 : (int)(info.Length * 100.0 / (_contentLength + info.Length));
                        // A 206 body continues the file, so writing starts at its end. Example:
                        // with 400 bytes on disk and a 600-byte remainder, the ratio starts at 400
                        // * 100 / 1000 = 40.
                        fs.Seek(0, SeekOrigin.End);
                    }
                    do
                    {
                        // Cancellation is checked before every read, so it takes effect within one
                        // buffer. The partial file is left on disk.
                        if (_ct != default(CancellationToken) && _ct.IsCancellationRequested == true)    // User cancelled
                        {
                            dinf.Cancelled = true;
                            dinf.ErrorCode = ErrorMessageType.Cancel;
                            break;
                        }

                        nRatio = dpi.Ratio;
                        // A read of 0 bytes marks the end of the body. It is followed by a
                        // zero-length write and ends the loop.
                        bytesRead = rd.Read(_buffer, 0, _buffer.Length);
                        fs.Write(_buffer, 0, bytesRead);

                        dpi.Processed += bytesRead;
                        // Continuing the resume example, Processed starts at 400. After all 600
                        // bytes it is 1000, and the ratio reaches 1000 * 100 / 1000 = 100.
                        dpi.Ratio = (_contentLength == 0) ? 0 : (int)(dpi.Processed * 100.0 / (_contentLength + info.Length));
                        // ProgressChanged fires only when the whole percentage changes. Each call
                        // passes the same dpi object, which keeps changing afterwards.
                        if (dpi.Ratio != nRatio)
                        {
                            ProgressChanged?.Invoke(this, dpi);
                        }
                    }
                    while (bytesRead > 0);
                    if (dinf.Cancelled == false)
                    {
                        // Either condition counts as complete, or the end of a body whose length
                        // was not given. A read that ends short is reported as partially
                        // completed and can be retried.
                        if (dpi.Ratio >= 100 || dpi.Processed == _contentLength || resp.ContentLength == -1)
                        {
                            dpi.Ratio = 100;
                            dinf.Finished = true;
                            dinf.Result = true;
                            dinf.ErrorCode = ErrorMessageType.Success;
                        }
                        else
                        {
                            dinf.Finished = false;
                            dinf.Result = false;
                            dinf.ErrorCode = ErrorMessageType.Network_DownloadFileSizeWrong;
                            Log.Warning(string.Format("Not enough data: Received({0})/Total({1}),({2})", dpi.Processed, _contentLength, _url));
                        }
                    }
                    rd.Close();
                    rs.Close();
                    fs.Dispose();
                    fs.Close();
                }

            }
            catch (Exception e)
            {
                // Any failure, including one in the middle of reading, marks the attempt as a
                // network error, so DownloadFileAsync tries again.
                dinf.Finished = false;
                dinf.Result = false;
                dinf.ErrorCode = ErrorMessageType.Network_Error;
                var className = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

                Log.Warning(className + ">" + methodName + " : " + e.Message);
                Log.Debug(e.StackTrace);
            }
            finally
            {
                // Releases the connection on every path, also when a read fails midway.
                resp?.Close();
            }

            Log.Verbose("Enter FileDownloader::DownloadFileAsync");

            return dinf;
        }

        /// <summary>
        /// Shared by every attempt of this instance. Its length caps the bytes taken in each pass
        /// of the read loop.
        /// </summary>
        private readonly byte[] _buffer = new byte[5 * 1024]; // 1024 : For Normal Speed Download LAN(MAX 100Mbit/SEC), 5120 : For Fast Speed Download LAN(1Gbit/sec or 10Gbit/SEC)		
    }
}
