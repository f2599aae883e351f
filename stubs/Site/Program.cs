// Stand-in server for what RankBridge calls outside this PC, all from memory on 127.0.0.1:443:
// the RankBridge site (https://rankbridge.example) and the Chzzk Open API with its chat socket
// (https://openapi.chzzk.naver.com, wss://ssl.nchat.naver.com). Sign-in is a plain stand-in with no
// OAuth: the signed-in Chzzk user is the one named by the last POST /stand-in/login, else a new one.
// Grants, tokens, devices, readings, privacy, badges and the chat session do the real work.
// Usage: dotnet run -- CERT.pem KEY.pem
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    o => o.UseHttps(X509Certificate2.CreateFromPemFile(args[0], args[1]))));
var app = builder.Build();
app.UseWebSockets();

var gate = new object();
string[] modes = { "BG_SOLO", "BG_DUO", "STANDARD", "WILD" }, regions = { "AP", "US", "EU" };
var users = new Dictionary<string, User>();                 // by channel name
var codes = new Dictionary<string, (string Nonce, User User)>();
var grants = new Dictionary<string, Grant>();               // by refresh token
var access = new Dictionary<string, Grant>();               // Chzzk access tokens
var relays = new Dictionary<string, (Grant Grant, long Until)>();
var pairings = new Dictionary<string, User>();              // null while pending
var claimed = new HashSet<string>();
var devices = new Dictionary<string, Device>();             // by device token
var socketAuth = new Dictionary<string, User>();
var sockets = new Dictionary<string, ChatSocket>();         // by session key
string login = null;

