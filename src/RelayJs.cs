/*
 * Static helpers for random tokens, JSON access that yields null or NaN rather than throwing on a
 * wrong type, and form-style query parsing and building.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    // JSON, query and token helpers shared by the relay, the Chzzk session and the device client.
    internal static class RelayJs
    {
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        /// <summary>
        /// 32 random bytes in base64url without padding, so the token is safe as a cookie value and
        /// in a query string.
        /// </summary>
        public static string Random()
        {
            var bytes = new byte[32];
            // One generator is shared across threads, so each use is locked.
            lock (Rng) { Rng.GetBytes(bytes); }
            // 32 bytes give 44 base64 characters ending in one '=', which leaves 43 after
            // trimming.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>
        /// Empty text gives null. Strings stay strings: no date parsing. Trailing content after the
        /// value is an error.
        /// </summary>
        public static JToken Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) { return null; }
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                var value = JToken.ReadFrom(reader);
                // Another successful Read means a second token follows, so "{}{}" throws, while
                // trailing whitespace does not.
                if (reader.Read()) { throw new JsonReaderException("TRAILING_CONTENT"); }
                return value;
            }
        }

        /// <summary>
        /// A null or non-object token, or a missing name, gives null.
        /// </summary>
        public static JToken Prop(JToken token, string name) { return (token as JObject)?[name]; }

        public static bool IsString(JToken token) { return token != null && token.Type == JTokenType.String; }

        /// <summary>
        /// Numbers are not converted, so a JSON 5 gives null.
        /// </summary>
        public static string Str(JToken token) { return IsString(token) ? (string)token : null; }

        public static double Number(JToken token)
        {
            // A numeric string such as "5" gives NaN. Callers test the result with double.IsNaN.
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) ? (double)token : double.NaN;
        }

        public static string Serialize(JToken token) { return token.ToString(Formatting.None); }

        /// <summary>
        /// EscapeDataString writes a space as %20, which becomes '+'. For example, "a b&amp;c"
        /// gives "a+b%26c", and null encodes as an empty string.
        /// </summary>
        public static string FormEncode(string text) { return Uri.EscapeDataString(text ?? "").Replace("%20", "+"); }

        /// <summary>
        /// '+' turns into a space before unescaping, so a literal plus must arrive as %2B.
        /// </summary>
        private static string FormDecode(string text) { return Uri.UnescapeDataString(text.Replace('+', ' ')); }

        public static List<KeyValuePair<string, string>> ParseQuery(string query)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var part in (query ?? "").TrimStart('?').Split('&'))
            {
                // Empty segments from "&&" or a trailing '&' are skipped. A bare "a" gives the
                // value "".
                if (part.Length == 0) { continue; }
                int eq = part.IndexOf('=');
                pairs.Add(new KeyValuePair<string, string>(FormDecode(eq < 0 ? part : part.Substring(0, eq)), eq < 0 ? "" : FormDecode(part.Substring(eq + 1))));
            }
            return pairs;
        }

        public static void QuerySet(List<KeyValuePair<string, string>> pairs, string name, string value)
        {
            int first = pairs.FindIndex(p => p.Key == name);
            if (first < 0) { pairs.Add(new KeyValuePair<string, string>(name, value)); return; }
            pairs[first] = new KeyValuePair<string, string>(name, value);
            // The first occurrence keeps its position and later duplicates are removed, walking
            // backward so indexes stay valid. Setting a to 9 in a=1&b=2&a=3 gives a=9&b=2.
            for (int i = pairs.Count - 1; i > first; i--) { if (pairs[i].Key == name) { pairs.RemoveAt(i); } }
        }

        public static string QueryString(List<KeyValuePair<string, string>> pairs)
        {
            return string.Join("&", pairs.Select(p => FormEncode(p.Key) + "=" + FormEncode(p.Value)));
        }

        /// <summary>
        /// The first match wins, and names compare case-sensitively.
        /// </summary>
        public static string QueryGet(List<KeyValuePair<string, string>> pairs, string name)
        {
            foreach (var p in pairs) { if (p.Key == name) { return p.Value; } }
            return null;
        }
    }
}
