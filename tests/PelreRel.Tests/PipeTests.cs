using System.IO;
using System.Linq;
using Avalonia.Headless.XUnit;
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
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< REQUEST_PING"))));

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
            Assert.Contains("FRE-0001", skus);
            Assert.DoesNotContain("SAL-0020", skus);
            Assert.Contains(StoreViewModel.Instance.Items, x => x.PacksItem.SKU == "SAL-0020");
            Assert.Equal(1, OptionViewModel.Instance.ServerIndex);
            Assert.True(File.Exists(Path.Combine(Assistant.GetUserPath("5001"), "CPManager.db")));
        }

        [AvaloniaFact]
        public void LocalizesAndReleasesOnBHsRequest()
        {
            Standins.SignedInMainWindow();
            string folder = Path.Combine(Standins.Root, "bh-packs");
            Directory.CreateDirectory(folder);
            Standins.SendFromBH("CHANGED_LOCAL_PATH:::" + folder);
            Assert.True(Standins.WaitFor(() => DatabaseManager.Instance.Options.default_path == folder));
            var pack = ManagerViewModel.Instance.Items.Single(x => x.PacksItem.SKU == "PSE-0010A").PacksItem;
            int before = pack.download_count;

            Standins.SendFromBH("REQUEST_LOCALIZE:::PSE-0010A");
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< RESPONSE_LOCALIZE:::PSE-0010A")), 60));
            Assert.Contains(Standins.BHOutput, l => l.StartsWith("<< RESPONSE_LOCALIZE_PROGRESS:::PSE-0010A:::100"));
            string packFolder = Path.Combine(folder, "Impacts A");
            Assert.Equal(3, Directory.GetFiles(packFolder, "*.*", SearchOption.AllDirectories).Count(f => !f.Contains("_wfCache")));
            Assert.Equal(before - 1, pack.download_count);
            Assert.Contains(Standins.ServerOutput, l => l.Contains($"bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count={before - 1}&"));

            Standins.SendFromBH("REQUEST_RELEASE:::PSE-0010A:::" + packFolder);
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.StartsWith("<< RESPONSE_RELEASE:::PSE-0010A"))));
            Assert.Equal(before, pack.download_count);
            Assert.Contains(Standins.ServerOutput, l => l.Contains($"bralevias_p4?user_id=5001&SKU=PSE-0010A&dl_count={before}&"));
            Assert.Empty(Directory.GetFiles(packFolder, "*.wav", SearchOption.AllDirectories));
        }
    }
}
