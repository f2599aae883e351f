/*
 * Keeps this PC's pairing with the RankBridge site and a queue of readings waiting for upload,
 * both stored under the local application data folder. Enable loads the device record, which DPAPI
 * has encrypted for the current Windows user, and loads the queue only when a device exists.
 * Connect opens the browser and Claim polls until the site hands back a device token.
 * QueueIfPaired appends eligible readings, and DrainPending posts a copy of the queue, removing
 * what was sent only if the device did not change meanwhile. All shared state sits behind gate,
 * and Post reads the lifetime token that Enable replaces and Disable cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    // This PC's link to the RankBridge site: pairing through a browser Chzzk login, the queue of
    // readings waiting for upload, and the account calls of the settings window.
    internal static class DeviceClient
    {
        private const string Site = "https://rankbridge.example";
        /// <summary>
        /// Cap on queued readings. With 190 queued and 15 added, QueueIfPaired drops the first 5.
        /// </summary>
        private const int MaxPending = 200;
        /// <summary>
        /// The same folder as Plugin.DataDir, computed here because Plugin cannot load without WPF.
        /// </summary>
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RankBridge");
        /// <summary>
        /// Holds the Device record as JSON encrypted with DPAPI in CurrentUser scope, so
        /// ProtectedData.Unprotect only reads it back under the same Windows user.
        /// </summary>
        private static string DeviceFile { get { return Path.Combine(Dir, "device.dpapi"); } }
        private static string PendingFile { get { return Path.Combine(Dir, "pending.json"); } }
        /// <summary>
        /// Guards device, pending and lifetime. uploadStatus is also written outside it, which is
        /// why that field is volatile.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly SemaphoreSlim draining = new SemaphoreSlim(1, 1);
        private static CancellationTokenSource lifetime = new CancellationTokenSource();
        private static Device device;
        private static List<Diagnostic> pending = new List<Diagnostic>();
        /// <summary>
        /// Holds the last site error code, or null. A successful drain, a new claim and Forget all
        /// clear it.
        /// </summary>
        private static volatile string uploadStatus;

        private sealed class Device { public string DeviceId, DeviceToken, AccountId, Region; }

        public static bool Paired { get { lock (gate) { return device != null; } } }
        public static string UploadStatus { get { return uploadStatus; } }

        public static void Enable()
        {
            lock (gate)
            {
                // Each Enable gets a fresh token source, so requests made after an earlier Disable
                // do not start out cancelled.
                lifetime = new CancellationTokenSource();
                try
                {
                    // A missing file means unpaired. Any failure to read, decrypt or parse lands
                    // in the catch, which treats the record as lost and deletes the file so the
                    // next start does not fail the same way.
                    device = File.Exists(DeviceFile) ? JsonConvert.DeserializeObject<Device>(Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(File.ReadAllBytes(DeviceFile), null, DataProtectionScope.CurrentUser))) : null;
                }
                catch { device = null; try { File.Delete(DeviceFile); } catch { } }
                // The queue is loaded only when a device is present. A file holding JSON null
                // becomes an empty list, and an unreadable file is dropped from memory but stays
                // on disk until the next SavePending overwrites it.
                try { pending = device != null && File.Exists(PendingFile) ? JsonConvert.DeserializeObject<List<Diagnostic>>(File.ReadAllText(PendingFile)) ?? new List<Diagnostic>() : new List<Diagnostic>(); }
                catch { pending = new List<Diagnostic>(); }
            }
        }

        // Cancels calls in flight; they surface as OperationCanceledException.
        public static void Disable()
        {
            lock (gate) { lifetime.Cancel(); }
        }

        public static async Task Connect()
        {
            string account = null, region = null;
            // A failure while reading the game account or region counts as an absent value, so the
            // caller always sees the one error code below.
            try { account = HdtReader.AccountId(); region = HdtReader.Region(); } catch { }
            if (account == null || region == null) { throw new InvalidOperationException("HDT_ACCOUNT_REGION_REQUIRED"); }
            // This random secret is the only link between the browser sign-in and the claim posts
            // that follow.
            string pairing = RelayJs.Random();
            // UseShellExecute must be true for a URL to open in the default browser. On .NET Core
            // it defaults to false, and starting a URL then fails.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Site + "/auth/device/start?pairing=" + RelayJs.FormEncode(pairing)) { UseShellExecute = true });
            await Claim(pairing, account, region).ConfigureAwait(false);
        }

        /// <summary>
        /// What follows the browser step: claims the device every two seconds while the site
        /// answers PAIR_PENDING, for about five minutes.
        /// </summary>
        internal static async Task Claim(string pairing, string account, string region)
        {
            // The deadline is checked only after a pending answer and before the two-second wait.
            // A claim can therefore start up to about two seconds past five minutes and still
            // succeed.
            var until = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                try
                {
                    // No bearer is sent, because the pairing secret alone authorizes the claim.
                    var v = await Post("/api/devices/claim", null, new JObject { ["pairing"] = pairing, ["accountId"] = account, ["region"] = region }).ConfigureAwait(false);
                    var next = new Device { DeviceId = RelayJs.Str(v["deviceId"]), DeviceToken = RelayJs.Str(v["deviceToken"]), AccountId = account, Region = region };
                    // A success answer that lacks either string is turned into an error before any
                    // state changes.
                    if (next.DeviceId == null || next.DeviceToken == null) { throw new InvalidOperationException("DEVICE_CLAIM_SHAPE"); }
                    lock (gate)
                    {
                        // Readings queued under another game account must not go out with this device.
                        if (device == null || device.AccountId != account || device.Region != region) { pending.Clear(); SavePending(); }
                        // A new pairing supersedes earlier upload errors such as
                        // ACCOUNT_SWITCH_REQUIRES_PAIRING.
                        device = next; uploadStatus = null;
                        Directory.CreateDirectory(Dir);
                        // The record is written to a side file and then swapped in, so a failed
                        // write leaves the old record whole. File.Replace needs an existing
                        // target, which is why the first pairing uses Move.
                        string side = DeviceFile + ".tmp";
                        File.WriteAllBytes(side, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(next)), null, DataProtectionScope.CurrentUser));
                        if (File.Exists(DeviceFile)) { File.Replace(side, DeviceFile, null); }
                        else { File.Move(side, DeviceFile); }
                    }
                    return;
                }
                catch (InvalidOperationException e) when (e.Message == "PAIR_PENDING") { }
                if (DateTime.UtcNow >= until) { throw new InvalidOperationException("PAIR_TIMEOUT"); }
                // Disable ends this wait with an OperationCanceledException.
                await Task.Delay(2000, lifetime.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With a mode, true only when a row of that mode was queued; without one, when any row was.
        /// </summary>
        public static Task<bool> QueueIfPaired(List<Diagnostic> rows, string mode)
        {
            lock (gate)
            {
                // Before pairing nothing is queued and the result is false.
                if (device == null) { return Task.FromResult(false); }
                // Only rows marked uploadEligible are considered, both for queuing and for the
                // result.
                var eligible = rows.Where(r => r.uploadEligible).ToList();
                // A single row from another account or region rejects the whole batch, not just
                // that row, and the queue is left untouched.
                if (eligible.Any(r => r.accountId != device.AccountId || r.region != device.Region))
                { uploadStatus = "ACCOUNT_SWITCH_REQUIRES_PAIRING"; return Task.FromResult(false); }
                pending.AddRange(eligible);
                // Oldest readings go first when the queue is full.
                if (pending.Count > MaxPending) { pending.RemoveRange(0, pending.Count - MaxPending); }
                // The file is rewritten even when no row was eligible.
                SavePending();
                // With eligible rows of BG_SOLO and WILD, mode "BG_DUO" gives false, while a null
                // mode gives true.
                return Task.FromResult(mode != null ? eligible.Any(r => r.mode == mode) : eligible.Count > 0);
            }
        }

        public static async Task DrainPending()
        {
            // One drain at a time; a call meanwhile returns at once.
            if (!draining.Wait(0)) { return; }
            try
            {
                Device d; List<Diagnostic> batch;
                // The device and a copy of the queue are taken under the lock. The post runs
                // outside it, so queuing can continue meanwhile.
                lock (gate) { d = device; batch = pending.ToList(); }
                if (d == null || batch.Count == 0) { return; }
                try { await Post("/api/devices/readings", d.DeviceToken, new JObject { ["readings"] = JArray.FromObject(batch) }).ConfigureAwait(false); }
                catch (InvalidOperationException e) { uploadStatus = e.Message; return; }
                lock (gate)
                {
                    // If Forget or a new Claim replaced the device during the post, the queue is
                    // left alone.
                    if (device != d) { return; }
                    // Rows added during the post stay for the next drain unless batch.Contains
                    // matches them to a sent row.
                    pending.RemoveAll(batch.Contains); SavePending(); uploadStatus = null;
                }
            }
            finally { draining.Release(); }
        }

        public static Task<JObject> Settings(string route, JObject body)
        {
            Device d;
            lock (gate) { d = device; }
            // This method is not async, so DEVICE_REQUIRED is thrown at the call itself, before
            // any Task exists.
            if (d == null) { throw new InvalidOperationException("DEVICE_REQUIRED"); }
            return Post("/api/me/" + route, d.DeviceToken, body);
        }

        public static Task Forget()
        {
            lock (gate)
            {
                device = null; pending.Clear(); uploadStatus = null;
                // Memory is cleared before the deletes, so this process is unpaired even if
                // deleting a file fails.
                try { File.Delete(DeviceFile); File.Delete(PendingFile); } catch { }
            }
            return Task.CompletedTask;
        }

        private static void SavePending()
        {
            // Every caller holds gate, so two writes of this file never overlap.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(PendingFile, JsonConvert.SerializeObject(pending)); }
            catch { /* the queue stays in memory for this process */ }
        }

        // An error answer throws its "error" code; transport errors and time-outs pass through.
        private static async Task<JObject> Post(string path, string bearer, JObject body)
        {
            CancellationToken stop;
            // The token is read under the lock because Enable may swap lifetime. Disable cancels
            // this request through the linked source, and CancelAfter separately bounds it at 15
            // seconds.
            lock (gate) { stop = lifetime.Token; }
            using (var request = new HttpRequestMessage(HttpMethod.Post, Site + path))
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                deadline.CancelAfter(15000);
                if (bearer != null) { request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer); }
                request.Content = new StringContent(RelayJs.Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await ChzzkSession.Http.SendAsync(request, deadline.Token).ConfigureAwait(false))
                {
                    JObject v;
                    // A body that is empty, is not JSON, or is JSON but not an object leaves v
                    // null.
                    try { v = RelayJs.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as JObject; }
                    catch (JsonException) { v = null; }
                    // The site's error string becomes the exception message, which Claim and
                    // DrainPending match on. A 409 with {"error":"PAIR_PENDING"} throws
                    // PAIR_PENDING, and a status with no usable error field throws
                    // SITE_REQUEST_FAILED.
                    if (!response.IsSuccessStatusCode) { throw new InvalidOperationException(RelayJs.Str(RelayJs.Prop(v, "error")) ?? "SITE_REQUEST_FAILED"); }
                    // A success with no object body gives an empty object, so callers index it
                    // without a null check. Claim then finds null ids and throws
                    // DEVICE_CLAIM_SHAPE.
                    return v ?? new JObject();
                }
            }
        }
    }
}
