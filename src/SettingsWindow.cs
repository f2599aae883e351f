/*
 * A single-instance WPF settings window with three tabs: account and device pairing, badge
 * privacy, and the local OBS relay. Server actions go through Call, which runs
 * DeviceClient.Settings on a thread-pool thread, and Run, which lets only one action run at a time
 * through the busy flag, shows a wait cursor, turns failures into messages via Explain and
 * finishes with RefreshLocal. The account JObject from the "account" route is the shared state
 * that RenderAccount draws into the device list and the visibility box. A one-second timer calls
 * RefreshLocal to mirror plugin.Relay, and relay settings are copied into the controls once per
 * relay start, tracked by relaySynced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace RankBridge
{
    internal sealed class SettingsWindow : Window
    {
        /// <summary>
        /// The one open window, if any. Show reuses it, and the Closed handler clears it.
        /// </summary>
        private static SettingsWindow open;
        private static string ScopeFile => Plugin.RelayScopeFile;

        /// <summary>
        /// Brings the existing window to the front instead of opening a second one.
        /// </summary>
        internal static void Show(Plugin plugin)
        {
            if (open != null) { open.Activate(); return; }
            open = new SettingsWindow(plugin);
            // Without this reset, a later Show would try to activate a window that is already
            // closed.
            open.Closed += delegate { open = null; };
            open.Show();
        }

        private readonly Plugin plugin;
        /// <summary>
        /// The last response from the "account" route. It is null when this PC is unpaired, when a
        /// fetch has not succeeded, or after this PC is revoked or the account is deleted.
        /// </summary>
        private JObject account;
        /// <summary>
        /// Set while Run is executing work. A click that arrives during that time is dropped
        /// without running and without any message.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Drives RefreshLocal once a second so the relay status text follows the running relay.
        /// The timer is stopped when the window closes.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock accountText = Note("");
        private readonly TextBlock notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 6, 12, 6) };
        private readonly ListBox devices = new ListBox { Height = 110, Margin = new Thickness(0, 6, 0, 6) };
        private readonly ComboBox visibility = Choice(Visibilities);
        private readonly TextBlock relayText = Note("");
        private readonly Button relayToggle = Action("방송 연결 켜기");
        private readonly Button relayLogin = Action("치지직 스트리머 로그인");
        private readonly Button relayLogout = Action("로그아웃");
        private readonly ComboBox relayMode = Choice(Modes);
        private readonly ComboBox relayRegion = Choice(Regions);
        private readonly CheckBox relayHideNicknames = new CheckBox { Content = "채팅 닉네임 숨기기", Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// True once the running relay's mode, region and nickname setting have been loaded into
        /// the controls. Later ticks then do not overwrite what the user has picked but not yet
        /// applied.
        /// </summary>
        private bool relaySynced;

        private SettingsWindow(Plugin plugin)
        {
            this.plugin = plugin;
            Title = "RankBridge 설정";
            Width = 640; Height = 620; MinWidth = 520; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Each page is built once here and kept, so switching tabs keeps control state instead
            // of rebuilding it.
            var tabs = new List<(string Name, ScrollViewer Page)>
            {
                ("연결·기기", Scroll(ConnectionTab())),
                ("배지 공개 설정", Scroll(PrivacyTab())),
                ("OBS 방송 연결", Scroll(RelayTab())),
            };
            var host = new ContentControl { Margin = new Thickness(8, 0, 8, 0) };
            var bar = new UniformGrid { Rows = 1, Columns = tabs.Count, Margin = new Thickness(8, 8, 8, 4) };
            foreach (var (name, page) in tabs)
            {
                // The tab bar is a group of radio buttons. Checking one swaps its page into host,
                // and the shared GroupName unchecks the others.
                var button = new RadioButton
                {
                    Content = name,
                    GroupName = "rankbridge-tabs",
                    Padding = new Thickness(6, 6, 6, 6),
                    Margin = new Thickness(0, 0, 4, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                // Gives the radio buttons the toggle-button look, so the selected tab appears
                // pressed.
                button.SetResourceReference(StyleProperty, typeof(ToggleButton));
                button.Checked += delegate { host.Content = page; };
                bar.Children.Add(button);
            }
            ((RadioButton)bar.Children[0]).IsChecked = true;

            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            // The notice is docked at the bottom before host is added, so host, the last child,
            // fills the remaining space.
            DockPanel.SetDock(notice, Dock.Bottom);
            root.Children.Add(notice);
            root.Children.Add(host);
            Content = root;

            // RefreshLocal only reads local relay state, so it is cheap enough to call every
            // second.
            timer.Tick += delegate { RefreshLocal(); };
            timer.Start();
            Closed += delegate { timer.Stop(); };
            // Relay status is drawn first, so that part of the window is filled in before the
            // slower network fetch of the account finishes.
            Loaded += async delegate { RefreshLocal(); await LoadAccount(); };
        }

        private UIElement ConnectionTab()
        {
            var link = Action("치지직 로그인 / 랭크 연결");
            var refresh = Action("새로고침");
            var deleteButton = Action("RankBridge 계정 삭제");
            var revoke = Action("선택한 기기 연결 해제");
            deleteButton.Foreground = System.Windows.Media.Brushes.Firebrick;

            link.Click += async delegate
            {
                // Passes a null done message, so the browser instruction shown by Say stays
                // visible after success.
                await Run(async delegate { Say("브라우저에서 치지직 로그인을 마치면 자동으로 연결됩니다."); await plugin.Connect(); account = await Call("account", new JObject()); RenderAccount(); }, null);
            };
            refresh.Click += async delegate { await LoadAccount(); };
            revoke.Click += async delegate
            {
                var item = devices.SelectedItem as ListBoxItem;
                if (item == null) { Say("해제할 기기를 목록에서 고르세요."); return; }
                var id = (string)item.Tag;
                // Compares the selected device with the deviceId the server reported for this PC,
                // to decide whether this PC itself is being unpaired.
                bool current = account != null && id == (string)account["deviceId"];
                var confirm = (current ? "이 PC의 연결을 해제할까요? 등급 전송이 멈추고 다시 치지직 로그인이 필요합니다." : "선택한 기기의 연결을 해제할까요?")
                    + "\n기기 연결만 해제해도 기존 배지는 유효 기간 동안 보일 수 있습니다. 배지를 숨기려면 먼저 비공개로 바꾸세요.";
                if (MessageBox.Show(confirm, "RankBridge", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await Run(async delegate
                {
                    await Call("revoke", new JObject { ["deviceId"] = id });
                    // After this PC is revoked, the local pairing is forgotten and account is
                    // cleared instead of fetching it again. For another device, the list is
                    // fetched again so the revoked entry disappears.
                    if (current) { await DeviceClient.Forget(); account = null; RenderAccount(); }
                    else { account = await Call("account", new JObject()); RenderAccount(); }
                }, current ? "이 PC의 연결을 해제했습니다." : "기기 연결을 해제했습니다.");
            };
            deleteButton.Click += async delegate
            {
                if (MessageBox.Show("치지직 연결, 모든 기기, 게임 계정 연결과 관측 기록을 삭제합니다. 되돌릴 수 없습니다.\n정말 삭제할까요?", "RankBridge · 계정 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                await Run(async delegate
                {
                    // The route requires this fixed confirmation phrase in the body.
                    await Call("delete-account", new JObject { ["confirm"] = "DELETE_MY_RANKBRIDGE_ACCOUNT" });
                    // After the server deletes the account, local state is cleared as well: the
                    // relay logs out and the stored relay login file is removed. A failure to
                    // delete the file is ignored so that the pairing is still forgotten.
                    plugin.Relay?.Logout();
                    try { System.IO.File.Delete(Plugin.RelayLoginFile); } catch { }
                    await DeviceClient.Forget(); account = null; RenderAccount();
                }, "RankBridge 계정과 데이터를 삭제했습니다.");
            };

            return Stack(
                Heading("치지직 계정 연결"),
                Note("하스스톤 게임을 실행해 메인 화면까지 들어간 상태에서 누르세요. 배틀넷 앱(런처)만 켜 둔 상태에서는 게임 계정을 읽을 수 없어 연결되지 않습니다. 누르면 브라우저에서 치지직 로그인이 한 번 열리고, 로그인 후 HDT로 돌아오면 됩니다."),
                accountText,
                Row(link, refresh),
                Heading("연결된 기기"),
                devices,
                Row(revoke),
                Heading("계정 삭제"),
                Note("연결과 기록을 모두 지웁니다. 다시 쓰려면 처음부터 연결합니다."),
                Row(deleteButton));
        }

        private UIElement PrivacyTab()
        {
            var save = Action("공개 설정 저장");
            var exactConsent = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = "채팅을 보내지 않았어도 인증된 스트리머가 내 정확한 수치를 조회할 수 있음에 동의합니다.",
                    TextWrapping = TextWrapping.Wrap,
                },
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 4, 0, 8),
            };
            // Each change of visibility unchecks consent and shows the checkbox only for EXACT, so
            // consent has to be given again every time EXACT is chosen. RenderAccount's Select
            // also raises this event, which clears consent.
            visibility.SelectionChanged += delegate
            {
                exactConsent.IsChecked = false;
                exactConsent.Visibility = Value(visibility) == "EXACT" ? Visibility.Visible : Visibility.Collapsed;
            };
            save.Click += async delegate
            {
                await Run(async delegate
                {
                    string mode = Value(visibility);
                    var body = new JObject { ["visibility"] = mode };
                    if (mode == "EXACT")
                    {
                        // Throws before any request is sent. Run passes the code to Explain, which
                        // turns it into the consent prompt.
                        if (!exactConsent.IsChecked.GetValueOrDefault())
                            throw new InvalidOperationException("RELAY_LOOKUP_CONSENT_REQUIRED");
                        body["relayLookupConsent"] = true;
                    }
                    await Call("privacy", body);
                    // The account is fetched again so the dropdown shows what the server actually
                    // saved.
                    account = await Call("account", new JObject()); RenderAccount();
                }, "공개 설정을 저장했습니다. 방송 배지에는 몇 초 안에 반영됩니다.");
            };
            return Stack(
                Heading("치지직 채팅 배지에 보일 내용"),
                Label("공개 범위"),
                visibility,
                Note("등급만: 'BG 8K+'처럼 구간만 보입니다. 정확한 수치: 점수와 전설 순위가 그대로 보입니다."),
                Note("자기 채널의 치지직 채팅 구독을 확인한 스트리머는 채널 ID로 공개한 배지를 조회할 수 있습니다. 조회에 채팅 참여는 필요하지 않습니다."),
                exactConsent,
                save,
                Heading("어떤 모드의 등급이 보이나요"),
                Note("일반 OBS 화면에는 채팅을 보낸 사람의 배지가 표시됩니다. 표시할 모드(전장·정규·야생)는 스트리머가 고릅니다."),
                Heading("연결된 게임 계정"),
                Note("배지에는 마지막으로 연결한 하스스톤 계정 하나만 쓰입니다. 다른 계정으로 바꾸려면 그 계정으로 하스스톤 게임을 켠 채 연결·기기 탭에서 다시 연결하세요. 이전 계정과 그 기기는 자동으로 해제됩니다."));
        }

        private UIElement RelayTab()
        {
            var apply = Action("방송 설정 적용");
            // Starts the relay when none is running and stops it otherwise. relaySynced is reset
            // on start so the next RefreshLocal loads the new relay's settings.
            relayToggle.Click += delegate
            {
                try
                {
                    if (plugin.Relay == null) { plugin.StartRelay(); relaySynced = false; }
                    else plugin.StopRelay(true);
                }
                catch (System.Net.Sockets.SocketException)
                {
                    plugin.StopRelay(false);
                    Say("127.0.0.1:8790 포트를 다른 프로그램이 쓰고 있습니다. HDT가 두 개 켜져 있지 않은지, 예전 RankBridge Relay 창(검은 명령 창)이 남아 있지 않은지 확인한 뒤 다시 켜세요. 모르겠으면 PC를 다시 시작하면 해결됩니다.");
                }
                catch (Exception ex)
                {
                    plugin.StopRelay(false);
                    Say("방송 연결을 시작하지 못했습니다. (" + ex.GetType().Name + ")");
                }
                RefreshLocal();
            };
            relayLogin.Click += delegate
            {
                var relay = plugin.Relay;
                // RefreshLocal disables this button when no relay exists, and this check covers a
                // click that lands between refreshes.
                if (relay == null) return;
                try
                {
                    Browse(relay.LoginUrl());
                    Say("브라우저에서 치지직 로그인을 마치고 HDT로 돌아오세요.");
                }
                catch (Exception ex) { Say("로그인 창을 열지 못했습니다. (" + ex.Message + ")"); }
            };
            relayLogout.Click += delegate { plugin.Relay?.Logout(); RefreshLocal(); };
            apply.Click += delegate
            {
                var relay = plugin.Relay;
                if (relay == null) { Say("먼저 방송 연결을 켜세요."); return; }
                var mode = Value(relayMode);
                var region = Value(relayRegion);
                bool hide = relayHideNicknames.IsChecked.GetValueOrDefault();
                // The setting is applied to the running relay first. Writing ScopeFile only
                // persists it for later starts, so a write failure leaves the live setting in
                // place and only reports the failure.
                relay.Configure(mode, region, hide);
                try
                {
                    System.IO.File.WriteAllText(
                        ScopeFile,
                        new JObject { ["mode"] = mode, ["region"] = region, ["hideNicknames"] = hide }.ToString());
                    Say("방송 모드, 지역, 채팅 표시 설정을 적용했습니다.");
                }
                catch { Say("현재 방송에 적용했습니다. 다음 시작을 위한 설정 저장에 실패했습니다."); }
            };

            var links = new StackPanel();
            // Builds one read-only address row with a copy button for each Overlays entry. Each
            // address is the relay's local overlay path followed by the slot name.
            foreach (var (slot, name, guide) in Overlays)
            {
                string url = "http://127.0.0.1:8790/overlay/" + slot;
                var box = new TextBox { Text = url, IsReadOnly = true, MinWidth = 300, Margin = new Thickness(0, 0, 6, 0) };
                var copy = Action("복사");
                copy.Click += delegate
                {
                    // Clipboard.SetText can throw when another process holds the clipboard, so
                    // failure falls back to asking the user to copy the address by hand.
                    try { Clipboard.SetText(url); Say(name + " 주소를 복사했습니다. OBS → 소스 추가 → 브라우저에 붙여넣으세요."); }
                    catch { Say("클립보드를 쓸 수 없습니다. 주소를 직접 선택해 복사하세요."); }
                };
                links.Children.Add(Label(name + " · " + guide));
                links.Children.Add(Row(box, copy));
            }

            return Stack(
                Heading("방송 연결 (채팅·배지)"),
                Note("방송 연결을 켜면 이 PC에서만 열리는 OBS 화면(127.0.0.1:8790)이 시작됩니다. 한 번 켜고 스트리머 로그인을 해 두면, 다음부터는 HDT를 켤 때 방송 연결과 로그인이 자동으로 됩니다. 로그인 정보는 이 PC의 Windows 계정으로 암호화해 보관하며, 로그아웃을 누르면 지워집니다. 방송 연결 끄기를 누르면 다음부터 자동으로 켜지지 않습니다."),
                relayText,
                Row(relayToggle, relayLogin, relayLogout),
                Heading("방송 모드"),
                Note("지금 방송하는 모드를 고르세요. 시청자 채팅 배지가 이 모드의 등급으로 표시됩니다. 적용한 값은 다음에 방송 연결을 켤 때도 그대로 쓰입니다."),
                Row(Label("모드"), relayMode),
                Row(Label("지역"), relayRegion),
                Heading("채팅 표시"),
                relayHideNicknames,
                Note("숨기기를 적용하면 닉네임과 치지직 배지가 가려지고 점수 배지와 메시지만 표시됩니다."),
                Row(apply),
                Heading("OBS 브라우저 소스 주소"),
                Note("방송 연결이 켜져 있는 동안 동작합니다. 투명 배경에 '점수 배지 · 치지직 배지 · 닉네임 · 메시지' 순서로 보입니다. 글자 크기는 주소 끝에 ?size=26처럼 붙여 바꿀 수 있습니다(기본 22)."),
                links);
        }

        /// <summary>
        /// When this PC is unpaired, the account is cleared without a network call. Otherwise the
        /// fetch goes through Run, so it is skipped if another action is in progress.
        /// </summary>
        private async Task LoadAccount()
        {
            if (!DeviceClient.Paired) { account = null; RenderAccount(); return; }
            await Run(async delegate { account = await Call("account", new JObject()); RenderAccount(); }, null);
        }

        private void RenderAccount()
        {
            // The device list is cleared first, so a null account also leaves it empty.
            devices.Items.Clear();
            if (account == null)
            {
                // Separates two cases: paired but the account could not be fetched, and never
                // paired.
                accountText.Text = DeviceClient.Paired
                    ? "연결 상태를 확인하지 못했습니다. 새로고침을 눌러주세요."
                    : "아직 연결되지 않았습니다. 아래 버튼으로 치지직에 로그인하세요.";
                return;
            }
            accountText.Text = "연결됨 · " + account["displayName"] + " (" + account["region"] + ")";
            // Any non-blank upload status is added below the account line as a warning.
            string uploadStatus = DeviceClient.UploadStatus;
            if (!string.IsNullOrWhiteSpace(uploadStatus))
                accountText.Text += "\n등급 전송 확인 필요 · " + uploadStatus;
            foreach (var d in account["devices"])
            {
                // lastSeenAt is read only when it is an integer, as Unix milliseconds converted to
                // local time. For example, 0 shows as 1970-01-01 shifted to the local zone. A
                // missing value or one of another type shows the "no record" text.
                string last = d["lastSeenAt"] != null && d["lastSeenAt"].Type == JTokenType.Integer
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)d["lastSeenAt"]).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                    : "기록 없음";
                // Tag keeps the full device id for revoke, while the list shows only its first 8
                // characters with whether it is this PC, its status and its last upload time.
                devices.Items.Add(new ListBoxItem
                {
                    Tag = (string)d["id"],
                    Content = ((string)d["id"]).Substring(0, 8)
                        + ((bool)d["current"] ? " · 이 PC" : " · 다른 기기")
                        + " · " + d["status"]
                        + " · 마지막 전송 " + last,
                });
            }
            var privacy = account["privacy"];
            // If the server returns a value with no matching item, the current selection is kept.
            Select(visibility, (string)privacy["visibility"]);
        }

        /// <summary>
        /// Runs on every timer tick, on Loaded, after every Run and after relay toggles. It redraws
        /// the relay buttons and status text from plugin.Relay.
        /// </summary>
        private void RefreshLocal()
        {
            var relay = plugin.Relay;
            relayToggle.Content = relay == null ? "방송 연결 켜기" : "방송 연결 끄기";
            relayLogin.IsEnabled = relay != null;
            relayLogout.IsEnabled = relay != null;
            if (relay == null)
            {
                relayText.Text = "방송 연결 OFF";
            }
            else
            {
                var snap = relay.Status();
                // Known session codes map to fixed text, and any other code is shown raw after a
                // label. Badge status follows the same pattern, with any code other than CONNECTED
                // or UNAVAILABLE shown as waiting.
                string session = snap.Session == "SUBSCRIBED" ? "치지직 채팅 구독 중"
                    : snap.Session == "LOGIN_REQUIRED" ? "스트리머 로그인 필요" : "치지직 상태 " + snap.Session;
                relayText.Text = "방송 연결 ON · " + session +
                    " · 배지 " + (snap.Badges == "CONNECTED" ? "정상" : snap.Badges == "UNAVAILABLE" ? "조회 실패" : "대기");
                // Sync is put off while the user is focused on a relay dropdown or has one open,
                // so a tick cannot change a choice they are in the middle of making.
                if (!relayMode.IsKeyboardFocusWithin && !relayRegion.IsKeyboardFocusWithin
                    && !relayMode.IsDropDownOpen && !relayRegion.IsDropDownOpen)
                {
                    if (!relaySynced)
                    {
                        Select(relayMode, snap.Mode);
                        Select(relayRegion, snap.Region);
                        relayHideNicknames.IsChecked = snap.HideNicknames;
                        relaySynced = true;
                    }
                }
            }
            // With no relay running, the flag is cleared so the next relay that starts has its
            // settings loaded.
            if (relay == null) relaySynced = false;
        }

        /// <summary>
        /// DeviceClient.Settings is called synchronously on a pool thread so the UI stays
        /// responsive. The awaiting code resumes on the UI thread.
        /// </summary>
        private static Task<JObject> Call(string route, JObject body)
        {
            return Task.Run(delegate { return DeviceClient.Settings(route, body); });
        }

        /// <summary>
        /// The shared wrapper for server actions. It runs only when nothing else is busy and shows
        /// done only if work finishes without throwing. Any exception becomes a notice through
        /// Explain. The finally block always clears busy and the cursor and calls RefreshLocal.
        /// </summary>
        private async Task Run(Func<Task> work, string done)
        {
            if (busy) return;
            busy = true;
            Cursor = System.Windows.Input.Cursors.Wait;
            try { await work(); if (done != null) Say(done); }
            catch (Exception ex) { Say(Explain(ex)); }
            finally { busy = false; Cursor = null; RefreshLocal(); }
        }

        /// <summary>
        /// Network-level failures, HttpRequestException or TaskCanceledException, get one
        /// connectivity message whatever their text. Other exceptions are matched on their message
        /// as a code; for example, "BUSY" becomes the retry-later text, and unknown codes are shown
        /// raw in parentheses.
        /// </summary>
        private static string Explain(Exception ex)
        {
            string text = ex.Message ?? "";
            if (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException)
                return "서비스에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도하세요.";
            switch (text)
            {
                case "DEVICE_REQUIRED":
                    return "먼저 연결·기기 탭에서 치지직 로그인 / 랭크 연결을 하세요.";
                case "DEVICE_REVOKED":
                case "DEVICE_TOKEN_REQUIRED":
                    return "이 PC의 연결이 해제되었습니다. 연결·기기 탭에서 다시 연결하세요.";
                case "HDT_ACCOUNT_REGION_REQUIRED":
                    return "하스스톤 게임을 실행해 메인 화면까지 들어간 뒤 다시 누르세요. 배틀넷 앱(런처)만 켜서는 게임 계정을 읽을 수 없습니다.";
                case "ACCOUNT_SWITCH_REQUIRES_PAIRING":
                    return "지금 하스스톤 계정이 연결된 계정과 다릅니다. 연결·기기 탭에서 다시 연결하세요.";
                case "STREAMER_BLOCKED":
                    return "운영자 정책으로 이 채널은 방송 기능을 쓸 수 없습니다.";
                case "BUSY":
                    return "등급 전송이 진행 중입니다. 잠시 후 다시 시도하세요.";
                case "RELAY_LOOKUP_CONSENT_REQUIRED":
                    return "정확한 수치를 공개하려면 배지 조회 범위를 읽고 동의 항목을 선택하세요.";
                case "PAIR_TIMEOUT":
                    return "로그인 시간이 지났습니다. 다시 시도하세요.";
                default:
                    return "처리하지 못했습니다. (" + text + ")";
            }
        }

        private void Say(string text) { notice.Text = text; }

        private static void Browse(string url)
        {
            // UseShellExecute lets the shell open the URL in the default browser instead of
            // treating it as a program to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        private static ScrollViewer Scroll(UIElement element)
        {
            return new ScrollViewer { Content = element, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private static StackPanel Stack(params UIElement[] items)
        {
            var panel = new StackPanel { Margin = new Thickness(12) };
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        private static StackPanel Row(params UIElement[] items)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        private static TextBlock Heading(string t)
        {
            return new TextBlock { Text = t, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
        }

        /// <summary>
        /// Each pair holds the value sent to and compared with the server, and the label shown.
        /// Choice selects the first entry, so PRIVATE is the starting selection.
        /// </summary>
        private static readonly (string Value, string Label)[] Visibilities =
        {
            ("PRIVATE", "비공개 (기본)"),
            ("GRADE_ONLY", "등급만"),
            ("EXACT", "정확한 수치"),
        };

        private static readonly (string Value, string Label)[] Modes =
        {
            ("BG_SOLO", "전장 솔로"), ("BG_DUO", "전장 듀오"), ("STANDARD", "정규"), ("WILD", "야생"),
        };

        private static readonly (string Value, string Label)[] Regions =
        {
            ("AP", "아시아 · AP"), ("US", "미주 · US"), ("EU", "유럽 · EU"),
        };

        /// <summary>
        /// Each entry becomes one address row in the relay tab; there is currently one, the chat
        /// overlay.
        /// </summary>
        private static readonly (string Slot, string Name, string Guide)[] Overlays =
        {
            ("chat", "채팅", "권장 시작 크기 450×800"),
        };

        private static TextBlock Note(string t)
        {
            return new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 2, 0, 4) };
        }

        private static TextBlock Label(string t)
        {
            return new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 2) };
        }

        private static Button Action(string t)
        {
            return new Button { Content = t, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 4, 8, 4) };
        }

        /// <summary>
        /// Each item stores its value in Tag and shows its label. SelectedIndex is set to 0 so
        /// Value always has an item to read.
        /// </summary>
        private static ComboBox Choice((string Value, string Label)[] options)
        {
            var box = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 2, 0, 4) };
            foreach (var (value, label) in options) box.Items.Add(new ComboBoxItem { Tag = value, Content = label });
            box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// Assumes a selected ComboBoxItem with a string Tag, which holds for every box built by
        /// Choice.
        /// </summary>
        private static string Value(ComboBox c) { return (string)((ComboBoxItem)c.SelectedItem).Tag; }

        /// <summary>
        /// Finds the item whose Tag equals value. With no match, including a null value, the
        /// selection is left unchanged.
        /// </summary>
        private static void Select(ComboBox c, string value)
        {
            var item = c.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == value);
            if (item != null) c.SelectedItem = item;
        }
    }
}
