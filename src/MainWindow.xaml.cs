/*
 * Hosts the app's whole UI in a WebView2 page served from the local wwwroot folder under a virtual
 * host, and acts as the backend that answers the page's JSON commands. Messages from the page
 * enter OnWebMessage, which updates and saves App.Settings, runs checks, tools and the remote
 * session on background threads, and replies through Post, which discards anything sent before the
 * page reports "ready". Health checks go through RunCheck from four sources: an hourly timer that
 * runs one only when 24 hours have passed, a one-minute debounce after watched event-log errors,
 * page requests and InitialCheck. The _checking flag keeps these runs from overlapping. The window
 * switches between an expanded view and a small topmost mini view, remembers the expanded
 * position, hides instead of closing unless ForceClose is called, and can be hidden by a global
 * hotkey.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace PCGuard;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sizes of the two display modes; ShowExpanded and ShowMini also keep a 16-unit margin from
    /// the bottom-right corner of the work area.
    /// </summary>
    const double ExpandedW = 1040, ExpandedH = 680, MiniW = 250, MiniH = 66;
    /// <summary>
    /// Shared by the RegisterHotKey and UnregisterHotKey calls in ApplyBossKey and by the wParam
    /// match in HotkeyHook.
    /// </summary>
    const int BossHotkeyId = 19233;
    /// <summary>
    /// Virtual host mapped to the wwwroot folder; navigation and message-source checks accept only
    /// https URLs on this host.
    /// </summary>
    const string UiHost = "gameguard.example";
    /// <summary>
    /// _webReady turns true only when the page sends "ready"; until then Post drops messages and
    /// Navigate queues its target. _checkedOnce tells the ready handler whether cached results can
    /// be shown right away.
    /// </summary>
    bool _exiting, _webReady, _checking, _isMini, _checkedOnce;
    /// <summary>
    /// Only the latest navigation requested before the page is ready is kept; earlier ones are
    /// overwritten.
    /// </summary>
    string? _pendingNav;
    /// <summary>
    /// Last expanded-mode position; while null, ShowExpanded falls back to the bottom-right corner.
    /// </summary>
    double? _savedLeft, _savedTop;
    /// <summary>
    /// Update found by CheckUpdate; doUpdate needs it, and it is re-sent to the page on every
    /// ready.
    /// </summary>
    Updater.Info? _update;
    readonly SeetrolSession _seetrol = new();
    /// <summary>
    /// Fires hourly, but its handler starts a check only when the saved lastCheck is more than 24
    /// hours old or cannot be parsed.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Debounce for event-log triggers: each event restarts it, so a burst of events yields one
    /// check a minute after the last event.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _eventDelay = new() { Interval = TimeSpan.FromMinutes(1) };
    readonly List<EventLogWatcher> _watchers = new();
    /// <summary>
    /// Time a remote session was last authorised; for one hour after this the "remote" command
    /// starts a session without a code.
    /// </summary>
    DateTime _codeOkAt = DateTime.MinValue;
    /// <summary>
    /// Latest results and their timestamp, kept so a reopened page or DetailsWindow can show them
    /// without running Checker again.
    /// </summary>
    List<CheckItem> _lastChecks = new();
    string _checkedAt = "";
    /// <summary>
    /// MinValue lets the first CheckUpdate call through; after that, queries are at least 20 hours
    /// apart.
    /// </summary>
    DateTime _updateCheckedAt = DateTime.MinValue;

    /// <summary>
    /// Win32 imports for the drag message, the DWM window attribute set at SourceInitialized, and
    /// the global hotkey.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessageW(nint hWnd, int msg, nint w, nint l);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hWnd, int id);

    public MainWindow()
    {
        InitializeComponent();
        // The native calls need the HWND, which exists only from SourceInitialized; each block
        // swallows its failures so the window still opens.
        SourceInitialized += (_, _) =>
        {
            try { int on = 2; DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref on, 4); } catch { }
            try
            {
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(HotkeyHook);
                ApplyBossKey();
                // Re-registration is queued on the UI dispatcher so it runs on the thread that
                // owns the window handle.
                Tools.BossKeyChanged += () => Dispatcher.BeginInvoke(ApplyBossKey);
            }
            catch { }
        };
        // Intercepting Closing makes the X button hide the window or drop it to the mini view
        // instead of ending the app.
        Closing += OnClosing;

        // The event can fire on the worker threads that run the session calls, so handling is
        // queued on the UI thread before it touches the window or WebView.
        _seetrol.StateChanged += (state, number) => Dispatcher.BeginInvoke(() => OnSeetrolState(state, number));

        _checkTimer.Tick += async (_, _) =>
        {
            // 하루(24h) 지났을 때만 자동 실행 (켜놓은 채 열흘 지나도 하루에 한 번)
            if (!DateTime.TryParse(App.Settings.lastCheck, out var prev) || DateTime.Now - prev > TimeSpan.FromHours(24))
                await RunCheck(true);
        };
        _checkTimer.Start();
        // Stopping the timer first makes each burst of events produce a single check.
        _eventDelay.Tick += async (_, _) => { _eventDelay.Stop(); await RunCheck(true); };
        StartEventWatch();

        // Only a faulted initialisation is reported; the dialog goes through the dispatcher
        // because the continuation runs on the default scheduler, not on the UI thread.
        InitWeb().ContinueWith(t => Dispatcher.BeginInvoke(() => System.Windows.MessageBox.Show("화면을 열지 못했어요: " + t.Exception!.GetBaseException().Message, "melvador 게임 지킴이")),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    // === 보스 키 (Ctrl+Alt+Z) ===
    void ApplyBossKey()
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Unregistering first means that turning the setting off removes the hotkey and turning it
        // on again does not clash with an existing registration.
        UnregisterHotKey(hwnd, BossHotkeyId);
        if (App.Settings.bossKey)
            RegisterHotKey(hwnd, BossHotkeyId, 0x4003, 0x5A); // MOD_NOREPEAT | MOD_CONTROL | MOD_ALT, 'Z'
    }

    nint HotkeyHook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // Only WM_HOTKEY carrying this window's id is handled; every other message passes through
        // with handled left false.
        if (msg == 0x0312 && w.ToInt32() == BossHotkeyId) // WM_HOTKEY
        {
            handled = true;
            // Saves the position only in expanded mode, so the mini view's fixed corner never
            // overwrites it.
            if (IsVisible && !_isMini) { _savedLeft = Left; _savedTop = Top; }
            Hide();
            // Tools.BossHide runs on the thread pool after this window has already hidden itself.
            Task.Run(() => Tools.BossHide());
        }
        return nint.Zero;
    }

    // === 표시 모드: 자세히 ↔ 작은 창 ===
    public void ShowExpanded()
    {
        _isMini = false;
        Width = ExpandedW; Height = ExpandedH;
        Topmost = false; ShowInTaskbar = true;
        Rect wa = SystemParameters.WorkArea;
        // Example on a 1920×1040 work area with no saved position: Left = 1920 − 1040 − 16 = 864
        // and Top = 1040 − 680 − 16 = 344.
        Left = _savedLeft ?? (wa.Right - ExpandedW - 16);
        Top = _savedTop ?? (wa.Bottom - ExpandedH - 16);
        // A saved position that would push the window past the right or bottom edge is snapped
        // back to that corner; only these two edges are checked.
        if (Left + ExpandedW > wa.Right) Left = wa.Right - ExpandedW - 16;
        if (Top + ExpandedH > wa.Bottom) Top = wa.Bottom - ExpandedH - 16;
        Show();
        // Show does not restore a minimized window, so the state is reset before activation.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        WebMemory(false);
        // Tells the page the current mode; if the page is not ready yet, Post drops this and the
        // init message carries mini instead.
        Post(new { cmd = "mini", on = _isMini });
    }

    public void ShowMini()
    {
        // Stores the expanded position before the mini view overwrites Left and Top.
        if (!_isMini && IsVisible) { _savedLeft = Left; _savedTop = Top; }
        _isMini = true;
        Width = MiniW; Height = MiniH;
        Rect wa = SystemParameters.WorkArea;
        // Example on a 1920×1040 work area: Left = 1920 − 250 − 16 = 1654 and Top = 1040 − 66 − 16
        // = 958.
        Left = wa.Right - MiniW - 16; Top = wa.Bottom - MiniH - 16;
        Topmost = true; ShowInTaskbar = false;
        Show();
        WebMemory(true);
        Post(new { cmd = "mini", on = _isMini });
    }

    /// CoreWebView2 메모리 사용 — 숨김(트레이) 때 Low, 표시 때 Normal
    void WebMemory(bool low)
    {
        // Skipped while Web or CoreWebView2 is still null before InitWeb finishes; exceptions are
        // ignored because this only adjusts memory use.
        try { if (Web?.CoreWebView2 != null) Web.CoreWebView2.MemoryUsageTargetLevel = low ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal; }
        catch { }
    }

    public void StartHidden()    // 윈도우 시작과 함께: 말풍이 모드로 숨김
    {
        // Creates the HWND without showing the window, so SourceInitialized runs and the hotkey
        // works while hidden. Setting _isMini keeps a later ShowMini from saving a hidden
        // position.
        new WindowInteropHelper(this).EnsureHandle();
        _isMini = true;
        Hide();
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // ForceClose sets _exiting so its close goes through; every other close is cancelled.
        if (_exiting) return;
        e.Cancel = true;
        if (App.Settings.bubble) ShowMini();      // 말풍이 모드에선 X → 말풍이로 내려감
        else { if (IsVisible && !_isMini) { _savedLeft = Left; _savedTop = Top; } Hide(); }
    }
    public void ForceClose() { _exiting = true; Close(); }

    // === UI ↔ 백엔드 ===
    public void Navigate(string to)
    {
        if (_webReady) Post(new { cmd = "navigate", to });
        else _pendingNav = to;
    }

    async Task InitWeb()
    {
        // Keeps WebView2 user data under Store.DataDir; the null browser folder uses the installed
        // WebView2 runtime.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.DataDir, "WebView"));
        await Web.EnsureCoreWebView2Async(env);
        Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        Web.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // 메인 UI와 about: 페이지만 허용, 외부 URL은 차단
            if (!e.Uri.StartsWith($"https://{UiHost}/", StringComparison.OrdinalIgnoreCase)
                && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };
        // Popups are marked handled without creating a window, so window.open calls and links that
        // target new windows open nothing.
        Web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        Web.CoreWebView2.WebMessageReceived += OnWebMessage;
        // Lowers the memory target whenever the window is hidden or in mini mode.
        IsVisibleChanged += (_, _) => WebMemory(!IsVisible || _isMini);
        // The mapping is set before Source, so the first request to the virtual host can resolve
        // to wwwroot.
        Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
            UiHost,
            Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Allow);
        Web.Source = new Uri($"https://{UiHost}/index.html");
    }

    static string ReadResource(string name)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(name);
        // A missing embedded resource gives an empty string rather than an exception.
        if (stream == null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    void Post(object obj)
    {
        if (!_webReady) return;
        // Uses System.Text.Json defaults, so property names reach the page exactly as written in
        // C#; send failures are ignored.
        try { Web.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(obj)); }
        catch { }
    }

    async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 메인 UI가 아니면 처리하지 않음
        try
        {
            string src = e.Source ?? "";
            // Only http and https sources on another host are rejected; sources that do not start
            // with "http", such as about: pages, are still processed.
            if (src.StartsWith("http") && !src.StartsWith($"https://{UiHost}/", StringComparison.OrdinalIgnoreCase)) return;
        }
        catch { }
        JsonElement msg;
        // Malformed JSON is dropped silently, and an unknown or missing cmd falls through the
        // switch with no reply.
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; } catch { return; }
        string cmd = msg.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
        switch (cmd)
        {
            case "ready":
                // _webReady is set before the first Post so init gets through; the steps after it
                // replay what the page missed: cached results, a queued navigation and a known
                // update.
                _webReady = true;
                var st = App.Settings;
                Post(new { cmd = "init", settings = new { st.autostart, st.bubble, st.large, st.sound, st.readAloud }, tech = st.techName, hasKakao = st.kakaoUrl != "", history = st.history, version = Updater.AppVersion, hours = st.HoursText(), isOpen = st.IsOpenNow(), waitMinutes = st.waitMinutes, machine = Environment.MachineName, mini = _isMini, introDone = st.introDone,
                       resume = st.ResumePending() ? new { tut = st.resumeTut, step = st.resumeStep, remote = st.resumeRemote } : null });
                if (_checkedOnce) PostChecks();
                if (_pendingNav != null) { Post(new { cmd = "navigate", to = _pendingNav }); _pendingNav = null; }
                if (_update != null) PostUpdate();
                // 첫 실행은 바로, 다시 열 땐 앱 시작 시 이미 돌았으면 건너뜀(UI가 캐시 표시)
                if (!_checkedOnce) await RunCheck(background: true);
                // Not awaited; CheckUpdate's own 20-hour throttle decides whether Updater is
                // queried.
                CheckUpdate();
                break;
            case "resumeSave":
                // 끊겼을 때 이어서 하기 — 진행 단계 저장
            {
                string tut = msg.TryGetProperty("tut", out var tt) ? tt.GetString() ?? "" : "";
                int step = msg.TryGetProperty("step", out var ss) && ss.TryGetInt32(out var sv) ? sv : 0;
                bool remote = msg.TryGetProperty("remote", out var rr) && rr.ValueKind == JsonValueKind.True;
                bool view = msg.TryGetProperty("view", out var vv) && vv.ValueKind == JsonValueKind.True;
                // tut must be 1–40 letters, digits or hyphens and step must be 0–49; otherwise
                // nothing is saved. Example: tut "wifi-1" with step 3 is stored, but step 50 is
                // ignored.
                if (tut.Length == 0 || tut.Length > 40 || !tut.All(ch => char.IsLetterOrDigit(ch) || ch == '-')
                    || step < 0 || step >= 50) break;
                App.Settings.resumeTut = tut;
                App.Settings.resumeStep = step;
                App.Settings.resumeRemote = remote;
                App.Settings.resumeView = view;
                // Uses the round-trip "o" format, which DateTime.TryParse reads back exactly.
                App.Settings.resumeAt = DateTime.Now.ToString("o");
                Store.Save(App.Settings);
                break;
            }
            case "resumeClear":
                // Saves only when something is pending; resumeStep and resumeView keep their
                // values.
                if (App.Settings.resumeTut != "")
                {
                    App.Settings.resumeTut = "";
                    App.Settings.resumeAt = "";
                    App.Settings.resumeRemote = false;
                    Store.Save(App.Settings);
                }
                break;
            case "introDone":
                App.Settings.introDone = true;
                Store.Save(App.Settings);
                break;
            case "guideReport":
            case "missed":
                // 직접 신고 기록 (최근 50건)
            {
                string text = msg.TryGetProperty("text", out var gt) ? gt.GetString() ?? "" : "";
                // Line breaks are flattened and the text cut to 80 characters before the empty
                // check, so whitespace-only input is dropped. Entries are stamped with month-day
                // and time, inserted newest first, and the list is cut back to 50.
                text = text.Replace("\r", " ").Replace("\n", " ").Trim();
                if (text.Length > 80) text = text[..80];
                if (text == "") break;
                var list = cmd == "missed" ? App.Settings.missedSearches : App.Settings.guideReports;
                list.Insert(0, $"{DateTime.Now:MM-dd HH:mm} {text}");
                if (list.Count > 50) list.RemoveRange(50, list.Count - 50);
                Store.Save(App.Settings);
                break;
            }
            case "rate":
                if (App.Settings.history.Count > 0)
                {
                    // Rates the newest history entry; a missing or non-integer stars value stores
                    // 0, and any other value is clamped to 1–5, so 9 becomes 5.
                    App.Settings.history[0].rating = msg.TryGetProperty("stars", out var rv) && rv.TryGetInt32(out var n) ? Math.Clamp(n, 1, 5) : 0;
                    App.Settings.history[0].comment = msg.TryGetProperty("comment", out var cv) ? cv.GetString() ?? "" : "";
                    Store.Save(App.Settings);
                }
                break;
            case "kakao":
                // 카톡 오픈채팅 링크 — 카카오 주소일 때만 엶
                string kurl = App.Settings.kakaoUrl ?? "";
                // Opens the link with the shell only if it parses as an absolute https URL whose
                // host ends with one of the two domains.
                if (Uri.TryCreate(kurl, UriKind.Absolute, out var ku) && ku.Scheme == Uri.UriSchemeHttps
                    && (ku.Host.EndsWith("kakao.com", StringComparison.OrdinalIgnoreCase) || ku.Host.EndsWith("kakao.co.kr", StringComparison.OrdinalIgnoreCase)))
                    Process.Start(new ProcessStartInfo(kurl) { UseShellExecute = true });
                break;
            case "doUpdate":
                if (_update != null)
                {
                    Post(new { cmd = "updating" });
                    // On success the app exits; otherwise the page is told that the install
                    // failed.
                    if (await Updater.Install(_update, App.Settings)) ((App)System.Windows.Application.Current).ExitApp();
                    else Post(new { cmd = "updateFail" });
                }
                break;
            case "check":
                await RunCheck(background: false);
                break;
            case "getStatus":
                // SysInfo.Status runs off the UI thread, and its result is posted as returned,
                // without a cmd wrapper.
                Post(await Task.Run(() => SysInfo.Status()));
                break;
            case "remoteCode":
                string code = (msg.TryGetProperty("code", out var dv) ? dv.GetString() ?? "" : "").Trim();
                string memo = msg.TryGetProperty("message", out var mv) ? mv.GetString() ?? "" : "";
                // The trimmed code is compared ordinally and case-sensitively with the stored
                // code.
                if (code != App.Settings.remoteCode)
                { Post(new { cmd = "code", ok = false }); break; }
                // A correct code opens the one-hour window used by "remote", adds the memo as a
                // new history entry, and starts the session.
                _codeOkAt = DateTime.Now;
                App.Settings.history.Insert(0, new HistoryItem { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), message = memo });
                Store.Save(App.Settings);
                Post(new { cmd = "code", ok = true, history = App.Settings.history });
                StartRemote();
                break;
            case "remoteStart":
                // 매장이 접수 코드를 정하지 않았을 때만 코드 없이 접수 기록 후 원격을 시작합니다.
                if (App.Settings.remoteCode != "")
                { Post(new { cmd = "code", ok = false }); break; }
                string sm = msg.TryGetProperty("message", out var sv2) ? sv2.GetString() ?? "" : "";
                _codeOkAt = DateTime.Now;
                App.Settings.history.Insert(0, new HistoryItem { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), message = sm });
                Store.Save(App.Settings);
                Post(new { cmd = "code", ok = true, history = App.Settings.history });
                StartRemote();
                break;
            case "remote":
                if (DateTime.Now - _codeOkAt < TimeSpan.FromHours(1)) StartRemote();
                else Post(new { cmd = "remote", state = "needCode", number = "" });
                break;
            case "isOpen":
                Post(new { cmd = "hours", isOpen = App.Settings.IsOpenNow(), text = App.Settings.HoursText() });
                break;
            case "endRemote":
                // Stop and the StillOpen query run off the UI thread; the page is warned only if
                // the session still reports open after stopping.
                await Task.Run(() => _seetrol.Stop(true));
                if (await Task.Run(() => _seetrol.StillOpen)) Post(new { cmd = "remote", state = "stillOpen", number = "" });
                break;
            case "accept":
                // When Accept returns false, the page is asked to have the user accept by hand and
                // is given the session number.
                if (!await Task.Run(() => _seetrol.Accept())) Post(new { cmd = "remote", state = "acceptManual", number = _seetrol.Number });
                break;
            case "reject":
                await Task.Run(() => _seetrol.Reject());
                break;
            case "tool":
                string name = msg.TryGetProperty("name", out var tn) ? tn.GetString() ?? "" : "";
                string arg = msg.TryGetProperty("arg", out var ta) ? ta.GetString() ?? "" : "";
                // req is echoed back as its raw JSON text so the page can pair the reply with its
                // request; it is empty when absent.
                string reqId = msg.TryGetProperty("req", out var ri) ? ri.ToString() : "";
                var result = await Task.Run(() => Tools.Run(name, arg));
                // 종합 진단·견적 문의 결과는 클립보드에도 복사
                if (name == "pc-info" || name.StartsWith("upg-"))
                    if (result.lines.Count > 0)
                    {
                        // Upgrade quotes get a header with the machine name; pc-info copies the
                        // lines alone.
                        string prefix = name.StartsWith("upg-") ? "[궁구미컴퓨터 견적 문의 · " + Environment.MachineName + "]\r\n" : "";
                        try { System.Windows.Clipboard.SetText(prefix + string.Join("\r\n", result.lines)); result.message += " (복사됨)"; } catch { }
                    }
                Post(new { cmd = "tool", name, req = reqId, result });
                break;
            case "setSettings":
                if (msg.TryGetProperty("settings", out var s))
                {
                    // autostart, bubble and large are required: GetProperty throws if one is
                    // missing, before Store.Save runs. sound and readAloud are optional.
                    App.Settings.autostart = s.GetProperty("autostart").GetBoolean();
                    App.Settings.bubble = s.GetProperty("bubble").GetBoolean();
                    App.Settings.large = s.GetProperty("large").GetBoolean();
                    if (s.TryGetProperty("sound", out var so)) App.Settings.sound = so.GetBoolean();
                    if (s.TryGetProperty("readAloud", out var rd)) App.Settings.readAloud = rd.GetBoolean();
                    Store.Save(App.Settings);
                    // The autostart registration is applied only after the settings are saved.
                    Store.ApplyAutostart(App.Settings.autostart);
                }
                break;
            case "mini":
                if (App.Settings.bubble) ShowMini();
                else { _savedLeft = Left; _savedTop = Top; Hide(); }
                break;
            case "expand":
                ShowExpanded();
                break;
            case "drag":
                // Dragging is ignored in the mini view, whose position is fixed to the corner.
                if (_isMini) break;
                ReleaseCapture();
                SendMessageW(new WindowInteropHelper(this).Handle, 0xA1, 0x2, nint.Zero);
                _savedLeft = Left; _savedTop = Top;
                break;
            case "details":
                // Each request opens a new details window over the cached results, owned by this
                // window.
                new DetailsWindow(_lastChecks) { Owner = this }.Show();
                break;
        }
    }

    async Task RunCheck(bool background)
    {
        // Returns at once while a check is running, so overlapping timer, event and page triggers
        // collapse into one run. finally clears the flag even when Checker throws, though the
        // exception still propagates.
        if (_checking) return;
        _checking = true;
        try { _lastChecks = await Task.Run(() => Checker.Run()); }
        finally { _checking = false; }
        // Results are stamped and saved only after a successful run; lastCheck feeds the 24-hour
        // rule of the hourly timer.
        _checkedOnce = true;
        _checkedAt = DateTime.Now.ToString("MM-dd HH:mm");
        App.Settings.lastCheck = DateTime.Now.ToString("o");
        Store.Save(App.Settings);
        PostChecks();

        // Only background runs may pop up the window; a check started from the page just posts its
        // results.
        if (background)
        {
            CheckUpdate();
            // 월 1회 (30일) 보고서 표시
            if (!DateTime.TryParse(App.Settings.lastReport, out var lrAt))
            {
                // A missing or unparseable lastReport is set to now, so the first report appears
                // 30 days later, not immediately.
                App.Settings.lastReport = DateTime.Now.ToString("o");
                Store.Save(App.Settings);
            }
            else if (DateTime.Now - lrAt > TimeSpan.FromDays(30))
            {
                App.Settings.lastReport = DateTime.Now.ToString("o");
                Store.Save(App.Settings);
                ShowExpanded();
                Navigate("report");
                return; // 보고서를 띄울 땐 결과 경고창은 다음 점검(갱신)으로 미룸
            }
            // 확실한 문제(빨간)가 "새로" 생겼을 때만 창을 엽니다 — 계속 뜨면 거슬림
            var reds = _lastChecks.Where(x => x.Level == 0).Select(x => x.Simple).ToList();
            // The signature is the Simple texts of the Level 0 items joined by "|". Reds A and B
            // give "A|B"; the same pair on the next check stays quiet, while adding C gives
            // "A|B|C" and opens the result page.
            string sig = string.Join("|", reds);
            if (reds.Count > 0 && sig != App.Settings.lastAlert)
            {
                App.Settings.lastAlert = sig;
                Store.Save(App.Settings);
                ShowExpanded();
                Navigate("result");
            }
            else if (reds.Count == 0 && App.Settings.lastAlert != "")
            {
                // Clearing the signature once no reds remain lets the same problem raise an alert
                // again if it comes back.
                App.Settings.lastAlert = "";
                Store.Save(App.Settings);
            }
        }
    }

    async Task CheckUpdate()
    {
        // The timestamp is set before the await, so other calls within 20 hours return early even
        // while the first is in flight; a null result keeps any earlier _update.
        if (DateTime.Now - _updateCheckedAt < TimeSpan.FromHours(20)) return;
        _updateCheckedAt = DateTime.Now;
        var u = await Updater.Check(App.Settings);
        if (u != null) { _update = u; PostUpdate(); }
    }

    /// <summary>
    /// Callers call this only when _update is set.
    /// </summary>
    void PostUpdate() => Post(new { cmd = "update", version = _update!.version, notes = _update.notes });

    /// <summary>
    /// Sends each CheckItem with lowercase field names, together with the time of the run.
    /// </summary>
    void PostChecks() => Post(new
    {
        cmd = "checkResult",
        at = _checkedAt,
        items = _lastChecks.Select(x => new { level = x.Level, simple = x.Simple, detail = x.Detail, advice = x.Advice })
    });

    /// <summary>
    /// Starts a background check from outside this window.
    /// </summary>
    public async void InitialCheck() => await RunCheck(true);

    // === 실시간 감시: Windows 이벤트 로그 (CPU 사용량 거의 없음) ===
    void StartEventWatch()
    {
        // XPath filters for the System and Application logs; only records that match them raise
        // EventRecordWritten.
        var logs = new (string log, string query)[]{
            ("System", "*[System[(Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2)) or " +
                       "(Provider[@Name='disk' or @Name='Ntfs' or @Name='Microsoft-Windows-Ntfs'] and (EventID=7 or EventID=50 or EventID=55 or EventID=153)) or " +
                       "(Provider[@Name='Display'] and EventID=4101) or " +
                       "(Provider[@Name='nvlddmkm'] and (Level=1 or Level=2))]]"),
            ("Application", "*[System[(Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002)]]")};
        foreach (var (log, query) in logs)
        {
            try
            {
                // A log that cannot be opened or queried is skipped, and the other watcher still
                // runs.
                var watcher = new EventLogWatcher(new EventLogQuery(log, PathType.LogName, query));
                watcher.EventRecordWritten += (_, e) =>
                {
                    // 알림 생성·표시 전에 반드시 이벤트 핸들을 닫습니다.
                    try { e.EventRecord?.Dispose(); } catch { }
                    // The handler runs on a watcher thread, so the debounce timer is restarted
                    // through the dispatcher.
                    Dispatcher.BeginInvoke(() => { _eventDelay.Stop(); _eventDelay.Start(); }); // 1분 뒤 1회만
                };
                watcher.Enabled = true;
                // Keeping the watchers in a field holds a reference to each enabled watcher.
                _watchers.Add(watcher);
            }
            catch { }
        }
    }

    void StartRemote()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "4594.exe");
        // The session executable must sit beside the app and pass Sec.SeetrolOk; otherwise the
        // page gets a failed state and nothing starts.
        if (!File.Exists(exe) || !Sec.SeetrolOk(exe, out _))
        {
            Post(new { cmd = "remote", state = "failed", number = "" });
            return;
        }
        // Start runs on the thread pool; its progress returns through StateChanged to
        // OnSeetrolState.
        Task.Run(() => _seetrol.Start(exe));
    }

    void OnSeetrolState(string state, string number)
    {
        // Every state is forwarded to the page. Topmost is set on incoming and released on
        // connected or ended; other states leave it as it is.
        Post(new { cmd = "remote", state, number });
        if (state == "incoming")            // 원격 요청이 들어오면 자동으로 창을 띄움
        {
            ShowExpanded();
            Topmost = true;                 // 다른 창 뒤에 가려지지 않게 잠시 맨 앞으로
            Navigate("incoming");
        }
        else if (state == "connected" || state == "ended") Topmost = false;
    }
}
