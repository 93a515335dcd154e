using System;
using System.Threading;
using Avalonia.Controls;
using PelreRel.Services;
using PelreRel.ViewModels;

namespace PelreRel.Views
{
    public partial class ManagerView : UserControl
    {
        private void StartDownload()
        {
            try
            {
                int instanceCounter = 0;
                // The selected index is zero-based, so index 2 allows three concurrent downloads.
                int limitCount = ManagerViewModel.Instance.SelectedLimitIndex + 1;
                lock (_lockObject)
                {
                    if (_instances.Count != 0)
                    {
                        foreach (Thread downloadThread in _threads)
                        {
                            // _threads and _instances are walked in step, so the thread at a
                            // position belongs to the downloader at the same position.
                            FileDownloader fileDownloaderInstance = (FileDownloader)_instances[instanceCounter];
                            fileDownloaderInstance.ProgressValueIndex = instanceCounter;
                            if (fileDownloaderInstance._IsStarted == false)
                            {
                                // Marked before the thread runs, so it is never started twice.
                                fileDownloaderInstance._IsStarted = true;
                                downloadThread.Start();
                                _activeDownloadCount++;
                            }
                            // This is checked after every thread, counting downloads started
                            // earlier, so no new thread starts once the limit is reached (or
                            // exceeded, after the limit was lowered while paused).
                            if (_activeDownloadCount >= limitCount)
                                break;
                            instanceCounter++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        public void CancelDownload()
        {
            try
            {
                // Downloads still running when the pool is cleared then finish as cancelled, so
                // their completions clean up instead of recording the pack as localized.
                lock (_lockObject)
                {
                    _isCancelled = true;
                }
                RemoveAllFromInternalPool();
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        public void PauseResumeDownload()
        {
            try
            {
                // The button shows "Pause" while downloads run, so pressing it pauses; any other
                // text resumes.
                MainWindowViewModel.Instance.IsDownloadPaused = false;
                if (ManagerViewModel.Instance.PauseResumeText == "Pause") 
                {
                    MainWindowViewModel.Instance.IsDownloadPaused = true;
                }

                var instanceCount = 0;
                lock (_lockObject)
                {
                    instanceCount = _instances.Count;
                }

                if (instanceCount != 0)
                {
                    foreach (FileDownloader fileDownloaderInstance in _instances)
                    {
                        // Queued downloaders get the flag too, so a file that StartDownload
                        // launches while paused waits as well.
                        lock (_lockObject)
                        {
                            fileDownloaderInstance._IsPaused = MainWindowViewModel.Instance.IsDownloadPaused;
                        }
                    }
                    // The button text flips only when downloaders exist, so with an empty pool it
                    // keeps its label.
                    if (MainWindowViewModel.Instance.IsDownloadPaused) 
                    {
                        ManagerViewModel.Instance.PauseResumeText = "Resume";
                    }
                    else 
                    {
                        ManagerViewModel.Instance.PauseResumeText = "Pause";
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        private void SetPercentage()
        {
            lock (_lockObject)
            {
                _nowFileCount++;
                // Multiplying before dividing keeps integer precision, and the result truncates: 2
                // of 3 files gives 200 / 3 = 66%.
                ManagerViewModel.Instance.Percentage = string.Concat((_nowFileCount * 100 / _totalFileCount), "%");
            }
        }

    }
}
