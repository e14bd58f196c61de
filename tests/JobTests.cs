/*
 * Runs the LoginAlertX commands that need no BrabeRix server. Each test launches the built program
 * through Machine's Start or Run, then checks what the command left behind: its exit code, output,
 * config and log, task files or windows. Machine's constructor clears the machine-wide data
 * folders first, so every test begins uninstalled, and its Dispose ends whatever the test
 * launched.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace LoginAlertX.Tests
{
    // The jobs that need no BrabeRix service.
    public class JobTests : Machine
    {
        [Fact]
        public void NoArgumentShowsTheNoticeWindow()
        {
            Start();
            // Polls for up to about 15 seconds until xwininfo lists a window with exactly that
            // quoted title; the notice process is left running and is killed at teardown.
            Eventually(() =>
            {
                var x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true });
                return x.StandardOutput.ReadToEnd().Contains("\"LoginAlertX\"");
            }, "a window titled LoginAlertX");
        }

        [Fact]
        public void InstallWritesTheConfigAndRegistersTheTasks()
        {
            // The unknown setting bogus still gives exit code 0; the config asserted below shows
            // it is dropped, while approve and failclosed, which were not given, are written as 1
            // and 0.
            Assert.Equal(0, Run("install", "minutes=3", "trusted=10.1.", "bogus").Code);
            Assert.Equal(new[] { "approve=1", "minutes=3", "failclosed=0", "trusted=10.1." },
                File.ReadAllLines(DataDir + "/config.ini").Where(l => !l.StartsWith("#")));
            foreach (var (task, arg) in new[] { ("sign-in check", "check"), ("lock", "lock"), ("waiting screen", "wait") })
                Assert.Contains("<Command>" + Exe + "</Command><Arguments>" + arg + "</Arguments>",
                    File.ReadAllText(Path.Combine(Tasks, "LoginAlertX " + task + ".xml")));
            Assert.True(File.Exists(Path.Combine(Tasks, "LoginAlertX waiting screen.pid")), "waiting screen started");

            // minutes=99 is not kept: the install line in the log shows minutes as 5, not 99 or
            // the earlier 3.
            Run("install", "minutes=99");
            Assert.Contains("installed 1.0.5.0: approve=1 minutes=5 failclosed=0", Log);
        }

        [Fact]
        public void LockLocksTheWorkstation()
        {
            var r = Run("lock");
            Assert.Equal(0, r.Code);
            Assert.Contains("LockWorkStation: the session is locked", r.Out);
        }

        [Fact]
        public void WaitingScreenComesUpForAWaitingFile()
        {
            Directory.CreateDirectory(StatusDir);
            // The waiting file holds an expiry as UTC ticks five minutes ahead, then '|' and the
            // message. It is written before wait starts, and the log must show the start line
            // followed by the appearance of the file.
            File.WriteAllText(StatusDir + "/waiting", DateTime.UtcNow.AddMinutes(5).Ticks + "|Sign-in: test");
            Start("wait");
            Eventually(() => File.Exists(WaitLog) && Regex.IsMatch(File.ReadAllText(WaitLog),
                "waiting screen started, session notifications on[^\n]*\n[^\n]*waiting file appeared"), "the waiting screen's log");
        }

        [Fact]
        public void CheckBeforePairingActsOnlyOnRecentPersonSignIns()
        {
            Run("install");
            // Each case must be passed over without reaching the key lookup: logon type 5, an
            // account name ending in $, and a sign-in 90 seconds old. The event log is deleted
            // first, so each check sees only one event.
            foreach (var (user, type, ago) in new[] { ("svc", "5", 2), ("PC$", "10", 2), ("old", "10", 90) })
            {
                File.Delete(Path.Combine(Temp, "Security.xml"));
                SignIn(user, type, ago);
                Assert.Equal(0, Run("check").Code);
                Assert.DoesNotContain("no device key", Log);
            }
            // A default sign-in (logon type 10, two seconds old) is the first that gets as far as
            // needing a device key.
            SignIn("alice");
            Run("check");
            Assert.Contains("no device key - not connected to BrabeRix", Log);
        }

        [Fact]
        public void SelftestBeforePairingFails()
        {
            Run("install");
            var r = Run("selftest");
            Assert.Equal(1, r.Code);
            Assert.Contains("device key: MISSING (not connected)", r.Out);
            // Even when the key is missing, selftest still reports on each of the three tasks that
            // install registered.
            foreach (string task in new[] { "sign-in check", "lock", "waiting screen" })
                Assert.Contains("task \"LoginAlertX " + task + "\": present", r.Out);
        }

        [Fact]
        public void UninstallRemovesTasksAndData()
        {
            Run("install");
            Assert.Equal(0, Run("uninstall").Code);
            Assert.Empty(Directory.GetFiles(Tasks, "*.xml"));
            // Both the config folder and the status folder go, not only the task definitions.
            Assert.False(Directory.Exists(DataDir) || Directory.Exists(StatusDir));
        }
    }
}
