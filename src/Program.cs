/*
 * Runs as one of several modes chosen by its first argument: a sign-in check, a full-screen
 * waiting screen, a workstation lock, pairing, install, uninstall or a self-test. Install
 * registers three scheduled tasks that all run this same executable. The check task fires on
 * Security-log sign-in events, picks the newest qualifying logon, and then either posts an alert
 * or asks a remote approval service, locking the PC through the lock task when the answer requires
 * it. The check and the waiting screen run in different sessions and share state only through the
 * waiting file in StatusDir, which the check writes and deletes and the screen polls. Settings
 * come from config.ini, the device key from the key file written at pairing, and diagnostics go to
 * two log files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace LoginAlertX
{
    internal static class Program
    {
        public const string VersionString = "1.0.5.0";
        /// <summary>
        /// Script names are appended directly to this base, so an override from the environment
        /// variable must end with a slash, as the default does.
        /// </summary>
        static readonly string Api = Environment.GetEnvironmentVariable("LOGINALERTX_API") ?? "https://braberix.example/cgi-bin/";
        const string UserAgent = "LoginAlertX/1.0";
        const string AppName = "pclogin";
        /// <summary>
        /// These names are shared by Install, RunTask, Uninstall and SelfTest, so tasks registered
        /// under an old name are no longer found once a name changes.
        /// </summary>
        const string TaskCheck = "LoginAlertX sign-in check";
        const string TaskLock = "LoginAlertX lock";
        const string TaskWait = "LoginAlertX waiting screen";

        /// <summary>
        /// DataDir is the folder PrepareDataDir locks down. StatusDir stays separate so the waiting
        /// screen, which runs with least privilege in the user's session, can read the waiting
        /// file.
        /// </summary>
        static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LoginAlertX");
        static readonly string StatusDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LoginAlertXStatus");
        static readonly string KeyFile = Path.Combine(DataDir, "key");
        static readonly string ConfigFile = Path.Combine(DataDir, "config.ini");
        /// <summary>
        /// LastFile holds "account|ticks" for the last sign-in that was handled, which Check uses
        /// to drop repeats.
        /// </summary>
        static readonly string LastFile = Path.Combine(DataDir, "last");
        static readonly string LogFile = Path.Combine(DataDir, "log.txt");
        /// <summary>
        /// WaitFile holds either "expiryTicks|message" while an approval is pending or "0|LOCKED"
        /// while Hold is waiting. It is deleted when Approve finishes.
        /// </summary>
        static readonly string WaitFile = Path.Combine(StatusDir, "waiting");

        /// <summary>
        /// Only these LogonType values are acted on, and each label appears in the alert text.
        /// Install's event filter accepts the same four types.
        /// </summary>
        static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            { "2", "at the PC" }, { "7", "unlock" }, { "10", "Remote Desktop" }, { "11", "at the PC (offline)" }
        };

        [STAThread]
        static int Main(string[] args)
        {
            // Applies to every HttpWebRequest made by this process, so it has to run before any
            // Post.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The mode is matched case-insensitively. With no argument the default branch shows
            // the information box.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                switch (mode)
                {
                    case "check": return Check();
                    case "wait": return WaitScreen();
                    // Reached through the lock task, which runs under the users group rather than
                    // as the check's own account.
                    case "lock": LockWorkStation(); return 0;
                    case "pair-start": return PairStart(Arg(args, 1), Arg(args, 2));
                    case "pair-confirm": return PairConfirm(Arg(args, 1), Arg(args, 2), Arg(args, 3));
                    case "install": return Install(args);
                    case "uninstall": return Uninstall();
                    case "selftest": return SelfTest();
                    default:
                        MessageBox.Show("LoginAlertX " + VersionString + " is installed and runs by itself after " +
                            "each sign-in.\n\nTo change settings or remove it, use Settings > Apps > LoginAlertX.", "LoginAlertX");
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Every mode reports an unexpected exception the same way: one log line and exit
                // code 4.
                Log("ERROR in " + mode + ": " + ex.Message);
                return 4;
            }
        }

        /// <summary>
        /// Missing positions become "", so a mode gets an empty string instead of an index error.
        /// </summary>
        static string Arg(string[] a, int i) { return a.Length > i ? a[i] : ""; }

        /// <summary>
        /// Output reaches a console only after SelfTest has called AttachConsole. The same line is
        /// always logged.
        /// </summary>
        static void Say(string line) { Console.WriteLine(line); Log("selftest: " + line); }

        static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // When the log grows past 512 KiB (524288 bytes), it is deleted and started again
                // rather than trimmed.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 524288) File.Delete(LogFile);
                // Any failure is swallowed so that logging can never break the mode that calls it.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
            }
            catch { }
        }

        // ---------- config ---------------------------------------------

        static Dictionary<string, string> ReadConfig()
        {
            // Keys are case-insensitive, and the defaults mean every caller can index the four
            // known keys without checking.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d["approve"] = "1"; d["minutes"] = "5"; d["failclosed"] = "0"; d["trusted"] = "";
            if (File.Exists(ConfigFile))
                foreach (string line in File.ReadAllLines(ConfigFile))
                {
                    // A line needs '=' after at least one character, and lines starting with '#'
                    // are skipped. Later duplicates win, and keys and values are trimmed, so "
                    // Minutes = 10" sets minutes to "10".
                    int i = line.IndexOf('=');
                    if (i > 0 && !line.TrimStart().StartsWith("#")) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            return d;
        }

        static string ReadKey()
        {
            // "" means the device is not paired. Every caller tests for "" rather than null.
            return File.Exists(KeyFile) ? File.ReadAllText(KeyFile).Trim() : "";
        }

        // ---------- BrabeRix ------------------------------------------

        static int Post(string script, Dictionary<string, string> fields, string key, out string body)
        {
            var sb = new StringBuilder();
            foreach (var kv in fields)
            {
                if (sb.Length > 0) sb.Append('&');
                // Pairs are form-encoded in dictionary order, and null values are sent as empty.
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            var req = (HttpWebRequest)WebRequest.Create(Api + script);
            req.Method = "POST";
            req.UserAgent = UserAgent;
            req.ContentType = "application/x-www-form-urlencoded";
            // The 75-second timeouts leave room for the 50-second "wait" long-poll that Approve
            // and Hold request.
            req.Timeout = 75000;
            req.ReadWriteTimeout = 75000;
            // Pairing calls pass null, so they send no key header.
            if (!string.IsNullOrEmpty(key)) req.Headers["X-Api-Key"] = key;
            req.ContentLength = data.Length;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException ex)
            {
                // Non-success statuses arrive here as a WebException that carries the response.
                // Its body and code are still returned, and callers branch on codes such as 401,
                // 404 and 423.
                var resp = ex.Response as HttpWebResponse;
                // With no response at all (DNS, connection or timeout failure), the result is 0
                // and the exception text becomes the body. Hold waits longer after a 0.
                if (resp == null) { body = ex.Message; return 0; }
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                return (int)resp.StatusCode;
            }
        }

        static string JsonField(string json, string name)
        {
            // This is a regex lookup, not a JSON parser. It takes the first "name": anywhere in
            // the text, followed by a string, true, false or an integer. Group 1 is the whole
            // value and group 2 the contents of a string.
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|true|false|-?\\d+)");
            if (!m.Success) return "";
            // For a value that is not a string, such as {"has_phone":true}, the literal text
            // "true" is returned as it stands.
            if (!m.Groups[2].Success) return m.Groups[1].Value;
            if (!m.Groups[1].Value.StartsWith("\"")) return m.Groups[1].Value;
            // For {"status":"approved"}, group 2 is approved. Unescape turns backslash escapes
            // such as \" or \n into characters.
            return Regex.Unescape(m.Groups[2].Value);
        }

        static Dictionary<string, string> Fields(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            // Arguments are read as key, value pairs. A trailing odd argument is ignored and a
            // repeated key keeps its last value, so Fields("body", msg) yields one field.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        // ---------- lock detection -------------------------------------

        static int Check()
        {
            Dictionary<string, string> cfg = ReadConfig();
            bool approve = cfg["approve"] == "1";

            // Asks only for event 4624 records from the last 60000 ms. With ReverseDirection the
            // newest is read first, so the loop stops at the most recent qualifying sign-in.
            string query = "*[System[(EventID=4624) and TimeCreated[timediff(@SystemTime) <= 60000]]]";
            Dictionary<string, string> logon = null;
            DateTime when = DateTime.MinValue;
            using (var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query) { ReverseDirection = true }))
            {
                for (EventRecord ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
                {
                    using (ev)
                    {
                        Dictionary<string, string> d = EventData(ev.ToXml());
                        // Events whose LogonType is not in TypeNames are skipped, and so is any
                        // event that lacks the field, since Val returns "".
                        if (!TypeNames.ContainsKey(Val(d, "LogonType"))) continue;
                        string dom = Val(d, "TargetDomainName"), user = Val(d, "TargetUserName");
                        // Sign-ins by these system domains and by accounts ending in "$" are
                        // skipped and never alerted.
                        if (dom == "Window Manager" || dom == "Font Driver Host" || dom == "NT AUTHORITY" || user.EndsWith("$")) continue;
                        logon = d;
                        when = ev.TimeCreated.HasValue ? ev.TimeCreated.Value.ToUniversalTime() : DateTime.UtcNow;
                        break;
                    }
                }
            }
            // When no qualifying event is found, the check exits quietly with nothing logged.
            if (logon == null) return 0;

            string acct = Val(logon, "TargetDomainName") + "\\" + Val(logon, "TargetUserName");
            string ip = Val(logon, "IpAddress");
            // A missing, "-" or loopback address counts as local, and the message then has no "
            // from" part.
            string where = (ip == "" || ip == "-" || ip == "127.0.0.1" || ip == "::1") ? "" : " from " + ip;

            foreach (string pre in cfg["trusted"].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (where != "" && ip.StartsWith(pre)) { Log("trusted address " + ip + " - no alert"); return 0; }

            if (File.Exists(LastFile))
            {
                var parts = File.ReadAllText(LastFile).Split('|');
                long last;
                // A sign-in by the same account within 10 s (100,000,000 ticks) of the recorded
                // one is dropped, so repeated triggers for one sign-in produce one alert.
                if (parts.Length == 2 && parts[0] == acct && long.TryParse(parts[1], out last) &&
                    Math.Abs(when.Ticks - last) <= TimeSpan.FromSeconds(10).Ticks) return 0;
            }
            // Recorded before the key check, so sign-ins are de-duplicated even while the device
            // is unpaired.
            File.WriteAllText(LastFile, acct + "|" + when.Ticks);

            string msg = "Sign-in: " + acct + " on " + Environment.MachineName + " (" + TypeNames[Val(logon, "LogonType")] + ")" + where + " at " + DateTime.Now.ToString("HH:mm MMM dd");

            string key = ReadKey();
            if (key == "") { Log("no device key - not connected to BrabeRix"); return 0; }

            // With approvals off, a single notice is posted and the PC is never locked.
            if (!approve)
            {
                int rc = Post("itmessages.cgi", Fields("body", msg), key, out _);
                Log("alert sent: " + rc);
                return 0;
            }

            int minutes;
            // Values outside 1 to 30, or text that does not parse, fall back to 5. For example,
            // "45" becomes 5.
            if (!int.TryParse(cfg["minutes"], out minutes) || minutes < 1 || minutes > 30) minutes = 5;
            int outcome = Approve(key, msg, minutes);
            // Denied, lock and no-answer outcomes always lock. An unreachable service (4) locks
            // only when failclosed=1, and 0 leaves the PC open.
            bool shouldLock = outcome == 1 || outcome == 2 || outcome == 3 || (outcome == 4 && cfg["failclosed"] == "1");
            Log("approval for \"" + msg + "\": rc=" + outcome + (shouldLock ? " -> LOCK" : " -> open"));
            // Locking goes through the lock task rather than LockWorkStation, because the task
            // runs in the user's session.
            if (shouldLock) RunTask(TaskLock);

            if (outcome == 4)
            {
                // When approval could not be asked, a plain notice still goes out saying whether
                // the PC was locked.
                Post("itmessages.cgi", Fields("body", msg + " - approval could not be asked, PC " + (shouldLock ? "locked" : "left open")), key, out _);
            }
            return 0;
        }

        // Returns 0 = allowed, 1 = denied, 2 = lock now, 3 = no answer, 4 = could not reach BrabeRix.
        static int Approve(string key, string msg, int minutes)
        {
            try
            {
                // The waiting file is written before the request, so the screen can show the
                // countdown from the expiry ticks. The screen task is also started here in case it
                // is not already up.
                Directory.CreateDirectory(StatusDir);
                File.WriteAllText(WaitFile, DateTime.UtcNow.AddMinutes(minutes).Ticks + "|" + msg);
                RunTask(TaskWait);
                StartWatchdog();

                string body;
                int rc = Post("itapproval.cgi", Fields("action", "request", "mode", "reply", "app", AppName,
                    "expires_minutes", minutes.ToString(), "description", msg), key, out body);
                // A 423 means the app is held locked on the service. A held request id means
                // waiting on that request, and with no id the outcome is an immediate lock (2).
                if (rc == 423)
                {
                    string held = JsonField(body, "held_approval_id");
                    Log("pclogin is locked - holding" + (held == "" ? " (no held request - locking)" : ""));
                    return held == "" ? 2 : Hold(key, held);
                }
                if (rc != 200) { Log("approval request failed: " + rc + " " + body); return 4; }

                string id = JsonField(body, "approval_id");
                // The local deadline allows one minute more than the expiry sent to the service.
                DateTime deadline = DateTime.UtcNow.AddMinutes(minutes + 1);
                while (DateTime.UtcNow < deadline)
                {
                    // Each status call asks the service to wait up to 50 s. Failed calls retry
                    // every 5 s until the deadline, and statuses not listed below loop straight
                    // into the next long-poll.
                    rc = Post("itapproval.cgi", Fields("action", "status", "approval_id", id, "wait", "50"), key, out body);
                    if (rc != 200) { Thread.Sleep(5000); continue; }
                    string status = JsonField(body, "status");
                    if (status == "approved") return 0;
                    if (status == "denied") return 1;
                    // A LOCK reply hands over to Hold, which has no deadline.
                    if (status == "locked") { Log("LOCK reply - holding until Y or N"); return Hold(key, id); }
                    if (status == "expired" || status == "failed") return 3;
                }
                return 3;
            }
            finally
            {
                // Runs on every path out, including exceptions. Clearing the flag stops the
                // watchdog within about 2 s, and removing the file tells the waiting screen that
                // the wait is over.
                watchdogOn = false;
                try { File.Delete(WaitFile); } catch { }
            }
        }

        static int Hold(string key, string id)
        {
            // Zero ticks is the signal that makes Tick show the LOCKED text instead of a
            // countdown.
            File.WriteAllText(WaitFile, "0|LOCKED");
            for (;;)
            {
                string body;
                int rc = Post("itapproval.cgi", Fields("action", "status", "approval_id", id, "wait", "50", "hold", "1"), key, out body);
                // A rejected key (401) or an unknown request (404) ends the hold as "no answer",
                // which Check treats as a lock.
                if (rc == 401 || rc == 404) return 3;
                // Backs off 15 s when the service could not be reached and 5 s on other errors.
                // Apart from these codes and a final status, the loop never ends.
                if (rc != 200) { Thread.Sleep(rc == 0 ? 15000 : 5000); continue; }
                string status = JsonField(body, "status");
                if (status == "approved") return 0;
                if (status == "denied") return 1;
                if (status == "expired" || status == "failed") return 3;
                // A 200 without a decision pauses 3 s before the next long-poll.
                Thread.Sleep(3000);
            }
        }

        static void StartWatchdog()
        {
            // Only one watchdog thread runs at a time, because the flag is set before the thread
            // starts.
            if (watchdogOn) return;
            watchdogOn = true;
            var t = new Thread(() =>
            {
                int gone = 0;
                while (watchdogOn)
                {
                    Thread.Sleep(2000);
                    bool shown = false;
                    // Any process of this name outside session 0 counts as the waiting screen
                    // being up.
                    foreach (Process p in Process.GetProcessesByName("LoginAlertX"))
                        using (p) { if (p.SessionId != 0) shown = true; }
                    if (shown) { gone = 0; continue; }
                    gone++;
                    // After 3 misses in a row (about 6 s), the waiting task is started again.
                    if (gone == 3) RunTask(TaskWait);
                    if (gone == 8) { Log("waiting screen closed while waiting - locking"); RunTask(TaskLock); }
                    if (gone >= 8 && (gone % 15) == 8) RunTask(TaskLock);
                }
            });
            // As a background thread it cannot keep the check process alive after Main returns.
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Volatile, so the loop sees the clear that Approve's finally makes on another thread.
        /// </summary>
        static volatile bool watchdogOn;

        // ---------- Windows events and XML ------------------------------

        static Dictionary<string, string> EventData(string xml)
        {
            var d = new Dictionary<string, string>();
            var doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external entities or DTDs referenced by the
            // event XML.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            foreach (XmlNode n in doc.GetElementsByTagName("Data"))
                if (n.Attributes != null && n.Attributes["Name"] != null) d[n.Attributes["Name"].Value] = n.InnerText;
            return d;
        }

        /// <summary>
        /// Returns "" for a missing key, so callers compare against "" and never meet a null.
        /// </summary>
        static string Val(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

        // ---------- the waiting screen ---------------------------------

        static Form waitForm;
        static Label waitLabel;
        /// <summary>
        /// UI-thread state shared by Tick, WndProc and the episode methods. episode means the
        /// screen is up, and seen means the waiting file was observed during the current episode.
        /// </summary>
        static bool episode, seen, closing;
        static DateTime episodeStart, deadline;
        /// <summary>
        /// checkGone counts consecutive CheckAlive calls that found no check process.
        /// </summary>
        static int checkGone;

        static int WaitScreen()
        {
            bool created;
            // The Local\ mutex allows one waiting screen per session, and a second copy exits at
            // once.
            using (new Mutex(true, "Local\\LoginAlertXWaitingScreen", out created))
            {
                if (!created) return 0;
                waitForm = new WaitForm
                {
                    FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true, ShowInTaskbar = false,
                    BackColor = Color.FromArgb(24, 24, 27), ForeColor = Color.White, KeyPreview = true
                };
                waitLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 26F) };
                waitForm.Controls.Add(waitLabel);
                // Attempts to close the form are cancelled unless closing is set.
                waitForm.FormClosing += (s, e) => { if (!closing) e.Cancel = true; };
                // While an episode is running, losing focus immediately brings the screen back.
                waitForm.Deactivate += (s, e) => { if (episode) FrontAndCenter(); };
                // Registration lets WaitForm.WndProc receive session lock, unlock and logon
                // signals. A failure is logged with the Win32 error code.
                bool registered = WTSRegisterSessionNotification(waitForm.Handle, 0);
                WaitLog("waiting screen started, session notifications " +
                    (registered ? "on" : "FAILED " + Marshal.GetLastWin32Error()));
                // The 400-ms timer drives Tick, which is how the screen notices the waiting file
                // appearing and disappearing.
                var timer = new System.Windows.Forms.Timer { Interval = 400 };
                timer.Tick += (s, e) => Tick();
                timer.Start();
                // Runs the message loop without showing a form. The form stays hidden until
                // BeginEpisode, and the loop runs for the life of the process.
                Application.Run();
            }
            return 0;
        }

        static void WaitLog(string msg)
        {
            try
            {
                // Logs go to the user's local app data, because the waiting screen runs with least
                // privilege and DataDir is restricted by PrepareDataDir.
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LoginAlertX");
                Directory.CreateDirectory(f);
                string p = Path.Combine(f, "wait.log");
                if (File.Exists(p) && new FileInfo(p).Length > 100000) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + "\r\n");
            }
            catch { }
        }

        // The full screen belongs to an attempt: up it comes the moment the
        // PC is unlocked (session event, login, or the task's own start).
        static void BeginEpisode()
        {
            episode = true; seen = false; checkGone = 0; episodeStart = DateTime.Now;
            // The 5-minute deadline holds only until Tick reads the real expiry from the waiting
            // file.
            deadline = DateTime.UtcNow.AddMinutes(5);
            waitLabel.Text = "Checking this sign-in...\n\nBrabeRix is about to text your phone.\nReply  Y  to keep using this PC.";
            // Only the primary screen is covered.
            waitForm.Bounds = Screen.PrimaryScreen.Bounds;
            if (!waitForm.Visible) waitForm.Show();
            FrontAndCenter();
            // If the form still is not in the foreground, a press and release of one key is
            // synthesized and bringing it forward is tried once more.
            if (GetForegroundWindow() != waitForm.Handle)
            {
                keybd_event(0x1B, 0, 0, UIntPtr.Zero);
                keybd_event(0x1B, 0, 2, UIntPtr.Zero);
                FrontAndCenter();
            }
        }

        /// <summary>
        /// The waiting screen runs in the user's session and looks for the check process in session
        /// 0. After 10 ticks (about 4 s) with none, there is nothing to wait for: a leftover waiting
        /// file is ignored, and an episode with no waiting file ends.
        /// </summary>
        static bool CheckAlive()
        {
            bool running = false;
            foreach (Process p in Process.GetProcessesByName("LoginAlertX"))
                using (p) { if (p.SessionId == 0) running = true; }
            checkGone = running ? 0 : checkGone + 1;
            if (checkGone == 10) WaitLog("no check is running - nothing to wait for");
            return checkGone < 10;
        }

        static void EndEpisode()
        {
            episode = false;
            if (waitForm.Visible) waitForm.Hide();
        }

        static void FrontAndCenter()
        {
            // Re-asserts the window's z-order with zero position and size, then activates it and
            // asks for the foreground.
            SetWindowPos(waitForm.Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0043);
            waitForm.Activate();
            SetForegroundWindow(waitForm.Handle);
        }

        static void Tick()
        {
            // Waiting needs both the file and a live check process, so a stale waiting file alone
            // never raises the screen.
            bool waiting = File.Exists(WaitFile) && CheckAlive();

            if (!episode)
            {
                if (waiting) { WaitLog("waiting file appeared"); BeginEpisode(); }
                return;
            }

            if (waiting)
            {
                seen = true;
                bool locked = false;
                try
                {
                    // Splitting into at most two parts keeps any '|' inside the message from
                    // affecting the ticks field.
                    var parts = File.ReadAllText(WaitFile).Split(new[] { '|' }, 2);
                    long ticks;
                    if (long.TryParse(parts[0], out ticks))
                    {
                        // A parse failure, or a file deleted between the check and the read, keeps
                        // the previous deadline and the countdown text.
                        locked = ticks == 0;
                        if (!locked) deadline = new DateTime(ticks, DateTimeKind.Utc);
                    }
                }
                catch { }
                TimeSpan left = deadline - DateTime.UtcNow;
                // Clamped at zero, so an overdue wait shows 0:00. For example, 125 s left shows as
                // "2:05 left".
                int secs = (int)Math.Max(0, left.TotalSeconds);
                string text = locked
                    ? "LOCKED\n\nThis PC is locked until the owner answers the BrabeRix text.\n" +
                      "Reply  Y  to allow,  N  to deny.\n\nWaiting for a response..."
                    : "Waiting for approval\n\nBrabeRix texted your phone about this sign-in.\n" +
                      "Reply  Y  to keep using this PC.\nN or no reply locks it.  LOCK locks it.\n\n" +
                      string.Format("{0}:{1:00} left", secs / 60, secs % 60);
                // Setting the text only when it has changed avoids redrawing the label every 400
                // ms.
                if (waitLabel.Text != text) waitLabel.Text = text;
                if (GetForegroundWindow() != waitForm.Handle) FrontAndCenter();
                return;
            }

            // The file is gone: the answer is in - or nobody was ever asked, which shows when no
            // check is running (approvals off, trusted, repeat, no key) or after 90 s.
            if (seen || !CheckAlive() || (DateTime.Now - episodeStart).TotalSeconds > 90) EndEpisode();
        }

        // ---------- pairing ----------------------------------------------

        static void Result(string file, string text)
        {
            // With no result file named, nothing is written. Write failures are ignored.
            if (!string.IsNullOrEmpty(file))
                try { File.WriteAllText(file, text); } catch { }
        }

        static int PairStart(string email, string resultFile)
        {
            string body;
            // Pairing calls send no device key. The result file receives the service's detail text
            // on success, otherwise its error text or a fallback that includes the status code.
            int rc = Post("itpair.cgi", Fields("action", "start", "email", email, "device", Environment.MachineName, "app", "LoginAlertX"), null, out body);
            Result(resultFile, rc == 200 ? JsonField(body, "detail") : (JsonField(body, "error") != "" ? JsonField(body, "error") : "Couldn't reach BrabeRix (" + rc + ")."));
            return rc == 200 ? 0 : 1;
        }

        static int PairConfirm(string email, string code, string resultFile)
        {
            string body;
            int rc = Post("itpair.cgi", Fields("action", "confirm", "email", email, "code", code, "device", Environment.MachineName, "app", "LoginAlertX"), null, out body);
            if (rc != 200)
            {
                Result(resultFile, JsonField(body, "error") != "" ? JsonField(body, "error") : "Couldn't reach BrabeRix (" + rc + ").");
                return 1;
            }
            // The data folder is created and restricted before the key is written into it.
            PrepareDataDir();
            string old = ReadKey();
            // A previous key is revoked on the service before it is overwritten, and the result of
            // that call is not checked.
            if (old != "") Post("itpair.cgi", Fields("action", "revoke"), old, out _);
            // If the response has no device_key, an empty file is written, and ReadKey then
            // reports the device as unpaired.
            File.WriteAllText(KeyFile, JsonField(body, "device_key"));
            // JsonField returns the bare literal for a JSON boolean, so the comparison is with
            // "true" without quotes.
            bool hasPhone = JsonField(body, "has_phone") == "true";
            Result(resultFile, "Connected to the BrabeRix account " + JsonField(body, "email") + "." +
                (hasPhone ? "" : "\n\nNote: this account has no phone yet - add one on your braberix.example account page, or approvals can't be texted."));
            Log("connected to BrabeRix account " + JsonField(body, "email"));
            return 0;
        }

        // ---------- install / uninstall ---------------------------------

        static void PrepareDataDir()
        {
            Directory.CreateDirectory(DataDir);
            // Removes inherited permissions and grants full control only to the two SIDs named,
            // for the folder and for everything created in it.
            RunQuiet("icacls.exe", "\"" + DataDir + "\" /inheritance:r /grant *S-1-5-18:(OI)(CI)F /grant *S-1-5-32-544:(OI)(CI)F");
            Directory.CreateDirectory(StatusDir);
        }

        static int Install(string[] args)
        {
            Dictionary<string, string> cfg = ReadConfig();
            // Arguments after the mode of the form key=value override the stored settings, for
            // example "install minutes=10 approve=0".
            for (int i = 1; i < args.Length; i++)
            {
                int e = args[i].IndexOf('=');
                if (e > 0) cfg[args[i].Substring(0, e)] = args[i].Substring(e + 1);
            }
            PrepareDataDir();
            var sb = new StringBuilder("# LoginAlertX settings - change with care, then sign out and in to test\r\n");
            // Only the four known keys are written back, so any other line in an old config file
            // is dropped.
            foreach (string k in new[] { "approve", "minutes", "failclosed", "trusted" }) sb.Append(k + "=" + cfg[k] + "\r\n");
            File.WriteAllText(ConfigFile, sb.ToString());

            string exe = Application.ExecutablePath;
            int minutes;
            // This clamped value is used only in the install log line. Check clamps again when it
            // reads the file.
            if (!int.TryParse(cfg["minutes"], out minutes) || minutes < 1 || minutes > 30) minutes = 5;
            string logon = "Data[@Name='LogonType']='2' or Data[@Name='LogonType']='7' or Data[@Name='LogonType']='10' or Data[@Name='LogonType']='11'";
            // The query is XML-escaped because it sits inside the Subscription element of the task
            // XML.
            string query = "&lt;QueryList&gt;&lt;Query Id='0' Path='Security'&gt;&lt;Select Path='Security'&gt;*[System[EventID=4624]] and *[EventData[" + logon + "]]&lt;/Select&gt;&lt;/Query&gt;&lt;/QueryList&gt;";

            // Queue makes overlapping sign-in events run checks one after another, and PT0S sets
            // no time limit on a check that may wait for minutes.
            CreateTask(TaskCheck,
                "<Triggers><EventTrigger><Enabled>true</Enabled><Subscription>" + query + "</Subscription></EventTrigger></Triggers>",
                "<Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal>",
                "Queue", "PT0S", exe, "check");
            // Has no triggers, so it runs only through RunTask. It is capped at one minute.
            CreateTask(TaskLock,
                "",
                "<Principal id=\"Author\"><GroupId>S-1-5-32-545</GroupId><RunLevel>LeastPrivilege</RunLevel></Principal>",
                "Parallel", "PT1M", exe, "lock");
            // Starts at logon and at unlock. IgnoreNew drops a start while the screen is already
            // running, in step with the mutex.
            CreateTask(TaskWait,
                "<Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger><SessionStateChangeTrigger><Enabled>true</Enabled><StateChange>SessionUnlock</StateChange></SessionStateChangeTrigger></Triggers>",
                "<Principal id=\"Author\"><GroupId>S-1-5-32-545</GroupId><RunLevel>LeastPrivilege</RunLevel></Principal>",
                "IgnoreNew", "PT0S", exe, "wait");

            // A stale waiting file is removed first, so starting the screen now does not begin a
            // false episode.
            try { File.Delete(WaitFile); } catch { }
            RunTask(TaskWait);
            Log("installed " + VersionString + ": approve=" + cfg["approve"] + " minutes=" + minutes + " failclosed=" + cfg["failclosed"]);
            return 0;
        }

        static void CreateTask(string name, string triggers, string principal, string multi, string limit, string exe, string arg)
        {
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                "<RegistrationInfo><Author>LoginAlertX</Author><Description>LoginAlertX by BrabeRix</Description></RegistrationInfo>" +
                triggers + "<Principals>" + principal + "</Principals>" +
                "<Settings><MultipleInstancesPolicy>" + multi + "</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
                "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>" + limit + "</ExecutionTimeLimit><Enabled>true</Enabled></Settings>" +
                "<Actions Context=\"Author\"><Exec><Command>" + XmlEscape(exe) + "</Command><Arguments>" + arg + "</Arguments></Exec></Actions></Task>";
            var path = Path.Combine(Path.GetTempPath(), "loginalertx-task.xml");
            // Written as UTF-16 to match the encoding declared in the XML header.
            File.WriteAllText(path, xml, Encoding.Unicode);
            // /F replaces an existing task of the same name, so running Install again updates all
            // three tasks.
            int rc = RunQuiet("schtasks.exe", "/Create /F /TN \"" + name + "\" /XML \"" + path + "\"");
            File.Delete(path);
            // A failure throws to Main, which logs it and returns 4, and any tasks after this one
            // are not created.
            if (rc != 0) throw new Exception("couldn't create the task \"" + name + "\" (schtasks exit " + rc + ")");
        }

        static string XmlEscape(string s) { return System.Security.SecurityElement.Escape(s); }

        static int Uninstall()
        {
            string key = ReadKey();
            // The key is revoked while it can still be read, before the data folder is deleted.
            if (key != "") Post("itpair.cgi", Fields("action", "revoke"), key, out _);
            // Each task is deleted whether or not it exists, and every failure in Uninstall is
            // ignored, so it always returns 0.
            foreach (string t in new[] { TaskCheck, TaskLock, TaskWait }) RunQuiet("schtasks.exe", "/Delete /F /TN \"" + t + "\"");
            try { Directory.Delete(StatusDir, true); } catch { }
            try { Directory.Delete(DataDir, true); } catch { }
            return 0;
        }

        /// <summary>
        /// The exit code from schtasks is ignored, so a task that fails to start goes unnoticed
        /// here.
        /// </summary>
        static void RunTask(string name) { RunQuiet("schtasks.exe", "/Run /TN \"" + name + "\""); }

        static int RunQuiet(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Output is read fully before waiting for the process to exit, and it is then
                // discarded.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static int SelfTest()
        {
            // Attaches to a console so that the Console output written by Say can appear.
            AttachConsole(-1);
            Dictionary<string, string> cfg = ReadConfig();
            Say("LoginAlertX " + VersionString);
            Say("config: approve=" + cfg["approve"] + " minutes=" + cfg["minutes"] + " failclosed=" + cfg["failclosed"] + " trusted=" + cfg["trusted"]);
            string key = ReadKey();
            Say("device key: " + (key == "" ? "MISSING (not connected)" : "present"));
            if (key != "")
            {
                string body;
                // Asks for the status of an approval id that does not exist. A 404 therefore means
                // the service is reachable and the key is accepted, while a 401 means the key is
                // rejected.
                int rc = Post("itapproval.cgi", Fields("action", "status", "approval_id", "apr_selftest"), key, out body);
                Say("BrabeRix: " + (rc == 404 ? "reachable, key accepted" : rc == 401 ? "key REJECTED (removed on the account page?)" : "HTTP " + rc + " " + body));
            }
            foreach (string t in new[] { TaskCheck, TaskLock, TaskWait })
                Say("task \"" + t + "\": " + (RunQuiet("schtasks.exe", "/Query /TN \"" + t + "\"") == 0 ? "present" : "MISSING"));
            // The exit code is 1 only when no device key is stored. Missing tasks or a rejected
            // key still return 0.
            return key == "" ? 1 : 0;
        }

        class WaitForm : Form
        {
            protected override void WndProc(ref Message m)
            {
                // Handles the session-change message registered in WaitScreen. Going by its log
                // text, codes 8 and 5 start an episode and code 7 ends one.
                if (m.Msg == 0x02B1)
                {
                    int e = m.WParam.ToInt32();
                    if (e == 0x8 || e == 0x5) { WaitLog("unlock/logon signal (" + e + ")"); BeginEpisode(); }
                    else if (e == 0x7) { WaitLog("lock signal"); EndEpisode(); }
                }
                base.WndProc(ref m);
            }
        }

        // ---------- win32 ------------------------------------------------

        [DllImport("user32.dll")] static extern bool LockWorkStation();
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        /// <summary>
        /// SetLastError lets WaitScreen report the Win32 error through Marshal.GetLastWin32Error
        /// when registration fails.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int flags);
    }
}
