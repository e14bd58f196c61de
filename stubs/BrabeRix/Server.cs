// Replacement for the BrabeRix service, which can't be had here: an HttpListener on
// http://127.0.0.1:PORT/cgi-bin/ that answers what LoginAlertX sends to itpair.cgi,
// itmessages.cgi and itapproval.cgi. Forms arrive URL-encoded, the device key in X-Api-Key, and
// every answer is a JSON object. Emails and texts are printed; Reply is the owner answering a text.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace BrabeRix
{
    public class Server : IDisposable
    {
        class Approval
        {
            public string Id, Email, App, Status;
            public DateTime Expires;
        }

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Dictionary<string, string> phones = new Dictionary<string, string>();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly Dictionary<string, string> keys = new Dictionary<string, string>();
        readonly List<Approval> approvals = new List<Approval>();
        // Per account: the locked app (null locks every app) and the request it holds ("" for none).
        readonly Dictionary<string, (string App, string Held)> locks = new Dictionary<string, (string, string)>();
        string lastTexted;

        public readonly ConcurrentQueue<string> Emailed = new ConcurrentQueue<string>(), Texted = new ConcurrentQueue<string>();

        // Each account is EMAIL or EMAIL=PHONE; one without a phone can pair but can't be texted.
        public Server(int port, IEnumerable<string> accounts)
        {
            foreach (string a in accounts)
            {
                int i = a.IndexOf('=');
                phones[i < 0 ? a : a.Substring(0, i)] = i < 0 ? "" : a.Substring(i + 1);
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/cgi-bin/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                // Status calls are long polls, so each request gets its own thread.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            NameValueCollection form;
            using (var r = new StreamReader(ctx.Request.InputStream)) form = HttpUtility.ParseQueryString(r.ReadToEnd());
            (int code, object answer) reply;
            lock (gate) reply = Answer(Path.GetFileName(ctx.Request.Url.AbsolutePath), form, ctx.Request.Headers["X-Api-Key"]);
            byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply.answer));
            ctx.Response.StatusCode = reply.code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static (int, object) Error(int code, string text) { return (code, new { error = text }); }

        (int, object) Answer(string script, NameValueCollection f, string key)
        {
            string action = f["action"] ?? "";
            if (script == "itpair.cgi" && action == "start") return PairStart(f["email"] ?? "", f["device"]);
            if (script == "itpair.cgi" && action == "confirm") return PairConfirm(f["email"] ?? "", f["code"]);
            string email;
            if (key == null || !keys.TryGetValue(key, out email)) return Error(401, "unknown or revoked device key");
            if (script == "itpair.cgi" && action == "revoke") { keys.Remove(key); return (200, new { detail = "device key revoked" }); }
            if (script == "itmessages.cgi")
            {
                if (phones[email] == "") return Error(409, "this account has no phone");
                Text(email, f["body"]);
                return (200, new { detail = "texted" });
            }
            if (script == "itapproval.cgi" && action == "request") return Request(email, f);
            if (script == "itapproval.cgi" && action == "status") return Status(email, f);
            return Error(404, "unknown call " + script + " " + action);
        }

        (int, object) PairStart(string email, string device)
        {
            if (email == "") return Error(400, "Enter the email address of your BrabeRix account.");
            if (!phones.ContainsKey(email)) return Error(404, "No BrabeRix account uses " + email + ".");
            codes[email] = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            Print(Emailed, "email to " + email + ": your code to connect " + device + " is " + codes[email]);
            return (200, new { detail = "A 6-digit code was emailed to " + email + "." });
        }

        (int, object) PairConfirm(string email, string code)
        {
            string sent;
            if (!codes.TryGetValue(email, out sent) || sent != code) return Error(400, "That code is not the one emailed to " + email + ".");
            codes.Remove(email);
            string key = RandomNumberGenerator.GetHexString(32, true);
            keys[key] = email;
            return (200, new { device_key = key, email, has_phone = phones[email] != "" });
        }

        (int, object) Request(string email, NameValueCollection f)
        {
            string app = f["app"] ?? "";
            (string App, string Held) held;
            if (locks.TryGetValue(email, out held) && (held.App == null || held.App == app))
                return (423, new { error = app + " is locked", held_approval_id = held.Held });
            int minutes;
            if (!int.TryParse(f["expires_minutes"], out minutes)) minutes = 5;
            var a = new Approval
            {
                Id = "apr_" + RandomNumberGenerator.GetHexString(16, true), Email = email, App = app,
                Status = phones[email] == "" ? "failed" : "pending", Expires = DateTime.UtcNow.AddMinutes(minutes)
            };
            approvals.Add(a);
            if (a.Status == "pending") Text(email, f["description"] + "\nReply Y to allow, N to deny, LOCK to lock this PC.");
            return (200, new { approval_id = a.Id, status = a.Status });
        }

        (int, object) Status(string email, NameValueCollection f)
        {
            Approval a = approvals.Find(x => x.Id == f["approval_id"] && x.Email == email);
            if (a == null) return Error(404, "no such approval");
            int wait;
            int.TryParse(f["wait"], out wait);
            DateTime until = DateTime.UtcNow.AddSeconds(wait);
            // A long poll: the answer waits while the request is pending (with hold=1, also while
            // it is locked); Monitor.Wait lets other calls and replies in meanwhile.
            while ((Current(a) == "pending" || (f["hold"] == "1" && a.Status == "locked")) && DateTime.UtcNow < until)
                Monitor.Wait(gate, 250);
            return (200, new { status = a.Status });
        }

        string Current(Approval a)
        {
            if (a.Status == "pending" && DateTime.UtcNow > a.Expires) a.Status = "expired";
            return a.Status;
        }

        void Text(string email, string body)
        {
            lastTexted = email;
            Print(Texted, "text to " + phones[email] + ": " + body);
        }

        static void Print(ConcurrentQueue<string> box, string line)
        {
            box.Enqueue(line);
            Console.WriteLine(line);
        }

        // The owner's reply to the newest text that awaits one: Y allows, N denies, LOCK locks.
        // With none awaiting, LOCK locks the owner's apps with nothing held, and Y or N unlocks.
        public void Reply(string line)
        {
            string word = line.Trim().ToUpperInvariant();
            lock (gate)
            {
                Approval a = approvals.LastOrDefault(x => Current(x) == "pending" || x.Status == "locked");
                string email = a != null ? a.Email : lastTexted ?? phones.Keys.FirstOrDefault(k => phones[k] != "");
                if (email == null) return;
                if (word == "LOCK") locks[email] = a != null ? (a.App, a.Id) : (null, "");
                else if (word == "Y" || word == "N") locks.Remove(email);
                else { Console.WriteLine("reply Y, N or LOCK"); return; }
                if (a != null) a.Status = word == "Y" ? "approved" : word == "N" ? "denied" : "locked";
                Monitor.PulseAll(gate);
            }
        }
    }
}
