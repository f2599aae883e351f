/*
 * Mutable record for one relayed chat message, with channel, sender, content and ordering details;
 * it holds no logic.
 */
using System.Collections.Generic;

namespace RankBridge
{
    internal sealed class RelayChat
    {
        public string ChannelId;

        public string SenderChannelId;

        public string ChatChannelId;

        public string Nickname;

        public string Content;

        public long MessageTime;

        /// <summary>
        /// Like the other reference fields here, this stays null until assigned.
        /// </summary>
        public List<KeyValuePair<string, string>> Emojis;

        public List<string> ProfileBadgeImages;

        public int Sequence;

        public string Fingerprint;
    }
}
