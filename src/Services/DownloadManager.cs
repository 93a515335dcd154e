/*
 * Runs a batch of file downloads with a cap on how many run at once, each on its own thread.
 * PrepareDownload builds a FileExDownloader and an unstarted thread for every source path and
 * holds them in two parallel lists. Start launches the first batch. Each finished file then
 * removes itself from those lists and starts the next unstarted file under its own id, so ids act
 * as slots for progress reports. The counters and lists are changed under one lock because
 * completion handlers run on the download threads. Successful downloads with a matching
 * FileConverter are converted on a new thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;

namespace PelreRel.Services
{
    public class DownloadManager
    {
        /// <summary>
        /// Holds unstarted and running threads; entry i belongs to the downloader at index i of
        /// _instances, and both lists lose an entry together when a file finishes.
        /// </summary>
        private ArrayList _threads;
        private ArrayList _instances;
        /// <summary>
        /// Files whose thread has started and not yet reported completion; it is compared with
        /// _Limit to cap concurrency.
        /// </summary>
        private int _activeDownloadCount;
        /// <summary>
        /// Divisor for the overall percentage, set from the number of source paths in
        /// PrepareDownload.
        /// </summary>
        private int _totalFiles;
        private int _downloadedFiles;
        private bool _isNoDownloadIfExist;

        public object Tag;

        private List<FileConverter> _fileConverters = new List<FileConverter>();

        private readonly Object _lock = new Object();
        private bool _isDownloading;
        private bool _isStop;
        private int _Limit;

        public string DestPath
        {
            get { return _destPath; }
        }
        private string _destPath = "";

        public bool IsDownloading
        {
            get
            {
                return _isDownloading;
            }
        }

        public event _delDownloadStarting DownloadStarting;
        public event _delDownloadCompleted DownloadCompleted;
        public event _delDownloadProgress DownloadProgress;
        public event _delDownloadTotalProgress DownloadTotalProgress;

        public delegate void _delDownloadStarting();

        public delegate void _delDownloadCompleted(bool isCancel);

        public delegate void _delDownloadProgress(int id, int percent);

        public delegate void _delDownloadTotalProgress(int percent);

        public DownloadManager(int limit, string destPath = "", bool isNoDownloadIfExist = false)
        {

            _Limit = limit;
            _destPath = destPath;
            _isNoDownloadIfExist = isNoDownloadIfExist;
        }

        /// <summary>
        /// Must run before Start. destPaths is read by the same index as sourcePaths, so it needs
        /// at least as many entries. Calling it again replaces both lists and resets the counters
        /// without stopping threads already running.
        /// </summary>
        public void PrepareDownload(IList<string> sourcePaths, IList<string> destPaths, IList<FileConverter> fileConverters)
        {
            var i = 0;

            _totalFiles = sourcePaths.Count;
            _instances = new ArrayList();
            _threads = new ArrayList();
            // The caller's list is copied, so later changes to it do not alter which files get
            // converted.
            _fileConverters = new List<FileConverter>(fileConverters);

            _activeDownloadCount = 0;
            _downloadedFiles = 0;

            FileExDownloader downloader = null;
            foreach (var path in sourcePaths)
            {
                var outPath = destPaths[i];
                i++;
                
                downloader = new FileExDownloader(path, outPath, _isNoDownloadIfExist);
                ThreadStart start = new ThreadStart(downloader.StartDownload);

                downloader.DownloadStarting += download_DownloadStarting;
                downloader.DownloadCompleted += download_DownloadCompleted;
                downloader.DownloadProgress += download_DownloadProgress;

                // The thread is named after the source path and only created here; Start or
                // StartDownload starts it later, after setting _IsStarted, so each thread starts
                // once.
                Thread t = new Thread(start) { Name = path };
               
                _threads.Add(t);
                _instances.Add(downloader);
            }
        }

        /// <summary>
        /// StartDownload
        /// </summary>
        private void StartDownload(int id)
        {
            // Starts the first unstarted file in list order and gives it the finished file's id,
            // so the new file reports progress on that slot. With an empty pool it reports the end
            // instead.
            var i = 0;

            lock (_lock)
            {
                // A non-empty pool may hold only running files; then nothing starts, and the last
                // of them to finish finds the pool empty.
                if (_instances.Count != 0)
                {
                    foreach (Thread t in _threads)
                    {
                        FileExDownloader item = (FileExDownloader)_instances[i];
                        if (!item._IsStarted)
                        {
                            item._Id = id;
                            // Marked before the thread runs, so the next file to end does not
                            // start the same thread again.
                            item._IsStarted = true;
                            t.Start();
                            _activeDownloadCount++;
                            break;
                        }
                        i++;
                    }
                } else if (_isDownloading)
                {
                    // Files that finish together can each find the pool empty; only the first
                    // of them reports the end.
                    _isDownloading = false;
                    DownloadCompleted?.Invoke(false);
                }
            }
        }

        /// <summary>
        /// Starts files in list order until _Limit are running, checking the cap after each start.
        /// Ids are list positions, so with a limit of 2 and five files the first two get ids 0 and
        /// 1, and later files reuse those ids.
        /// </summary>
        public void Start()
        {
            // Cleared so that a new run after Stop chains further files on completion.
            _isStop = false;

            try
            {
                var i = 0;
                var count = 0;

                lock (_lock)
                {
                    // The count is read under the lock because completion handlers may be
                    // shrinking the lists.
                    count = _instances.Count;
                }

                if (count != 0)
                {
                    // The lock is held until the flag is set, so a file that finishes at once
                    // neither changes the lists under the loop nor reports the end before it.
                    lock (_lock)
                    {
                        foreach (Thread t in _threads)
                        {
                            FileExDownloader item = (FileExDownloader)_instances[i];
                            if (!item._IsStarted)
                            {
                                item._Id = i;
                                item._IsStarted = true;
                                t.Start();
                                _activeDownloadCount++;
                            }

                            if (_activeDownloadCount == _Limit)
                                break;

                            i++;
                        }
                        DownloadStarting?.Invoke();
                        _isDownloading = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while launching is written to the log and not rethrown; files already
                // started keep running.
                Assistant.LogToFile(ex.Message);
            }
        }

        public void PauseAndResume()
        {
        }

        /// <summary>
        /// Only sets flags. Running downloads continue, no new file is chained after each one
        /// finishes, and the last one to end reports a cancelled completion.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _isStop = true;
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Forwards a file's progress tagged with its slot id rather than its list position.
        /// </summary>
        private void download_DownloadProgress(FileExDownloader downloader, int nPercent)
        {
            DownloadProgress?.Invoke(downloader._Id, nPercent);
        }

        private void download_DownloadCompleted(FileExDownloader downloader, bool isSuccess, string err)
        {
            try
            {
                lock (_lock)
                {
                    // Done under the lock so that concurrent completions see consistent counts and
                    // lists.
                    _activeDownloadCount--;
                    _downloadedFiles++;

                    removeFromInternalPool(downloader);
                }

                // Read before chaining because StartDownload hands this id to the next file.
                var id = downloader._Id;
                if (!_isStop)
                {
                    // Integer percentage of files finished so far; 3 of 8 files gives 300 / 8 =
                    // 37.
                    DownloadTotalProgress?.Invoke((_downloadedFiles * 100) / _totalFiles);
                    StartDownload(id);
                } 
                else
                {
                    lock (_lock)
                    {
                        // The pool is cleared and cancellation reported only when no file is still
                        // running.
                        if (_activeDownloadCount == 0)
                        {
                            removeAllFromInternalPool();
                            DownloadCompleted?.Invoke(true);
                            _isDownloading = false;
                        }
                    }
                }

                // Converters are matched to the finished file by full path, ignoring case. A match
                // is converted only when the download succeeded, on a separate thread, so the
                // conversion does not run on the download thread.
                var fileConverter = _fileConverters.Where(x => x.FilePath.ToLower() == downloader.FullPath.ToLower()).FirstOrDefault();
                if (fileConverter != null && isSuccess)
                {
                    new Thread(fileConverter.StartConvert) { Name = fileConverter.FilePath }.Start();
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        /// <summary>
        /// Finds the downloader by reference and removes the thread at the same index, keeping the
        /// two lists aligned; an unknown downloader removes nothing.
        /// </summary>
        private void removeFromInternalPool(FileExDownloader downloader)
        {
            var i = 0;
            foreach (var item in _instances)
            {
                if (item == downloader)
                {
                    _threads.Remove(_threads[i]);
                    _instances.Remove(item);
                    break;
                }
                i++;
            }
        }

        private void removeAllFromInternalPool()
        {
            _instances.Clear();
            _threads.Clear();
        }

        private void download_DownloadStarting(FileExDownloader downloader)
        {

        }

    }
}
