/*
 * Runs the program through stubs/start, as on a PC with WMDC installed, and checks what apply,
 * remove, status and service configuration leave on screen, in the registry and in the install
 * folder. Key strings start with L so that the English markers match. Runs on one Terminal share
 * its registry and folder, so a later run sees what an earlier one wrote.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace WMDCFixer.Tests
{
    /// <summary>The jobs that change services, registry and files, through stubs/start.</summary>
    public class ServiceJobTests
    {
        /// <summary>
        /// The exact text expected in each batch file after apply, CRLF line endings included.
        /// </summary>
        const string WmdcOpenBat =
            "@Echo off\r\nREM Starts wmdc.exe and shows the WMDC program screen\r\n\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe /show\r\nExit\r\n";
        const string WmdcCloseOpenBat =
            "@Echo off\r\n\r\nREM Quits wmdc.exe process and the WMDC program screen\r\n" +
            "REM and restarts wmdc.exe process in Task Manager for future syncing\r\n\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe /quit\r\nTimeout /t 4\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe\r\nExit\r\n";

        /// <summary>
        /// Cuts the screen at the last occurrence of marker, so an assertion sees only what was
        /// drawn after the latest message.
        /// </summary>
        static string After(string screen, string marker) => screen.Substring(screen.LastIndexOf(marker));

        /// <summary>
        /// Counts literal matches; the escape keeps brackets and backslashes in the texts from
        /// acting as pattern syntax.
        /// </summary>
        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        [Fact]
        public void ApplyWritesTheFixAndOffersAReboot()
        {
            using var t = new Terminal();
            // Apply, n to decline the reboot, any key back to the menu, then exit.
            var (code, screen) = t.RunStart("L2nx0");
            Assert.DoesNotContain("[!!]", screen);
            Assert.Contains("Patch Status: Applied", After(screen, "Fix applied!"));
            Assert.Equal(WmdcOpenBat, File.ReadAllText(Path.Combine(t.InstallFolder, "WmdcOpen.bat")));
            Assert.Equal(WmdcCloseOpenBat, File.ReadAllText(Path.Combine(t.InstallFolder, "WmdcCloseOpen.bat")));
            Assert.Equal(0, code);

            (_, screen) = t.RunStart("L2yx0");
            Assert.Contains("[0] Exit", After(screen, "Rebooting in 10 seconds..."));
        }

        [Fact]
        public void StatusAfterApplyShowsServicesValuesAndFiles()
        {
            using var t = new Terminal();
            // Apply, then show the status with 4.
            var (_, screen) = t.RunStart("L2nx4x0");
            var status = After(screen, ">> Current status");
            foreach (var name in new[] { "RapiMgr", "WcesComm" })
            {
                Assert.Contains("    " + name + ": Running | Startup: Auto(Delayed) | Logon: LocalSystem | Recovery: Restart", status);
                Assert.Contains(@"...\Services\" + name + @"\SvcHostSplitDisable = 1", status);
            }
            Assert.Contains(@"AutoStartOnConnect\WmdcOpen = C:\Windows\WindowsMobile/WmdcOpen.bat", status);
            Assert.Contains(@"AutoStartOnDisconnect\WmdcCloseOpen = C:\Windows\WindowsMobile/WmdcCloseOpen.bat", status);
            Assert.Contains("WmdcCloseOpen.bat: OK", status);
            Assert.Contains("WmdcOpen.bat: OK", status);
            Assert.Contains("wmdc.exe not running", status);
        }

        [Fact]
        public void RemoveAsksFirstThenUndoesTheFix()
        {
            using var t = new Terminal();
            t.RunStart("L2nx0");
            // Answering n to the removal question must change nothing.
            var (_, screen) = t.RunStart("L3nx0");
            Assert.Contains("Cancelled", screen);
            Assert.Contains("Patch Status: Applied", After(screen, "Cancelled"));
            Assert.True(File.Exists(Path.Combine(t.InstallFolder, "WmdcOpen.bat")));

            (_, screen) = t.RunStart("L3yx4x0");
            Assert.Contains("Patch Status: Not Applied", After(screen, "Fix removed!"));
            var status = After(screen, ">> Current status");
            // The four values that status shows after apply are all gone.
            Assert.Equal(4, Count(status, ": not set"));
            Assert.Equal(2, Count(status, "Logon: NT AUTHORITY\\LocalService"));
            Assert.Empty(Directory.GetFiles(t.InstallFolder));

            (_, screen) = t.RunStart("L3yx0");
            // Removing again, with nothing applied, reports six parts as not applicable.
            Assert.Equal(6, Count(screen, "[..] N/A: "));
        }

        [Fact]
        public void ConfigureServicesLeavesThePatchNotApplied()
        {
            using var t = new Terminal();
            var (_, screen) = t.RunStart("L5x4x0");
            Assert.Contains("Patch Status: Not Applied", After(screen, "Service configuration complete!"));
            Assert.Equal(2, Count(After(screen, ">> Current status"), "Startup: Auto(Delayed) | Logon: LocalSystem | Recovery: Restart"));
        }

        [Fact]
        public void ApplyWithoutWmdcReportsEachMissingPart()
        {
            using var t = new Terminal();
            var cmd = Path.Combine(Terminal.Root, "stubs", "cmd", "bin", "Debug", "net48");
            // Only the cmd stub is put on PATH, without stubs/start, so this folder's registry has
            // no service keys and the install folder is missing.
            var (_, screen) = t.Run("PATH=" + cmd + ":$PATH mono " + Terminal.Exe, "L2nx0");
            Assert.Equal(4, Count(screen, "Service RapiMgr was not found") + Count(screen, "Service WcesComm was not found"));
            Assert.Equal(6, Count(screen, "[SC] OpenService FAILED 1060:"));
            Assert.Contains(@"Folder not found: C:\Windows\WindowsMobile", screen);
        }
    }
}
