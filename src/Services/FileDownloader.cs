/*
 * Downloads one URL into a directory and names the file after the last URL segment. It reports
 * progress, completion and disk-full errors through events. StartDownload runs on the caller's
 * thread: it reads the size with a HEAD request, reads the whole body into memory through
 * ReadFully, then writes it in one go. Setting _IsPaused blocks the read loop on a
 * ManualResetEvent until it is cleared. _IsCancelled is checked only after the write and deletes
 * the file.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using PelreRel.Models;
using PelreRel.ViewModels;

namespace PelreRel.Services
{
    public class FileDownloader
    {
        public delegate void _delDownloadProgress( int id, int percent );
        public delegate void _delDiskFullExceptionHandler( FileDownloader downloader, bool isShowMsg );
        public delegate void _delDownloadCompleted( FileDownloader downloader, bool isSuccess );
        public delegate void _delDownloadStarting( FileDownloader downloader);

        public bool _IsDownloading = false;
        public bool _IsDownloadSuccessful = false;
        public bool _IsStarted = false;

        public event _delDownloadStarting DownloadStarting;
        public event _delDownloadCompleted DownloadCompleted;
        public event _delDiskFullExceptionHandler DiskFullExceptionHandler;
        public event _delDownloadProgress DownloadProgress;

        /// <summary>
        /// Holds the Content-Length from the HEAD request; it stays 0 when unknown, which makes
        /// every progress percentage 0.
        /// </summary>
        public long _TotalFileSize = 0;
        public bool _IsBackground = false;


        /// <summary>
        /// Shared by every instance, so only the first disk-full failure in the process asks the
        /// handler to show a message.
        /// </summary>
        private static bool _IsDiskFull = false;
        private static Object _lockobject = new object();

        public string ProxyUri {
            get {
                return proxyUri;
            }
            set {
                proxyUri = value;
            }
        }

        /// <summary>
        /// Returns everything after the last '/'; a URL ending in '/' gives an empty name.
        /// </summary>
        public string FileName 
        {
            get {
                if( _DocumentUrl.Equals( string.Empty ) ) {
                    throw new System.ArgumentException( "Please supply a document url." );
                }
                int startIndex = _DocumentUrl.LastIndexOf( "/" ) + 1;
                int length = _DocumentUrl.Length - startIndex;
                return _DocumentUrl.Substring( startIndex , length );
              } 
        }

        public string FullPath
        {
            get { return Path.Combine(_DirectoryPath, FileName); }
        }


        string _DocumentUrl = string.Empty;
        string _DirectoryPath = string.Empty;

        /// <summary>
        /// Starts signalled, so reads do not block until _IsPaused is set.
        /// </summary>
        ManualResetEvent resetEvent = new ManualResetEvent(true);

        private bool _isCancelled = false;
        public bool _IsCancelled
        {
            get { return _isCancelled; }
            set
            {
                _isCancelled = value;                
            }
        }

        private bool _isPaused = false;
        public bool _IsPaused
        {
            get { return _isPaused; }
            set
            {
                _isPaused = value;

                // Signal the waiting thread, if it just got out of paused state.
                if (!_isPaused)
                {
                    resetEvent.Set();
                }
                else
                {
                    resetEvent.Reset();
                }

            }
        }

        string proxyUri = string.Empty;

        /// <summary>
        /// Id passed with each progress event; it stays -1 until the caller assigns one.
        /// </summary>
        public int ProgressValueIndex = -1;

        public FileDownloader( string documentUrl, string directory )
                {
            _DocumentUrl = documentUrl;
            _DirectoryPath = directory;
        }

        public void StartDownload() {
            // Throws before any event is raised when the URL is empty.
            if( _DocumentUrl.Equals( string.Empty ) ) {
                throw new System.ArgumentException( "Empty Url." );
            }
            // _IsPaused is kept: a file started while the downloads are paused waits for Resume.
            _IsStarted = true;

            DownloadStarting?.Invoke(this);

            _IsDownloading = true;
            _IsDownloadSuccessful = false;
            // Cleared here, so a cancel set before the call does not apply to this run.
            _IsCancelled = false;

            Stream st = null;
            FileStream fs = null;
            bool isCriticalException = false;

            try {
                String path = Path.Combine(_DirectoryPath, FileName);

                // An existing file is not fetched again and counts as a success.
                if (!File.Exists(path))
                {
                    IWebProxy proxy = null;
                    // A proxy is used only when ProxyUri is non-empty, and it authenticates with
                    // the process's default credentials.
                    if (ProxyUri != null && ProxyUri != string.Empty)
                    {
                        proxy = new WebProxy(ProxyUri, true);
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_DocumentUrl);

                    request.Timeout = 10000;

                    if (proxy != null)
                        request.Proxy = proxy;

                    // Fills _TotalFileSize for ReadFully's percentages; a failure there is logged
                    // and leaves 0.
                    GetFileSizeFromOnline();
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    st = response.GetResponseStream();

                    // The whole response is held in memory before anything is written.
                    byte[] data = ReadFully(st, 32768);

                    fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                    fs.Write(data, 0, data.Length);

                    if (!_IsBackground && DownloadProgress != null) {
                        DownloadProgress( ProgressValueIndex, 100 );
                    }

                    fs.Close();
                    st.Close();

                    if (File.Exists(path) && _IsCancelled)
                    {
                        File.Delete(path);
                    }
                }

                // Also true when the file already existed and nothing was fetched.
                _IsDownloadSuccessful = !_IsCancelled;
                _IsDownloading = false;
            }
            catch(WebException w) {

                // A web failure is only logged: no 0% progress event is raised, and the completion
                // event reports failure.
                Assistant.LogToFile(w.Message);
                _IsDownloadSuccessful = false;
                _IsDownloading = false;
            }
            catch( Exception ex ) {

                // The disk-full check decides whether the completion event or the disk-full
                // handler reports this failure.
                isCriticalException = Assistant.IsDiskFull( ex );
                _IsDownloadSuccessful = false;
                _IsDownloading = false;
                Assistant.LogToFile(ex.Message);

                if (!_IsBackground) {
                    if (DownloadProgress != null) {
                        DownloadProgress( ProgressValueIndex, 0 );
                    }
                }

                if (isCriticalException && DiskFullExceptionHandler != null) {
                    lock( _lockobject ) {
                        // isShowMsg is true only for the first disk-full failure, and the lock
                        // keeps two threads from both seeing the flag unset.
                        DiskFullExceptionHandler(this, !_IsDiskFull );
                        _IsDiskFull = true;
                    }
                }
            }
            finally {
                if( fs != null )
                    fs.Close();
                if( st != null )
                    st.Close();

                // A disk-full failure raises no DownloadCompleted, whether or not a handler is
                // attached.
                if (!isCriticalException) {
                    DownloadCompleted?.Invoke( this, _IsDownloadSuccessful );
                }
            }
        }

        /// <summary>
        /// Arguments are ordered (total, cur), the reverse of FileExDownloader's. For example,
        /// 16384 of 65536 gives 25, and multiplying in long keeps large files from overflowing
        /// before the division.
        /// </summary>
        private int CalcPercentage( long total, long cur ) {
            if (total <= 0)
                return 0;

            return (int)((cur * 100) / total);
        }

        public byte[] ReadFully( Stream stream, int initialLength ) {

            if( initialLength < 1 )
                initialLength = 32768;

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while( ( chunk = stream.Read( buffer, read, buffer.Length - read ) ) > 0 ) {

                // Checked after each chunk; a paused download blocks here and keeps the chunk it
                // already read.
                if(_IsPaused) {
                    resetEvent.WaitOne();
                }

                read += chunk;

                if (!_IsBackground) {

                    int percent = CalcPercentage(_TotalFileSize, read);

                    if( DownloadProgress != null )
                        DownloadProgress( ProgressValueIndex, percent );

                }

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if( read == buffer.Length ) {

                    // When the buffer is exactly full, one extra byte is read to tell the end of
                    // the stream from more data.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if( nextByte == -1 ) {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    // With an initial size of 32768 and a 50000-byte body, the buffer fills and
                    // the probe returns a byte. The buffer grows to 65536 with that byte at index
                    // 32768, and read becomes 32769. The loop continues until Read returns 0 at
                    // 50000, and the copy below trims the buffer to that size.
                    Array.Copy( buffer, newBuffer, buffer.Length );
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy( buffer, ret, read );
            return ret;
        }

        public long GetFileSizeFromOnline() {
            _TotalFileSize = GetFileSizeFromUrl( _DocumentUrl );
            return _TotalFileSize;
        }

        /// <summary>
        /// Sends a HEAD request; a missing or non-numeric Content-Length, or any failure, gives 0.
        /// </summary>
        public long GetFileSizeFromUrl( string url ) {
            long totalSize = 0;
            try {

                WebRequest wr = WebRequest.Create( url );
                wr.Method = "HEAD";
                WebResponse resp = wr.GetResponse();
                long contentLength = 0;
                if (long.TryParse(resp.Headers.Get("Content-Length"), out contentLength))
                {
                    totalSize = contentLength;
                }
                resp.Close();
            }
            catch( Exception ex ) {

                Assistant.LogToFile(ex.Message);

            }

            return totalSize;
        }
    }
}
