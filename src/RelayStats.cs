/*
 * Plain integer counters, each starting at zero; callers do all updating.
 */
namespace RankBridge
{
    internal sealed class RelayStats
    {
        public int Duplicates;

        public int Late;

        public int WrongChannel;

        public int Invalid;

        public int Overflow;
    }
}
