/*
 * Runs the LoginAlertX commands that talk to BrabeRix against an in-process Server on a free
 * loopback port, whose URL reaches the program through Machine's Api. The server knows two
 * accounts, one with a phone and one without. Tests pair through pair-start and pair-confirm,
 * reading the code from the server's Emailed queue. They then read Texted, or call Reply to answer
 * as the owner, and check the program's result file, key file, log and lock task. Approval tests
 * start check without waiting for it, since it blocks until a reply arrives.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BrabeRix;
using Xunit;

namespace LoginAlertX.Tests
{
    // The jobs that talk to BrabeRix, against the replacement server in-process on a free port.
    public class ServiceTests : Machine
    {
        const string Owner = "owner@example.com", NoPhone = "nophone@example.com";
        readonly Server server;
        string ResultFile => Path.Combine(Temp, "result.txt");
        string KeyFile => DataDir + "/key";

        public ServiceTests()
        {
            int port = FreePort();
            // Api is set before any Start, so every command in the test talks to this server.
            Api = "http://127.0.0.1:" + port + "/cgi-bin/";
            server = new Server(port, new[] { Owner + "=+15550100", NoPhone });
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Binding port 0 lets the system pick a free port. The listener is stopped so the
            // server can bind the port, or so that nothing listens on it when a test wants the
            // service unreachable.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public override void Dispose() { server.Dispose(); base.Dispose(); }

        string Pair(string email)
        {
            Assert.Equal(0, Run("pair-start", email, ResultFile).Code);
            // The code is the last six digits of the newest email, so this must follow pair-start
            // with no other email in between.
            Assert.Equal(0, Run("pair-confirm", email, Regex.Match(server.Emailed.Last(), @"\d{6}$").Value, ResultFile).Code);
            return File.ReadAllText(KeyFile);
        }

        // The HTTP status BrabeRix gives a key: 404 (the made-up id is unknown) when it is accepted.
        int KeyStatus(string key)
        {
            // A status call for a made-up approval id. Answer checks the key first, so an unknown
            // or revoked key gets 401, while an accepted key reaches Status, finds no such
            // approval and gets 404.
            var req = new HttpRequestMessage(HttpMethod.Post, Api + "itapproval.cgi")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = "status", ["approval_id"] = "apr_x" })
            };
            req.Headers.Add("X-Api-Key", key);
            return (int)new HttpClient().Send(req).StatusCode;
        }

        [Fact]
        public void PairingStoresTheKeyAndRevokesTheOldOne()
        {
            Assert.Equal(1, Run("pair-start", "nobody@example.com", ResultFile).Code);
            Assert.Equal("No BrabeRix account uses nobody@example.com.", File.ReadAllText(ResultFile));
            Assert.Equal(0, Run("pair-start", Owner, ResultFile).Code);
            Assert.Equal("A 6-digit code was emailed to " + Owner + ".", File.ReadAllText(ResultFile));

            string first = Pair(Owner);
            Run("pair-start", Owner, ResultFile);
            // A wrong code gives exit 1 and leaves the key file holding the first key.
            Assert.Equal(1, Run("pair-confirm", Owner, "000000", ResultFile).Code);
            Assert.Equal(first, File.ReadAllText(KeyFile));

            string second = Pair(Owner);
            Assert.StartsWith("Connected to the BrabeRix account " + Owner + ".", File.ReadAllText(ResultFile));
            // Pairing again revoked the first key at the service (401), while the new key is
            // accepted.
            Assert.Equal(404, KeyStatus(second));
            Assert.Equal(401, KeyStatus(first));

            Pair(NoPhone);
            Assert.Contains("Note: this account has no phone yet", File.ReadAllText(ResultFile));
        }

        [Fact]
        public void CheckTextsASignInOnceAndSkipsTrustedAddresses()
        {
            Pair(Owner);
            Run("install", "approve=0");
            SignIn("alice");
            Run("check");
            Run("check");
            // Each text is cut just after " at ", which drops the time. Two checks yield a single
            // text, so a sign-in that was already handled is not texted again.
            Assert.Equal(new[] { "text to +15550100: Sign-in: PC\\alice on " + Environment.MachineName + " (Remote Desktop) from 192.0.2.7 at " },
                server.Texted.Select(t => t.Substring(0, t.IndexOf(" at ") + 4)));

            Run("install", "trusted=192.0.");
            SignIn("bob");
            Run("check");
            Assert.Single(server.Texted);
            Assert.Contains("trusted address 192.0.2.7 - no alert", Log);
        }

        // Installs with approvals on, pairs, and starts the check for a new sign-in.
        System.Diagnostics.Process Approval(params string[] settings)
        {
            Pair(Owner);
            Run(new[] { "install" }.Concat(settings).ToArray());
            SignIn("carol");
            // Started rather than run to the end: check waits for the owner's reply, so the test
            // has to answer while it runs.
            return Start("check");
        }

        void Answer(string reply)
        {
            // Waits for carol's text, so that Reply finds her pending approval; without one
            // awaiting, Y or N would only unlock the account.
            Eventually(() => server.Texted.Any(t => t.Contains("PC\\carol")), "the approval text");
            server.Reply(reply);
        }

        void AssertLocked()
        {
            Eventually(() => TaskLog("LoginAlertX lock").Contains("LockWorkStation: the session is locked"), "the lock task ran");
        }

        [Fact]
        public void ApprovalYesLeavesThePcOpen()
        {
            var check = Approval();
            Answer("Y");
            Assert.True(check.WaitForExit(15000));
            Assert.Equal(0, check.ExitCode);
            Assert.EndsWith("-> open\r\n", Log);
            // No log for the lock task means the lock task never ran.
            Assert.False(File.Exists(Path.Combine(Tasks, "LoginAlertX lock.log")));
        }

        [Fact]
        public void ApprovalNoLocks()
        {
            Approval();
            Answer("N");
            AssertLocked();
        }

        [Fact]
        public void ApprovalLockHoldsUntilYes()
        {
            var check = Approval();
            Answer("LOCK");
            // The LOCK reply marks the request as locked. The check shows LOCKED in the waiting
            // file and keeps waiting until the later Y turns the request into approved.
            Eventually(() => File.Exists(StatusDir + "/waiting") && File.ReadAllText(StatusDir + "/waiting") == "0|LOCKED", "the LOCKED waiting file");
            server.Reply("Y");
            Assert.True(check.WaitForExit(15000));
            Assert.EndsWith("-> open\r\n", Log);
        }

        [Fact]
        public void LockWithNothingAwaitingLocksTheNextSignInAtOnce()
        {
            // With nothing awaiting, LOCK locks every app of the first account that has a phone,
            // here Owner, with no request held. The next check's request is therefore refused with
            // 423 at once.
            server.Reply("LOCK");
            Approval();
            AssertLocked();
            Assert.Contains("pclogin is locked - holding (no held request - locking)", Log);
        }

        [Fact]
        public void ServiceDownWithFailClosedLocks()
        {
            Pair(Owner);
            // Set after pairing, so only install and check meet a port nothing listens on.
            Api = "http://127.0.0.1:" + FreePort() + "/cgi-bin/";
            Run("install", "failclosed=1");
            SignIn("carol");
            Run("check");
            AssertLocked();
            Assert.Contains("rc=4 -> LOCK", Log);
        }

        [Fact]
        public void SelftestChecksTheKeyAtTheService()
        {
            string first = Pair(Owner);
            var r = Run("selftest");
            Assert.Equal(0, r.Code);
            Assert.Contains("BrabeRix: reachable, key accepted", r.Out);

            // Pairing again revokes the first key, so writing it back makes the service reject it.
            Pair(Owner);
            File.WriteAllText(KeyFile, first);
            Assert.Contains("BrabeRix: key REJECTED", Run("selftest").Out);
        }

        [Fact]
        public void UninstallRevokesTheKey()
        {
            string key = Pair(Owner);
            Run("install");
            Run("uninstall");
            // Uninstalling revoked the stored key at the service.
            Assert.Equal(401, KeyStatus(key));
        }
    }
}
