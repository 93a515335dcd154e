/*
 * Exercises the program's pipe link to BH, whose side is played by the process Standins starts.
 * Lines sent with SendFromBH reach the program, and the program's messages are matched in BH's
 * printed output by their "<<" prefix. Every test but one signs in through
 * Standins.SignedInMainWindow, which reuses one main window for the whole run. Because BHOutput
 * keeps lines from earlier tests while BH stays up, counts are taken before a request (Said, Sent)
 * and compared after it. The shop sign-in test instead calls WPServer directly and checks the
 * server's request lines.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelreRel.Services;
using PelreRel.ViewModels;
using Xunit;

namespace PelreRel.Tests
{
    /// <summary>
    /// The link to BH over the named pipe, with the BH stand-in at the other end.
    /// </summary>
    public class PipeTests
    {
        [AvaloniaFact]
        public void KeepsTheLinkAliveAndReconnectsWhenBHComesBack()
        {
            Standins.SignedInMainWindow();
            Assert.StartsWith("Connected", MainWindowViewModel.Instance.BHConnectedString);
            // The program pings BH on its own, so seeing a ping shows that the keep-alive runs
            // without prompting.
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< REQUEST_PING"))));

            // Killing BH breaks the pipe, so the status must turn to "Disconnected!"; a fresh BH
            // must then be reconnected without any help from the test.
            Standins.StopBH();
            Assert.True(Standins.WaitFor(() => MainWindowViewModel.Instance.BHConnectedString == "Disconnected!"));
            Standins.StartBH();
            Assert.True(Standins.WaitFor(() => MainWindowViewModel.Instance.BHConnectedString.StartsWith("Connected")));
        }

        [AvaloniaFact]
        public void SignInFromBHFillsManagerStoreAndOptions()
        {
            Standins.SignedInMainWindow();
            Assert.Equal("5001", WPServer.Instance.Token.id);
            var skus = ManagerViewModel.Instance.Items.Select(x => x.PacksItem.SKU).ToList();
            Assert.Contains("PSE-0010A", skus);
            Assert.Contains("FTUS-000", skus);
            // SAL-0020 is in the store but not among the manager's items, so the manager lists
            // only some of the store's packs.
            Assert.DoesNotContain("SAL-0020", skus);
            Assert.Contains(StoreViewModel.Instance.Items, x => x.PacksItem.SKU == "SAL-0020");
            Assert.Equal(1, OptionViewModel.Instance.ServerIndex);
            Assert.True(File.Exists(Path.Combine(Assistant.GetUserPath("5001"), "CPManager.db")));
        }

        [Fact]
        public void ShopSignInPostsThePasswordAndTakesAnAddressWithAPlus()
        {
            // The shop's own sign-in, as WPServer makes it without BH.
            Assert.Equal("5003", new WPServer().SignIn("tagged+cpm@example.com", "tagged&pass")?.id);
            Assert.Equal("5001", new WPServer().SignIn("demo@example.com", "demo-pass")?.id);
            // Both sign-ins reach /gettoken, but the password must appear in no logged request
            // line.
            Assert.True(Standins.WaitFor(() => Standins.ServerOutput.Count(l => l.Contains("/gettoken")) >= 2));
            Assert.DoesNotContain(Standins.ServerOutput, l => l.Contains("demo-pass"));
        }

        /// <summary>
        /// Counts BH's lines with the given start; a count taken before a request and compared
        /// after it ignores replies left over from earlier tests.
        /// </summary>
        static int Said(string start) => Standins.BHOutput.Count(l => l.StartsWith(start));

        static int Remaining(string sku) => ManagerViewModel.Instance.Items.Single(x => x.PacksItem.SKU == sku).PacksItem.download_count;

        [AvaloniaFact]
        public void LocalizesAndReleasesOnBHsRequest()
        {
            Standins.SignedInMainWindow();
            string packFolder = Path.Combine(DefaultPath(), "Impacts A");
            // Baselines are taken before the request, because earlier tests may already have
            // localized or released this pack.
            int before = Remaining("PSE-0010A"), localized = Said("<< RESPONSE_LOCALIZE:::PSE-0010A"), released = Said("<< RESPONSE_RELEASE:::PSE-0010A");

            Standins.SendFromBH("REQUEST_LOCALIZE:::PSE-0010A");
            Assert.True(Standins.WaitFor(() => Said("<< RESPONSE_LOCALIZE:::PSE-0010A") > localized, 60));
            // The progress line for 100 must also have been sent before the final reply.
            Assert.Contains(Standins.BHOutput, l => l.StartsWith("<< RESPONSE_LOCALIZE_PROGRESS:::PSE-0010A:::100"));
            // Each sound is converted to WAV (the default option) once it is down.
            Assert.True(Standins.WaitFor(() => Directory.GetFiles(packFolder, "*.wav", SearchOption.AllDirectories).Length == 3));
            // A localize uses one download and reports the new count to the server; for example, 5
            // remaining becomes 4 and the request carries dl_count=4.
            Assert.Equal(before - 1, Remaining("PSE-0010A"));
            Assert.Contains(Standins.ServerOutput, l => l.Contains($"bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count={before - 1}&"));

            // The release changes the pack's row and the manager's view models on the UI thread.
            var row = ManagerViewModel.Instance.Items.Single(x => x.PacksItem.SKU == "PSE-0010A");
            bool offThread = false;
            // The flag is set by any property change raised off the UI thread, and |= keeps one
            // such event from being masked by later on-thread ones.
            PropertyChangedEventHandler changed = (s, e) => offThread |= !Dispatcher.UIThread.CheckAccess();
            row.PropertyChanged += changed;
            ManagerViewModel.Instance.PropertyChanged += changed;
            try
            {
                Standins.SendFromBH("REQUEST_RELEASE:::PSE-0010A:::" + packFolder);
                Assert.True(Standins.WaitFor(() => Said("<< RESPONSE_RELEASE:::PSE-0010A") > released));
            }
            finally
            {
                row.PropertyChanged -= changed;
                ManagerViewModel.Instance.PropertyChanged -= changed;
            }
            // A release gives the download back: the count returns to its value before the
            // localize, and the converted WAV files are gone.
            Assert.Equal(before, Remaining("PSE-0010A"));
            Assert.Empty(Directory.GetFiles(packFolder, "*.wav", SearchOption.AllDirectories));
            Assert.StartsWith("Purchased: ", row.Tag);
            Assert.False(row.IsVisibleTagImg);
            Assert.False(offThread);
        }

        /// <summary>
        /// Points the program's default path at a test folder, as BH does over the pipe, and waits
        /// until the options hold it so that pack files land there.
        /// </summary>
        static string DefaultPath()
        {
            string folder = Path.Combine(Standins.Root, "bh-packs");
            Directory.CreateDirectory(folder);
            Standins.SendFromBH("CHANGED_LOCAL_PATH:::" + folder);
            Assert.True(Standins.WaitFor(() => DatabaseManager.Instance.Options.default_path == folder));
            return folder;
        }

        [AvaloniaFact]
        public void AddButtonAddsThePackToBHsDatabase()
        {
            var window = Standins.SignedInMainWindow();
            DefaultPath();
            window.OnAddToDB("FTUS-000");
            // The add request to BH must carry the SKU as its own ":::"-separated field, and the
            // row's add button must then become disabled.
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< REQUEST_ADDTODB:::") && l.Contains(":::FTUS-000:::"))));
            Assert.True(Standins.WaitFor(() => !ManagerViewModel.Instance.Items.Single(x => x.PacksItem.SKU == "FTUS-000").IsAddButtonEnable));
        }

        [AvaloniaFact]
        public void AddsTheFreePacksOnBHsRequest()
        {
            Standins.SignedInMainWindow();
            // These are the fields each free pack's ADDTODB request must contain: its name, user
            // id 5001 and SKU.
            const string bbc = ":::BBC Archive:::5001:::BBC-000:::", ftus = ":::FreeToUseSounds:::5001:::FTUS-000:::";
            int Sent(string fields) => Standins.BHOutput.Count(l => l.StartsWith("<< REQUEST_ADDTODB:::") && l.Contains(fields));
            int done = Said("<< RESPONSE_ADDFREEDB"), bbcs = Sent(bbc), ftuses = Sent(ftus);
            Standins.SendFromBH("REQUEST_ADDFREEDB:::true");
            Assert.True(Standins.WaitFor(() => Said("<< RESPONSE_ADDFREEDB") > done, 40));
            // With "true", each of the two free packs is sent exactly once more.
            Assert.Equal((bbcs + 1, ftuses + 1), (Sent(bbc), Sent(ftus)));

            // Without BBC-000, only FTUS-000 is sent; a bundle cut short by an earlier run is fetched again.
            File.WriteAllBytes(Path.Combine(Assistant.GetWorkingPath(), "Temp", "FreeDBs.zip"), new byte[] { 0x50, 0x4b, 3, 4, 20 });
            int from = Standins.ServerOutput.Count;
            Standins.SendFromBH("REQUEST_ADDFREEDB:::false");
            // done + 1 means this is the second RESPONSE_ADDFREEDB since the baselines were taken.
            Assert.True(Standins.WaitFor(() => Said("<< RESPONSE_ADDFREEDB") > done + 1, 40));
            Assert.Contains(Standins.ServerOutput.Skip(from), l => l.Contains("/_Common/FreeDBs.zip"));
            // With "false", the BBC-000 count stays the same and FTUS-000 gains one more request.
            Assert.Equal((bbcs + 1, ftuses + 2), (Sent(bbc), Sent(ftus)));
        }

        [AvaloniaFact]
        public void AnswersWhetherAPackCanBeDownloaded()
        {
            Standins.SignedInMainWindow();
            Standins.SendFromBH("REQUEST_ISDOWNLOADING:::PSE-0010A");
            Standins.SendFromBH("REQUEST_ISDOWNLOADING:::SAL-0020");
            // If the wait fails, every ISDOWNLOADING line is shown as the message, so the actual
            // replies can be compared with the expected line for PSE-0010A.
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l == "<< RESPONSE_ISDOWNLOADING_NO:::Impacts A:::PSE-0010A")),
                string.Join("\n", Standins.BHOutput.Where(l => l.Contains("ISDOWNLOADING"))));
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l == "<< RESPONSE_ISDOWNLOADING_0:::")));
        }

        [AvaloniaFact]
        public void FollowsBHsServerStoreAndWindowRequests()
        {
            var window = Standins.SignedInMainWindow();
            Standins.SendFromBH("CHANGED_SERVER_NAME:::Europe");
            // "Europe" maps to ServerIndex 2; "USA" is sent right after without waiting, to put
            // the server back.
            Assert.True(Standins.WaitFor(() => OptionViewModel.Instance.ServerIndex == 2));
            Assert.Equal("Europe", DatabaseManager.Instance.Options.server_name);
            Standins.SendFromBH("CHANGED_SERVER_NAME:::USA");

            Standins.SendFromBH("REQUEST_GOTO_STORE:::SAL-0020");
            // Tab 1 must be selected with SAL-0020 as the store's selected item.
            Assert.True(Standins.WaitFor(() => MainWindowViewModel.Instance.SelTab == 1 && StoreViewModel.Instance.SelectedItem?.PacksItem.SKU == "SAL-0020"));

            Standins.SendFromBH("REQUEST_HIDDEN");
            Assert.True(Standins.WaitFor(() => !window.IsVisible));
            Standins.SendFromBH("REQUEST_VISIBLE");
            Assert.True(Standins.WaitFor(() => window.IsVisible));
            // Returns the main window to tab 0 for later tests.
            MainWindowViewModel.Instance.SelTab = 0;
        }

        [AvaloniaFact]
        public void SignsOutWhenBHDoes()
        {
            var window = Standins.SignedInMainWindow();
            // The account panel at the bottom of the side bar shows the user only while signed in.
            var user = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text?.StartsWith("User :") == true);
            Assert.True(user.IsEffectivelyVisible);
            // A sign-out sent by BH must sign the program out, show the manager's sign-in state
            // and hide the user line.
            Standins.SendFromBH("RESPONSE_SIGNEDOUT");
            Assert.True(Standins.WaitFor(() => !WPServer.Instance.IsSignIn));
            Assert.True(ManagerViewModel.Instance.IsVisibleSignInState);
            Assert.False(user.IsEffectivelyVisible);

            // The window is reused, so signing in again must show the same TextBlock once more.
            Standins.SignedInMainWindow();
            Assert.True(user.IsEffectivelyVisible);
        }
    }
}
