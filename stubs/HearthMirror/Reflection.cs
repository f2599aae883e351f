// Stand-in for HearthMirror (HDT's reader of the running game's memory): the four reads
// RankBridge makes. Each answers the value a test sets in the matching field; null means the game
// has nothing to show.
using HearthMirror.Objects;

namespace HearthMirror
{
    public static class Reflection
    {
        public static class Client
        {
            public static AccountId AccountId;
            public static MedalInfoData MedalInfo;
            public static BaconRatingChangeData BaconRatingChange;
            public static BattlegroundRatingInfo BattlegroundRating;

            public static AccountId GetAccountId() { return AccountId; }
            public static MedalInfoData GetMedalInfo() { return MedalInfo; }
            public static BaconRatingChangeData GetBaconRatingChangeData() { return BaconRatingChange; }
            public static BattlegroundRatingInfo GetBattlegroundRatingInfo() { return BattlegroundRating; }
        }
    }
}

namespace HearthMirror.Objects
{
    public class AccountId { public ulong Hi, Lo; }
    public class MedalInfo { public int StarLevel, Stars, LegendRank; }
    public class MedalInfoData { public MedalInfo Standard, Wild; }
    public class BaconRatingChangeData { public int NewRating; }
    public class BattlegroundRatingInfo { public int Rating, DuosRating; }
}