string Token(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
string Bearer(HttpContext c) { var a = c.Request.Headers.Authorization.ToString(); return a.StartsWith("Bearer ") ? a.Substring(7) : null; }
async Task<JsonObject> Body(HttpContext c) { try { return JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); } }
string Str(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
int Int(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

User Named(string name)
{
    if (!users.TryGetValue(name, out var u)) users[name] = u = new User { Name = name, ChannelId = Token(16) };
    return u;
}
User SignIn() => Named(login ?? "user-" + Token(4));
User ChzzkUser(HttpContext c)
{
    var t = Bearer(c);
    return t != null && access.TryGetValue(t, out var g) && !g.Revoked ? g.User : null;
}
JsonObject Issue(Grant g)
{
    g.Refresh = "rbrf_" + Token();
    grants[g.Refresh] = g;
    // The access token is stored with no expiry, so it works until its grant is revoked, past the
    // reported 3600 seconds. Chzzk's own access tokens do expire.
    var a = Token();
    access[a] = g;
    return new JsonObject { ["accessToken"] = a, ["refreshToken"] = g.Refresh, ["expiresIn"] = 3600 };
}
Device DeviceOf(HttpContext c, out IResult refused)
{
    var t = Bearer(c);
    refused = t == null ? Error(401, "DEVICE_TOKEN_REQUIRED")
        : !devices.TryGetValue(t, out var d) || d.Status != "ACTIVE" ? Error(401, "DEVICE_REVOKED") : null;
    return refused == null ? devices[t] : null;
}
string Label(string mode, JsonObject r, bool exact)
{
    int rating = Int(r, "rating"), legend = Int(r, "legendRank"), level = Int(r, "starLevel");
    if (mode.StartsWith("BG")) { var name = mode == "BG_DUO" ? "Duos" : "BG"; return exact ? name + " " + rating : name + " " + rating / 1000 + "K+"; }
    if (legend > 0) return exact ? "Legend " + legend : "Legend";
    var league = new[] { "Bronze", "Silver", "Gold", "Platinum", "Diamond" }[(level - 1) / 10];
    return exact ? league + " " + (10 - (level - 1) % 10) : league;
}
bool Valid(string mode, JsonObject r) => mode.StartsWith("BG")
    ? r["rating"] != null && Int(r, "rating") >= 0 && Int(r, "rating") <= 100000
    : Int(r, "legendRank") > 0 || (Int(r, "starLevel") >= 1 && Int(r, "starLevel") <= 50);
async Task Push(ChatSocket s, string text)
{
    await s.Sending.WaitAsync();
    try { await s.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    catch { }
    finally { s.Sending.Release(); }
}

// ---------- the site: streamer sign-in for the relay ----------
app.MapGet("/auth/relay/start", (string nonce) =>
{
    lock (gate)
    {
        var code = Token();
        codes[code] = (nonce, SignIn());
        return Results.Redirect("http://127.0.0.1:8790/auth/site/callback?nonce=" + Uri.EscapeDataString(nonce) + "&code=" + code);
    }
});
app.MapPost("/api/relay/handoff", async c =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        var code = Str(b, "code") ?? "";
        r = codes.Remove(code, out var found) && found.Nonce == Str(b, "nonce")
            ? Results.Json(Issue(new Grant { User = found.User })) : Error(400, "HANDOFF_INVALID");
    }
    await r.ExecuteAsync(c);
});
app.MapPost("/api/relay/refresh", async c =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        // Rotation: the old refresh token is spent, the grant goes on under a new one.
        r = grants.Remove(Str(b, "refreshToken") ?? "", out var g) && !g.Revoked
            ? Results.Json(Issue(g)) : Error(401, "CHZZK_REFRESH_REJECTED");
    }
    await r.ExecuteAsync(c);
});
app.MapPost("/api/relay/logout", async c =>
{
    var b = await Body(c);
    lock (gate) { if (grants.Remove(Str(b, "refreshToken") ?? "", out var g)) g.Revoked = true; }
    await Results.Json(new JsonObject { ["ok"] = true }).ExecuteAsync(c);
});
app.MapPost("/api/streamers/connect", (HttpContext c) =>
{
    lock (gate)
    {
        var t = Bearer(c);
        if (t == null || !access.TryGetValue(t, out var g) || g.Revoked) return Error(401, "CHZZK_TOKEN_INVALID");
        var relay = Token();
        relays[relay] = (g, Now() + 300000);
        return Results.Json(new JsonObject { ["channelId"] = g.User.ChannelId, ["relayToken"] = relay, ["expiresIn"] = 300 });
    }
});
app.MapPost("/api/streamers/chat-badges/batch", async c =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        var t = Bearer(c);
        string mode = Str(b, "mode"), region = Str(b, "region");
        if (t == null || !relays.TryGetValue(t, out var relay) || relay.Until < Now() || relay.Grant.Revoked) r = Error(401, "RELAY_TOKEN_INVALID");
        else if (!modes.Contains(mode) || !regions.Contains(region)) r = Error(400, "INVALID_SCOPE");
        else
        {
            var badges = new JsonArray();
            foreach (var id in (b["channelIds"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString()))
            {
                var u = users.Values.FirstOrDefault(x => x.ChannelId == id);
                if (u == null || u.Visibility == "PRIVATE" || !u.Readings.TryGetValue(mode + "|" + region, out var reading)) continue;
                badges.Add(new JsonObject { ["channelId"] = id, ["mode"] = mode, ["label"] = Label(mode, reading, u.Visibility == "EXACT") });
            }
            r = Results.Json(new JsonObject { ["badges"] = badges, ["expiresIn"] = 30 });
        }
    }
    await r.ExecuteAsync(c);
});

