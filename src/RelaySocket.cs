/*
 * Keeps a chat event subscription alive over a socket.io-style websocket and reconnects with
 * backoff when it fails. ChzzkSession fetches a session URL over HTTP with a bearer token, and
 * SocketUrl turns it into a wss endpoint. WebSocketWire then reads text frames and passes each one
 * to SessionWire.Packet, which handles the open handshake, ping and pong timing and event
 * filtering, and reports failure through a callback. Each connect attempt takes a generation
 * number, and callbacks from an older generation are ignored. Retry and Stop bump the generation
 * and close the current wire.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    /// <summary>
    /// State for one connection. The timers and the dead flag are guarded by gate, and onFailure
    /// runs at most once because only the CloseInternal call that sets dead returns true.
    /// </summary>
    sealed class SessionWire
    {
        private readonly IRelayWire socket;
        private readonly Action<string, JToken> onEvent;
        private readonly Action onFailure;
        private readonly object gate = new object();
        /// <summary>
        /// ping repeats every interval. watchdog is a one-shot deadline, and while it is non-null
        /// an open or pong packet is still awaited.
        /// </summary>
        private Timer ping;
        private Timer watchdog;
        private volatile bool dead;
        public bool Dead { get { return dead; } }

        public SessionWire(IRelayWire socket, Action<string, JToken> onEvent, Action onFailure)
        {
            this.socket = socket;
            this.onEvent = onEvent;
            this.onFailure = onFailure;
            // Until the open packet arrives, a 10 s deadline fails the wire. ArmWatchdog expects
            // gate to be held.
            lock (gate) ArmWatchdog(10000);
        }

        private void ArmWatchdog(int ms)
        {
            // The callback passes its own timer so that CloseInternal can ignore a deadline that
            // was cleared or replaced after it fired.
            Timer self = null;
            self = new Timer(delegate
            {
                if (CloseInternal(self)) onFailure();
            }, null, Timeout.Infinite, Timeout.Infinite);
            // The timer is created stopped and started only after this assignment, so its callback
            // always finds self and watchdog set.
            watchdog = self;
            self.Change(ms, Timeout.Infinite);
        }

        private void ClearWatchdog()
        {
            if (watchdog != null) watchdog.Dispose();
            watchdog = null;
        }

        public void Packet(string packet)
        {
            if (Dead) return;
            // An oversized packet fails the connection instead of being parsed.
            if (packet.Length > 64000) { Fail(); return; }
            // The open packet is JSON after "0" and carries pingInterval and pingTimeout. The
            // interval must be a number from 1000 to 120000 ms, or the connection fails.
            if (packet.StartsWith("0", StringComparison.Ordinal))
            {
                try
                {
                    JToken open = RelayJs.Parse(packet.Substring(1));
                    JToken rawInterval = RelayJs.Prop(open, "pingInterval");
                    if (rawInterval == null || (rawInterval.Type != JTokenType.Integer && rawInterval.Type != JTokenType.Float)) throw new FormatException();
                    double interval = (double)rawInterval;
                    if (double.IsNaN(interval) || double.IsInfinity(interval) || interval < 1000 || interval > 120000) throw new FormatException();
                    double requestedWait = RelayJs.Number(RelayJs.Prop(open, "pingTimeout"));
                    // A NaN or zero timeout becomes 10000, and the result is clamped to 1..60000.
                    // For example, 20000 stays 20000, 90000 becomes 60000 and -5 becomes 1.
                    int wait = (int)Math.Max(1, Math.Min(60000,
                        double.IsNaN(requestedWait) || requestedWait == 0
                            ? 10000 : requestedWait));
                    lock (gate)
                    {
                        if (Dead) return;
                        // A second open packet is treated as a protocol error.
                        if (ping != null) throw new FormatException();
                        // Once the handshake watchdog is cleared, only ping ticks arm deadlines.
                        ClearWatchdog();
                        ping = new Timer(delegate
                        {
                            lock (gate)
                            {
                                // A tick is skipped while an earlier ping still awaits its pong,
                                // so at most one deadline is pending. Each tick arms a deadline of
                                // wait ms, then sends "2".
                                if (Dead || watchdog != null) return;
                                ArmWatchdog(wait);
                                try { socket.Send("2"); }
                                catch { Fail(); }
                            }
                        }, null, (int)interval, (int)interval);
                    }
                }
                catch { Fail(); }
                return;
            }
            if (packet == "3")
            {
                // A pong clears the deadline only after the handshake, so it cannot cancel the
                // handshake watchdog.
                lock (gate) { if (ping != null) ClearWatchdog(); }
                return;
            }
            // Answers a server ping with a pong.
            if (packet == "2") { socket.Send("3"); return; }
            // "1" and "41" end the connection as failures.
            if (packet == "1" || packet == "41") { Fail(); return; }
            // Other packet types are ignored. A "42" event must be a two-element array whose first
            // element is SYSTEM or CHAT, and malformed events are dropped without failing the
            // wire.
            if (!packet.StartsWith("42", StringComparison.Ordinal)) return;
            JToken envelope;
            try { envelope = RelayJs.Parse(packet.Substring(2)); }
            catch { return; }
            JArray items = envelope as JArray;
            if (items == null || items.Count != 2 || !RelayJs.IsString(items[0])) return;
            if ((string)items[0] != "SYSTEM" && (string)items[0] != "CHAT") return;
            onEvent((string)items[0], items[1]);
        }

        /// <summary>
        /// Fail notifies the owner. Close stays quiet and is used when the owner is already
        /// discarding this wire.
        /// </summary>
        public void Fail()
        {
            if (CloseInternal()) onFailure();
        }
        public void Close()
        {
            CloseInternal();
        }

        /// <summary>
        /// With expected set, a watchdog tick loses if its timer is no longer the current deadline.
        /// The socket is closed outside gate.
        /// </summary>
        private bool CloseInternal(Timer expected = null)
        {
            lock (gate)
            {
                if (dead || (expected != null && watchdog != expected)) return false;
                dead = true;
                if (ping != null) ping.Dispose();
                ping = null;
                ClearWatchdog();
            }
            try { socket.Close(); } catch { }
            return true;
        }

        /// <summary>
        /// Accepts only an https URL on port 443 whose host ends in the fixed suffix, and throws
        /// otherwise. The path is replaced by /socket.io/, EIO=3 and transport=websocket are
        /// forced, and the other query pairs, user info and fragment are kept.
        /// </summary>
        public static string SocketUrl(string value)
        {
            Uri uri = new Uri(value, UriKind.Absolute);
            if (uri.Scheme != "https" ||
                !uri.Host.ToLowerInvariant().EndsWith(".nchat.naver.com", StringComparison.Ordinal) ||
                uri.Port != 443)
                throw new InvalidOperationException("UNTRUSTED_SESSION_URL");
            List<KeyValuePair<string, string>> pairs = RelayJs.ParseQuery(uri.Query);
            RelayJs.QuerySet(pairs, "EIO", "3");
            RelayJs.QuerySet(pairs, "transport", "websocket");
            return "wss://" + (uri.UserInfo.Length > 0 ? uri.UserInfo + "@" : "") +
                uri.Host.ToLowerInvariant() + "/socket.io/?" +
                RelayJs.QueryString(pairs) + uri.Fragment;
        }
    }

    /// <summary>
    /// ClientWebSocket allows only one send at a time, so sending serializes them. Any send error
    /// fails the attached SessionWire.
    /// </summary>
    sealed class WebSocketWire : IRelayWire
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        public SessionWire Wire;

        public async void Send(string value)
        {
            try
            {
                await sending.WaitAsync(cancel.Token);
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(
                        Encoding.UTF8.GetBytes(value)),
                        WebSocketMessageType.Text, true, cancel.Token);
                }
                finally { sending.Release(); }
            }
            catch { if (Wire != null) Wire.Fail(); }
        }
        /// <summary>
        /// Cancelling first ends any pending send or receive before the socket is aborted.
        /// </summary>
        public void Close()
        {
            try { cancel.Cancel(); ws.Abort(); ws.Dispose(); } catch { }
        }

        /// <summary>
        /// Frames are accumulated until EndOfMessage, and a total above 256000 bytes ends the loop.
        /// Completed binary messages are discarded. Every exit, whether a close frame, cancellation
        /// or exception, reaches Wire.Fail, which does nothing once the wire is already dead.
        /// </summary>
        public async void Run(string url)
        {
            try
            {
                await ws.ConnectAsync(new Uri(url), cancel.Token);
                byte[] buffer = new byte[16 * 1024];
                System.IO.MemoryStream message = new System.IO.MemoryStream();
                while (!cancel.IsCancellationRequested)
                {
                    WebSocketReceiveResult got = await ws.ReceiveAsync(
                        new ArraySegment<byte>(buffer), cancel.Token);
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, got.Count);
                    if (message.Length > 256000) break;
                    if (!got.EndOfMessage) continue;
                    byte[] bytes = message.ToArray();
                    // Resets the buffer for the next message.
                    message.SetLength(0);
                    if (got.MessageType == WebSocketMessageType.Binary) continue;
                    if (Wire != null) Wire.Packet(Encoding.UTF8.GetString(bytes));
                }
            }
            catch { }
            if (Wire != null) Wire.Fail();
        }
    }

    /// <summary>
    /// Status moves through CONNECTING, RECONNECTING, SUBSCRIBED, DISCONNECTED and
    /// PERMISSION_REVOKED.
    /// </summary>
    sealed class ChzzkSession
    {
        /// <summary>
        /// Redirects are off, and the timeout is infinite because Send gives each request its own
        /// deadline.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = Timeout.InfiniteTimeSpan };
        private const string Api = "https://openapi.chzzk.naver.com";
        private readonly Func<Task<string>> getToken;
        private readonly Action<JToken> onChat;
        private readonly Random random = new Random();
        private readonly object gate = new object();
        /// <summary>
        /// generation identifies the current attempt. failures drives the backoff and is reset
        /// after a successful subscribe.
        /// </summary>
        private int generation, failures;
        private volatile string status = "DISCONNECTED";
        private volatile bool stopped = true;
        private SessionWire wire;
        private Timer timer;

        public ChzzkSession(Func<Task<string>> getToken, Action<JToken> onChat)
        {
            this.getToken = getToken;
            this.onChat = onChat;
        }
        public string Status { get { return status; } }
        private int Gen { get { return Volatile.Read(ref generation); } }

        public Task Start()
        {
            stopped = false;
            return Connect();
        }

        private static async Task<HttpResponseMessage> Send(
            HttpRequestMessage request, int ms)
        {
            // SendAsync buffers the body by default, so the deadline covers the whole response.
            using (CancellationTokenSource cts = new CancellationTokenSource(ms))
            return await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        }
        private async Task Connect()
        {
            // Any later Connect, Retry or Stop bumps the generation and makes this attempt stale.
            int gen = Interlocked.Increment(ref generation);
            status = "CONNECTING";
            try
            {
                string token = await getToken().ConfigureAwait(false);
                HttpRequestMessage create = new HttpRequestMessage(HttpMethod.Get,
                    Api + "/open/v1/sessions/auth");
                create.Headers.TryAddWithoutValidation("Authorization",
                    "Bearer " + token);
                string url;
                using (HttpResponseMessage response = await Send(create, 10000))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("SESSION_CREATE_FAILED");
                    JToken result = RelayJs.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    url = RelayJs.Str(RelayJs.Prop(RelayJs.Prop(result, "content"), "url"));
                }
                if (url == null) throw new InvalidOperationException("SESSION_URL_MISSING");
                // Bails out if this attempt was superseded during the awaits.
                if (stopped || gen != Gen) return;
                string wssUrl = SessionWire.SocketUrl(url);
                WebSocketWire native = new WebSocketWire();
                SessionWire session = new SessionWire(native,
                    (kind, data) => { OnEvent(gen, kind, data); },
                    delegate { if (gen == Gen) Retry(); });
                // Wire is assigned before Run, so no received packet or failure is dropped. The
                // check is repeated under gate, so a Stop or newer attempt either ends this one
                // here or finds its wire and closes it.
                native.Wire = session;
                lock (gate) { if (stopped || gen != Gen) return; wire = session; }
                native.Run(wssUrl);
            }
            catch { if (gen == Gen) Retry(); }
        }

        /// <summary>
        /// The returned task is discarded by the event lambda, so every error is handled inside.
        /// </summary>
        private async Task OnEvent(int gen, string kind, JToken data)
        {
            if (stopped || gen != Gen) return;
            try
            {
                // A payload that arrives as a JSON string is parsed into a token first.
                JToken payload = data != null && data.Type == JTokenType.String
                    ? RelayJs.Parse((string)data) : data;
                if (kind == "CHAT")
                {
                    // Chat is dropped until the subscription succeeds.
                    if (status == "SUBSCRIBED") onChat(payload);
                    return;
                }
                string eventType = RelayJs.Str(RelayJs.Prop(payload, "type"));
                if (eventType == "revoked")
                {
                    // Stop sets DISCONNECTED at its end, so the revoked status must be written
                    // after it.
                    Stop();
                    status = "PERMISSION_REVOKED";
                    return;
                }
                string key = RelayJs.Str(RelayJs.Prop(RelayJs.Prop(payload, "data"), "sessionKey"));
                // A connected event carrying a session key triggers the chat subscribe request.
                if (eventType == "connected" && key != null)
                {
                    HttpRequestMessage request = new HttpRequestMessage(
                        HttpMethod.Post, Api + "/open/v1/sessions/events/subscribe/chat?sessionKey=" +
                        RelayJs.FormEncode(key));
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + await getToken().ConfigureAwait(false));
                    using (HttpResponseMessage response = await Send(request, 10000))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new InvalidOperationException("SUBSCRIBE_FAILED");
                    }
                    // Rechecks after the awaits, so a stale attempt cannot mark itself subscribed.
                    if (gen != Gen || stopped) return;
                    status = "SUBSCRIBED";
                    failures = 0;
                }
            }
            catch { if (gen == Gen) Retry(); }
        }

        /// <summary>
        /// The backoff is 1000·2^min(failures,5) ms, capped at 30000, plus 0–500 ms of jitter. For
        /// example, failures 0 gives about 1000 ms, 3 gives 8000 ms, and 5 or more gives 32000,
        /// capped to 30000.
        /// </summary>
        private void Retry()
        {
            if (stopped) return;
            SessionWire oldWire;
            lock (gate)
            {
                // Bumping the generation makes the old wire's callbacks ignored.
                Interlocked.Increment(ref generation);
                oldWire = wire;
                status = "RECONNECTING";
                if (timer != null) timer.Dispose();
                int wait = (int)(Math.Min(30000, 1000 * Math.Pow(
                    2, Math.Min(failures++, 5))) + random.NextDouble() * 500);
                // The timer callback rechecks stopped because Stop may run before it fires.
                timer = new Timer(delegate { if (!stopped) Connect(); }, null,
                    wait, Timeout.Infinite);
            }
            // Closing outside gate is safe here because Close never calls onFailure, so it cannot
            // re-enter Retry.
            if (oldWire != null) oldWire.Close();
        }
        public void Stop()
        {
            // Setting stopped first makes pending callbacks and the retry timer give up.
            stopped = true;
            SessionWire oldWire;
            lock (gate)
            {
                Interlocked.Increment(ref generation);
                oldWire = wire;
                if (timer != null) timer.Dispose();
                timer = null;
            }
            if (oldWire != null) oldWire.Close();
            status = "DISCONNECTED";
        }
    }
}
