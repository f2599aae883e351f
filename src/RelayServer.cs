/*
 * Runs a loopback-only HTTP/1.1 server that serves the admin and overlay pages, guards control
 * endpoints with an admin cookie plus a CSRF token, and brokers the streamer's login. A site OAuth
 * handoff yields access and refresh tokens; the refresh grant is stored DPAPI-protected on disk
 * and later redeemed to open a ChzzkSession whose data feeds a RelayEngine. Chat badge lookups go
 * through a short-lived per-channel cache filled by batch calls to the site, authorized by a relay
 * token from a separate connect call. All mutable state sits behind one lock, and a revision
 * counter is bumped on stop, logout, settings changes and each new login. Every awaited call
 * started under an older revision then discards its result instead of installing stale tokens,
 * sessions or badges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
namespace RankBridge
{
    // Loopback relay that holds the streamer's Chzzk session and serves the
    // overlay and admin pages. HTTP/1.1 only, one request per connection.
    internal sealed class RelayServer
    {
        /// <summary>
        /// Only exception messages made of uppercase letters and underscores reach clients as error
        /// codes; "CSRF" passes, while a framework message such as "Object reference not set"
        /// becomes RELAY_REQUEST_FAILED in Handle.
        /// </summary>
        private static readonly Regex Code = new Regex(@"^[A-Z_]+\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 32 lowercase hex characters; \z rather than $ so a trailing newline is not
        /// accepted.
        /// </summary>
        private static readonly Regex ChannelPattern =
            new Regex(@"^[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Attached to every response by Handle; apart from same-origin resources it allows only
        /// images from pstatic.net subdomains.
        /// </summary>
        private const string Csp = "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' https://*.pstatic.net; connect-src 'self'; base-uri 'none'; frame-ancestors 'none'";
        /// <summary>
        /// Headers that fill 16 KiB without a terminator get 431, declared bodies over 32 KiB get
        /// 413, and a 65th concurrent connection is closed unanswered.
        /// </summary>
        private const int MaxHeaderBytes = 16384, MaxBodyBytes = 32768, MaxConnections = 64;
        public readonly int Port;
        public readonly string Site;
        public string Origin { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>
        /// Per-instance random value handed out as the rb_relay cookie on GET / and required by
        /// Control; a Stop and Start keeps it, only a new RelayServer changes it.
        /// </summary>
        private readonly string admin = RelayJs.Random();
        /// <summary>
        /// Returned by /api/status to holders of the admin cookie and required as x-csrf-token on
        /// every non-GET control request.
        /// </summary>
        private readonly string csrf = RelayJs.Random();
        /// <summary>
        /// Guards every field below except the Volatile and Interlocked counters; Store and
        /// SaveLogin run while it is already held.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Cancelled by Stop; it ends the accept loop and, through linked sources, every connection
        /// deadline and outgoing HTTPS call.
        /// </summary>
        private CancellationTokenSource lifetime = new CancellationTokenSource();
        private TcpListener listener;
        private Timer flushTimer;
        /// <summary>
        /// Incremented in Accept before Serve runs and decremented in Serve's finally, so it counts
        /// live connections.
        /// </summary>
        private int connections;
        private RelayEngine engine;
        private ChzzkSession session;
        /// <summary>
        /// Bearer credential from /api/streamers/connect and its absolute expiry in milliseconds;
        /// Lookup reconnects when fewer than 15 seconds remain, and a zero expiry forces that.
        /// </summary>
        private string relayToken = "";
        private double relayExpires;
        /// <summary>
        /// Earliest time a badge lookup may run again after ConnectSite failed.
        /// </summary>
        private double siteRetryAt;
        private string scopeMode = "BG_SOLO";
        private string region = "AP";
        private string badgeStatus = "DISCONNECTED";
        /// <summary>
        /// Allows only one batch lookup in flight; badgeRetryDelay grows 10, 20, 40, 60, 60 seconds
        /// across consecutive failures.
        /// </summary>
        private bool badgeLookupPending;
        private long badgeRetryAt;
        private int badgeRetryDelay;
        private bool hideNicknames;
        /// <summary>
        /// Login nonce to the browser-binding value set by StartLogin; entries live ten minutes and
        /// at most ten may be live.
        /// </summary>
        private readonly OrderedMap<string, LoginState> states = new OrderedMap<string, LoginState>();
        /// <summary>
        /// One-time login tickets from LoginUrl mapped to their absolute expiry in milliseconds.
        /// </summary>
        private readonly Dictionary<string, long> tickets = new Dictionary<string, long>();
        /// <summary>
        /// Channel id to its cached badge, or to a null badge when the site returned none for that
        /// id.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Epoch counter; each long operation captures it and aborts with REQUEST_SUPERSEDED when
        /// it has moved.
        /// </summary>
        private int revision;
        private Tokens chzzk;
        /// <summary>
        /// Null disables persistence: SaveLogin writes nothing and HasSavedLogin stays false.
        /// </summary>
        private readonly string loginFile;
        internal bool HasSavedLogin { get { return loginFile != null && File.Exists(loginFile); } }
        /// <summary>
        /// Writes to a .tmp sibling first and then swaps it in, so the login file is only replaced
        /// by a finished write; empty or null grants are not saved.
        /// </summary>
        private void SaveLogin(string refresh)
        {
            if (loginFile == null || string.IsNullOrEmpty(refresh)) { return; }
            try
            {
                string next = loginFile + ".tmp";
                // CurrentUser scope means only the same Windows user account can unprotect the
                // file.
                File.WriteAllBytes(next, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(refresh), null, DataProtectionScope.CurrentUser));
                if (File.Exists(loginFile)) { File.Replace(next, loginFile, null); }
                else { File.Move(next, loginFile); }
            }
            catch { /* no protected directory: stays in memory for this process */ }
        }
        /// <summary>
        /// A failed delete is ignored, leaving HasSavedLogin true for later resume attempts.
        /// </summary>
        private void ForgetLogin()
        {
            if (loginFile != null) { try { File.Delete(loginFile); } catch { } }
        }
        // Resumes a saved refresh grant with bounded backoff.
        internal async Task ResumeWithRetry()
        {
            // Stops on success, on a deleted login file, on lifetime cancellation, or on any
            // revision bump, which includes a settings change made through Configure.
            int started = Revision;
            int delay = 5;
            while (!lifetime.IsCancellationRequested && started == Revision &&
                   HasSavedLogin)
            {
                if (await Resume().ConfigureAwait(false) || !HasSavedLogin ||
                    started != Revision) { return; }

                try { await Task.Delay(TimeSpan.FromSeconds(delay), lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // Waits run 5, 10, 20, 40, 60, 60 seconds and then stay at the 60-second cap.
                delay = Math.Min(delay * 2, 60);
            }
        }
        // Redeems the saved refresh grant and starts a session with it.
        internal async Task<bool> Resume()
        {
            // Returns true at once if a session already exists. Otherwise it uses the in-memory
            // grant via GetToken, or decrypts the saved one, then runs Begin.
            if (!HasSavedLogin) { return false; }
            string saved = null;
            int started;
            lock (gate)
            {
                if (session != null) { return true; }

                // Captured under the lock so the later Refresh and Begin calls reject their
                // results if a logout or new login happens during the awaits.
                started = Revision;
                if (chzzk == null)
                {
                    try
                    {
                        // An unreadable or undecryptable file is deleted, because no later attempt
                        // could read it either.
                        saved = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            File.ReadAllBytes(loginFile), null, DataProtectionScope.CurrentUser));
                    }
                    catch { ForgetLogin(); return false; }
                }
            }

            try
            {
                // saved stays null only when tokens were already in memory; GetToken then
                // refreshes them if they are near expiry.
                var token = await (saved == null
                    ? GetToken()
                    : Refresh(saved, started)).ConfigureAwait(false);
                // Succeeds only after Identify passes and the new session's Start task completes.
                await Begin(token, started).ConfigureAwait(false);
                return true;
            }
            catch (InvalidOperationException ex) when (
                ex.Message == "RELAY_LOGIN_REQUIRED" ||
                ex.Message == "CHZZK_REFRESH_REJECTED" ||
                ex.Message == "STREAMER_BLOCKED")
            {
                // Only these codes mean the grant itself is unusable, and the file is removed only
                // if no newer revision replaced this attempt; network and timeout failures keep it
                // for ResumeWithRetry.
                lock (gate) { if (started == Revision) { ForgetLogin(); } }
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Listener is non-null only between Start and Stop.
        /// </summary>
        public bool Running { get { return listener != null; } }
        internal RelayEngine Engine { get { lock (gate) { return engine; } } }
        /// <summary>
        /// Volatile read lets the checks outside the lock see the latest Interlocked bump.
        /// </summary>
        private int Revision { get { return Volatile.Read(ref revision); } }
        private static long Now() { return RelayJs.Now(); }
        public RelayServer(int port = 8790, string site = "https://bridge-site.example", string loginFile = null)
        {
            if (!site.StartsWith("https://", StringComparison.Ordinal) &&
                new Uri(site).Host != "127.0.0.1")
            {
                throw new InvalidOperationException("HTTPS_SITE_REQUIRED");
            }
            Port = port;
            // Trailing slashes are trimmed so Site + "/api/..." never doubles the slash.
            Site = site.TrimEnd('/');
            this.loginFile = loginFile;
        }

        // Start rebinds only after a Stop; a running listener is left alone.
        public void Start()
        {
            if (listener != null) { return; }
            // Stop cancels the lifetime for good, so a restart takes a new one.
            if (lifetime.IsCancellationRequested) { lifetime = new CancellationTokenSource(); }
            // Bound to the IPv4 loopback address only, so other machines cannot connect.
            var next = new TcpListener(IPAddress.Loopback, Port);
            // Stops another socket from sharing the port while this listener holds it.
            next.ExclusiveAddressUse = true;
            // Backlog of 16 pending connections before the OS refuses more.
            next.Start(16);
            listener = next;
            // Every 250 ms calls Flush on the current engine, read under the lock; exceptions are
            // swallowed so one failure does not stop the timer.
            flushTimer = new Timer(_ => { try { Engine?.Flush(null, 250); } catch { } },
                null, 250, 250);
            // Not awaited: the accept loop runs in the background and Start returns right after
            // binding.
            Accept(next);
        }
        public void Stop()
        {
            // Listener is cleared first so Running reports false before teardown finishes.
            var old = listener;
            listener = null;
            // Cancelling the lifetime ends the accept loop and aborts in-flight connections and
            // HTTPS calls linked to it.
            try { lifetime.Cancel(); } catch { }
            try { old?.Stop(); } catch { }
            flushTimer?.Dispose(); flushTimer = null;
            lock (gate)
            {
                // The bump makes every pending Resume, Begin, ConnectSite and Lookup discard its
                // result; tickets and the saved login file are kept, so a later Start can resume.
                Interlocked.Increment(ref revision);
                session?.Stop(); session = null; chzzk = null; engine = null; relayToken = "";
                relayExpires = 0; siteRetryAt = 0; cache.Clear(); states.Clear();
            }
        }
        /// <summary>
        /// Copies the fields under the lock so callers get one consistent view; no session reads as
        /// LOGIN_REQUIRED.
        /// </summary>
        internal Snapshot Status()
        {
            lock (gate)
            {
                return new Snapshot
                {
                    ChannelId = engine?.ChannelId,
                    Session = session?.Status ?? "LOGIN_REQUIRED",
                    Badges = badgeStatus, Mode = scopeMode, Region = region,
                    HideNicknames = hideNicknames,
                };
            }
        }
        /// <summary>
        /// Validated before the lock; a null hide keeps the current value, and the revision bump
        /// plus cache clear make lookups for the old mode or region drop their results.
        /// </summary>
        internal void Configure(string mode, string reg, bool? hide = null)
        {
            if (!RelayEngine.Modes.Contains(mode) || !RelayEngine.Regions.Contains(reg))
            { throw new InvalidOperationException("INVALID_SCOPE"); }
            lock (gate)
            {
                scopeMode = mode; region = reg;
                hideNicknames = hide ?? hideNicknames;
                Interlocked.Increment(ref revision); cache.Clear();
            }
        }
        /// <summary>
        /// Prunes expired tickets, refuses more than ten live ones, and gives each new ticket
        /// 120000 ms; /auth/chzzk/begin does not call Control, so the ticket is what authorizes
        /// that request.
        /// </summary>
        internal string LoginUrl()
        {
            var ticket = RelayJs.Random();
            lock (gate)
            {
                // Iterates a copy, since removing from a Dictionary while enumerating it throws.
                foreach (var old in tickets.ToList())
                { if (old.Value < Now()) { tickets.Remove(old.Key); } }
                if (tickets.Count >= 10) { throw new InvalidOperationException("TOO_MANY_LOGIN_ATTEMPTS"); }
                tickets[ticket] = Now() + 120000;
            }
            return Origin + "/auth/chzzk/begin?ticket=" + ticket;
        }
        // Replacing the local login must not leave another grant usable. Clean up
        // the protected copy immediately; local reads never wait on the site.
        internal void Logout()
        {
            // The grant to revoke is read before the local state is wiped, because ForgetLogin
            // deletes the only other copy.
            string prior;
            lock (gate)
            {
                prior = chzzk?.Refresh;
                // Without an in-memory grant, the protected copy is the only
                // key for the site logout. Logout succeeds locally even when
                // that request fails.
                if (prior == null && HasSavedLogin)
                {
                    try
                    {
                        prior = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            File.ReadAllBytes(loginFile), null, DataProtectionScope.CurrentUser));
                    }
                    catch { }
                }
                // Bumped before clearing so in-flight handoffs and refreshes cannot reinstall
                // tokens after this point.
                Interlocked.Increment(ref revision);
                ForgetLogin();
                session?.Stop(); session = null; states.Clear(); tickets.Clear(); chzzk = null; engine = null;
                relayToken = ""; relayExpires = 0; siteRetryAt = 0; cache.Clear();
            }
            // Only values with the rbrf_ prefix are sent for revocation; RevokeGrant is not
            // awaited, so Logout returns without waiting on the site.
            if (prior != null && prior.StartsWith("rbrf_", StringComparison.Ordinal))
            { RevokeGrant(prior); }
        }
        /// <summary>
        /// Five-second limit, linked to the lifetime so Stop cancels it; every failure is ignored.
        /// </summary>
        private async Task RevokeGrant(string handle)
        {
            try
            {
                await Call(HttpMethod.Post, Site + "/api/relay/logout", null,
                    new JObject { ["refreshToken"] = handle }, 5000).ConfigureAwait(false);
            }
            catch { }
        }
        /// <summary>
        /// The nonce travels to the site in the URL while the browser value goes only into an
        /// HttpOnly cookie; the callback needs both to match, which ties completion to the browser
        /// that started it.
        /// </summary>
        private RelayResponse StartLogin()
        {
            var nonce = RelayJs.Random(); var browser = RelayJs.Random();
            lock (gate)
            {
                foreach (var old in states)
                { if (old.Value.Expires < Now()) { states.Delete(old.Key); } }
                // Counted after pruning, so at most ten unexpired login attempts can be pending.
                if (states.Count >= 10) { throw new InvalidOperationException("TOO_MANY_LOGIN_ATTEMPTS"); }
                states.Set(nonce, new LoginState { Browser = browser, Expires = Now() + 600000 });
            }
            // The cookie's 600-second Max-Age matches the 600000 ms state lifetime.
            return RelayResponse.Redirect(Site + "/auth/relay/start?nonce=" + RelayJs.FormEncode(nonce), Cookie("rb_relay_oauth", browser, 600));
        }

        // ---------- transport ----------
        private async Task Accept(TcpListener l)
        {
            // The lifetime token is the only loop exit, because Stop ends at
            // `listener = null` while the listener object is what keeps binding Port. The token
            // is taken once, so a restart's new lifetime does not revive this loop.
            var alive = lifetime.Token;
            while (!alive.IsCancellationRequested)
            {
                TcpClient c;
                // Accept errors after cancellation end the loop; any other accept error just
                // retries.
                try { c = await l.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { if (alive.IsCancellationRequested) { break; } continue; }
                // Incremented before the check so concurrent accepts cannot both slip under the
                // limit; the rejected connection undoes its own increment.
                if (Interlocked.Increment(ref connections) > MaxConnections)
                { Interlocked.Decrement(ref connections); c.Close(); continue; }
                // Not awaited, so connections are served concurrently; Serve owns the matching
                // decrement.
                Serve(c);
            }
        }

        /// <summary>
        /// Scans for CR LF CR LF and returns the index just past it, or -1. For the bytes
        /// "A\r\n\r\n" with count 5, i = 4 matches and it returns 5; each call rescans from the
        /// start.
        /// </summary>
        private static int HeaderEnd(byte[] buffer, int count)
        {
            for (int i = 3; i < count; i++)
            {
                if (buffer[i - 3] == 13 && buffer[i - 2] == 10 && buffer[i - 1] == 13 && buffer[i] == 10)
                { return i + 1; }
            }
            return -1;
        }

        /// <summary>
        /// Handles exactly one request per connection: read, answer, half-close, drain, then
        /// dispose. Any failure closes the socket without a response.
        /// </summary>
        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            using (deadline.Token.Register(() => { try { client.Close(); } catch { } }))
            try
            {
                // Bounds every read and write: no request or response may linger
                // on the loopback listener past the deadline.
                deadline.CancelAfter(15000);
                // NoDelay: this loopback server answers small JSON payloads whose
                // content is already buffered and written out whole; Nagle
                // coalescing would only add latency here.
                client.NoDelay = true;
                // The stream is used for both the request read and the response write; the
                // client's using block disposes both.
                var stream = client.GetStream();
                // Read also dispatches to Handle, so this one await produces either a protocol
                // error or the handler's response.
                var response = await Read(stream).ConfigureAwait(false);
                await Write(stream, response).ConfigureAwait(false);
                // Shut down our half and drain the peer's bounded body. A hard
                // reset while the peer still has unread data can discard the just-
                // written response before it reaches the reader.
                client.Client.Shutdown(SocketShutdown.Send);
                // Reads and discards at most 1 MiB after the shutdown, stopping at the peer's
                // close; the 15-second deadline still bounds this wait.
                var drain = new byte[4096]; int drained = 0;
                while (drained < 1048576)
                {
                    int n = await stream.ReadAsync(drain, 0, drain.Length).ConfigureAwait(false);
                    if (n == 0) { break; }
                    drained += n;
                }
            }
            catch { }
            finally { Interlocked.Decrement(ref connections); }
        }

        /// <summary>
        /// Parses the request line, headers and a Content-Length body, turning protocol errors into
        /// bare status responses, then runs Handle on the parsed request.
        /// </summary>
        private async Task<RelayResponse> Read(NetworkStream stream)
        {
            var buffer = new byte[MaxHeaderBytes]; int count = 0, headerEnd;
            while ((headerEnd = HeaderEnd(buffer, count)) < 0)
            {
                // A full buffer with no blank line means the headers exceed MaxHeaderBytes.
                if (count == buffer.Length) { return new RelayResponse { Status = 431 }; }
                int n = await stream.ReadAsync(buffer, count, buffer.Length - count).ConfigureAwait(false);
                // The peer closed before finishing its headers; Serve swallows this and sends
                // nothing.
                if (n == 0) { throw new IOException("EOF"); }
                count += n;
            }
            // headerEnd - 4 drops the terminating CR LF CR LF, so no empty trailing line reaches
            // the header loop.
            var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // The request line must have exactly three space-separated parts, an HTTP/1.x version
            // and an origin-form target starting with "/".
            if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal) ||
                first[0].Length == 0 || !first[1].StartsWith("/", StringComparison.Ordinal))
            { return new RelayResponse { Status = 400 }; }
            var req = new RelayRequest { Method = first[0] };
            int hosts = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                // Header lines without a colon, or starting with one, are rejected, so folded
                // continuation lines get 400.
                int colon = lines[i].IndexOf(':'); if (colon <= 0) { return new RelayResponse { Status = 400 }; }
                string name = lines[i].Substring(0, colon).Trim(), value = lines[i].Substring(colon + 1).Trim();
                // Host lines are counted separately because folding would hide duplicates in the
                // merged value.
                if (name.Equals("host", StringComparison.OrdinalIgnoreCase)) { hosts++; }
                string old;
                // Multiple Cookie headers combine with '; ' per RFC 6265; everything
                // else folds with ', '. WebView2 may split a request's cookies
                // across header lines, and the API/login gates need every cookie.
                req.Headers[name] = req.Headers.TryGetValue(name, out old)
                    ? old + (name.Equals("cookie", StringComparison.OrdinalIgnoreCase) ? "; " : ", ") + value
                    : value;
            }
            string host = req.Header("host");
            if (hosts != 1 || (host != "127.0.0.1:" + Port && !string.Equals(host, "localhost:" + Port, StringComparison.OrdinalIgnoreCase)))
            { return new RelayResponse { Status = 421 }; }
            // Chunked or any other transfer coding is refused outright; only Content-Length bodies
            // are read.
            if (req.Header("transfer-encoding") != null) { return new RelayResponse { Status = 411 }; }
            string rawLength = req.Header("content-length"); long length = 0;
            // NumberStyles.None accepts digits only, so "-1", "+5" or " 7" all give 400; a missing
            // header means an empty body.
            if (rawLength != null && !long.TryParse(rawLength, NumberStyles.None, CultureInfo.InvariantCulture, out length))
            { return new RelayResponse { Status = 400 }; }
            if (length > MaxBodyBytes) { return new RelayResponse { Status = 413 }; }
            // Body bytes that arrived with the headers are copied first; for example count 120,
            // headerEnd 100 and length 50 copies 20 and reads 30 more.
            var body = new byte[length]; int have = Math.Min(count - headerEnd, (int)length);
            Array.Copy(buffer, headerEnd, body, 0, have);
            while (have < length)
            {
                int n = await stream.ReadAsync(body, have, (int)length - have).ConfigureAwait(false);
                if (n == 0) { throw new IOException("EOF"); }
                have += n;
            }
            req.Body = Encoding.UTF8.GetString(body);
            // The target splits at the first '?'; any '#' fragment is removed from both the path
            // and the query before the query is parsed.
            string target = first[1]; int question = target.IndexOf('?');
            req.Path = question < 0 ? target : target.Substring(0, question);
            int fragment = req.Path.IndexOf('#'); if (fragment >= 0) { req.Path = req.Path.Substring(0, fragment); }
            req.Query = RelayJs.ParseQuery((question < 0 ? "" : target.Substring(question + 1)).Split('#')[0]);
            return await Handle(req).ConfigureAwait(false);
        }

        /// <summary>
        /// Phrases only for the statuses this server produces; any other code gets the generic word
        /// "Status".
        /// </summary>
        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK"; case 302: return "Found"; case 400: return "Bad Request";
                case 404: return "Not Found"; case 411: return "Length Required"; case 413: return "Payload Too Large";
                case 421: return "Misdirected Request"; case 431: return "Request Header Fields Too Large";
                default: return "Status";
            }
        }
        /// <summary>
        /// Content-Length counts body bytes, not characters, and Connection: close matches the
        /// one-request-per-connection model.
        /// </summary>
        private static async Task Write(NetworkStream stream, RelayResponse r)
        {
            var head = new StringBuilder("HTTP/1.1 " + r.Status + " " + Reason(r.Status) + "\r\n");
            foreach (var h in r.Headers) { head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n"); }
            head.Append("Content-Length: ").Append(r.Body.Length).Append("\r\nConnection: close\r\n\r\n");
            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            if (r.Body.Length > 0) { await stream.WriteAsync(r.Body, 0, r.Body.Length).ConfigureAwait(false); }
            await stream.FlushAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// HttpOnly keeps page scripts from reading the cookie; SameSite=Lax withholds it from
        /// cross-site subrequests.
        /// </summary>
        private static string Cookie(string name, string value, int seconds) { return name + "=" + value + "; Path=/; HttpOnly; SameSite=Lax; Max-Age=" + seconds; }
        /// <summary>
        /// Splits the merged Cookie header on ';' and '='; a repeated name keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Cookies(RelayRequest req)
        {
            var result = new Dictionary<string, string>();
            foreach (var raw in (req.Header("cookie") ?? "").Split(';')) { var pair = raw.Trim().Split('='); if (pair.Length >= 2) { result[pair[0]] = pair[1]; } }
            return result;
        }

        // ---------- Chzzk and the Rank Bridge site over HTTPS ----------
        private async Task<(int Status, string Body, long RetryAt)> Call(HttpMethod method, string url, string bearer, JToken json, int ms)
        {
            using (var request = new HttpRequestMessage(method, url))
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                deadline.CancelAfter(ms);
                if (bearer != null) { request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer); }
                if (json != null) { request.Content = new StringContent(RelayJs.Serialize(json), Encoding.UTF8, "application/json"); }
                else if (method == HttpMethod.Post) { request.Content = new ByteArrayContent(new byte[0]); }
                using (HttpResponseMessage response =
                    await ChzzkSession.Http.SendAsync(request, deadline.Token).ConfigureAwait(false))
                {
                    // RetryAt is an absolute time in milliseconds: a Retry-After date is used as
                    // is, "Retry-After: 30" gives Now()+30000, and no header gives Now().
                    var retry = response.Headers.RetryAfter;
                    long? retryAt = retry == null ?
                        null : retry.Date?.ToUnixTimeMilliseconds();
                    if (!retryAt.HasValue)
                    {
                        retryAt = Now() + (long)(retry?.Delta?.TotalMilliseconds ?? 0);
                    }
                    int status = (int)response.StatusCode;
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return (status, text, retryAt.Value);
                }
            }
        }
        private static bool Ok(int status) { return status >= 200 && status < 300; }
        /// <summary>
        /// expiresIn is seconds, so 3600 yields an expiry of Now()+3600000 ms; the new refresh
        /// grant is saved at once, replacing the previous file.
        /// </summary>
        private string Store(JToken v)
        {
            lock (gate)
            {
                chzzk = new Tokens { Access = (string)v["accessToken"], Refresh = (string)v["refreshToken"], ExpiresAt = Now() + RelayJs.Number(v["expiresIn"]) * 1000 };
                SaveLogin(chzzk.Refresh);
                return chzzk.Access;
            }
        }
        /// <summary>
        /// Posts a login or refresh body to the site and stores the returned tokens, checking the
        /// revision both before the call and after it returns.
        /// </summary>
        private async Task<string> ViaSite(string path, JObject body, int? expected = null)
        {
            int started = expected ?? Revision;
            if (started != Revision) { throw new InvalidOperationException("REQUEST_SUPERSEDED"); }
            var response = await Call(HttpMethod.Post, Site + path, null, body, 10000).ConfigureAwait(false);
            if (!Ok(response.Status))
            {
                string code;
                // A JSON error value becomes the thrown code, or RELAY_REQUEST_FAILED when Str
                // yields nothing; a missing or null error, or an unparsable body, gives
                // SITE_TOKEN_FAILED.
                try { var err = RelayJs.Prop(RelayJs.Parse(response.Body), "error"); code = err != null && err.Type != JTokenType.Null ? RelayJs.Str(err) ?? "RELAY_REQUEST_FAILED" : "SITE_TOKEN_FAILED"; }
                catch { code = "SITE_TOKEN_FAILED"; }
                throw new InvalidOperationException(code);
            }
            var v = RelayJs.Parse(response.Body);
            // Both tokens must be JSON strings before anything is stored.
            if (!RelayJs.IsString(RelayJs.Prop(v, "accessToken")) || !RelayJs.IsString(RelayJs.Prop(v, "refreshToken")))
            { throw new InvalidOperationException("SITE_TOKEN_SHAPE"); }
            lock (gate)
            {
                // The awaited response may arrive after /auth/done. A logout or
                // restart in that gap must not reinstall tokens for the old login.
                if (started != Revision) { throw new InvalidOperationException("REQUEST_SUPERSEDED"); }
                return Store(v);
            }
        }
        /// <summary>
        /// Shared so concurrent callers near expiry await one refresh instead of each redeeming the
        /// grant.
        /// </summary>
        private Task<string> refreshPending;
        private Task<string> GetToken()
        {
            lock (gate)
            {
                if (chzzk == null) { throw new InvalidOperationException("LOGIN_REQUIRED"); }
                // The access token is reused while more than 60 s remain; ExpiresAt = Now()+59000
                // already starts a refresh.
                if (chzzk.ExpiresAt > Now() + 60000) { return Task.FromResult(chzzk.Access); }
                if (refreshPending == null) { refreshPending = Refresh(chzzk.Refresh, Revision); }
                return refreshPending;
            }
        }
        private async Task<string> Refresh(string refreshToken, int started)
        {
            // Yield first so the finally below cannot clear refreshPending
            // before GetToken has stored this task in it.
            await Task.Yield();
            try
            {
                return await ViaSite("/api/relay/refresh",
                    new JObject { ["refreshToken"] = refreshToken }, started).ConfigureAwait(false);
            }
            finally
            {
                lock (gate) { refreshPending = null; }
            }
        }
        /// <summary>
        /// Asks the Chzzk open API who the token belongs to and returns only the channel id.
        /// </summary>
        private async Task<string> Identify(string token)
        {
            var response = await Call(HttpMethod.Get, "https://openapi.chzzk.naver.com/open/v1/users/me", token, null, 10000).ConfigureAwait(false);
            if (!Ok(response.Status)) { throw new InvalidOperationException("CHZZK_IDENTITY_FAILED"); }
            var content = RelayJs.Prop(RelayJs.Parse(response.Body), "content");
            string channelId = RelayJs.Str(RelayJs.Prop(content, "channelId"));
            // The id must match ChannelPattern and channelName must be a string, or the whole
            // response is treated as the wrong shape.
            if (channelId == null || !ChannelPattern.IsMatch(channelId) ||
                !RelayJs.IsString(RelayJs.Prop(content, "channelName")))
            { throw new InvalidOperationException("CHZZK_IDENTITY_SHAPE"); }
            // Never echo private fields; only the stable channel identifier crosses into the engine.
            return channelId;
        }
        /// <summary>
        /// Identifies the channel outside the lock, then under it replaces the session and engine
        /// and resets the relay credential and badge backoff, all tied to the captured revision.
        /// </summary>
        private async Task Begin(string token, int started)
        {
            string channelId = await Identify(token).ConfigureAwait(false);
            Task subscription;
            lock (gate)
            {
                // Every await in the site handoff rejects a newer logout/rotation;
                // keep that token unavailable to the WebSocket provider.
                if (started != Revision) { throw new InvalidOperationException("REQUEST_SUPERSEDED"); }
                session?.Stop(); engine = new RelayEngine(channelId); cache.Clear();
                // Site admission is checked after Chzzk login and can take seconds.
                // A newer login must not inherit the previous channel's batch credential.
                relayToken = ""; relayExpires = 0; siteRetryAt = 0;
                badgeRetryAt = 0; badgeRetryDelay = 0; ChzzkSession next = null;
                // GetToken is passed as a delegate so the session pulls fresh tokens on demand;
                // the callback forwards data only while this session is still current, which drops
                // late data from a replaced one.
                next = session = new ChzzkSession(GetToken, data =>
                { lock (gate) { if (session == next) { engine?.Receive(data); } } });
                // Start is invoked under the lock so no other thread sees a half-set session, but
                // it is awaited outside the lock.
                subscription = session.Start();
            }
            await subscription.ConfigureAwait(false);
        }
        /// <summary>
        /// Uses the Chzzk access token as bearer to get a relay token for badge batches and records
        /// its absolute expiry.
        /// </summary>
        private async Task ConnectSite(int started)
        {
            long retryAt = 0;
            try
            {
                string token = await GetToken().ConfigureAwait(false);
                if (started != Revision) { throw new InvalidOperationException("REQUEST_SUPERSEDED"); }
                var response = await Call(HttpMethod.Post, Site + "/api/streamers/connect", token, null, 7000).ConfigureAwait(false);
                retryAt = response.RetryAt;
                if (!Ok(response.Status)) { throw new InvalidOperationException("SITE_CONNECT_FAILED"); }
                var v = RelayJs.Parse(response.Body);
                string channelId = RelayJs.Str(RelayJs.Prop(v, "channelId"));
                lock (gate)
                {
                    if (started != Revision)
                    { throw new InvalidOperationException("REQUEST_SUPERSEDED"); }
                    // The site's channel must match the engine's; a mismatch aborts without
                    // changing the relay token.
                    if (engine != null && engine.ChannelId != channelId)
                    { throw new InvalidOperationException("STREAMER_ID_CHANGED"); }
                    if (engine == null)
                    {
                        if (channelId == null)
                        { throw new InvalidOperationException("SITE_CONNECT_FAILED"); }
                        engine = new RelayEngine(channelId);
                    }
                    relayToken = RelayJs.Str(RelayJs.Prop(v, "relayToken")) ?? "";
                    relayExpires = Now() + RelayJs.Number(RelayJs.Prop(v, "expiresIn")) * 1000;
                    siteRetryAt = 0;
                }
            }
            catch
            {
                // Any failure, including a superseded one, pushes the next attempt back at least
                // 30 s, or to the site's Retry-After if later, e.g. 120 s; it is recorded only
                // while the revision still matches.
                lock (gate) { if (started == Revision) { siteRetryAt = Math.Max(Now() + 30000, retryAt); } }
                throw;
            }
        }
        /// <summary>
        /// Serves as the badge source for engine snapshots: returns the cached badges for ids,
        /// running at most one batch fetch for missing or expired ids. The result keeps the order
        /// of ids and leaves out ids without a live badge.
        /// </summary>
        internal async Task<List<JToken>> Lookup(List<string> ids)
        {
            List<string> missing = null;
            long now = Now();
            int started;
            lock (gate)
            {
                // Without a subscribed session, badges are neither fetched nor served, and the
                // cache is emptied.
                if (session?.Status != "SUBSCRIBED")
                {
                    cache.Clear();
                    return new List<JToken>();
                }
                started = Revision;
                // Entries more than 10 s past expiry are evicted; recently expired ones stay until
                // then.
                foreach (var entry in cache.ToList()) { if (entry.Value.Until < now - 10000) { cache.Remove(entry.Key); } }
                // Another caller's batch or an active backoff means this call serves only what is
                // already cached.
                if (!badgeLookupPending && now >= badgeRetryAt && now >= siteRetryAt)
                {
                    missing = ids.Where(id => (cache.TryGetValue(id, out var e) ? e.Until : 0) <= now).ToList();
                    badgeLookupPending = missing.Count > 0;
                }
            }
            if (missing?.Count > 0)
            {
                long retryAt = 0;
                try
                {
                    double expires; lock (gate) { expires = relayExpires; }
                    // relayExpires is zero after each Begin, so the first lookup of a login always
                    // connects first.
                    if (expires < now + 15000) { await ConnectSite(started).ConfigureAwait(false); }
                    string relay; string scope; string scopeRegion;
                    lock (gate)
                    {
                        if (started != Revision) { return new List<JToken>(); }
                        relay = relayToken; scope = scopeMode; scopeRegion = region;
                    }
                    var response = await Call(HttpMethod.Post, Site + "/api/streamers/chat-badges/batch", relay,
                        new JObject { ["channelIds"] = new JArray(missing), ["mode"] = scope, ["region"] = scopeRegion }, 5000).ConfigureAwait(false);
                    retryAt = response.RetryAt;
                    if (!Ok(response.Status)) { throw new InvalidOperationException("BADGES_UNAVAILABLE"); }
                    var v = RelayJs.Parse(response.Body); var badges = RelayJs.Prop(v, "badges") as JArray;
                    if (badges == null) { throw new InvalidOperationException("BADGES_UNAVAILABLE"); }
                    var expiresIn = RelayJs.Number(RelayJs.Prop(v, "expiresIn"));
                    if (double.IsNaN(expiresIn)) { expiresIn = 0; }
                    lock (gate)
                    {
                        if (started != Revision) { return new List<JToken>(); }
                        // Every requested id gets an entry, with a null badge if the site omitted
                        // it, so it is not asked for again until the entry expires. Lifetimes cap
                        // at 5 s: expiresIn 300 gives 5000 ms, while a missing value gives 0 and
                        // leaves the entry already stale.
                        foreach (var id in missing) { cache[id] = new CacheEntry { Badge = badges.FirstOrDefault(b => RelayJs.Str(RelayJs.Prop(b, "channelId")) == id), Until = now + Math.Min(5, expiresIn) * 1000 }; }
                        badgeRetryAt = 0; badgeRetryDelay = 0; badgeStatus = "CONNECTED";
                    }
                }
                catch
                {
                    lock (gate)
                    {
                        if (started != Revision) { return new List<JToken>(); }
                        // Covers ConnectSite and batch failures alike: delays of 10, 20, 40, then
                        // 60 s, or the Retry-After time if later.
                        badgeRetryDelay = badgeRetryDelay == 0 ? 10000 : Math.Min(60000, badgeRetryDelay * 2);
                        badgeRetryAt = Math.Max(Now() + badgeRetryDelay, retryAt);
                        badgeStatus = "UNAVAILABLE";
                    }
                }
                finally { lock (gate) { badgeLookupPending = false; } }
            }
            lock (gate)
            {
                if (started != Revision) { return new List<JToken>(); }   // do not emit a badge from the old round
                long at = Now();
                return ids.Select(id => (cache.TryGetValue(id, out var entry) && entry.Until > at && entry.Badge != null && entry.Badge.Type != JTokenType.Null) ? entry.Badge : null).Where(b => b != null).ToList();
            }
        }
        /// <summary>
        /// Access and refresh grant with the access expiry as absolute milliseconds.
        /// </summary>
        private sealed class Tokens { public string Access, Refresh; public double ExpiresAt; }
        /// <summary>
        /// Until is absolute milliseconds; Badge may be null when the site had no badge.
        /// </summary>
        private sealed class CacheEntry { public JToken Badge; public double Until; }
        private sealed class LoginState { public string Browser; public long Expires; }
        /// <summary>
        /// Plain copy of the status fields returned by Status.
        /// </summary>
        internal sealed class Snapshot { public string ChannelId, Session, Badges, Mode, Region; public bool HideNicknames; }

        private string ExpectedOrigin(RelayRequest req)
        {
            return "http://" + (req.Header("host") ?? "").ToLowerInvariant();
        }
        /// <summary>
        /// Requires the admin cookie; non-GET requests also need a matching Origin and the CSRF
        /// header, so a non-GET with no Origin fails.
        /// </summary>
        private void Control(RelayRequest req)
        {
            string token;
            if (!Cookies(req).TryGetValue("rb_relay", out token) || token != admin)
            { throw new InvalidOperationException("LOCAL_LOGIN_REQUIRED"); }
            if (req.Method != "GET" && (req.Header("origin") != ExpectedOrigin(req) ||
                req.Header("x-csrf-token") != csrf)) { throw new InvalidOperationException("CSRF"); }
        }
        /// <summary>
        /// A missing body or JSON null throws NullReferenceException, whose message fails the Code
        /// pattern and is reported as RELAY_REQUEST_FAILED.
        /// </summary>
        private static JToken Field(JToken v, string name)
        {
            if (v == null || v.Type == JTokenType.Null) { throw new NullReferenceException(); }
            return RelayJs.Prop(v, name);
        }
        // Every response carries the security headers; error bodies carry only
        // a stable code, never free exception text.
        internal async Task<RelayResponse> Handle(RelayRequest req)
        {
            var path = req.Path;
            RelayResponse response;
            try
            {
                // A foreign Origin is refused on every route, including the public asset pages.
                if (req.Header("origin") != null && req.Header("origin") != ExpectedOrigin(req))
                { throw new InvalidOperationException("CROSS_ORIGIN_DENIED"); }
                // Loading the admin page is what issues the admin cookie, valid for one day.
                if (req.Method == "GET" && path == "/")
                { response = RelayResponse.Text(RelayAssets.Admin, "text/html; charset=utf-8"); response.Headers.Add(new KeyValuePair<string, string>("Set-Cookie", Cookie("rb_relay", admin, 86400))); }
                else if (req.Method == "GET" && RelayAssets.OverlayViews.Any(view => path == "/overlay/" + view))
                {
                    var page = RelayAssets.Overlay;
                    const string marker = "data-overlay=\"chat\"";
                    int m = page.IndexOf(marker, StringComparison.Ordinal);
                    // The requested view name replaces the chat marker; only names listed in
                    // OverlayViews reach this substitution.
                    if (m >= 0) { page = page.Substring(0, m) + "data-overlay=\"" + path.Split('/').Last() + "\"" + page.Substring(m + marker.Length); }
                    response = RelayResponse.Text(page, "text/html; charset=utf-8");
                }
                else if (req.Method == "GET" && path == "/relay.js")
                { response = RelayResponse.Text(RelayAssets.Script, "text/javascript; charset=utf-8"); }
                else if (req.Method == "GET" && path == "/relay.css")
                { response = RelayResponse.Text(RelayAssets.Style, "text/css; charset=utf-8"); }
                else if (req.Method == "GET" && path == "/api/status")
                { Control(req); lock (gate) { response = RelayResponse.Json(new JObject { ["csrfToken"] = csrf, ["environment"] = "LIVE_UNVERIFIED", ["channelId"] = engine?.ChannelId, ["session"] = session?.Status ?? "LOGIN_REQUIRED", ["badges"] = badgeStatus, ["mode"] = scopeMode, ["region"] = region, ["hideNicknames"] = hideNicknames }); } }
                else if (req.Method == "GET" && path == "/api/events")
                { RelayEngine e; lock (gate) { e = engine; } if (e == null) { response = RelayResponse.Json(new JObject { ["environment"] = "real", ["cursor"] = "", ["reset"] = true, ["events"] = new JArray() }); }
                else { var page = await e.Snapshot(Lookup, RelayJs.QueryGet(req.Query, "cursor") ?? "").ConfigureAwait(false);
                    // hideNicknames redacts here, at the response. The engine
                    // keeps the real nickname locally for the round history.
                    if (Volatile.Read(ref hideNicknames))
                    { foreach (var ev in ((JArray)page["events"]))
                      { ev["profile"] = new JObject { ["nickname"] = "" }; } }
                    // environment is written first and the snapshot's properties copied after it.
                    var output = new JObject { ["environment"] = "real" }; foreach (var p in page.Properties().ToList()) { output[p.Name] = p.Value; } response = RelayResponse.Json(output); } }
                else if (req.Method == "GET" && path == "/auth/chzzk/start")
                { Control(req); response = StartLogin(); }
                else if (req.Method == "GET" && path == "/auth/chzzk/begin")
                {
                    // The ticket is removed on first use, so each LoginUrl link starts at most one
                    // login.
                    string ticket = RelayJs.QueryGet(req.Query, "ticket") ?? "";
                    lock (gate)
                    {
                        long expiry;
                        if (!tickets.TryGetValue(ticket, out expiry) || expiry < Now())
                        { throw new InvalidOperationException("LOGIN_TICKET_INVALID"); }
                        tickets.Remove(ticket);
                    }
                    response = StartLogin();
                }
                else if (req.Method == "GET" && path == "/auth/done")
                { response = RelayResponse.Text("<!doctype html><html lang=\"ko\"><meta charset=\"utf-8\"><title>RankBridge</title><link rel=\"stylesheet\" href=\"/relay.css\"><main><h1>연결됐습니다.</h1><p>HDT로 돌아가세요. 이 창은 닫아도 됩니다.</p></main></html>", "text/html; charset=utf-8"); }
                else if (req.Method == "GET" && path == "/auth/site/callback")
                {
                    // Checks the nonce and the binding cookie together, deletes the nonce, and
                    // bumps the revision so this login supersedes any earlier in-flight one.
                    string nonce = RelayJs.QueryGet(req.Query, "nonce") ?? ""; LoginState pending;
                    int started;
                    lock (gate)
                    {
                        if (!states.TryGet(nonce, out pending) || pending.Expires < Now() || !Cookies(req).TryGetValue("rb_relay_oauth", out string browser) || browser != pending.Browser)
                        { throw new InvalidOperationException("OAUTH_STATE_INVALID"); }
                        states.Delete(nonce); started = Interlocked.Increment(ref revision);
                    }
                    // Exchanges the site's code and nonce for tokens under this login's own
                    // revision.
                    string token = await ViaSite("/api/relay/handoff", new JObject { ["code"] = RelayJs.QueryGet(req.Query, "code") ?? "", ["nonce"] = nonce }, started).ConfigureAwait(false);
                    // The binding cookie is cleared with Max-Age 0 once the handoff succeeds.
                    await Begin(token, started).ConfigureAwait(false); response = RelayResponse.Redirect("/auth/done", Cookie("rb_relay_oauth", "", 0));
                }
                else if (req.Method == "POST" && path.StartsWith("/api/control/", StringComparison.Ordinal))
                {
                    // Authorization runs before the body is parsed.
                    Control(req); var json = RelayJs.Parse(req.Body);
                    if (path == "/api/control/settings")
                    {
                        var mode = RelayJs.Str(Field(json, "mode"));
                        var reg = RelayJs.Str(Field(json, "region"));
                        // Missing stays unchanged; any non-boolean refuses the
                        // whole save instead of guessing what was meant.
                        var hideToken = Field(json, "hideNicknames");
                        // A hideNicknames value that is present but not a JSON boolean rejects the
                        // whole save; mode and region are validated in Configure.
                        if (hideToken != null && hideToken.Type != JTokenType.Boolean)
                        { throw new InvalidOperationException("INVALID_CHAT_DISPLAY"); }
                        Configure(mode, reg, (bool?)hideToken);
                    }
                    else if (path == "/api/control/logout") { Logout(); }
                    else { throw new InvalidOperationException("UNKNOWN_CONTROL"); }
                    // Reached only when the selected control action did not throw.
                    response = RelayResponse.Json(new JObject { ["ok"] = true });
                }
                else { response = RelayResponse.Json(new JObject { ["error"] = "NOT_FOUND" }, 404); }
            }
            catch (Exception ex)
            {
                // Only the fixed stable-code vocabulary may leave the real process.
                var m = ex.Message ?? ""; response = RelayResponse.Json(new JObject { ["error"] = Code.IsMatch(m) ? m : "RELAY_REQUEST_FAILED" }, 400);
            }
            // Appended after both the success and error paths, so every response carries these
            // headers.
            response.Headers.Add(new KeyValuePair<string, string>("Cache-Control", "no-store"));
            response.Headers.Add(new KeyValuePair<string, string>("X-Content-Type-Options", "nosniff"));
            response.Headers.Add(new KeyValuePair<string, string>("Referrer-Policy", "no-referrer"));
            response.Headers.Add(new KeyValuePair<string, string>("Content-Security-Policy", Csp));
            return response;
        }
    }
}