// ---------- the site: devices and the account ----------
app.MapGet("/auth/device/start", (string pairing) =>
{
    lock (gate)
    {
        if (claimed.Contains(pairing)) return Results.NotFound();
        pairings[pairing] = SignIn();
        return Results.Text("Signed in. Return to HDT.");
    }
});
app.MapPost("/api/devices/claim", async c =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        string pairing = Str(b, "pairing") ?? "", account = Str(b, "accountId"), region = Str(b, "region");
        if (claimed.Contains(pairing)) r = Error(404, "PAIR_UNKNOWN");
        else if (!pairings.TryGetValue(pairing, out var u) || u == null) { pairings[pairing] = null; r = Error(409, "PAIR_PENDING"); }
        else if (account == null || !regions.Contains(region)) r = Error(400, "INVALID_IDENTITY");
        else
        {
            pairings.Remove(pairing); claimed.Add(pairing);
            // Binding another game account revokes the user's earlier devices.
            if (u.AccountId != null && (u.AccountId != account || u.Region != region))
                foreach (var old in devices.Values.Where(d => d.User == u)) old.Status = "REVOKED";
            u.AccountId = account; u.Region = region;
            var device = new Device { Id = Token(16), Token = Token(), User = u };
            devices[device.Token] = device;
            r = Results.Json(new JsonObject { ["deviceId"] = device.Id, ["deviceToken"] = device.Token });
        }
    }
    await r.ExecuteAsync(c);
});
app.MapPost("/api/devices/readings", async c =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        var d = DeviceOf(c, out r);
        if (d != null)
        {
            int accepted = 0;
            foreach (var reading in (b["readings"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string mode = Str(reading, "mode"), region = Str(reading, "region");
                if (!modes.Contains(mode) || region != d.User.Region || !Valid(mode, reading)) continue;
                d.User.Readings[mode + "|" + region] = (JsonObject)reading.DeepClone();
                accepted++;
            }
            d.LastSeenAt = Now();
            r = Results.Json(new JsonObject { ["accepted"] = accepted });
        }
    }
    await r.ExecuteAsync(c);
});
app.MapPost("/api/me/{route}", async (HttpContext c, string route) =>
{
    var b = await Body(c);
    IResult r;
    lock (gate)
    {
        var d = DeviceOf(c, out r);
        var u = d?.User;
        if (d == null) { }
        else if (route == "account")
        {
            var list = new JsonArray();
            foreach (var x in devices.Values.Where(x => x.User == u))
                list.Add(new JsonObject { ["id"] = x.Id, ["current"] = x == d, ["status"] = x.Status, ["lastSeenAt"] = x.LastSeenAt });
            r = Results.Json(new JsonObject { ["displayName"] = u.Name, ["region"] = u.Region, ["deviceId"] = d.Id, ["devices"] = list, ["privacy"] = new JsonObject { ["visibility"] = u.Visibility } });
        }
        else if (route == "privacy")
        {
            var visibility = Str(b, "visibility");
            if (visibility != "PRIVATE" && visibility != "GRADE_ONLY" && visibility != "EXACT") r = Error(400, "INVALID_VISIBILITY");
            else if (visibility == "EXACT" && !(b["relayLookupConsent"] is JsonValue v && v.TryGetValue<bool>(out var yes) && yes)) r = Error(400, "RELAY_LOOKUP_CONSENT_REQUIRED");
            else { u.Visibility = visibility; r = Results.Json(new JsonObject { ["privacy"] = new JsonObject { ["visibility"] = visibility } }); }
        }
        else if (route == "revoke")
        {
            var target = devices.Values.FirstOrDefault(x => x.User == u && x.Id == Str(b, "deviceId"));
            if (target == null) r = Error(404, "DEVICE_UNKNOWN");
            else { target.Status = "REVOKED"; r = Results.Json(new JsonObject { ["ok"] = true }); }
        }
        else if (route == "delete-account")
        {
            if (Str(b, "confirm") != "DELETE_MY_RANKBRIDGE_ACCOUNT") r = Error(400, "CONFIRM_REQUIRED");
            else
            {
                foreach (var x in devices.Where(x => x.Value.User == u).ToList()) devices.Remove(x.Key);
                u.Readings.Clear(); u.AccountId = null; u.Region = null; u.Visibility = "PRIVATE";
                r = Results.Json(new JsonObject { ["ok"] = true });
            }
        }
        else r = Error(404, "NOT_FOUND");
    }
    await r.ExecuteAsync(c);
});

