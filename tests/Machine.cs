/*
 * Base class for the LoginAlertX tests. It finds the repository root from the test binary's folder
 * and runs the built net48 executable under mono, with environment variables that point its event
 * log and scheduled-task folders into a temporary folder of its own. It offers helpers to read the
 * program's logs, to append sign-in events and to poll for a condition. Each instance clears the
 * machine-wide data folders and the wait log when it is built. On Dispose it kills every process
 * it started, plus any whose pid a task folder records, then deletes its temporary folder.
 */
using System.Diagnostics;
using Xunit;

// The data folders are machine-wide, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoginAlertX.Tests
{
    // Runs the built LoginAlertX.exe under mono as a user does, with stubs/bin first on PATH and
    // this test's own event log and task folder; ends every process it caused.
    public abstract class Machine : IDisposable
    {
        protected static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The folder above the test binary's own folder gives the configuration name, so the
        /// executable is looked for under the same name in src/bin.
        /// </summary>
        protected static readonly string Exe = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "LoginAlertX.exe");
        protected const string DataDir = "/usr/share/LoginAlertX", StatusDir = "/usr/share/LoginAlertXStatus";
        protected static readonly string WaitLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LoginAlertX", "wait.log");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder, deleted in
        /// Dispose.
        /// </summary>
        protected readonly string Temp = Directory.CreateTempSubdirectory("loginalertx").FullName;
        protected string Tasks => Path.Combine(Temp, "tasks");
        protected string Api;
        readonly List<Process> started = new List<Process>();

        protected Machine()
        {
            foreach (string d in new[] { DataDir, StatusDir }) if (Directory.Exists(d)) Directory.Delete(d, true);
            if (File.Exists(WaitLog)) File.Delete(WaitLog);
        }

        static string FindRoot(string dir)
        {
            // Walks up the parent folders until one holds a stubs folder. TrimEnd strips a
            // trailing slash, without which GetDirectoryName would return the same folder.
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        protected string Log => File.Exists(DataDir + "/log.txt") ? File.ReadAllText(DataDir + "/log.txt") : "";
        protected string TaskLog(string name) { string f = Path.Combine(Tasks, name + ".log"); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        protected Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Exe);
            foreach (string a in args) psi.ArgumentList.Add(a);
            // Putting stubs/bin first makes commands the program runs by name resolve there before
            // the system's own.
            psi.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + psi.Environment["PATH"];
            psi.Environment["EVENTLOG_DIR"] = Temp;
            psi.Environment["SCHTASKS_DIR"] = Tasks;
            // Only subclasses that run a server set Api; otherwise the variable stays as the test
            // process has it.
            if (Api != null) psi.Environment["LOGINALERTX_API"] = Api;
            Process p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        protected (int Code, string Out) Run(params string[] args)
        {
            Process p = Start(args);
            // The output is read to the end before waiting, so a child that fills the redirected
            // pipe can't block both sides.
            string output = p.StandardOutput.ReadToEnd();
            // Allows 90 seconds; a process still running then fails the test and is killed in
            // Dispose.
            Assert.True(p.WaitForExit(90000), "LoginAlertX " + args[0] + " did not end");
            return (p.ExitCode, output);
        }

        // Appends a logon event (4624) to the Security log stand-in, as Windows would write it.
        protected void SignIn(string user, string type = "10", int secondsAgo = 2, string ip = "192.0.2.7")
        {
            // Written in UTC with a Z suffix, the form SystemTime takes; secondsAgo backdates it,
            // so 90 makes an event a minute and a half old.
            string time = DateTime.UtcNow.AddSeconds(-secondsAgo).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            File.AppendAllText(Path.Combine(Temp, "Security.xml"),
                "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>4624</EventID>" +
                "<TimeCreated SystemTime=\"" + time + "\"/></System><EventData><Data Name=\"TargetUserName\">" + user +
                "</Data><Data Name=\"TargetDomainName\">PC</Data><Data Name=\"LogonType\">" + type +
                "</Data><Data Name=\"IpAddress\">" + ip + "</Data></EventData></Event>\n");
        }

        protected static void Eventually(Func<bool> done, string what)
        {
            // Tries up to 150 times, 100 ms apart (about 15 seconds), then asserts once more, so a
            // condition met during the last sleep still passes.
            for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), what);
        }

        public virtual void Dispose()
        {
            // A task started through the stand-in, such as the waiting screen, is ended by its pid.
            var pids = Directory.Exists(Tasks) ? Directory.GetFiles(Tasks, "*.pid").Select(f => int.Parse(File.ReadAllText(f))) : new int[0];
            // Kill(true) also ends child processes; an InvalidOperationException is ignored so the
            // remaining processes and the folder deletion still go ahead.
            foreach (Process p in started.Concat(pids.Select(TryGetProcess).Where(p => p != null)))
                try { p.Kill(true); } catch (InvalidOperationException) { }
            Directory.Delete(Temp, true);
        }

        static Process TryGetProcess(int pid)
        {
            // A pid whose process is gone raises ArgumentException; it becomes null and is
            // filtered out above.
            try { return Process.GetProcessById(pid); } catch (ArgumentException) { return null; }
        }
    }
}
