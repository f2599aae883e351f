/*
 * Exercises RelayEngine's buffer: Receive takes chats in, Flush releases them into the ordered
 * log, and Snapshot pages the log out with sender badges filled in through a lookup callback. The
 * tests check sorting, the counters for dropped input, cursor paging, and that sender ids never
 * reach the output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RankBridge;
using Xunit;

namespace RankBridge.Tests
{
    public class RelayEngineTests
    {
        const string Channel = "0123456789abcdef0123456789abcdef";

        static JObject Chat(string sender, long time, string content, string channel = Channel) => new JObject
        {
            ["channelId"] = channel, ["senderChannelId"] = sender, ["chatChannelId"] = "chat-1",
            ["profile"] = new JObject { ["nickname"] = "nick-" + sender, ["badges"] = new JArray(new JObject { ["imageUrl"] = "https://a.pstatic.net/b.png" }), ["verifiedMark"] = false },
            ["userRoleCode"] = "common_user", ["content"] = content, ["emojis"] = new JObject(), ["messageTime"] = time,
        };

        // Answers from a small table, one call per page.
        static readonly List<List<string>> calls = new List<List<string>>();
        /// <summary>
        /// Badge lookup for the tests: it records each id list it is asked for and answers only
        /// viewer-a, leaving unknown ids out of the result.
        /// </summary>
        static Task<List<JToken>> Lookup(List<string> ids)
        {
            calls.Add(ids);
            var table = new Dictionary<string, string> { ["viewer-a"] = "BG 8K+" };
            return Task.FromResult(ids.Where(table.ContainsKey).Select(id => (JToken)new JObject { ["channelId"] = id, ["mode"] = "BG_SOLO", ["label"] = table[id] }).ToList());
        }

        [Fact]
        public async Task FlushOrdersChatsAndCountsWhatItDrops()
        {
            var engine = new RelayEngine(Channel);
            engine.Receive(Chat("viewer-a", 2000, "second"));
            engine.Receive(Chat("viewer-b", 1000, "first"));
            // An exact repeat of the previous chat counts as a duplicate, and a chat for another
            // channel id counts as wrong channel.
            engine.Receive(Chat("viewer-b", 1000, "first"));
            engine.Receive(Chat("viewer-b", 1500, "elsewhere", "ffffffffffffffffffffffffffffffff"));
            engine.Receive(new JValue("not an object"));
            var broken = Chat("viewer-b", 1500, "no time"); broken["messageTime"] = "soon";
            engine.Receive(broken);
            // Flush with null releases nothing. With a time past now it releases the buffered
            // chats sorted by messageTime, so first (1000) comes before second (2000) even though
            // it arrived later.
            engine.Flush(null, 250);
            Assert.Empty((JArray)(await engine.Snapshot(Lookup, ""))["events"]);
            engine.Flush(RankBridge.RelayJs.Now() + 250, 250);
            var events = (JArray)(await engine.Snapshot(Lookup, ""))["events"];
            Assert.Equal(new[] { "first", "second" }, events.Select(e => (string)e["content"]));
            // A chat stamped 1800 arrives after 2000 has already been released, so it is counted
            // late instead of being inserted out of order.
            engine.Receive(Chat("viewer-a", 1800, "late"));
            engine.Flush(RankBridge.RelayJs.Now() + 250, 250);
            Assert.Equal(1, engine.Stats.Duplicates);
            Assert.Equal(1, engine.Stats.WrongChannel);
            Assert.Equal(2, engine.Stats.Invalid);
            Assert.Equal(1, engine.Stats.Late);
            // Six hundred distinct chats are more than the buffer accepts, so some are dropped and
            // counted as overflow.
            for (int i = 0; i < 600; i++) engine.Receive(Chat("viewer-c", 3000 + i, "flood"));
            Assert.True(engine.Stats.Overflow > 0);
        }

        [Fact]
        public async Task CursorContinuesAndBadgesJoinTheirSenders()
        {
            var engine = new RelayEngine(Channel);
            engine.Receive(Chat("viewer-a", 1000, "one"));
            engine.Receive(Chat("viewer-b", 1001, "two"));
            engine.Flush(RankBridge.RelayJs.Now() + 250, 250);
            calls.Clear();
            var page = await engine.Snapshot(Lookup, "");
            Assert.True((bool)page["reset"]);
            // Both senders are looked up in a single call, in the order they first appear.
            Assert.Single(calls);
            Assert.Equal(new[] { "viewer-a", "viewer-b" }, calls[0]);
            var events = (JArray)page["events"];
            Assert.Equal("BG 8K+", (string)events[0]["badge"]["label"]);
            // The badge keeps the label but drops the channel id the lookup returned.
            Assert.Null(events[0]["badge"]["channelId"]);
            // A sender with no answer gets an explicit JSON null badge, not a missing key.
            Assert.Equal(JTokenType.Null, events[1]["badge"].Type);
            Assert.Equal("nick-viewer-a", (string)events[0]["profile"]["nickname"]);
            Assert.DoesNotContain("\"viewer-a\"", events.ToString());
            engine.Receive(Chat("viewer-b", 1002, "three"));
            engine.Flush(RankBridge.RelayJs.Now() + 250, 250);
            var next = await engine.Snapshot(Lookup, (string)page["cursor"]);
            // Passing back the returned cursor continues the log: reset is false and only the
            // newer event comes.
            Assert.False((bool)next["reset"]);
            Assert.Equal(new[] { "three" }, ((JArray)next["events"]).Select(e => (string)e["content"]));
            // A fresh engine does not recognise a cursor from another engine and starts over with
            // reset true.
            var other = await new RelayEngine(Channel).Snapshot(Lookup, (string)page["cursor"]);
            Assert.True((bool)other["reset"]);
        }
    }
}
