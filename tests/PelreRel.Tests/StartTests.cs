/*
 * Starts the built CPM executable as a separate process and checks its start-up through its log
 * file or the X display. StartCPM either wraps it in xvfb-run with an automatic display, or runs
 * it directly on a given display with TMPDIR pointing its pipe into a given folder. The first test
 * places a news feed, checks which boot steps the log records, and checks that a second copy exits
 * while the first keeps running. The second test pairs CPM with a private Xvfb and its own BH
 * process, and checks that the window stays unmapped until BH asks for it.
 */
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
        /// <summary>
        /// The CPM executable on a virtual display from xvfb-run, or with arguments on the display
        /// given, with its pipe to BH in the folder given.
        /// </summary>
        static Process StartCPM(string dataHome, string args = "", string display = null, string pipeFolder = null)
        {
            string cpm = Standins.ProgramPath("CPM");
            // With no display given, "xvfb-run -a" picks a free display number and runs CPM with
            // the arguments that follow.
            var psi = new ProcessStartInfo(display == null ? "xvfb-run" : cpm, display == null ? $"-a {cpm} {args}" : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Each start gets its own data home, so the log under dataHome/CPM is apart from the
            // in-process tests' data.
            psi.Environment["XDG_DATA_HOME"] = dataHome;
            if (display != null)
            {
                psi.Environment["DISPLAY"] = display;
                psi.Environment["TMPDIR"] = pipeFolder;
            }
            var process = Process.Start(psi);
            // Both streams are read asynchronously with no handler, so their lines are dropped and
            // the child never blocks on a full output buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        static string ReadLog(string dataHome)
        {
            string log = Path.Combine(dataHome, "CPM", "CPM.log");
            if (!File.Exists(log))
                return "";
            // Read and delete sharing lets the log be read while the running CPM still holds it
            // open for writing.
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
                // Polls up to 900 times at 100 ms, roughly 90 seconds, for the log to reach
                // Boot-16.
                for (int i = 0; i < 900 && !ReadLog(dataHome).Contains("Boot-16"); i++)
                    System.Threading.Thread.Sleep(100);
                string log = ReadLog(dataHome);
                Assert.Contains("Boot-10b", log);
                Assert.DoesNotContain("Boot-10a", log);

                second = StartCPM(dataHome);
                Assert.True(second.WaitForExit(60000));
                log = ReadLog(dataHome);
                // Each start writes the banner once, so two banners split the log into three
                // parts, giving 2.
                Assert.Equal(2, log.Split("------ Starting CPM").Length - 1);
                // Only one line ends in Boot-1, so the second copy exits before logging that step.
                Assert.Single(log.Split('\n'), l => l.EndsWith("Boot-1"));
                Assert.False(first.HasExited);
            }
            finally
            {
                // The news file is removed and both processes are killed even when an assert
                // fails.
                File.Delete(news);
                first.Kill(true);
                second?.Kill(true);
            }
        }

        /// <summary>
        /// Whether the main window is on the display, as xdotool sees mapped windows.
        /// </summary>
        static bool Shown(string display)
        {
            var psi = new ProcessStartInfo("xdotool", "search --onlyvisible --name \"BraleVia Manager\"") { RedirectStandardOutput = true };
            psi.Environment["DISPLAY"] = display;
            using var xdotool = Process.Start(psi);
            xdotool.WaitForExit();
            // xdotool exits with 0 only when its search finds a visible window with that name.
            return xdotool.ExitCode == 0;
        }

        [Fact]
        public void AStartFromBHWithAutoLaunchStaysHiddenUntilBHAsksForTheWindow()
        {
            // A display and a pipe folder of the test's own, apart from the shared BH stand-in.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true });
            string display = ":" + xvfb.StandardOutput.ReadLine(), pipeFolder = Path.Combine(Standins.Root, "auto-pipe");
            Directory.CreateDirectory(pipeFolder);
            var bhOutput = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // This BH listens in the private pipe folder, so only the CPM started below with the
            // same TMPDIR connects to it.
            Process bh = Standins.Run("BHStandin", "", bhOutput, pipeFolder), cpm = null;
            try
            {
                cpm = StartCPM(Path.Combine(Standins.Root, "auto"), "true", display, pipeFolder);
                // The master DB reply shows that sign-in finished, yet no window may be mapped at
                // that point.
                Assert.True(Standins.WaitFor(() => bhOutput.Any(l => l.StartsWith("<< RESPONSE_MASTERDB_DOWNLOADED")), 90));
                Assert.False(Shown(display));

                bh.StandardInput.WriteLine("REQUEST_VISIBLE");
                Assert.True(Standins.WaitFor(() => Shown(display)));
                bh.StandardInput.WriteLine("REQUEST_HIDDEN");
                Assert.True(Standins.WaitFor(() => !Shown(display)));
                bh.StandardInput.WriteLine("REQUEST_KILL");
                // REQUEST_KILL must make CPM exit on its own within 30 seconds.
                Assert.True(cpm.WaitForExit(30000));
            }
            finally
            {
                // CPM is killed and awaited before BH and Xvfb are stopped.
                cpm?.Kill(true);
                cpm?.WaitForExit();
                bh.Kill(true);
                xvfb.Kill();
            }
        }
    }
}
