/*
 * Downloads one URL into a directory for DownloadManager, reading the whole body into memory and
 * then writing it. Another thread can pause, resume or stop it. PauseAndResume toggles a
 * ManualResetEvent that the read loop waits on after every chunk. Stop sets a flag that ends the
 * loop early, deletes the partial file and raises DownloadStopped instead of DownloadCompleted.
 * Progress is raised only when the whole-number percentage changes, and errors reach the
 * completion event as a message.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace PelreRel.Services
{
    public class FileExDownloader
    {
        public delegate void _delDownloadProgress(FileExDownloader downloader, int nPercent);

        public delegate void _delDownloadCompleted(FileExDownloader downloader, bool isSuccess, string err);

        public delegate void _delDownloadStarting(FileExDownloader downloader);

        public delegate void _delDownloadStopped(FileExDownloader downloader);

        private const int BUFFER_SIZE = 32768;

        public bool _IsDownloading = false;

        public bool _IsDownloadSuccessful = false;

        /// <summary>
        /// Set by DownloadManager before the thread starts and again in StartDownload; it marks
        /// that the file has been handed out.
        /// </summary>
        public bool _IsStarted = false;

        private bool _IsPause = false;

        private bool _IsStop = false;

        public long _TotalSize = 0;

        /// <summary>
        /// Slot id assigned by DownloadManager and sent back with each progress event.
        /// </summary>
        public int _Id = 0;
        /// <summary>
        /// Last percentage reported, so repeated values are not raised again.
        /// </summary>
        private int _Percent = 0;
        private bool _IsNoDownloadIfExist;

        public event _delDownloadStarting DownloadStarting;

        public event _delDownloadStopped DownloadStopped;

        public event _delDownloadCompleted DownloadCompleted;

        public event _delDownloadProgress DownloadProgress;

        public string FileName
        {
            get
            {
                if (_DocumentUrl.Equals(string.Empty))
                {
                    throw new ArgumentException("Please supply a document url.");
                }
                int startIndex = _DocumentUrl.LastIndexOf("/") + 1;
                int length = _DocumentUrl.Length - startIndex;
                return _DocumentUrl.Substring(startIndex, length);
            }
        }

        public string FullPath
        {
            get
            {
                return Path.Combine(_DirectoryPath, FileName);
            }
        }

        private string _DocumentUrl = string.Empty;

        private string _DirectoryPath = string.Empty;

        private Object lock_object = new object();

        /// <summary>
        /// Starts set, so WaitOne in ReadFully does not block until a pause.
        /// </summary>
        private EventWaitHandle waitHandle = new ManualResetEvent(true);

        public FileExDownloader(string documentUrl, string directory, bool isNoDownloadIfExist = false)
        {
            _DocumentUrl = documentUrl;
            _DirectoryPath = directory;
            _IsNoDownloadIfExist = isNoDownloadIfExist;
        }

        /// <summary>
        /// Runs on the thread DownloadManager created and returns normally; any failure is passed
        /// to the completion event as errMsg.
        /// </summary>
        public void StartDownload()
        {
            if (_DocumentUrl.Equals(string.Empty))
            {
                throw new ArgumentException("Empty Url.");
            }
            _IsStarted = true;
            DownloadStarting?.Invoke(this);

            _IsDownloading = true;
            _IsDownloadSuccessful = false;

            Stream st = null;
            FileStream fs = null;
            String errMsg = "";

            try
            {
                String path = Path.Combine(_DirectoryPath, FileName);

                // Equivalent to !(_IsNoDownloadIfExist && File.Exists(path)). The fetch is skipped
                // only when skipping is enabled and the file exists, and a skip still counts as a
                // success.
                if (!_IsNoDownloadIfExist || (_IsNoDownloadIfExist && !File.Exists(path)))
                {
                    // GetFileSizeFromUrl catches nothing here, so a failed HEAD request fails the
                    // whole download through the catch below.
                    _TotalSize = GetFileSizeFromUrl(_DocumentUrl);

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_DocumentUrl);
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    st = response.GetResponseStream();

                    byte[] data = ReadFully(st, FileExDownloader.BUFFER_SIZE);

                    // FileMode.Create truncates an existing file of the same name.
                    fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                    fs.Write(data, 0, data.Length);

                    fs.Close();
                    st.Close();

                    // A stopped read returns only part of the body, so the partial file is
                    // removed.
                    if (_IsStop && File.Exists(path))
                    {
                        File.Delete(path);
                    }

                }

                _IsDownloadSuccessful = true;
                _IsDownloading = false;

                return;
            }
            catch (Exception ex)
            {
                _IsDownloadSuccessful = false;
                _IsDownloading = false;

                errMsg = ex.Message;

                return;
            }
            finally
            {
                if (fs != null)
                    fs.Close();

                if (st != null)
                    st.Close();

                // After Stop, DownloadStopped is raised instead, with no success flag or message.
                if (!_IsStop)
                {
                    DownloadCompleted?.Invoke(this, _IsDownloadSuccessful, errMsg);
                }
                else
                {
                    DownloadStopped?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Two calls return to the original state. A pause takes effect at the next chunk boundary,
        /// after the current Read returns.
        /// </summary>
        public void PauseAndResume()
        {
            if (!_IsPause)
            {
                waitHandle.Reset();
            }
            else
            {
                waitHandle.Set();
            }

            _IsPause = !_IsPause;
        }

        public void Stop()
        {
            // Resumes first so that a paused read loop wakes up and can see the stop flag.
            if (_IsPause)
                PauseAndResume();

            lock (lock_object)
            {
                _IsStop = true;
            }
        }

        /// <summary>
        /// Arguments are ordered (cur, total); for example, 40000 of 80000 gives 50.
        /// </summary>
        private int CalcPercentage(long cur, long total)
        {
            if (total <= 0)
                return 0;

            return (int)((cur * 100) / total);
        }

        public byte[] ReadFully(Stream stream, int initialLength)
        {

            if (initialLength < 1)
                initialLength = FileExDownloader.BUFFER_SIZE;

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;

            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                // Blocks while paused; the chunk just read is kept.
                waitHandle.WaitOne();

                read += chunk;

                int percent = CalcPercentage(read, _TotalSize);

                // Raises an event only on change, so many chunks within the same percent produce
                // one event.
                if (percent != _Percent)
                {
                    _Percent = percent;
                    DownloadProgress?.Invoke(this, _Percent);
                }

                if (read == buffer.Length)
                {

                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }

                // Checked after the chunk is counted, so the returned array holds everything read
                // so far.
                if (_IsStop)
                {
                    break;
                }
            }

            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// Sends a HEAD request and returns 0 when Content-Length is missing or not a number.
        /// </summary>
        public long GetFileSizeFromUrl(string url)
        {
            long totalSize = 0;

            WebRequest wr = HttpWebRequest.Create(url);
            wr.Method = "HEAD";
            WebResponse resp = wr.GetResponse();
            long contentLength = 0;
            if (long.TryParse(resp.Headers.Get("Content-Length"), out contentLength))
            {
                totalSize = contentLength;
            }
            resp.Close();

            return totalSize;
        }
    }
}
