using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PelreRel.Tests
{
    /// <summary>
    /// The program started as its users start it: the CPM executable, on a virtual display.
    /// </summary>
    public class StartTests
    {
        static Process StartCPM(string dataHome)
        {
            var psi = new ProcessStartInfo("xvfb-run", "-a " + Standins.ProgramPath("CPM"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.Environment["XDG_DATA_HOME"] = dataHome;
            var process = Process.Start(psi);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        static string ReadLog(string dataHome)
        {
            string log = Path.Combine(dataHome, "CPM", "CPM.log");
            if (!File.Exists(log))
                return "";
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd();
        }

        [Fact]
        public void StartsToMainWindowRefusesASecondCopyAndAStoreNoticeDisablesTheStore()
        {
            string news = Path.Combine(Standins.State, "news.xml");
            File.WriteAllText(news, "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>store:Back soon</title>"
                + "<description>Maintenance</description><item><title>Item</title><description>d</description></item></channel></rss>");
            string dataHome = Path.Combine(Standins.Root, "start");
            Process first = StartCPM(dataHome), second = null;
            try
            {
                for (int i = 0; i < 900 && !ReadLog(dataHome).Contains("Boot-16"); i++)
                    System.Threading.Thread.Sleep(100);
                string log = ReadLog(dataHome);
                Assert.Contains("Boot-10b", log);
                Assert.DoesNotContain("Boot-10a", log);

                second = StartCPM(dataHome);
                Assert.True(second.WaitForExit(60000));
                log = ReadLog(dataHome);
                Assert.Equal(2, log.Split("------ Starting CPM").Length - 1);
                Assert.Single(log.Split('\n'), l => l.EndsWith("Boot-1"));
                Assert.False(first.HasExited);
            }
            finally
            {
                File.Delete(news);
                first.Kill(true);
                second?.Kill(true);
            }
        }
    }
}
