/*
 * Reads the player's ranked standing from the running Hearthstone client through HearthMirror and
 * HDT. It covers Standard and Wild medals and Battlegrounds solo and duo ratings, turns each read
 * into diagnostic rows, and hands those rows to DeviceClient for queued upload. Plugin decides
 * when reads happen: a snapshot on load, periodic rechecks from OnUpdate, a short burst of reads
 * in the Battlegrounds menu, and post-game reads that use the identity captured at game start.
 * HdtReader.Read checks account and region before and after reading, so rows taken across an
 * identity change are not uploaded. Plugin also starts and stops a RelayServer whose on/off state
 * persists through a marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using HearthMirror;
using HearthMirror.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Hearthstone_Deck_Tracker;
using Hearthstone_Deck_Tracker.Utility.Logging;
using Hearthstone_Deck_Tracker.API;
using Hearthstone_Deck_Tracker.Plugins;
using Hearthstone_Deck_Tracker.Stats;
using Hearthstone_Deck_Tracker.Utility.Battlegrounds;

namespace RankBridge
{
    /// <summary>
    /// One row per mode. status starts as "unknown" and becomes "unverified" once a value is read.
    /// uploadEligible decides which rows survive the post-game filter in Capture.
    /// </summary>
    public sealed class Diagnostic
    {
        /// <summary>
        /// Kept in memory for the row but left out of serialized JSON, including
        /// diagnostics-latest.json.
        /// </summary>
        [JsonIgnore] public string accountId;
        public string source = "HDT_RUNTIME";
        public string mode;
        public string status = "unknown";
        public string region;
        public string observedAt;
        public string eventType;
        public string missingReason;
        public string api;
        /// <summary>
        /// Nullable so fields that were never read serialize as null rather than zero.
        /// </summary>
        public int? starLevel, stars, legendRank, rating;
        public string gameId;
        public int? placement, ratingBefore;
        public bool uploadEligible;
    }

    public static class HdtReader
    {
        /// <summary>
        /// Accepts only the two Battlegrounds modes: duo reads DuosRating and solo reads Rating. On
        /// a null info, another mode, or a rating outside 0..100000, it returns false and leaves
        /// the row untouched. For example, BG_SOLO with Rating 6500 sets rating 6500, status
        /// "unverified" and eligible.
        /// </summary>
        internal static bool ApplyLobbyRating(Diagnostic d, BattlegroundRatingInfo info)
        {
            if (info == null || (d.mode != "BG_SOLO" && d.mode != "BG_DUO")) return false;
            var rating = d.mode == "BG_DUO" ? info.DuosRating : info.Rating;
            if (rating < 0 || rating > 100000) return false;
            d.api = "Reflection.Client.GetBattlegroundRatingInfo";
            d.rating = rating;
            d.status = "unverified";
            d.uploadEligible = true;
            return true;
        }
        /// <summary>
        /// Formats the account as "Hi_Lo", for example Hi 1 and Lo 42 give "1_42". Returns null
        /// when there is no id or both parts are zero.
        /// </summary>
        public static string AccountId()
        {
            var a = HearthMirror.Reflection.Client.GetAccountId();
            return a != null && (a.Hi != 0 || a.Lo != 0) ? a.Hi + "_" + a.Lo : null;
        }
        /// <summary>
        /// ASIA maps to "AP". Any other region gives null, which makes Read treat the identity as
        /// not ready.
        /// </summary>
        public static string Region()
        {
            switch (Hearthstone_Deck_Tracker.Core.Game.CurrentRegion)
            {
                case Hearthstone_Deck_Tracker.Enums.Region.US: return "US";
                case Hearthstone_Deck_Tracker.Enums.Region.EU: return "EU";
                case Hearthstone_Deck_Tracker.Enums.Region.ASIA: return "AP";
                default: return null;
            }
        }
        /// <summary>
        /// Always returns four rows in the fixed order STANDARD, WILD, BG_SOLO, BG_DUO, including
        /// when identity is missing or a read fails. Each row carries its own reason.
        /// </summary>
        public static List<Diagnostic> Read(string eventType, string expectedAccount = null, string expectedRegion = null, string postGameMode = null)
        {
            var rows = new List<Diagnostic>();
            string account = null, region = null, failure = null;
            // An exception here is kept as the missing reason for every row instead of escaping.
            try { account = AccountId(); region = Region(); } catch (Exception e) { failure = "ACCOUNT_REGION_API_ERROR:" + e.GetType().Name; }
            // When an expected account or region is given (GameEnd passes its game-start
            // identity), a mismatch blocks all reads just like a missing value.
            bool identityReady = account != null && region != null && (expectedAccount == null || account == expectedAccount) && (expectedRegion == null || region == expectedRegion);
            BattlegroundRatingInfo lobbyRating = null;
            // The lobby rating is fetched once, only outside post-game while in the Battlegrounds
            // menu, and is shared by both Battlegrounds rows.
            if (identityReady && eventType != "POST_GAME" && Hearthstone_Deck_Tracker.Core.Game.IsInMenu && Hearthstone_Deck_Tracker.Core.Game.CurrentMode.ToString() == "BACON")
            {
                // Pre-game fallback for live-only players. BG_DUO only ever receives DuosRating.
                try { lobbyRating = HearthMirror.Reflection.Client.GetBattlegroundRatingInfo(); }
                catch { /* stale or unavailable bridge must not hide Medal diagnostics */ }
            }
            foreach (var mode in new[] { "STANDARD", "WILD", "BG_SOLO", "BG_DUO" })
            {
                var d = new Diagnostic { mode = mode, accountId = account, region = region, observedAt = DateTime.UtcNow.ToString("o"), eventType = eventType };
                rows.Add(d);
                // The row stays in the list with only its reason set; continue skips the API
                // reads.
                if (!identityReady) { d.missingReason = failure ?? "ACCOUNT_OR_REGION_MISSING_OR_CHANGED"; continue; }
                try
                {
                    if (mode == "STANDARD" || mode == "WILD")
                    {
                        d.api = "Reflection.Client.GetMedalInfo";
                        var m = HearthMirror.Reflection.Client.GetMedalInfo();
                        if (m == null) { d.missingReason = "MEDAL_INFO_UNAVAILABLE"; continue; }
                        var medal = mode == "STANDARD" ? m.Standard : m.Wild;
                        if (medal == null) { d.missingReason = "MODE_MEDAL_UNAVAILABLE"; continue; }
                        d.starLevel = medal.StarLevel; d.stars = medal.Stars; d.legendRank = medal.LegendRank;
                        // Eligible when legend rank is positive, or the star level is 1..50 with
                        // 0..3 stars. For example, StarLevel 0, Stars 0, LegendRank 0 is not
                        // eligible and gets UNPLACED_OR_UNMAPPED_MEDAL.
                        d.uploadEligible = medal.LegendRank > 0 || (medal.StarLevel >= 1 && medal.StarLevel <= 50 && medal.Stars >= 0 && medal.Stars <= 3);
                        d.status = d.uploadEligible ? "unverified" : "unknown";
                        if (!d.uploadEligible) d.missingReason = "UNPLACED_OR_UNMAPPED_MEDAL";
                    }
                    else
                    {
                        d.api = "Reflection.Client.GetBaconRatingChangeData";
                        // Post-game rating-change data is used only for the mode that was just
                        // played. During a post-game read, the other Battlegrounds row falls
                        // through to the history fallback.
                        if (eventType == "POST_GAME" && postGameMode == mode)
                        {
                            var bg = HearthMirror.Reflection.Client.GetBaconRatingChangeData();
                            if (bg != null && bg.NewRating >= 0 && bg.NewRating <= 100000)
                            {
                                d.rating = bg.NewRating;
                                d.status = "unverified";
                                d.uploadEligible = true;
                                var game = Hearthstone_Deck_Tracker.Core.Game.CurrentGameStats;
                                var finalPlacement = game?.BattlegroundsDetails?.FinalPlacement;
                                // Placement and game id are attached only with a non-empty game id
                                // and a placement within the lobby size: 1..4 for duo, 1..8 for
                                // solo. A duo placement of 5 keeps the eligible rating but drops
                                // gameId and placement.
                                if (game != null && game.GameId != Guid.Empty && finalPlacement >= 1 && finalPlacement <= (mode == "BG_DUO" ? 4 : 8))
                                {
                                    d.gameId = game.GameId.ToString();
                                    d.placement = finalPlacement;
                                    // ratingBefore comes from HDT's own game stats and is kept
                                    // only within 1..100000.
                                    if (game.BattlegroundsRating > 0 && game.BattlegroundsRating <= 100000) d.ratingBefore = game.BattlegroundsRating;
                                }
                            }
                        }
                        else if (eventType != "POST_GAME")
                        {
                            ApplyLobbyRating(d, lobbyRating);
                        }

                        // Takes the most recent non-friendly game for this account and mode. It
                        // may fill rating, but the row is always forced ineligible, and the reason
                        // tells apart no history, no RatingAfter, and history lacking region or
                        // season proof.
                        if (!d.uploadEligible)
                        {
                            // Last-game history is useful for diagnostics, but its absent season proof must not become current by accident.
                            d.api = "BattlegroundsLastGames.Games (diagnostic fallback only)";
                            var local = BattlegroundsLastGames.Instance.Games
                                .Where(g => g.Player == account && g.Duos == (mode == "BG_DUO") && !g.FriendlyGame)
                                .OrderByDescending(g => g.EndTime).FirstOrDefault();
                            d.rating = local?.RatingAfter;
                            d.missingReason = local == null ? "NO_ACCOUNT_HISTORY" : !local.RatingAfter.HasValue ? "RATING_AFTER_MISSING" : "HISTORY_HAS_NO_REGION_OR_SEASON_PROOF";
                            d.status = d.rating.HasValue ? "unverified" : "unknown";
                            d.uploadEligible = false;
                        }
                    }
                }
                catch (Exception e) { d.missingReason = "HDT_API_ERROR:" + e.GetType().Name; d.uploadEligible = false; }
            }
            // A second identity read after all API calls. A different account or region, or an
            // exception, marks all four rows ineligible, so values read partly from another
            // account are not uploaded.
            if (identityReady)
            {
                bool changed;
                try { changed = AccountId() != account || Region() != region; }
                catch { changed = true; }
                if (changed) foreach (var row in rows) { row.uploadEligible = false; row.status = "unknown"; row.missingReason = "ACCOUNT_CHANGED_DURING_READ"; }
            }
            return rows;
        }
    }

    /// <summary>
    /// HDT plugin entry point that owns the read schedule, the game start/end hooks and the relay
    /// lifecycle.
    /// </summary>
    public sealed class Plugin : IPlugin
    {
        /// <summary>
        /// Every file the plugin writes lives here. OnLoad creates the directory before the first
        /// Capture writes into it.
        /// </summary>
        internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RankBridge");
        MenuItem menuItem;
        RelayServer relay;
        bool enabled;
        /// <summary>
        /// busy keeps background Captures from overlapping. gameEndBusy keeps a second GameEnd from
        /// starting while one is still retrying.
        /// </summary>
        bool busy;
        bool gameEndBusy;
        /// <summary>
        /// Identity taken at game start and compared again during the post-game retries.
        /// </summary>
        string gameAccount;
        string gameRegion;
        string lastMode;
        /// <summary>
        /// Earliest time OnUpdate may read. DateTime.MaxValue pauses reads until the mode changes
        /// again.
        /// </summary>
        DateTime nextRead;
        DateTime nextUpload;
        /// <summary>
        /// Remaining lobby reads for the current Battlegrounds menu visit.
        /// </summary>
        int lobbyAttempts;
        public string Name => "RankBridge";
        public string Description => "치지직 로그인 한 번으로 HDT 등급을 연결합니다. API 키 설정은 필요 없습니다.";
        public string ButtonText => "RankBridge 설정";
        public string Author => "RankBridge";
        public Version Version => new Version(0, 2, 4);
        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        public MenuItem MenuItem { get { if (menuItem == null) { menuItem = new MenuItem { Header = "RankBridge" }; var t = new MenuItem { Header = "RankBridge 설정" }; t.Click += (sender, args) => OnButtonPress(); menuItem.Items.Add(t); } return menuItem; } }
        internal RelayServer Relay { get { return relay; } }
        /// <summary>
        /// A present marker file means the relay is auto-started on the next load.
        /// </summary>
        internal static string RelayOnFile { get { return Path.Combine(DataDir, "relay-on"); } }
        internal static string RelayLoginFile { get { return Path.Combine(DataDir, "relay-login.dpapi"); } }
        /// <summary>
        /// Holds the saved mode, region and hideNicknames values that StartRelay applies before
        /// starting.
        /// </summary>
        internal static string RelayScopeFile { get { return Path.Combine(DataDir, "relay-scope.json"); } }
        /// <summary>
        /// Throws when disabled and does nothing when a relay already runs. The field is assigned
        /// only after Start returns, so a throwing Start leaves relay null and AutoStartRelay can
        /// retry.
        /// </summary>
        internal void StartRelay()
        {
            if (!enabled) throw new InvalidOperationException("PLUGIN_DISABLED");
            if (relay != null) return;
            var next = new RelayServer(8790, "https://rankbridge.example", RelayLoginFile);
            try
            {
                if (File.Exists(RelayScopeFile))
                {
                    var saved = JObject.Parse(File.ReadAllText(RelayScopeFile));
                    var hide = saved["hideNicknames"];
                    // hideNicknames is true only when stored as a JSON boolean true. A missing
                    // value or any other type counts as false.
                    next.Configure((string)saved["mode"], (string)saved["region"], hide != null && hide.Type == JTokenType.Boolean && (bool)hide);
                }
            }
            catch { /* Corrupt preference must not keep broadcast sharing offline. */ }
            next.Start();
            relay = next;
            try { File.WriteAllText(RelayOnFile, "1"); }
            catch { /* Runtime start still works; pairing can recover after HDT restarts. */ }
            next.ResumeWithRetry();
        }
        /// <summary>
        /// Clears the field before stopping. Only a user action deletes the marker, so an unload
        /// keeps auto-start for the next load.
        /// </summary>
        internal void StopRelay(bool userAction = false)
        {
            var current = relay;
            relay = null;
            if (current != null) current.Stop();
            if (userAction) { try { File.Delete(RelayOnFile); } catch { /* no persisted state */ } }
        }
        /// <summary>
        /// Makes up to 12 attempts 10 seconds apart on socket errors such as port 8790 being taken,
        /// about two minutes in all. Any other exception ends the retries, as does disabling or a
        /// relay already being set.
        /// </summary>
        async Task AutoStartRelay()
        {
            for (int i = 0; i < 12 && enabled && relay == null; i++)
                try { StartRelay(); break; }
                catch (System.Net.Sockets.SocketException) { await Task.Delay(10000); }
                catch { /* invalid persisted state must be recovered from Settings, not hidden */ break; }
        }
        /// <summary>
        /// After the device connects, a RECHECK capture queues the current rows.
        /// </summary>
        internal async Task Connect()
        {
            await DeviceClient.Connect();
            await Capture("RECHECK");
        }
        /// <summary>
        /// Order matters: the directory must exist before Capture writes its diagnostics. The next
        /// periodic read is then set two minutes out.
        /// </summary>
        public void OnLoad()
        {
            Directory.CreateDirectory(DataDir);
            enabled = true;
            DeviceClient.Enable();
            GameEvents.OnGameStart.Add(GameStart);
            GameEvents.OnGameEnd.Add(GameEnd);
            Capture("INITIAL_SNAPSHOT");
            nextRead = DateTime.UtcNow.AddMinutes(2);
            if (File.Exists(RelayOnFile)) AutoStartRelay();
        }
        /// <summary>
        /// enabled is cleared first so that retry loops and event handlers stop at their next
        /// check.
        /// </summary>
        public void OnUnload() { enabled = false; StopRelay(); DeviceClient.Disable(); }
        /// <summary>
        /// Drains uploads every 15 seconds. On entering BACON it schedules six lobby reads, the
        /// first after 1 second and the rest 5 seconds apart; other modes recheck every 120
        /// seconds.
        /// </summary>
        public void OnUpdate()
        {
            if (!enabled) return;
            if (DateTime.UtcNow >= nextUpload) { nextUpload = DateTime.UtcNow.AddSeconds(15); DrainUploads(); }
            string mode = Hearthstone_Deck_Tracker.Core.Game.CurrentMode.ToString();
            if (mode != lastMode) { lastMode = mode; lobbyAttempts = mode == "BACON" ? 6 : 0; nextRead = DateTime.UtcNow.AddSeconds(mode == "BACON" ? 1 : 120); }
            if (!enabled || busy || DateTime.UtcNow < nextRead) return;
            if (mode != "BACON") { nextRead = DateTime.UtcNow.AddSeconds(120); Capture("RECHECK"); return; }
            // A successful LobbyCapture sets attempts to zero, so the next due tick parks nextRead
            // at MaxValue.
            if (lobbyAttempts > 0) { lobbyAttempts--; nextRead = DateTime.UtcNow.AddSeconds(5); LobbyCapture(); }
            else nextRead = DateTime.MaxValue;
        }
        /// <summary>
        /// In Read, the mode argument matters only for POST_GAME, so here it only reaches
        /// QueueIfPaired.
        /// </summary>
        async Task LobbyCapture() { if (await Capture("RECHECK", null, null, "BG_SOLO")) lobbyAttempts = 0; }
        /// <summary>
        /// Cancellation is ignored. Any other failure records only the exception type name in
        /// last-error.txt.
        /// </summary>
        static async Task DrainUploads()
        {
            try { await DeviceClient.DrainPending(); }
            catch (OperationCanceledException) { }
            catch (Exception e) { File.WriteAllText(Path.Combine(DataDir, "last-error.txt"), e.GetType().Name); }
        }
        /// <summary>
        /// Identity is reset first, so a failed read leaves it null and GameEnd skips the post-game
        /// capture.
        /// </summary>
        void GameStart()
        {
            if (!enabled) return;
            gameAccount = null;
            gameRegion = null;
            try { gameAccount = HdtReader.AccountId(); gameRegion = HdtReader.Region(); }
            catch (Exception e) { File.WriteAllText(Path.Combine(DataDir, "last-error.txt"), e.GetType().Name); }
        }

        /// <summary>
        /// Non-Battlegrounds games give a null mode, which makes Capture keep only eligible
        /// Standard and Wild rows. Up to five tries run 500 ms apart and stop early when the game
        /// stats object changes, the client returns to the menu, or the identity differs.
        /// </summary>
        async void GameEnd()
        {
            if (!enabled || gameEndBusy) return;
            gameEndBusy = true;
            string mode = null, account = null, region = null;
            GameStats game = null;
            try
            {
                var gameType = Hearthstone_Deck_Tracker.Core.Game.CurrentGameType.ToString();
                mode = gameType == "GT_BATTLEGROUNDS_DUO"
                    ? "BG_DUO"
                    : gameType == "GT_BATTLEGROUNDS"
                        ? "BG_SOLO"
                        : null;
                account = gameAccount;
                region = gameRegion;
                game = Hearthstone_Deck_Tracker.Core.Game.CurrentGameStats;
                // Returning here still runs the finally block, which clears gameEndBusy.
                if (account == null || region == null) return;
                for (int i = 0; i < 5 && enabled; i++)
                {
                    await Task.Delay(500);
                    if (!enabled || game != Hearthstone_Deck_Tracker.Core.Game.CurrentGameStats || Hearthstone_Deck_Tracker.Core.Game.IsInMenu || account != HdtReader.AccountId() || region != HdtReader.Region()) break;
                    if (await Capture("POST_GAME", account, region, mode)) break;
                }
            }
            catch (Exception e) { File.WriteAllText(Path.Combine(DataDir, "last-error.txt"), e.GetType().Name); }
            finally { gameEndBusy = false; }
        }

        /// <summary>
        /// POST_GAME skips the busy guard so it can run alongside a background read. All four rows
        /// are written to diagnostics-latest.json before any filtering, and the method returns what
        /// QueueIfPaired reports, or false on any exception.
        /// </summary>
        async Task<bool> Capture(string kind, string expectedAccount = null, string expectedRegion = null, string postGameMode = null)
        {
            bool background = kind != "POST_GAME";
            if (!enabled || (background && busy)) return false;
            if (background) busy = true;
            try
            {
                var rows = HdtReader.Read(kind, expectedAccount, expectedRegion, postGameMode);
                File.WriteAllText(Path.Combine(DataDir, "diagnostics-latest.json"), JsonConvert.SerializeObject(rows, Formatting.Indented));
                if (kind == "POST_GAME")
                {
                    // Post-game keeps only eligible rows of the played Battlegrounds mode, or of
                    // Standard and Wild when no Battlegrounds mode was played.
                    rows = rows.Where(d => d.uploadEligible && (postGameMode != null ? d.mode == postGameMode : d.mode == "STANDARD" || d.mode == "WILD")).ToList();
                    if (rows.Count == 0) return false;
                }
                bool queued = await DeviceClient.QueueIfPaired(rows, postGameMode);
                DrainUploads();
                return queued;
            }
            catch (Exception e) { File.WriteAllText(Path.Combine(DataDir, "last-error.txt"), e.GetType().Name); return false; }
            finally { if (background) busy = false; }
        }
        /// <summary>
        /// Opens settings only while the plugin is enabled and otherwise shows a notice.
        /// </summary>
        public void OnButtonPress()
        {
            if (!enabled) { MessageBox.Show("HDT 플러그인 목록에서 RankBridge를 먼저 켜세요.", "RankBridge"); return; }
            SettingsWindow.Show(this);
        }
    }
}
