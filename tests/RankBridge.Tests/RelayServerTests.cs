/*
 * Tests RelayServer over raw TCP, writing HTTP/1.1 requests by hand so that every header is under
 * test control. Started gives each server a fresh port and starts it, and each test stops its
 * server in finally so the port is freed. The tests cover the admin API's cookie, CSRF and Origin
 * checks, settings validation, port reuse after Stop, framing errors, overlay headers, and
 * SessionWire's packet handling and socket URL building.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RankBridge;
using Xunit;

namespace RankBridge.Tests
{
    public class RelayServerTests
    {
        internal sealed class Reply
        {
            public int Status; public string Head, Body;
            /// <summary>
            /// Returns the trimmed value of the first header line whose name matches
            /// case-insensitively, or null when none matches.
            /// </summary>
            public string Header(string name) => Head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault();
            public JObject Json => JObject.Parse(Body);
        }

        // One raw HTTP/1.1 exchange, so the test controls every header the relay sees.
        internal static Reply Send(int port, string method, string path, string headers = null, string body = "")
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // A null headers argument sends only a local Host header for this port.
                // Content-Length is added only for a non-empty body and counts UTF-8 bytes, not
                // characters.
                var text = method + " " + path + " HTTP/1.1\r\n" + (headers ?? "Host: 127.0.0.1:" + port + "\r\n") +
                    (body.Length > 0 ? "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" : "") + "\r\n" + body;
                var bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                // Shutting down the send side ends the request; ReadToEnd then waits until the
                // server closes the connection.
                client.Client.Shutdown(SocketShutdown.Send);
                var all = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                int split = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // The status is the second space-separated word of the status line. The head is
                // everything before the first blank line, and the body is everything after it.
                return new Reply { Status = int.Parse(all.Split(' ')[1]), Head = all.Substring(0, split), Body = all.Substring(split + 4) };
            }
        }

        /// <summary>
        /// The run starts at a random port in 20000 to 40000. Interlocked.Increment then hands each
        /// server the next number, so servers in one run never share a port.
        /// </summary>
        static int port = new Random().Next(20000, 40000);

        static RelayServer Started()
        {
            var relay = new RelayServer(Interlocked.Increment(ref port), "https://rankbridge.example", null);
            relay.Start();
            return relay;
        }

        [Fact]
        public void AdminApiNeedsTheCookieTheCsrfTokenAndTheOrigin()
        {
            var relay = Started();
            try
            {
                int p = relay.Port;
                string host = "Host: 127.0.0.1:" + p + "\r\n", origin = "Origin: http://127.0.0.1:" + p + "\r\n";
                Assert.Equal("LOCAL_LOGIN_REQUIRED", (string)Send(p, "GET", "/api/status").Json["error"]);
                // Only the name=value part before the first semicolon is sent back, which drops
                // the cookie's attributes.
                var cookie = "Cookie: " + Send(p, "GET", "/").Header("Set-Cookie").Split(';')[0] + "\r\n";
                var status = Send(p, "GET", "/api/status", host + cookie);
                Assert.Equal(200, status.Status);
                string csrf = (string)status.Json["csrfToken"];
                Assert.Equal("LOGIN_REQUIRED", (string)status.Json["session"]);
                var settings = "{\"mode\":\"WILD\",\"region\":\"EU\",\"hideNicknames\":true}";
                // The cookie alone does not allow a POST. A missing X-CSRF-Token gives CSRF, a
                // foreign Origin with a valid token gives CROSS_ORIGIN_DENIED, and only cookie,
                // token and local Origin together pass.
                Assert.Equal("CSRF", (string)Send(p, "POST", "/api/control/settings", host + cookie + origin, settings).Json["error"]);
                var token = "X-CSRF-Token: " + csrf + "\r\n";
                Assert.Equal("CROSS_ORIGIN_DENIED", (string)Send(p, "POST", "/api/control/settings", host + cookie + token + "Origin: http://evil.example\r\n", settings).Json["error"]);
                Assert.True((bool)Send(p, "POST", "/api/control/settings", host + cookie + token + origin, settings).Json["ok"]);
                status = Send(p, "GET", "/api/status", host + cookie);
                Assert.Equal("WILD", (string)status.Json["mode"]);
                Assert.Equal("EU", (string)status.Json["region"]);
                Assert.True((bool)status.Json["hideNicknames"]);
                // Settings are validated: an unknown mode gives INVALID_SCOPE, and a non-boolean
                // hideNicknames gives INVALID_CHAT_DISPLAY.
                Assert.Equal("INVALID_SCOPE", (string)Send(p, "POST", "/api/control/settings", host + cookie + token + origin, "{\"mode\":\"ARENA\",\"region\":\"EU\"}").Json["error"]);
                Assert.Equal("INVALID_CHAT_DISPLAY", (string)Send(p, "POST", "/api/control/settings", host + cookie + token + origin, "{\"mode\":\"WILD\",\"region\":\"EU\",\"hideNicknames\":\"yes\"}").Json["error"]);
                Assert.True((bool)Send(p, "POST", "/api/control/logout", host + cookie + token + origin, "{}").Json["ok"]);
            }
            finally { relay.Stop(); }
        }

        [Fact]
        public async Task APortInUseThrowsAndStopFreesItAndStartServesAgain()
        {
            var relay = Started();
            var second = new RelayServer(relay.Port, "https://rankbridge.example", null);
            // A server on a port that is already bound throws a SocketException from Start and
            // reports Running as false.
            Assert.ThrowsAny<SocketException>(() => second.Start());
            Assert.False(second.Running);
            relay.Stop();
            var third = new RelayServer(relay.Port, "https://rankbridge.example", null);
            third.Start();
            Assert.Equal(404, Send(third.Port, "GET", "/nothing").Status);
            third.Stop();
            // Stop then Start on the same instance must serve again. The 5 second race catches a
            // restart that binds but never answers.
            third.Start();
            var again = Task.Run(() => Send(third.Port, "GET", "/nothing").Status);
            Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
            Assert.Equal(404, await again);
            third.Stop();
        }

        [Fact]
        public void FramingErrorsAreRefused()
        {
            var relay = Started();
            try
            {
                int p = relay.Port;
                // Framing refusals: a Host other than the local one gives 421, chunked transfer
                // gives 411, a 32769-byte body gives 413, and a path without a leading slash gives
                // 400. An unknown path gives 404 with a JSON NOT_FOUND body.
                Assert.Equal(421, Send(p, "GET", "/", "Host: rankbridge.example\r\n").Status);
                Assert.Equal(411, Send(p, "POST", "/api/control/logout", "Host: 127.0.0.1:" + p + "\r\nTransfer-Encoding: chunked\r\n").Status);
                Assert.Equal(413, Send(p, "POST", "/api/control/logout", null, new string('a', 32769)).Status);
                Assert.Equal(400, Send(p, "GET", "nothing").Status);
                var missing = Send(p, "GET", "/nothing");
                Assert.Equal(404, missing.Status);
                Assert.Equal("NOT_FOUND", (string)missing.Json["error"]);
            }
            finally { relay.Stop(); }
        }

        [Fact]
        public void OverlayRoutesCarryTheirTypesAndSecurityHeaders()
        {
            var relay = Started();
            try
            {
                // Each overlay asset must carry its content type plus a self-only CSP, nosniff and
                // no-store.
                foreach (var (path, type) in new[] { ("/overlay/chat", "text/html"), ("/relay.js", "text/javascript"), ("/relay.css", "text/css") })
                {
                    var r = Send(relay.Port, "GET", path);
                    Assert.Equal(200, r.Status);
                    Assert.StartsWith(type, r.Header("Content-Type"));
                    Assert.Contains("default-src 'self'", r.Header("Content-Security-Policy"));
                    Assert.Equal("nosniff", r.Header("X-Content-Type-Options"));
                    Assert.Equal("no-store", r.Header("Cache-Control"));
                }
            }
            finally { relay.Stop(); }
        }

        sealed class TestWire : IRelayWire
        {
            public readonly List<string> Sent = new List<string>();
            public bool Closed;
            public void Send(string value) { lock (Sent) Sent.Add(value); }
            public void Close() { Closed = true; }
        }

        [Fact]
        public void SessionWireFollowsTheSocketIoFraming()
        {
            // Builds a SessionWire whose event callback logs name:n. Its failure callback bumps a
            // count held in a one-element array, so the lambda can change it.
            SessionWire Wire(TestWire w, List<string> events, int[] failures) =>
                new SessionWire(w, (name, data) => events.Add(name + ":" + data["n"]), () => failures[0]++);
            var wire = new TestWire(); var got = new List<string>(); var failed = new int[1];
            var session = Wire(wire, got, failed);
            // The open packet gives a sid and a 1000 ms pingInterval. The server ping 2 is
            // answered with pong 3, and after about 1.5 s the wire has also sent its own ping 2.
            session.Packet("0{\"sid\":\"s\",\"pingInterval\":1000,\"pingTimeout\":5000}");
            session.Packet("2");
            // Event packets 42 pass SYSTEM and CHAT to the callback; DONATION is not passed on.
            session.Packet("42[\"SYSTEM\",{\"n\":1}]");
            session.Packet("42[\"CHAT\",{\"n\":2}]");
            session.Packet("42[\"DONATION\",{\"n\":3}]");
            Thread.Sleep(1500);
            Assert.Equal(new[] { "3", "2" }, wire.Sent.Take(2));
            Assert.Equal(new[] { "SYSTEM:1", "CHAT:2" }, got);
            Assert.Equal(0, failed[0]);
            // A further open packet, here without a sid, counts as one failure, closes the wire
            // and marks the session dead.
            session.Packet("0{\"pingInterval\":1000}");
            Assert.Equal(1, failed[0]);
            Assert.True(wire.Closed && session.Dead);
            // Each of these fails and closes a fresh session at once: an open packet without a
            // sid, an Engine.IO close 1, and a Socket.IO disconnect 41.
            foreach (var bad in new[] { "0{}", "1", "41" })
            {
                wire = new TestWire(); failed = new int[1];
                session = Wire(wire, got, failed);
                session.Packet(bad);
                Assert.Equal(1, failed[0]);
                Assert.True(wire.Closed);
            }
        }

        [Fact]
        public void SocketUrlKeepsTheQueryAndRefusesForeignHosts()
        {
            // Only the auth query is kept, re-encoded with plus for space and %2F for slash. The
            // host is lowercased, port 443 and the path are dropped, EIO is forced to 3 with the
            // websocket transport, and the scheme becomes wss.
            Assert.Equal("wss://ssl.nchat.naver.com/socket.io/?auth=a+b%2Fc&EIO=3&transport=websocket",
                SessionWire.SocketUrl("https://SSL.nchat.naver.com:443/x?auth=a%20b/c&EIO=4"));
            // A host that only begins with the trusted name but continues into another domain is
            // refused.
            var e = Assert.Throws<InvalidOperationException>(() => SessionWire.SocketUrl("https://nchat.naver.com.evil.example/?auth=a"));
            Assert.Equal("UNTRUSTED_SESSION_URL", e.Message);
        }
    }
}