// ---------- Chzzk Open API and its socket.io chat session ----------
app.MapGet("/open/v1/users/me", (HttpContext c) =>
{
    lock (gate)
    {
        var u = ChzzkUser(c);
        return u == null ? Error(401, "INVALID_TOKEN")
            : Results.Json(new JsonObject { ["code"] = 200, ["content"] = new JsonObject { ["channelId"] = u.ChannelId, ["channelName"] = u.Name } });
    }
});
app.MapGet("/open/v1/sessions/auth", (HttpContext c) =>
{
    lock (gate)
    {
        var u = ChzzkUser(c);
        if (u == null) return Error(401, "INVALID_TOKEN");
        var key = Token();
        socketAuth[key] = u;
        return Results.Json(new JsonObject { ["code"] = 200, ["content"] = new JsonObject { ["url"] = "https://ssl.nchat.naver.com:443?auth=" + key } });
    }
});
app.MapPost("/open/v1/sessions/events/subscribe/chat", (HttpContext c, string sessionKey) =>
{
    lock (gate)
    {
        var u = ChzzkUser(c);
        if (u == null) return Error(401, "INVALID_TOKEN");
        if (!sockets.TryGetValue(sessionKey ?? "", out var s) || s.User != u) return Error(403, "SESSION_NOT_OWNED");
        // This only records the channel. No SYSTEM subscribed message is pushed on the socket,
        // unlike Chzzk, which sends one after a subscription.
        s.Channels.Add(u.ChannelId);
        return Results.Json(new JsonObject { ["code"] = 200 });
    }
});
app.Map("/socket.io/", async c =>
{
    User u;
    lock (gate) { socketAuth.Remove(c.Request.Query["auth"].ToString(), out u); }
    if (!c.WebSockets.IsWebSocketRequest || u == null) { c.Response.StatusCode = 401; return; }
    var s = new ChatSocket { User = u, Socket = await c.WebSockets.AcceptWebSocketAsync() };
    var key = Token();
    lock (gate) sockets[key] = s;
    try
    {
        await Push(s, "0{\"sid\":\"" + Token(8) + "\",\"upgrades\":[],\"pingInterval\":25000,\"pingTimeout\":60000}");
        await Push(s, "42[\"SYSTEM\",{\"type\":\"connected\",\"data\":{\"sessionKey\":\"" + key + "\"}}]");
        var buffer = new byte[4096];
        while (s.Socket.State == WebSocketState.Open)
        {
            var got = await s.Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (got.MessageType == WebSocketMessageType.Close) break;
            if (Encoding.UTF8.GetString(buffer, 0, got.Count) == "2") await Push(s, "3");
        }
    }
    catch { }
    finally { lock (gate) sockets.Remove(key); }
});

// ---------- controls for tests and tries; RankBridge never calls these ----------
app.MapPost("/stand-in/login", async c =>
{
    var b = await Body(c);
    JsonObject answer;
    lock (gate) { login = Str(b, "channelName"); answer = new JsonObject { ["channelId"] = Named(login).ChannelId }; }
    await Results.Json(answer).ExecuteAsync(c);
});
app.MapPost("/stand-in/chat", async c =>
{
    var b = await Body(c);
    string channel = Str(b, "channelId"), sender = Str(b, "senderChannelId");
    List<ChatSocket> targets;
    string packet;
    lock (gate)
    {
        var chat = new JsonObject
        {
            ["channelId"] = channel, ["senderChannelId"] = sender, ["chatChannelId"] = "chat-" + channel,
            ["profile"] = new JsonObject { ["nickname"] = users.Values.FirstOrDefault(x => x.ChannelId == sender)?.Name ?? "viewer", ["badges"] = new JsonArray(), ["verifiedMark"] = false },
            ["userRoleCode"] = "common_user", ["content"] = Str(b, "content"), ["emojis"] = new JsonObject(), ["messageTime"] = Now(),
        };
        packet = "42" + new JsonArray("CHAT", chat).ToJsonString();
        targets = sockets.Values.Where(s => s.Channels.Contains(channel)).ToList();
    }
    foreach (var s in targets) await Push(s, packet);
    await Results.Json(new JsonObject { ["delivered"] = targets.Count }).ExecuteAsync(c);
});

app.Run();

class User { public string Name, ChannelId, AccountId, Region, Visibility = "PRIVATE"; public Dictionary<string, JsonObject> Readings = new(); }
class Grant { public User User; public string Refresh; public bool Revoked; }
class Device { public string Id, Token, Status = "ACTIVE"; public User User; public long? LastSeenAt; }
class ChatSocket { public User User; public WebSocket Socket; public HashSet<string> Channels = new(); public SemaphoreSlim Sending = new(1, 1); }
