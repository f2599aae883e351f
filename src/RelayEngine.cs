/*
 * Buffers Chzzk chat for one channel in three stages. Receive parses and de-duplicates into
 * pending, Flush moves held chats into a numbered history, and Snapshot pages that history after a
 * cursor and attaches badges from a lookup. All three share the lock gate, and Snapshot releases
 * it before awaiting the lookup. Sequence numbers only grow, so a cursor is this engine's id plus
 * the last sequence the caller saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    // Chat buffer of one streamer login. Receive takes Chzzk CHAT payloads, Flush releases them in
    // messageTime order after a short hold, and Snapshot pages them out with rank badges for
    // /api/events. Every buffer is bounded.
    internal sealed class RelayEngine
    {
        internal static readonly string[] Modes = { "BG_SOLO", "BG_DUO", "STANDARD", "WILD" };
        internal static readonly string[] Regions = { "AP", "US", "EU" };
        /// <summary>
        /// Because seen is capped, a repeat of a chat older than the last 2000 accepted
        /// fingerprints is accepted again.
        /// </summary>
        private const int MaxPending = 500, MaxHistory = 200, MaxSeen = 2000;
        public readonly string ChannelId;
        public readonly RelayStats Stats = new RelayStats();
        /// <summary>
        /// Cursors start with this engine's own id, so a cursor from another engine resets.
        /// </summary>
        private readonly string id = RelayJs.Random();
        private readonly object gate = new object();
        /// <summary>
        /// At is the local receive time in milliseconds, used only for the hold. The sender's
        /// messageTime is what sets the order.
        /// </summary>
        private readonly List<(RelayChat Chat, long At)> pending = new List<(RelayChat Chat, long At)>();
        private readonly List<RelayChat> history = new List<RelayChat>();
        private readonly HashSet<string> seen = new HashSet<string>();
        private readonly Queue<string> seenOrder = new Queue<string>();
        /// <summary>
        /// Starting at MinValue means the first released chat is never late.
        /// </summary>
        private long newest = long.MinValue;
        /// <summary>
        /// The last sequence handed out, where 0 means none yet. A cursor can never point past it.
        /// </summary>
        private int sequence;

        public RelayEngine(string channelId) { ChannelId = channelId; }

        public void Receive(JToken chat)
        {
            // Parsing happens outside the lock because it touches no shared state.
            var c = Parse(chat);
            lock (gate)
            {
                if (c == null) { Stats.Invalid++; return; }
                if (c.ChannelId != ChannelId) { Stats.WrongChannel++; return; }
                if (seen.Contains(c.Fingerprint)) { Stats.Duplicates++; return; }
                // A chat refused for overflow is not added to seen, so a later resend of it can
                // still be accepted.
                if (pending.Count >= MaxPending) { Stats.Overflow++; return; }
                seen.Add(c.Fingerprint); seenOrder.Enqueue(c.Fingerprint);
                // Eviction is first in, first out: the 2001st fingerprint evicts the first one.
                if (seenOrder.Count > MaxSeen) { seen.Remove(seenOrder.Dequeue()); }
                pending.Add((c, RelayJs.Now()));
            }
        }

        private static RelayChat Parse(JToken v)
        {
            var profile = RelayJs.Prop(v, "profile") as JObject;
            var emojis = RelayJs.Prop(v, "emojis") as JObject;
            var badges = RelayJs.Prop(profile, "badges") as JArray;
            var time = RelayJs.Number(RelayJs.Prop(v, "messageTime"));
            var c = new RelayChat
            {
                ChannelId = RelayJs.Str(RelayJs.Prop(v, "channelId")),
                SenderChannelId = RelayJs.Str(RelayJs.Prop(v, "senderChannelId")),
                ChatChannelId = RelayJs.Str(RelayJs.Prop(v, "chatChannelId")),
                Nickname = RelayJs.Str(RelayJs.Prop(profile, "nickname")),
                Content = RelayJs.Str(RelayJs.Prop(v, "content")),
            };
            // Each listed field must be present with the right JSON type, or the whole chat is
            // rejected. An empty emojis object or badges array still passes.
            if (c.ChannelId == null || c.SenderChannelId == null || c.ChatChannelId == null || c.Nickname == null ||
                c.Content == null || emojis == null || badges == null || double.IsNaN(time)) { return null; }
            // The cast truncates a fractional time toward zero.
            c.MessageTime = (long)time;
            // Emoji entries whose value is not a string are dropped.
            c.Emojis = emojis.Properties().Where(p => RelayJs.IsString(p.Value))
                .Select(p => new KeyValuePair<string, string>(p.Name, (string)p.Value)).ToList();
            c.ProfileBadgeImages = badges.Select(b => RelayJs.Str(RelayJs.Prop(b, "imageUrl"))).Where(u => u != null).ToList();
            // The same sender, millisecond and text count as one chat even if they arrive twice.
            c.Fingerprint = c.SenderChannelId + "\n" + c.MessageTime + "\n" + c.Content;
            return c;
        }

        /// <summary>
        /// Releases chats held at least holdMs, in messageTime order. A chat older than the newest
        /// one already released is counted Late and dropped.
        /// </summary>
        public void Flush(long? now, int holdMs)
        {
            long at = now ?? RelayJs.Now();
            lock (gate)
            {
                // With holdMs 1000 and a chat received at 5000, a flush at 5999 keeps it and a
                // flush at 6000 releases it.
                var ready = pending.Where(p => at - p.At >= holdMs).ToList();
                if (ready.Count == 0) { return; }
                pending.RemoveAll(p => at - p.At >= holdMs);
                // OrderBy is stable, so chats with equal messageTimes keep their arrival order.
                // Equal to newest is not late.
                foreach (var p in ready.OrderBy(p => p.Chat.MessageTime))
                {
                    // A late chat keeps its fingerprint in seen and gets no sequence number.
                    if (p.Chat.MessageTime < newest) { Stats.Late++; continue; }
                    newest = p.Chat.MessageTime;
                    p.Chat.Sequence = ++sequence;
                    history.Add(p.Chat);
                    if (history.Count > MaxHistory) { history.RemoveAt(0); }
                }
            }
        }

        /// <summary>
        /// The events after cursor; every kept event with reset true when the cursor is empty,
        /// unknown, from another engine, or older than the kept history.
        /// </summary>
        public async Task<JObject> Snapshot(Func<List<string>, Task<List<JToken>>> lookup, string cursor)
        {
            List<RelayChat> page; bool reset; string next;
            lock (gate)
            {
                int after = -1;
                string[] parts = (cursor ?? "").Split(':');
                // With history at sequences 51 to 250, "id:50" returns 51 onward, while "id:49" or
                // "id:260" resets. With an empty history, any number up to sequence is accepted.
                if (parts.Length != 2 || parts[0] != id || !int.TryParse(parts[1], out after) || after > sequence ||
                    (history.Count > 0 && after < history[0].Sequence - 1)) { after = -1; }
                reset = after < 0;
                page = history.Where(c => c.Sequence > after).ToList();
                // The next cursor points at the current sequence even when the page is empty, so
                // the following call starts after it.
                next = id + ":" + sequence;
            }
            var senders = page.Select(c => c.SenderChannelId).Distinct().ToList();
            // The lookup runs once with distinct senders and is skipped when the page is empty.
            var badges = senders.Count == 0 ? new List<JToken>() : await lookup(senders).ConfigureAwait(false);
            var events = new JArray();
            foreach (var c in page)
            {
                // The first matching badge wins, and no match gives a null badge. DeepClone keeps
                // the removal below from altering the lookup's tokens.
                var badge = badges.FirstOrDefault(b => RelayJs.Str(RelayJs.Prop(b, "channelId")) == c.SenderChannelId)?.DeepClone() as JObject;
                // The badge names its viewer; that id stays out of the event.
                badge?.Remove("channelId");
                events.Add(new JObject
                {
                    ["profile"] = new JObject { ["nickname"] = c.Nickname, ["badges"] = new JArray(c.ProfileBadgeImages) },
                    ["content"] = c.Content,
                    ["emojis"] = new JObject(c.Emojis.Select(e => new JProperty(e.Key, e.Value))),
                    ["messageTime"] = c.MessageTime,
                    ["badge"] = badge,
                });
            }
            return new JObject { ["cursor"] = next, ["reset"] = reset, ["events"] = events };
        }
    }
}
