using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Windows;
using HearthDb.Enums;
using HearthMirror;
using HearthMirror.Objects;
using Newtonsoft.Json;

using Double = System.Double;
using Exception = System.Exception;
using DateTime = System.DateTime;
using DateTimeOffset = System.DateTimeOffset;
using DateTimeStyles = System.Globalization.DateTimeStyles;
using CultureInfo = System.Globalization.CultureInfo;
using List = System.Collections.Generic.List<string>;
using StringSplitOptions = System.StringSplitOptions;
using Encoding = System.Text.Encoding;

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
