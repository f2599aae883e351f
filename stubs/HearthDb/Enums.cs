// Stand-in for HearthDb (the card and enum library HDT ships): only the game type enum that
// Core.Game.CurrentGameType returns and RankBridge reads by name.
namespace HearthDb.Enums
{
    public enum GameType
    {
        GT_UNKNOWN,
        GT_RANKED,
        GT_BATTLEGROUNDS,
        GT_BATTLEGROUNDS_DUO,
    }
}
