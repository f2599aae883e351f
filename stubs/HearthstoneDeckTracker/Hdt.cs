// Stand-in for Hearthstone Deck Tracker, the host program that loads RankBridge: only the members
// RankBridge uses. The game state is plain settable values, so a test sets what the game shows;
// GameEvents keeps the handlers a plug-in adds.
using System;
using System.Collections.Generic;
using HearthDb.Enums;
using Hearthstone_Deck_Tracker.Enums;
using Hearthstone_Deck_Tracker.Stats;

namespace Hearthstone_Deck_Tracker
{
    public static class Core
    {
        public static readonly GameState Game = new GameState();
    }

    public class GameState
    {
        public Region CurrentRegion { get; set; }
        public bool IsInMenu { get; set; }
        public Mode CurrentMode { get; set; }
        public GameType CurrentGameType { get; set; }
        public GameStats CurrentGameStats { get; set; }
    }
}

namespace Hearthstone_Deck_Tracker.Enums
{
    public enum Region { UNKNOWN, US, EU, ASIA }

    /// <summary>
    /// HDT's own Mode enum has many more values, so only these four names exist here.
    /// </summary>
    public enum Mode { INVALID, HUB, BACON, GAMEPLAY }
}

namespace Hearthstone_Deck_Tracker.API
{
    public class ActionList
    {
        private readonly List<Action> actions = new List<Action>();
        /// <summary>
        /// Handlers are only stored here and nothing ever runs them, while HDT calls them when a
        /// game starts or ends.
        /// </summary>
        public void Add(Action action) { actions.Add(action); }
    }

    public static class GameEvents
    {
        public static readonly ActionList OnGameStart = new ActionList();
        public static readonly ActionList OnGameEnd = new ActionList();
    }
}

namespace Hearthstone_Deck_Tracker.Plugins
{
    public interface IPlugin
    {
        string Name { get; }
        string Description { get; }
        string ButtonText { get; }
        string Author { get; }
        Version Version { get; }
        System.Windows.Controls.MenuItem MenuItem { get; }
        void OnLoad();
        void OnUnload();
        void OnButtonPress();
        void OnUpdate();
    }
}

namespace Hearthstone_Deck_Tracker.Stats
{
    public class GameStats
    {
        public Guid GameId { get; set; }
        public BattlegroundsDetails BattlegroundsDetails { get; set; }
        public int BattlegroundsRating { get; set; }
    }

    public class BattlegroundsDetails
    {
        public int FinalPlacement { get; set; }
    }
}

namespace Hearthstone_Deck_Tracker.Utility.Battlegrounds
{
    public class BattlegroundsLastGames
    {
        public static readonly BattlegroundsLastGames Instance = new BattlegroundsLastGames();
        public List<GameItem> Games { get; } = new List<GameItem>();

        public class GameItem
        {
            public string Player { get; set; }
            public bool Duos { get; set; }
            public bool FriendlyGame { get; set; }
            public DateTime EndTime { get; set; }
            public int? RatingAfter { get; set; }
        }
    }
}

namespace Hearthstone_Deck_Tracker.Utility.Logging
{
    // Plugin.cs imports this namespace and calls nothing in it.
    public static class Log { }
}
