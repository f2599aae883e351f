/*
 * Drives HdtReader.Read against hand-set game state and checks the four diagnostic rows it
 * returns: identity, medal, lobby rating, post-game and history cases. Game resets the shared
 * statics of the reflection client, the tracker's game object and the battlegrounds history, and
 * each test then changes one field at a time. The assembly attribute below turns off parallel
 * runs, since every test class here writes those same statics.
 */
using System;
using System.Linq;
using HearthMirror;
using HearthMirror.Objects;
using Hearthstone_Deck_Tracker;
using Hearthstone_Deck_Tracker.Enums;
using Hearthstone_Deck_Tracker.Stats;
using Hearthstone_Deck_Tracker.Utility.Battlegrounds;
using RankBridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RankBridge.Tests
{
    public class HdtReaderTests
    {
        // A game in the main menu on account 2_5, region US, Diamond 5 in Standard and Legend 57 in Wild.
        internal static void Game()
        {
            Reflection.Client.AccountId = new AccountId { Hi = 2, Lo = 5 };
            Reflection.Client.MedalInfo = new MedalInfoData { Standard = new MedalInfo { StarLevel = 46, Stars = 2 }, Wild = new MedalInfo { StarLevel = 51, LegendRank = 57 } };
            Reflection.Client.BattlegroundRating = new BattlegroundRatingInfo { Rating = 8123, DuosRating = 6400 };
            Reflection.Client.BaconRatingChange = null;
            Core.Game.CurrentRegion = Region.US;
            Core.Game.IsInMenu = true;
            Core.Game.CurrentMode = Mode.HUB;
            Core.Game.CurrentGameStats = null;
            BattlegroundsLastGames.Instance.Games.Clear();
        }

        /// <summary>
        /// Reads every row for the given event and post-game mode and first asserts the fixed row
        /// order STANDARD, WILD, BG_SOLO, BG_DUO. It then returns the one row for mode, and Single
        /// throws if that mode appears twice.
        /// </summary>
        static Diagnostic Row(string mode, string eventType = "RECHECK", string postGameMode = null)
        {
            var rows = HdtReader.Read(eventType, null, null, postGameMode);
            Assert.Equal(new[] { "STANDARD", "WILD", "BG_SOLO", "BG_DUO" }, rows.Select(r => r.mode));
            return rows.Single(r => r.mode == mode);
        }

        [Fact]
        public void MissingOrChangedIdentityMarksAllFourRowsMissing()
        {
            Game();
            Assert.All(HdtReader.Read("RECHECK"), r => Assert.Equal("2_5", r.accountId));
            Assert.True(Row("STANDARD").uploadEligible);
            // Replacing the id with a newly constructed AccountId makes all four rows ineligible
            // under one shared identity reason rather than per-mode reasons.
            Reflection.Client.AccountId = new AccountId();
            var rows = HdtReader.Read("RECHECK");
            Assert.Equal(4, rows.Count);
            Assert.All(rows, r => { Assert.False(r.uploadEligible); Assert.Equal("ACCOUNT_OR_REGION_MISSING_OR_CHANGED", r.missingReason); });
            Game();
            Core.Game.CurrentRegion = Region.UNKNOWN;
            Assert.All(HdtReader.Read("RECHECK"), r => Assert.False(r.uploadEligible));
            Game();
            // A post-game read carries the account and region seen when the game started. EU
            // differs from the current US, so the read counts as a changed identity even though
            // the account id matches.
            rows = HdtReader.Read("POST_GAME", "2_5", "EU", "BG_SOLO");
            Assert.Equal(4, rows.Count);
            Assert.All(rows, r => Assert.Equal("ACCOUNT_OR_REGION_MISSING_OR_CHANGED", r.missingReason));
        }

        [Fact]
        public void MedalRowsAreEligibleOnlyWhenPlaced()
        {
            Game();
            var standard = Row("STANDARD");
            Assert.Equal("unverified", standard.status);
            Assert.Equal(46, standard.starLevel);
            Assert.Equal(57, Row("WILD").legendRank);
            Assert.True(Row("WILD").uploadEligible);
            // These three medals must all be refused with the unplaced reason: no star level, star
            // level 51 with no legend rank, and star level 10 with 4 stars.
            foreach (var unplaced in new[] { new MedalInfo { StarLevel = 0 }, new MedalInfo { StarLevel = 51 }, new MedalInfo { StarLevel = 10, Stars = 4 } })
            {
                Reflection.Client.MedalInfo.Standard = unplaced;
                var row = Row("STANDARD");
                Assert.False(row.uploadEligible);
                Assert.Equal("UNPLACED_OR_UNMAPPED_MEDAL", row.missingReason);
            }
            // With no medal info at all the reason changes, so an unreadable client is told apart
            // from an unplaced medal.
            Reflection.Client.MedalInfo = null;
            Assert.Equal("MEDAL_INFO_UNAVAILABLE", Row("WILD").missingReason);
        }

        [Fact]
        public void LobbyRatingIsReadOnlyInTheBattlegroundsMenu()
        {
            Game();
            Assert.False(Row("BG_SOLO").uploadEligible);
            // Lobby ratings count only while IsInMenu is true and the mode is BACON; the HUB mode
            // above and the in-game state below both leave the solo row ineligible.
            Core.Game.CurrentMode = Mode.BACON;
            var solo = Row("BG_SOLO");
            Assert.True(solo.uploadEligible);
            Assert.Equal(8123, solo.rating);
            Assert.Equal(6400, Row("BG_DUO").rating);
            Core.Game.IsInMenu = false;
            Assert.False(Row("BG_SOLO").uploadEligible);
        }

        [Fact]
        public void PostGameTakesTheNewRatingAndOnlyAValidPlacement()
        {
            Game();
            Core.Game.IsInMenu = false;
            // The post-game rating comes from BaconRatingChange.NewRating (6500), while
            // ratingBefore comes from the stats' BattlegroundsRating (6400).
            Reflection.Client.BaconRatingChange = new BaconRatingChangeData { NewRating = 6500 };
            var game = new GameStats { GameId = Guid.NewGuid(), BattlegroundsDetails = new BattlegroundsDetails { FinalPlacement = 3 }, BattlegroundsRating = 6400 };
            Core.Game.CurrentGameStats = game;
            var duo = Row("BG_DUO", "POST_GAME", "BG_DUO");
            Assert.True(duo.uploadEligible);
            Assert.Equal(6500, duo.rating);
            Assert.Equal(game.GameId.ToString(), duo.gameId);
            Assert.Equal(3, duo.placement);
            Assert.Equal(6400, duo.ratingBefore);
            Assert.False(Row("BG_SOLO", "POST_GAME", "BG_DUO").uploadEligible);
            // Placement 5 is dropped for a duo game but kept for solo, and 9 is dropped for solo,
            // so the valid range depends on the mode. An invalid placement also withholds the game
            // id, while the row itself stays eligible.
            game.BattlegroundsDetails.FinalPlacement = 5;
            duo = Row("BG_DUO", "POST_GAME", "BG_DUO");
            Assert.True(duo.uploadEligible);
            Assert.Null(duo.gameId);
            Assert.Null(duo.placement);
            Assert.Equal(5, Row("BG_SOLO", "POST_GAME", "BG_SOLO").placement);
            game.BattlegroundsDetails.FinalPlacement = 9;
            Assert.Null(Row("BG_SOLO", "POST_GAME", "BG_SOLO").placement);
        }

        [Fact]
        public void HistoryRowsAreNeverEligible()
        {
            Game();
            // A history entry for this account supplies a rating but never eligibility. A mode
            // with no entries at all reports NO_ACCOUNT_HISTORY instead.
            BattlegroundsLastGames.Instance.Games.Add(new BattlegroundsLastGames.GameItem { Player = "2_5", EndTime = DateTime.UtcNow, RatingAfter = 7000 });
            var solo = Row("BG_SOLO");
            Assert.Equal(7000, solo.rating);
            Assert.False(solo.uploadEligible);
            Assert.Equal("HISTORY_HAS_NO_REGION_OR_SEASON_PROOF", solo.missingReason);
            Assert.Equal("NO_ACCOUNT_HISTORY", Row("BG_DUO").missingReason);
        }
    }
}
