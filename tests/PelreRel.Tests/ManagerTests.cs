using System.ComponentModel;
using System.IO;
using System.Linq;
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
            Assert.All(vm.Items.Where(i => i.Price != "0"), i => Assert.Contains(WPServer.Instance.Purchased_Items.bralevias, p => p.SKU == i.PacksItem.SKU));

            var filter = view.FindControl<ComboBox>("cmbFilter");
            filter.SelectedIndex = 1;
            Assert.Contains(vm.Items, i => i.PacksItem.SKU == "PSE-0010A");
            Assert.All(vm.Items, i => Assert.NotEqual("0", i.Price));
            filter.SelectedIndex = 2;
            Assert.All(vm.Items, i => Assert.Equal("0", i.Price));
            filter.SelectedIndex = 0;
            view.FindControl<TextBox>("txtTextFilter").Text = "freetousesounds";
            Assert.Equal("FTUS-000", vm.Items.Single().PacksItem.SKU);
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

        [AvaloniaFact]
        public void AddToNewDatabasesIsKeptThroughASignIn()
        {
            var main = SignedIn();
            PackFolder("new-databases");
            Select("PSE-0010A");
            var box = ManagerView.Instance.FindControl<CheckBox>("chkAddToNewDB");
            Assert.False(box.IsChecked);
            Click(main, box);

            // BH signs in again, as at the next start; the sign-in syncs the packs with the server.
            Standins.StopBH();
            SignedIn();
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
            view.FindControl<ComboBox>("cmbLimit").SelectedIndex = 0;
            PropertyChangedEventHandler pauseAfterFirst = null;
            pauseAfterFirst = (s, e) =>
            {
                if (e.PropertyName == "Percentage" && vm.Percentage != "0%")
                {
                    vm.PropertyChanged -= pauseAfterFirst;
                    view.FindControl<Button>("btnPauseResume").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            vm.PropertyChanged += pauseAfterFirst;
            Click(main, view.FindControl<Button>("btnDownload"));
            Answer(main, "OkButton");
            Assert.True(Standins.WaitFor(() => vm.PauseResumeText == "Resume"));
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
            int from = Standins.ServerOutput.Count;
            string folder = LocalizeUntilPaused(main, "localize");

            Click(main, view.FindControl<Button>("btnPauseResume"));
            Assert.True(Standins.WaitFor(() => vm.DownloadButtonText == "Localized"));
            Assert.Equal(3, Sounds(folder));
            Assert.True(File.Exists(Path.Combine(folder, "Extras", "ReadMe.txt")));
            Assert.True(Standins.WaitFor(() => Directory.GetFiles(folder, "*.wf", SearchOption.AllDirectories).Length == 3));
            Assert.True(ServerGot(from, "/bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count=2"));
            Assert.Equal("2 Downloads Remaining", vm.RemainingState);

            from = Standins.ServerOutput.Count;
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
            int from = Standins.ServerOutput.Count;

            var download = view.FindControl<Button>("btnDownload");
            Assert.Equal("Cancel", download.Content);
            Click(main, download);
            Answer(main, "YesButton");
            Assert.True(Standins.WaitFor(() => vm.DownloadStatus == "Download Cancelled"));
            Assert.False(Directory.Exists(folder));
            Assert.Equal("Localize", vm.DownloadButtonText);
            Assert.False(ServerGot(from, "/bralevias_p4"));
        }
        [AvaloniaFact]
        public void ClosingDuringADownloadAsksFirstAndCancelKeepsTheWindow()
        {
            var main = SignedIn();
            bool keepRunning = OptionViewModel.Instance.IsStartAutomatically;
            OptionViewModel.Instance.IsStartAutomatically = false;
            ManagerViewModel.Instance.IsDownloading = true;
            try
            {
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
