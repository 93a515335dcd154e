using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelreRel.Services;
using PelreRel.ViewModels;
using PelreRel.Views;
using Xunit;

namespace PelreRel.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// The Manager tab of the main window, signed in by the BH stand-in over the pipe, once the
        /// list has been rebuilt after the images (the last step of the sign-in).
        /// </summary>
        static MainWindow SignedIn()
        {
            if (MainWindow.Instance == null || !WPServer.Instance.IsSignIn)
            {
                Standins.StartBH();
                new MainWindow().Show();
            }
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.Contains("RESPONSE_MASTERDB_DOWNLOADED")), 90));
            MainWindow.Instance.FindControl<TabControl>("SideBar").SelectedIndex = 0;
            Standins.WaitFor(() => false, 1);
            return MainWindow.Instance;
        }

        static void Click(Window window, Control control, bool wait = true)
        {
            var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Standins.WaitFor(() => false, wait ? 1 : 0);
        }

        /// <summary>
        /// Presses a button of the message box the main window shows.
        /// </summary>
        static void Answer(MainWindow main, string button, bool wait = true)
        {
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
            var box = main.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            Click(box, box.FindControl<Button>(button), wait);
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

        static bool ServerGot(string request) => Standins.ServerOutput.Any(l => l.Contains(request));

        /// <summary>
        /// Selects a pack by clicking its row, as a user does.
        /// </summary>
        static void Select(MainWindow main, string sku)
        {
            var list = ManagerView.Instance.FindControl<ListBox>("listboxItems");
            var item = ManagerViewModel.Instance.Items.Single(i => i.PacksItem.SKU == sku);
            list.ScrollIntoView(item);
            Standins.WaitFor(() => false, 1);
            Click(main, list.ContainerFromItem(item));
        }

        [AvaloniaFact]
        public void ListFiltersAndShowsTheSelectedPack()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            // Free packs and the purchased one; paid packs not bought are not listed.
            Assert.Equal(new[] { "BBC-000", "FRE-0001", "PSE-0010A" }, vm.Items.Select(i => i.PacksItem.SKU).OrderBy(s => s));

            var filter = view.FindControl<ComboBox>("cmbFilter");
            filter.SelectedIndex = 1;
            Assert.Equal("PSE-0010A", vm.Items.Single().PacksItem.SKU);
            filter.SelectedIndex = 2;
            Assert.All(vm.Items, i => Assert.Equal("0", i.Price));
            filter.SelectedIndex = 0;
            view.FindControl<TextBox>("txtTextFilter").Text = "free tones";
            Assert.Equal("FRE-0001", vm.Items.Single().PacksItem.SKU);
            view.FindControl<TextBox>("txtTextFilter").Text = "";

            Select(main, "PSE-0010A");
            Assert.Equal("Impacts A", vm.SelectedTitle);
            Assert.Equal("Single User License", vm.SelectedTitle4);
            Assert.Equal("Localize", vm.DownloadButtonText);
            Assert.True(view.FindControl<Button>("btnDownload").IsEffectivelyEnabled);
            Assert.False(view.FindControl<Button>("btnRelease").IsVisible);
            // The pack has a bonus zip on the server.
            Assert.True(Standins.WaitFor(() => view.FindControl<Button>("btnBonusDownload").IsVisible, 5));

            Select(main, "FRE-0001");
            Assert.False(view.FindControl<Button>("btnDownload").IsEffectivelyEnabled);
        }

        [AvaloniaFact]
        public void LocalizePausedAndResumedThenReleased()
        {
            var main = SignedIn();
            var vm = ManagerViewModel.Instance;
            var view = ManagerView.Instance;
            string folder = PackFolder("localize");
            Select(main, "PSE-0010A");
            view.FindControl<ComboBox>("cmbLimit").SelectedIndex = 0;

            // One file at a time; Pause is pressed as soon as the percentage shows the first file.
            var pause = view.FindControl<Button>("btnPauseResume");
            PropertyChangedEventHandler pauseAfterFirst = null;
            pauseAfterFirst = (s, e) =>
            {
                if (e.PropertyName == "Percentage" && vm.Percentage != "0%")
                {
                    vm.PropertyChanged -= pauseAfterFirst;
                    pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            vm.PropertyChanged += pauseAfterFirst;
            Click(main, view.FindControl<Button>("btnDownload"));
            Answer(main, "OkButton");
            Assert.True(Standins.WaitFor(() => vm.PauseResumeText == "Resume"));
            Standins.WaitFor(() => false, 2);
            Assert.Equal(1, Sounds(folder));

            Click(main, view.FindControl<Button>("btnPauseResume"));
            Assert.True(Standins.WaitFor(() => vm.DownloadButtonText == "Localized"));
            Assert.Equal(3, Sounds(folder));
            Assert.True(Directory.Exists(Path.Combine(folder, "Extras")));
            Assert.True(Standins.WaitFor(() => Directory.GetFiles(folder, "*.wf", SearchOption.AllDirectories).Length == 3));
            Assert.True(ServerGot("/bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count=2"));
            Assert.Equal("2 Downloads Remaining", vm.RemainingState);

            Click(main, view.FindControl<Button>("btnRelease"));
            Answer(main, "YesButton");
            Assert.True(Standins.WaitFor(() => Sounds(folder) == 0 && ServerGot("dl_count=3")));
            Assert.Equal("Localize", vm.DownloadButtonText);
        }
    }
}
