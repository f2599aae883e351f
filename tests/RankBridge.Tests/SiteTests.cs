/*
 * Runs end-to-end jobs against the site's test endpoints, with the test acting as both browser and
 * plugin. Login and Pair create accounts under run-unique names, drive the sign-in or pairing
 * pages through Browse, and then wait on the relay or claim the code. Upload and Events push a
 * rank and a chat and then poll the relay's event feed. Most jobs share the one relay on port 8790
 * together with the static DeviceClient and game state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Hearthstone_Deck_Tracker;
using Hearthstone_Deck_Tracker.Enums;
using Newtonsoft.Json.Linq;
using RankBridge;
using Xunit;

namespace RankBridge.Tests
{
    // Jobs that run through the stand-in server of stubs/Site (started by stubs/setup). The test
    // plays the browser with a cookie-keeping HttpClient that follows redirects.
    public class SiteTests
    {
        /// <summary>
        /// Shared client for calls that need no cookies: the site's test endpoints and the relay's
        /// event feed.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        // The stand-in keeps its users between runs, so each run signs in under names of its own.
        static readonly string Run = "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// A temp-file path unique to this run, so the resume and logout jobs work on a login file
        /// of their own.
        /// </summary>
        static readonly string LoginFile = Path.Combine(Path.GetTempPath(), "rankbridge-test-login-" + Guid.NewGuid().ToString("N"));
        // Port 8790 is where the site's sign-in sends the browser back, so one relay holds it for the whole run.
        // A run right after another waits out the port's TIME_WAIT, as AutoStartRelay would.
        static readonly Lazy<RelayServer> Shared = new Lazy<RelayServer>(() =>
        {
            var r = new RelayServer(8790, "https://rankbridge.example", LoginFile);
            // Start is retried once a second while it throws SocketException. After 90 caught
            // failures the exception filter stops matching, so the 91st failure propagates.
            for (int i = 0; ; i++)
                try { r.Start(); return r; }
                catch (System.Net.Sockets.SocketException) when (i < 90) { System.Threading.Thread.Sleep(1000); }
        });

        /// <summary>
        /// Posts the body as JSON to a path on the site and parses the answer as a JSON object.
        /// </summary>
        static async Task<JObject> StandIn(string path, JObject body)
        {
            var answer = await Http.PostAsync("https://rankbridge.example" + path, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            return JObject.Parse(await answer.Content.ReadAsStringAsync());
        }

        // Follows redirects itself: Mono's handler does not follow one from https to http.
        static async Task<Uri> Browse(string url)
        {
            // A new cookie container per call means each Browse starts without any earlier site
            // session.
            var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
            var at = new Uri(url);
            // Follows at most ten hops, resolving each 3xx Location against the current URL so
            // that relative redirects work. The first non-3xx answer must be 200, and the URL
            // reached is returned.
            for (int i = 0; i < 10; i++)
            {
                var answer = await browser.GetAsync(at);
                if ((int)answer.StatusCode / 100 != 3) { Assert.Equal(HttpStatusCode.OK, answer.StatusCode); break; }
                at = new Uri(at, answer.Headers.Location);
            }
            return at;
        }

        static async Task Until(Func<bool> done)
        {
            // Polls every 100 ms for about ten seconds, then asserts the condition one last time.
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }

        // Streamer login as SettingsWindow starts it: the browser follows LoginUrl through the site.
        static async Task<string> Login(RelayServer relay, string streamer)
        {
            var channel = (string)(await StandIn("/stand-in/login", new JObject { ["channelName"] = streamer + Run }))["channelId"];
            // Sign-in must end on the relay's auth/done page. The relay subscribes to the
            // streamer's chat afterwards, which is why the next line waits.
            Assert.Equal("http://127.0.0.1:8790/auth/done", (await Browse(relay.LoginUrl())).ToString());
            await Until(() => relay.Status().Session == "SUBSCRIBED");
            return channel;
        }

        static string lastPairing;

        // Link account as the settings window's button runs it, the browser's part done here.
        static async Task<string> Pair(string viewer)
        {
            var channel = (string)(await StandIn("/stand-in/login", new JObject { ["channelName"] = viewer + Run }))["channelId"];
            // Game sets account 2_5 in region US, which Claim sends along with the pairing code
            // the browser registered.
            HdtReaderTests.Game();
            var pairing = RelayJs.Random();
            await Browse("https://rankbridge.example/auth/device/start?pairing=" + pairing);
            await DeviceClient.Claim(pairing, HdtReader.AccountId(), HdtReader.Region());
            // Kept so a later job can try to claim the same code again.
            lastPairing = pairing;
            return channel;
        }

        // What Plugin.Capture does with a lobby read: queue it, then drain the queue.
        static async Task<bool> Upload()
        {
            // BACON mode plus the menu flag from Game makes the solo lobby row eligible, so there
            // is something to queue.
            Core.Game.CurrentMode = Mode.BACON;
            bool queued = await DeviceClient.QueueIfPaired(HdtReader.Read("RECHECK"), "BG_SOLO");
            await DeviceClient.DrainPending();
            return queued;
        }

        static async Task<JArray> Events(string streamer, string viewer, string content)
        {
            // The site must report delivery to exactly one listener. The feed is then polled every
            // 200 ms, up to 50 times, and the whole list is returned, which may be null or lack
            // the content if it never arrives.
            Assert.Equal(1, (int)(await StandIn("/stand-in/chat", new JObject { ["channelId"] = streamer, ["senderChannelId"] = viewer, ["content"] = content }))["delivered"]);
            JArray events = null;
            for (int i = 0; i < 50 && !(events?.Any(e => (string)e["content"] == content) ?? false); i++)
            {
                await Task.Delay(200);
                events = (JArray)JObject.Parse(await Http.GetStringAsync("http://127.0.0.1:8790/api/events"))["events"];
            }
            return events;
        }

        [Fact]
        public async Task StreamerLoginResumesAndLogsOut()
        {
            var channel = await Login(Shared.Value, "streamer-login");
            Assert.Equal(channel, Shared.Value.Status().ChannelId);
            // A second relay using the same login file resumes the saved login without a browser,
            // and its Logout deletes that file.
            var second = new RelayServer(new Random().Next(40000, 50000), "https://rankbridge.example", LoginFile);
            second.Start();
            try
            {
                await second.ResumeWithRetry();
                await Until(() => second.Status().Session == "SUBSCRIBED");
                Assert.Equal(channel, second.Status().ChannelId);
                second.Logout();
                Assert.Equal("LOGIN_REQUIRED", second.Status().Session);
                Assert.False(File.Exists(LoginFile));
            }
            finally { second.Stop(); }
        }

        [Fact]
        public async Task ChatIsRelayedWithTheViewersBadge()
        {
            var relay = Shared.Value;
            var streamer = await Login(relay, "streamer-chat");
            var viewer = await Pair("viewer-chat");
            Assert.True(await Upload());
            // With GRADE_ONLY the badge reads BG 8K+ for the uploaded 8123 rating, while EXACT in
            // a later job reads BG 8123.
            await DeviceClient.Settings("privacy", new JObject { ["visibility"] = "GRADE_ONLY" });
            relay.Configure("BG_SOLO", "US", false);
            await Events(streamer, viewer, "first");
            var events = await Events(streamer, viewer, "second");
            Assert.Equal(new[] { "first", "second" }, events.Select(e => (string)e["content"]));
            Assert.Equal("BG 8K+", (string)events.Last()["badge"]["label"]);
            Assert.Equal("viewer-chat" + Run, (string)events.Last()["profile"]["nickname"]);
            await DeviceClient.Settings("privacy", new JObject { ["visibility"] = "PRIVATE" });
            // PRIVATE removes the badge and hiding nicknames blanks them, for every event the feed
            // returns.
            relay.Configure("BG_SOLO", "US", true);
            events = await Events(streamer, viewer, "third");
            Assert.All(events, e => { Assert.Equal(JTokenType.Null, e["badge"].Type); Assert.Equal("", (string)e["profile"]["nickname"]); });
        }

        [Fact]
        public async Task LinkAccountPairsThisPc()
        {
            await Pair("viewer-link");
            Assert.True(DeviceClient.Paired);
            var account = await DeviceClient.Settings("account", new JObject());
            Assert.Equal("US", (string)account["region"]);
            var device = account["devices"].Single();
            Assert.True((bool)device["current"]);
            Assert.Equal((string)account["deviceId"], (string)device["id"]);
            // A pairing code can be claimed only once; reusing it gives PAIR_UNKNOWN.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceClient.Claim(lastPairing, "2_5", "US"));
            Assert.Equal("PAIR_UNKNOWN", e.Message);
        }

        [Fact]
        public async Task UploadReachesTheSite()
        {
            await Pair("viewer-upload");
            // Outside the lobby only medal rows queue, so a lobby capture keeps trying.
            Assert.False(await DeviceClient.QueueIfPaired(HdtReader.Read("RECHECK"), "BG_SOLO"));
            Assert.True(await Upload());
            // A successful drain leaves UploadStatus null, and the server then reports lastSeenAt
            // as an integer.
            Assert.Null(DeviceClient.UploadStatus);
            var account = await DeviceClient.Settings("account", new JObject());
            Assert.Equal(JTokenType.Integer, account["devices"].Single()["lastSeenAt"].Type);
            // Switching the game to account 3_5 after pairing as 2_5 stops queuing and sets
            // ACCOUNT_SWITCH_REQUIRES_PAIRING.
            HearthMirror.Reflection.Client.AccountId = new HearthMirror.Objects.AccountId { Hi = 3, Lo = 5 };
            Assert.False(await DeviceClient.QueueIfPaired(HdtReader.Read("RECHECK"), null));
            Assert.Equal("ACCOUNT_SWITCH_REQUIRES_PAIRING", DeviceClient.UploadStatus);
        }

        [Fact]
        public async Task ExactNeedsConsentAndShowsTheNumber()
        {
            var streamer = await Login(Shared.Value, "streamer-exact");
            var viewer = await Pair("viewer-exact");
            await Upload();
            // EXACT is refused unless relayLookupConsent is sent with it as true.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceClient.Settings("privacy", new JObject { ["visibility"] = "EXACT" }));
            Assert.Equal("RELAY_LOOKUP_CONSENT_REQUIRED", e.Message);
            await DeviceClient.Settings("privacy", new JObject { ["visibility"] = "EXACT", ["relayLookupConsent"] = true });
            Assert.Equal("EXACT", (string)(await DeviceClient.Settings("account", new JObject()))["privacy"]["visibility"]);
            Shared.Value.Configure("BG_SOLO", "US", false);
            Assert.Equal("BG 8123", (string)(await Events(streamer, viewer, "exact")).Last()["badge"]["label"]);
        }

        [Fact]
        public async Task RevokeStopsUploadsAndDeleteForgetsTheDevice()
        {
            await Pair("viewer-revoke");
            var id = (string)(await DeviceClient.Settings("account", new JObject()))["deviceId"];
            // Revoking the current device makes the next drain report DEVICE_REVOKED.
            await DeviceClient.Settings("revoke", new JObject { ["deviceId"] = id });
            await Upload();
            Assert.Equal("DEVICE_REVOKED", DeviceClient.UploadStatus);
            await Pair("viewer-revoke");
            // Deletion needs the exact confirm phrase; Forget then clears the local pairing and
            // UploadStatus.
            await DeviceClient.Settings("delete-account", new JObject { ["confirm"] = "DELETE_MY_RANKBRIDGE_ACCOUNT" });
            await DeviceClient.Forget();
            Assert.False(DeviceClient.Paired);
            Assert.Null(DeviceClient.UploadStatus);
        }
    }
}
