/*
 * Drives the pack manager through a headless, signed-in main window. It covers listing and
 * filtering, localizing the purchased pack with pause, resume and cancel, releasing and moving it,
 * images, a master database, and the prompts on closing. Most tests share one flow: PackFolder
 * points the default path at a new folder through a BH message, Select shows a pack, a button
 * opens a message box, and Answer presses one of its buttons. Server and BH traffic is checked by
 * scanning Standins.ServerOutput or BHOutput from a count taken before the action, so lines from
 * earlier steps never match. View models, servers and options are shared singletons, so tests that
 * change them restore them in finally blocks.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelreRel.Services;
using PelreRel.ViewModels;
using PelreRel.Views;
using Xunit;

namespace PelreRel.Tests
{
    public class ManagerTests
    {
        static MainWindow SignedIn() => Standins.SignedInMainWindow(0);

        /// <summary>
        /// The condition never holds, so the wait is a one-second pause that lets work started by
        /// the click run before the caller checks.
        /// </summary>
        static void Click(Window window, Control control)
        {
            Standins.Click(control);
            Standins.WaitFor(() => false, 1);
        }

        /// <summary>
        /// Presses a button of the message box the main window shows.
        /// </summary>
        static void Answer(MainWindow main, string button)
        {
            // The box opens asynchronously, so it is waited for first; Single then fails if more
            // than one box is open.
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
            var box = main.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            Click(box, box.FindControl<Button>(button));
        }

        /// <summary>
        /// The pack folder under a default path that BH hands over, as a user's BH does.
        /// </summary>
        static string PackFolder(string name)
        {
            string root = Path.Combine(Standins.Root, name);
            Directory.CreateDirectory(root);
            // The default path is changed only through the BH message, as in normal use. The wait
            // checks that DatabaseManager took the new path before the pack folder is built under
            // it.
            Standins.SendFromBH("CHANGED_LOCAL_PATH:::" + root);
            Assert.True(Standins.WaitFor(() => DatabaseManager.Instance.Options.default_path == root));
            return Path.Combine(root, "Impacts A");
        }

        /// <summary>
        /// Sound files of the pack, FLAC or converted to WAV, not counting the extras.
        /// </summary>
        static int Sounds(string folder) => !Directory.Exists(Path.Combine(folder, "Impacts")) ? 0
            : Directory.GetFiles(Path.Combine(folder, "Impacts")).Select(Path.GetFileNameWithoutExtension).Distinct().Count();

        /// <summary>
        /// Whether the stand-in server answered the request after its first `from` lines.
        /// </summary>
        static bool ServerGot(int from, string request) => Standins.ServerOutput.Skip(from).Any(l => l.Contains(request));

        /// <summary>
        /// Selects a pack in the list as the keyboard does: the list selects it, then the key-up
        /// handler shows it. The handler skips the pack shown last, so another one goes first.
        /// </summary>
        static void Select(string sku)
        {
            var list = ManagerView.Instance.FindControl<ListBox>("listboxItems");
            var items = ManagerViewModel.Instance.Items;
            foreach (var item in new[] { items.First(i => i.PacksItem.SKU != sku), items.Single(i => i.PacksItem.SKU == sku) })
            {
                list.SelectedItem = item;
                list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Down });
            }
            // A one-second pause lets the key-up handler finish showing the pack.
            Standins.WaitFor(() => false, 1);
        }

        [AvaloniaFact]
        public void ListFiltersAndShowsTheSelectedPack()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            // The free packs and the purchased one; a paid pack only if the server's purchase list has it.
            Assert.Subset(vm.Items.Select(i => i.PacksItem.SKU).ToHashSet(), new[] { "BBC-000", "FTUS-000", "PSE-0010A" }.ToHashSet());
            // Every priced pack in the list must appear in the purchase list that WPServer holds.
            Assert.All(vm.Items.Where(i => i.Price != "0"), i => Assert.Contains(WPServer.Instance.Purchased_Items.bralevias, p => p.SKU == i.PacksItem.SKU));

            var filter = view.FindControl<ComboBox>("cmbFilter");
            // Index 1 leaves only priced packs and index 2 only free ones. Index 0 lists all packs
            // again before the text filter narrows the list to FTUS-000 alone.
            filter.SelectedIndex = 1;
            Assert.Contains(vm.Items, i => i.PacksItem.SKU == "PSE-0010A");
            Assert.All(vm.Items, i => Assert.NotEqual("0", i.Price));
            filter.SelectedIndex = 2;
            Assert.All(vm.Items, i => Assert.Equal("0", i.Price));
            filter.SelectedIndex = 0;
            view.FindControl<TextBox>("txtTextFilter").Text = "freetousesounds";
            Assert.Equal("FTUS-000", vm.Items.Single().PacksItem.SKU);
            // The text is cleared so that Select can find packs other than FTUS-000.
            view.FindControl<TextBox>("txtTextFilter").Text = "";

            Select("PSE-0010A");
            Assert.Equal("Impacts A", vm.SelectedTitle);
            Assert.Equal("Single User License", vm.SelectedTitle4);
            Assert.Equal("Localize", vm.DownloadButtonText);
            Assert.True(view.FindControl<Button>("btnDownload").IsEffectivelyEnabled);
            Assert.False(view.FindControl<Button>("btnRelease").IsVisible);
            // The pack has a bonus zip on the server.
            Assert.True(Standins.WaitFor(() => view.FindControl<Button>("btnBonusDownload").IsVisible, 5));

            Select("FTUS-000");
            Assert.False(view.FindControl<Button>("btnDownload").IsEffectivelyEnabled);
        }

        /// <summary>
        /// The download manager as Repair runs it, keeping the files already there, and as BH's
        /// Localize runs it, fetching every file again.
        /// </summary>
        [AvaloniaFact]
        public void DownloadManagerEndsOnceAndWritesWholeFiles()
        {
            string folder = Path.Combine(Standins.Root, "download-manager");
            Directory.CreateDirectory(folder);
            // Twenty URLs whose files already exist locally with four bytes of text each.
            var urls = Enumerable.Range(0, 20).Select(i => Standins.Url + "/PSE/PSE-0010A/Impacts/kept" + i + ".flac").ToList();
            foreach (string url in urls)
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(url)), "kept");
            // As with Repair, the files already present are kept, so all twenty end almost at
            // once.
            var repair = new DownloadManager(4, folder, true);
            repair.PrepareDownload(urls, urls.Select(u => folder).ToList(), new List<FileConverter>());
            int ends = 0;
            // The main window's handler updates its view model here; the kept files end meanwhile.
            repair.DownloadStarting += () => Thread.Sleep(200);
            repair.DownloadCompleted += isCancel => Interlocked.Increment(ref ends);
            repair.Start();
            Assert.True(Standins.WaitFor(() => ends == 1 && !repair.IsDownloading, 10));

            // A longer file at the target is replaced whole.
            string url2 = Standins.Url + "/_Common/BraleViaList.tsv", list = Path.Combine(folder, "BraleViaList.tsv");
            // One MiB of zeros, which is longer than the list on the server. Partial overwriting
            // would leave trailing zeros, so the comparison with a fresh GET checks that the whole
            // file was replaced.
            File.WriteAllBytes(list, new byte[1 << 20]);
            var localize = new DownloadManager(4, folder);
            localize.PrepareDownload(new[] { url2 }, new[] { folder }, new List<FileConverter>());
            bool done = false;
            localize.DownloadCompleted += isCancel => done = true;
            localize.Start();
            Assert.True(Standins.WaitFor(() => done));
            using var http = new HttpClient();
            Assert.Equal(http.GetByteArrayAsync(url2).Result, File.ReadAllBytes(list));

            // Either downloader on its own, with no handlers, fetches the file as well.
            File.Delete(list);
            // Both downloaders are expected to finish before StartDownload returns, because the
            // file is checked right after the call.
            new FileExDownloader(url2, folder).StartDownload();
            Assert.True(File.Exists(list));
            File.Delete(list);
            new FileDownloader(url2, folder).StartDownload();
            Assert.True(File.Exists(list));
        }

        [AvaloniaFact]
        public void PackImagesCachedAsJpgAreShown()
        {
            SignedIn();
            // The pack and its B version have only a .jpg image in the cache.
            foreach (string sku in new[] { "PSE-0010A", "PSE-0010B" })
            {
                // Each cached image is named after its SKU passed through getHashData. The test
                // waits for the PNG from sign-in, then leaves only a JPG copy.
                string image = Path.Combine(Assistant.GetImageFolderPath(), sku.getHashData());
                Assert.True(Standins.WaitFor(() => File.Exists(image + ".png")));
                File.Copy(image + ".png", image + ".jpg", true);
                File.Delete(image + ".png");
            }
            // After DownloadImages, both the pack and its single child item must point image_uri
            // at a file that exists.
            BraleViasServer.Instance.DownloadImages();
            var pack = BraleViasServer.Instance.FindItem("PSE-0010A");
            Assert.All(new[] { pack, pack.Child_Items.Single() }, i => Assert.True(File.Exists(i.image_uri), i.image_uri));
        }

        [AvaloniaFact]
        public void AddToNewDatabasesIsKeptThroughASignIn()
        {
            var main = SignedIn();
            PackFolder("new-databases");
            Select("PSE-0010A");
            var box = ManagerView.Instance.FindControl<CheckBox>("chkAddToNewDB");
            Assert.False(box.IsChecked);
            // The box starts unchecked, so this click turns it on.
            Click(main, box);

            // BH signs in again, as at the next start; the sign-in syncs the packs with the server.
            Standins.StopBH();
            SignedIn();
            // The new sign-in syncs the packs with the server. The BH line that carries
            // ":::PSE-0010A:::" after REQUEST_ADDTODB shows that the checked setting survived the
            // sync.
            Standins.SendFromBH("REQUEST_CREATENEWDATABASE");
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< REQUEST_ADDTODB:::") && l.Contains(":::PSE-0010A:::"))));
        }

        /// <summary>
        /// Localize of the purchased pack into a new default path, one file at a time, with Pause
        /// pressed as soon as the percentage shows the first file in.
        /// </summary>
        static string LocalizeUntilPaused(MainWindow main, string name)
        {
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = PackFolder(name);
            Select("PSE-0010A");
            // Index 0 of the limit, per the summary, means one file at a time, which is why
            // exactly one sound is in after the pause.
            view.FindControl<ComboBox>("cmbLimit").SelectedIndex = 0;
            PropertyChangedEventHandler pauseAfterFirst = null;
            // The handler is declared null first so the lambda can remove itself. That way Pause
            // is pressed only once, even though Percentage keeps changing.
            pauseAfterFirst = (s, e) =>
            {
                if (e.PropertyName == "Percentage" && vm.Percentage != "0%")
                {
                    vm.PropertyChanged -= pauseAfterFirst;
                    view.FindControl<Button>("btnPauseResume").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            vm.PropertyChanged += pauseAfterFirst;
            // Download asks for confirmation first, and OK starts the download.
            Click(main, view.FindControl<Button>("btnDownload"));
            Answer(main, "OkButton");
            Assert.True(Standins.WaitFor(() => vm.PauseResumeText == "Resume"));
            // Two more seconds confirm that no further file arrives while paused.
            Standins.WaitFor(() => false, 2);
            Assert.Equal(1, Sounds(folder));
            return folder;
        }

        [AvaloniaFact]
        public void LocalizePausedAndResumedThenReleased()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            // Only server lines after this mark count, so requests from sign-in are ignored.
            int from = Standins.ServerOutput.Count;
            string folder = LocalizeUntilPaused(main, "localize");

            // The second press of the same button resumes the download.
            Click(main, view.FindControl<Button>("btnPauseResume"));
            Assert.True(Standins.WaitFor(() => vm.DownloadButtonText == "Localized"));
            Assert.Equal(3, Sounds(folder));
            Assert.True(File.Exists(Path.Combine(folder, "Extras", "ReadMe.txt")));
            // The three .wf files appear after the sounds, so they are waited for separately.
            Assert.True(Standins.WaitFor(() => Directory.GetFiles(folder, "*.wf", SearchOption.AllDirectories).Length == 3));
            // The URL is matched as literal text, so the parameter order and the count 2 must be
            // exactly as written.
            Assert.True(ServerGot(from, "/bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count=2"));
            Assert.Equal("2 Downloads Remaining", vm.RemainingState);

            from = Standins.ServerOutput.Count;
            // Release asks for confirmation. After Yes, the sounds are removed and the server gets
            // the next count, 3.
            Click(main, view.FindControl<Button>("btnRelease"));
            Answer(main, "YesButton");
            Assert.True(Standins.WaitFor(() => Sounds(folder) == 0 && ServerGot(from, "/bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count=3")));
            Assert.Equal("Localize", vm.DownloadButtonText);
        }

        [AvaloniaFact]
        public void CancelRemovesTheFilesAndKeepsTheDownload()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = LocalizeUntilPaused(main, "cancel");
            // The mark is taken after the pause, so any bralevias_p4 seen later could only come
            // from the cancel.
            int from = Standins.ServerOutput.Count;

            var download = view.FindControl<Button>("btnDownload");
            // While a download runs, the download button shows Cancel.
            Assert.Equal("Cancel", download.Content);
            Click(main, download);
            Answer(main, "YesButton");
            Assert.True(Standins.WaitFor(() => vm.DownloadStatus == "Download Cancelled"));
            // Cancelling removes the whole pack folder and reports no download to the server.
            Assert.False(Directory.Exists(folder));
            Assert.Equal("Localize", vm.DownloadButtonText);
            Assert.False(ServerGot(from, "/bralevias_p4"));
        }

        [AvaloniaFact]
        public void MasterDBMapsAFileServerPathToThePacksFolder()
        {
            // A master DB row on the file server's share, as the master DB comes from the server.
            string share = @"\\fileserver.example\8TB_EXT-CPs\CPM_SKU\SKU_WAV\SMRT_SmartSoundFX\CP_Wavs\PSE-0010A\Impacts";
            string db = Path.Combine(Standins.Root, "master-" + System.Guid.NewGuid().ToString("N") + ".db");
            using (var context = new CPDbContext(db))
            {
                context.Database.EnsureCreated();
                context.sound.Add(new Models.SoundModel { path = share + @"\Hit.wav", filename = "Hit.wav", description = "Hit", start = "0",
                    length = "1", date_added = "2025-01-15", type = "WAV", folder = share });
                context.SaveChanges();
            }

            // Expected mapping, taken from the asserts: the share path up to the SKU becomes the
            // server URL under /PSE/PSE-0010A, Hit.wav becomes Hit.flac, and path and folder are
            // stored encrypted with the given password.
            Assert.True(DatabaseManager.Instance.EncryptMasterDBWithServer(db, "master-pass"));
            using (var context = new CPDbContext(db))
            {
                var row = context.sound.Single();
                Assert.Equal(Assistant.GetCorrectUrl() + "/PSE/PSE-0010A/Impacts/Hit.flac", Encryption.Decrypt(row.path, "master-pass"));
                Assert.Equal(Assistant.GetCorrectUrl() + "/PSE/PSE-0010A/Impacts", Encryption.Decrypt(row.folder, "master-pass"));
            }
        }

        [AvaloniaFact]
        public void ClosingTheLocalizeQuestionStartsNothing()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = PackFolder("closed-question");
            Select("PSE-0010A");
            Click(main, view.FindControl<Button>("btnDownload"));
            // The box is shut with the window's close control, not with one of its buttons.
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
            // Closing the window yields no button result. The checks after it confirm that nothing
            // started: no folder, no download, and the button still enabled.
            main.OwnedWindows.OfType<MsBoxStandardWindow>().Single().Close();
            Standins.WaitFor(() => false, 2);
            Assert.False(vm.IsDownloading);
            Assert.False(Directory.Exists(folder));
            Assert.True(view.FindControl<Button>("btnDownload").IsEffectivelyEnabled);
        }

        /// <summary>
        /// Localize of the purchased pack into a new default path, waiting until its waveform
        /// files, WAV copies and extras are in.
        /// </summary>
        static string Localize(MainWindow main, string name)
        {
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = PackFolder(name);
            Select("PSE-0010A");
            // Unlike LocalizeUntilPaused, index 3 is used here, and the helper waits for the whole
            // pack.
            view.FindControl<ComboBox>("cmbLimit").SelectedIndex = 3;
            Click(main, view.FindControl<Button>("btnDownload"));
            Answer(main, "OkButton");
            Assert.True(Standins.WaitFor(() => vm.DownloadButtonText == "Localized"));
            // WAV copies are required only when the WAV-conversion option is on; otherwise only
            // the .wf files and the extras are awaited.
            Assert.True(Standins.WaitFor(() => Directory.GetFiles(folder, "*.wf", SearchOption.AllDirectories).Length == 3
                && (!OptionViewModel.Instance.IsConvertWav() || Directory.GetFiles(folder, "*.wav", SearchOption.AllDirectories).Length == 3)
                && File.Exists(Path.Combine(folder, "Extras", "ReadMe.txt"))));
            return folder;
        }

        /// <summary>
        /// What Move runs with the folder chosen and OK pressed; the folder dialog itself does not
        /// open on the headless platform.
        /// </summary>
        static void MoveTo(string folder) => typeof(ManagerView).GetMethod("MoveCPItems", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(ManagerView.Instance, new object[] { folder });

        [AvaloniaFact]
        public void MoveKeepsThePackWhenTheCopyFailsAndMovesTheRightPack()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            string folder = Localize(main, "move");
            // The pack item is kept so its path can be checked after the selection moves to
            // another pack.
            var pack = vm.SelectedItem;
            Assert.True(ManagerView.Instance.FindControl<Button>("btnMove").IsEffectivelyEnabled);

            // The chosen folder already holds a file named as the pack, so the copy fails.
            string blocked = Path.Combine(Standins.Root, "move-blocked");
            Directory.CreateDirectory(blocked);
            // A file, not a folder, named like the pack blocks the copy. After the error box is
            // confirmed, the pack's path and files must be unchanged.
            File.WriteAllText(Path.Combine(blocked, "Impacts A"), "");
            MoveTo(blocked);
            Answer(main, "OkButton");
            Assert.Equal(folder, pack.PacksItem.downloadpath);
            Assert.Equal(folder, vm.SelectedPath);
            Assert.Equal(3, Sounds(folder));

            // Another pack is selected while the files move.
            string dest = Path.Combine(Standins.Root, "move-dest", "Impacts A");
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            int said = Standins.BHOutput.Count;
            // The move runs behind the wait overlay. Selecting FTUS-000 meanwhile checks that the
            // move updates the pack it started on, while the selected pack's path stays empty.
            MoveTo(Path.GetDirectoryName(dest));
            Select("FTUS-000");
            Assert.True(Standins.WaitFor(() => !MainWindowViewModel.Instance.IsWaitVisible && pack.PacksItem.downloadpath == dest));
            Assert.True(string.IsNullOrEmpty(vm.SelectedItem.PacksItem.downloadpath));
            Assert.Equal(3, Sounds(dest));
            Assert.False(Directory.Exists(folder));
            // BH must be sent REQUEST_MOVEDB with the new path and the SKU.
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Skip(said).Any(l => l.StartsWith("<< REQUEST_MOVEDB:::" + dest + ":::") && l.EndsWith(":::PSE-0010A"))));

            Select("PSE-0010A");
            Assert.Equal(dest, vm.SelectedPath);
            Assert.True(ManagerView.Instance.FindControl<Button>("btnMove").IsEffectivelyEnabled);
            Click(main, ManagerView.Instance.FindControl<Button>("btnRelease"));
            Answer(main, "YesButton");
            // After a release the pack's download path is the empty string, not null.
            Assert.True(Standins.WaitFor(() => Sounds(dest) == 0 && pack.PacksItem.downloadpath == ""));
        }

        [AvaloniaFact]
        public void ReleaseOfAPackMissingFromThePurchaseListStillUpdatesAll()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            string folder = Localize(main, "release-unlisted");
            int before = vm.SelectedItem.PacksItem.download_count;
            var purchases = WPServer.Instance.Purchased_Items.bralevias;
            var purchase = purchases.Single(p => p.SKU == "PSE-0010A");
            // The purchase is taken out of the shared list so the release runs for a pack missing
            // from it. The finally block puts it back for the later tests.
            purchases.Remove(purchase);
            try
            {
                int from = Standins.ServerOutput.Count, said = Standins.BHOutput.Count;
                Click(main, ManagerView.Instance.FindControl<Button>("btnRelease"));
                Answer(main, "YesButton");
                // The trailing "&" stops a shorter count from matching a longer one, e.g.
                // dl_count=3 matching dl_count=30.
                Assert.True(Standins.WaitFor(() => ServerGot(from, $"/bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count={before + 1}&")));
                Assert.True(Standins.WaitFor(() => Standins.BHOutput.Skip(said).Any(l => l.StartsWith("<< RESPONSE_RELEASE:::PSE-0010A:::"))));
                Assert.Equal(before + 1, vm.SelectedItem.PacksItem.download_count);
                Assert.Equal(0, Sounds(folder));
            }
            finally
            {
                purchases.Add(purchase);
            }
        }

        [AvaloniaFact]
        public void CancelWhileSeveralFilesRunRecordsNothing()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = PackFolder("cancel-running");
            Select("PSE-0010A");
            // Index 3 lets the other two files still be running when the first one finishes.
            view.FindControl<ComboBox>("cmbLimit").SelectedIndex = 3;
            int before = vm.SelectedItem.PacksItem.download_count;
            int from = Standins.ServerOutput.Count;
            // As closing the window during a download does, once the first of the three files is
            // in and the other two still run.
            PropertyChangedEventHandler cancelAfterFirst = null;
            cancelAfterFirst = (s, e) =>
            {
                if (e.PropertyName == "Percentage" && vm.Percentage != "0%")
                {
                    vm.PropertyChanged -= cancelAfterFirst;
                    // Calls the same two methods, in the same order, that closing the window
                    // during a download runs.
                    view.CancelDownload();
                    view.DoWorkAfterCancelDownloading();
                }
            };
            vm.PropertyChanged += cancelAfterFirst;
            Click(main, view.FindControl<Button>("btnDownload"));
            Answer(main, "OkButton");
            Assert.True(Standins.WaitFor(() => vm.DownloadStatus == "Download Cancelled"));
            // Two more seconds let the running files end. The status must stay "Download
            // Cancelled", no download may be reported, and the count and files stay as before.
            Standins.WaitFor(() => false, 2);
            Assert.Equal("Download Cancelled", vm.DownloadStatus);
            Assert.False(ServerGot(from, "/bralevias_p4"));
            Assert.Equal(before, vm.SelectedItem.PacksItem.download_count);
            Assert.Equal(0, Sounds(folder));
        }

        [AvaloniaFact]
        public void ClosingDuringADownloadAsksFirstAndCancelKeepsTheWindow()
        {
            var main = SignedIn();
            bool keepRunning = OptionViewModel.Instance.IsStartAutomatically;
            // Both values are shared state and are restored in finally. IsDownloading is set
            // directly, so no real download runs.
            OptionViewModel.Instance.IsStartAutomatically = false;
            ManagerViewModel.Instance.IsDownloading = true;
            try
            {
                // With a download flagged, Close asks first, and Cancel must keep the window open.
                main.Close();
                Answer(main, "CancelButton");
                Assert.True(main.IsVisible);

                // Closing the box itself, with no button, keeps the window and the download too.
                main.Close();
                Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
                main.OwnedWindows.OfType<MsBoxStandardWindow>().Single().Close();
                Standins.WaitFor(() => false, 1);
                Assert.True(main.IsVisible);
                Assert.True(ManagerViewModel.Instance.IsDownloading);
            }
            finally
            {
                ManagerViewModel.Instance.IsDownloading = false;
                OptionViewModel.Instance.IsStartAutomatically = keepRunning;
            }
        }
    }
}
