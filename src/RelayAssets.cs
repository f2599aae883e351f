/*
 * Text assets kept as Base64 are decoded to UTF-8 strings once, in the static initializer,
 * alongside a list of overlay view names.
 */
using System;
using System.Text;
using Convert = System.Convert;
using StringSplitOptions = System.StringSplitOptions;
using Encoding = System.Text.Encoding;

namespace RankBridge
{
    internal static class RelayAssets
    {
        /// <summary>
        /// Malformed Base64 throws here, which fails type initialization for the whole class.
        /// </summary>
        private static string D(string b)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b));
        }

        internal static readonly string Admin = D("");

        internal static readonly string Overlay = D("");

        internal static readonly string Script = D("");

        internal static readonly string Style = D("");

        internal static readonly string[] OverlayViews = new string[] { "chat" };
    }
}
