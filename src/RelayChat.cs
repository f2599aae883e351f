using System;
using System.Collections.Generic;

using Double = System.Double;
using Exception = System.Exception;
using DateTime = System.DateTime;
using DateTimeOffset = System.DateTimeOffset;
using DateTimeStyles = System.Globalization.DateTimeStyles;
using CultureInfo = System.Globalization.CultureInfo;
using List = System.Collections.Generic.List<string>;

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

        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Emojis;

        public System.Collections.Generic.List<string> ProfileBadgeImages;

        public int Sequence;

        public string Fingerprint;
    }
}
