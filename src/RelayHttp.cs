/*
 * Plain data types for relay HTTP exchanges, an insertion-ordered map and the wire interface. Json
 * builds on Text, which encodes the body as UTF-8 and adds one Content-Type header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    // One request as RelayServer.Read parsed it. Header names match case-insensitively.
    internal sealed class RelayRequest
    {
        public string Method, Path, Body;
        /// <summary>
        /// Repeated names are kept in arrival order.
        /// </summary>
        public List<KeyValuePair<string, string>> Query = new List<KeyValuePair<string, string>>();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An absent header gives null.
        /// </summary>
        public string Header(string name) { return Headers.TryGetValue(name, out var value) ? value : null; }
    }

    internal sealed class RelayResponse
    {
        public int Status = 200;
        /// <summary>
        /// An empty default body means a bare status response writes no content.
        /// </summary>
        public byte[] Body = new byte[0];
        /// <summary>
        /// A list rather than a dictionary, so a name such as Set-Cookie can appear more than once.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public static RelayResponse Text(string text, string contentType)
        {
            var r = new RelayResponse { Body = Encoding.UTF8.GetBytes(text) };
            r.Headers.Add(new KeyValuePair<string, string>("Content-Type", contentType));
            return r;
        }

        public static RelayResponse Json(JToken value, int status = 200)
        {
            var r = Text(RelayJs.Serialize(value), "application/json; charset=utf-8");
            r.Status = status;
            return r;
        }

        public static RelayResponse Redirect(string location, string setCookie)
        {
            // A redirect carries no body and no Content-Type.
            var r = new RelayResponse { Status = 302 };
            r.Headers.Add(new KeyValuePair<string, string>("Location", location));
            r.Headers.Add(new KeyValuePair<string, string>("Set-Cookie", setCookie));
            return r;
        }
    }

    // Insertion-ordered map. Enumeration walks a copy, so Delete is allowed while enumerating.
    internal sealed class OrderedMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Every lookup scans the list linearly.
        /// </summary>
        private readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();
        /// <summary>
        /// The default comparer, which compares string keys ordinally and case-sensitively.
        /// </summary>
        private static readonly EqualityComparer<TKey> Same = EqualityComparer<TKey>.Default;

        public int Count { get { return items.Count; } }

        public void Set(TKey key, TValue value)
        {
            // Setting an existing key replaces its value in place and keeps its position.
            int i = items.FindIndex(p => Same.Equals(p.Key, key));
            if (i < 0) { items.Add(new KeyValuePair<TKey, TValue>(key, value)); }
            else { items[i] = new KeyValuePair<TKey, TValue>(key, value); }
        }

        /// <summary>
        /// Returns whether the key was present.
        /// </summary>
        public bool Delete(TKey key) { return items.RemoveAll(p => Same.Equals(p.Key, key)) > 0; }

        public bool TryGet(TKey key, out TValue value)
        {
            int i = items.FindIndex(p => Same.Equals(p.Key, key));
            value = i < 0 ? default(TValue) : items[i].Value;
            return i >= 0;
        }

        public void Clear() { items.Clear(); }

        /// <summary>
        /// A fresh copy on each enumeration is what lets a loop Delete while it walks.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { return items.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // The socket under a SessionWire: WebSocketWire in the program, a test's own wire in tests.
    internal interface IRelayWire
    {
        void Send(string value);
        void Close();
    }
}
