/*
 * Drives an external remote-support program's windows, which it finds anew on every call from
 * process names, process IDs and window titles. It presses the program's login button and watches
 * for a request dialog that the host app can accept or reject. Start kills any leftover windows,
 * may launch an elevated copy of this executable as a helper (RunAgent), and then starts a
 * background Loop thread tagged with a generation number; Stop or a later Start makes an older
 * loop quit through Dead. The loop and Accept/Reject share _dialog, _accepted and _rejected under
 * _lock and report progress as state strings through StateChanged. When the helper is running, the
 * unelevated side only sets named events and the helper presses the buttons itself.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

namespace PCGuard;

/// <summary>
/// 시트롤 원격 화면의 컨트롤을 직접 눌러 자동 로그인/응답한다.
/// 좌표·핸들을 실행 때마다 새로 찾는다.
/// 어떤 클릭이 먹히는지 모르니 여러 방식을 순서대로 시도하고 로그에 남긴다.
/// </summary>
public class SeetrolSession
{
    /// <summary>
    /// Connection number read from the logged-in window; cleared on Start and passed as the second
    /// argument of every StateChanged raise.
    /// </summary>
    private string _number = "";
    /// <summary>
    /// Receives (state, number) with states such as launching, failed, manual, loggedIn, incoming,
    /// connected and ended; raised both from the Start caller and from the loop thread, so handlers
    /// may run on a background thread.
    /// </summary>
    public event Action<string, string>? StateChanged;
    public string Number => _number;

    /// <summary>
    /// Serialises the loop's dialog detection and close handling with Accept and Reject, so _dialog
    /// is not replaced or cleared while a click on it is in progress.
    /// </summary>
    private readonly object _lock = new object();

    private Process? _proc;
    /// <summary>
    /// Written by Start/Stop on the caller's thread and read by the loop thread, hence volatile.
    /// </summary>
    private volatile bool _stop;
    private volatile int _gen;
    private IntPtr _main;
    private IntPtr _dialog;

    public SeetrolSession() { }
    public void Start(string exe)
    {
        Stop(false);
        // Stop(false) has just killed the processes; WaitUntil polls every 400 ms, so windows get
        // about 4 s to vanish before a second kill.
        if (!WaitUntil(() => SeetrolTopWindows().Count == 0, 4000))
        {
            Log("이전 시트롤 창이 남아 있음 → 다시 종료");
            KillAll();
            Thread.Sleep(800);
        }
        // True only when windows survived even the second kill; in that case no direct launch
        // happens below.
        bool reuse = SeetrolTopWindows().Count > 0;

        // The new generation is captured before the thread starts; Loop copies it into the
        // thread-static _loopGen, and any older loop still running sees a mismatch.
        int gen = ++_gen;
        _stop = false;
        _accepted = false;
        _rejected = false;
        _main = IntPtr.Zero;
        _dialog = IntPtr.Zero;
        _number = "";
        Raise("launching");
        Log($"===== 원격 시작 (회차 {gen}, 우리 앱 관리자권한={IsElevated(Environment.ProcessId)}, 남은 창 재사용={reuse}) =====");

        try
        {
            // The helper is tried first and launches the program itself; a direct launch happens
            // only when no helper was started and no window remains.
            if (!TryStartAgent(exe) && !reuse)
                _proc = Process.Start(new ProcessStartInfo(exe)
                { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }
        catch (Exception ex) { Log("실행 실패: " + ex.Message); Raise("failed"); return; }

        // Background thread, so an unfinished loop does not keep the app's process alive.
        new Thread(() => Loop(gen)) { IsBackground = true }.Start();
    }

    private void Raise(string state)
    {
        StateChanged?.Invoke(state, _number);
    }


    public bool StillOpen => SeetrolTopWindows().Count > 0;

    /// <summary>
    /// Only meaningful on a Loop thread: it becomes true after Stop, or after a newer Start has
    /// incremented _gen past this thread's _loopGen.
    /// </summary>
    bool Dead => _stop || _loopGen != _gen;

    /// <summary>
    /// Thread-static, so each Loop thread carries its own generation number.
    /// </summary>
    [ThreadStatic] static int _loopGen;

    // ---------- 도우미 (관리자 권한 시트롤 담당) ----------

    private const string EvAccept = @"Local\FendaniaGameGuard_SA_Accept";
    private const string EvReject = @"Local\FendaniaGameGuard_SA_Reject";
    private const string EvQuit = @"Local\FendaniaGameGuard_SA_Quit";

    /// <summary>
    /// Created once and reused for later sessions. Accept and Reject are auto-reset, so each Set
    /// releases one wait; Quit is manual-reset and stays signalled until reset.
    /// </summary>
    private EventWaitHandle? _evAccept, _evReject, _evQuit;
    private Process? _agent;

    private bool AgentAlive
    {
        // HasExited can throw for a process handle that cannot be queried; that case counts as not
        // alive.
        get { try { return _agent != null && !_agent.HasExited; } catch { return false; } }
    }

    private bool TryStartAgent(string exe)
    {
        if (!App.Settings.seetrolAgent) return false;
        try
        {
            // The events must exist before the helper starts, because the helper opens them with
            // OpenExisting and stops if any is missing.
            _evAccept ??= new EventWaitHandle(false, EventResetMode.AutoReset, EvAccept);
            _evReject ??= new EventWaitHandle(false, EventResetMode.AutoReset, EvReject);
            _evQuit ??= new EventWaitHandle(false, EventResetMode.ManualReset, EvQuit);
            // Clears a quit signal left over from an earlier session; otherwise the new helper
            // would see it at once and end.
            _evQuit.Reset();

            // The runas verb asks for elevation; declining the prompt throws the Win32Exception
            // caught below, and the caller then falls back to a direct launch.
            _agent = Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
                "--seetrol-agent \"" + exe + "\"")
            { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(exe) });
            Log("도우미 시작 (관리자 권한 요청 승인됨)");
            return _agent != null;
        }
        catch (Win32Exception) { Log("도우미: 확인 창에서 '아니요' → 기존 방식"); return false; }
        catch (Exception e) { Log("도우미 시작 실패: " + e.Message); return false; }
    }

    private bool AgentAccept()
    {
        if (!AgentAlive || _evAccept == null) return false;
        _evAccept.Set();
        // The click happens in the helper process, so the only visible result is the dialog
        // closing or hiding, polled for up to 5 s; if _dialog is already zero this succeeds at
        // once.
        bool ok = WaitUntil(() => _dialog == IntPtr.Zero || !IsWindow(_dialog) || !IsWindowVisible(_dialog), 5000);
        Log("도우미 허용 신호 → " + (ok ? "확인 창 닫힘" : "창 그대로"));
        return ok;
    }

    private bool AgentReject()
    {
        // Returns right after signalling without waiting; the loop later sees the dialog close
        // and, because _rejected is set, reports loggedIn.
        if (!AgentAlive || _evReject == null) return false;
        _evReject.Set();
        return true;
    }

    private void AgentQuit()
    {
        if (_evQuit == null) return;
        _evQuit.Set();
        // Gives the helper up to 4 s to log out and exit; _agent is cleared whether or not it
        // exited.
        try { if (AgentAlive) _agent!.WaitForExit(4000); } catch { }
        _agent = null;
    }

    /// <summary>도우미 본체: 관리자 권한으로 시트롤을 대신 돌린다.</summary>
    public static void RunAgent(string exe)
    {
        // Used only for its window-finding helpers; no Loop thread runs in the helper process.
        var s = new SeetrolSession();
        Log("[도우미] 시작: 관리자권한=" + IsElevated(Environment.ProcessId)
            + " 권한수준=" + Integrity(Environment.ProcessId));

        // 실행할 시트롤은 이 프로그램 폴더의 4594.exe 하나로 고정. 인자로 받은 경로가
        // 그것과 다르거나 가짜(제목·설명이 시트롤이 아님)면 관리자 권한으로 띄우지 않는다
        string own = Path.Combine(AppContext.BaseDirectory, "4594.exe");
        // Both paths go through GetFullPath and are compared case-insensitively, so relative or
        // differently cased paths to the same file still match.
        if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(own), StringComparison.OrdinalIgnoreCase)
            || !File.Exists(own))
        { Log("[도우미] 실행 파일 경로가 달라 중단: " + exe); return; }
        if (!Sec.SeetrolOk(own, out string why))
        { Log("[도우미] 시트롤 파일 확인 실패로 중단: " + why); return; }

        EventWaitHandle accept, reject, quit;
        try
        {
            // Throws when the unelevated app did not create the events, which ends the helper.
            accept = EventWaitHandle.OpenExisting(EvAccept);
            reject = EventWaitHandle.OpenExisting(EvReject);
            quit = EventWaitHandle.OpenExisting(EvQuit);
        }
        catch (Exception e) { Log("[도우미] 신호를 열지 못함: " + e.Message); return; }

        try
        {
            // 설치본 4594.exe는 중복 실행하면 바로 꺼지므로 창이 없을 때만 실행
            if (s.SeetrolTopWindows().Count == 0)
                s._proc = Process.Start(new ProcessStartInfo(own)
                { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(own) });

            // Also ends early when quit is already signalled; because that event is manual-reset,
            // the wait loop below then sees it at once, logs out and kills the program.
            if (!WaitUntil(() => s.FindMainWindow() != IntPtr.Zero || quit.WaitOne(0), 20000))
            { Log("[도우미] 시트롤 창 없음"); return; }

            s._main = s.FindMainWindow();
            foreach (IntPtr w in s.SeetrolTopWindows())
            {
                GetWindowThreadProcessId(w, out uint pid);
                Log($"[도우미] 시트롤 창 '{Text(w)}' PID={pid} 관리자권한={IsElevated((int)pid)} 권한수준={Integrity((int)pid)}");
            }

            // ID가 서버에서 받아질 때까지 기다린 뒤 버튼을 누른다
            WaitUntil(() => EditText(s._main) != "", 10000);
            Thread.Sleep(2000);

            bool li = s.LoggedInWindow() != IntPtr.Zero;
            // Each of the five click methods is tried once; the main handle is looked up again if
            // it died, and each attempt waits up to 3 s for a logged-in window.
            for (int m = 0; m < ClickMethods && !li && !quit.WaitOne(0); m++)
            {
                if (!IsWindow(s._main))
                {
                    IntPtr fresh = s.FindMainWindow();
                    if (fresh != IntPtr.Zero) s._main = fresh;
                }
                bool sent = ClickButton(s._main, new[] { "로그인" }, m);
                li = WaitUntil(() => s.LoggedInWindow() != IntPtr.Zero, 3000);
                Log($"[도우미] 로그인 방식{m + 1}({MethodName(m)}): {(sent ? "보냄" : "버튼 못 찾음")} → {(li ? "성공" : "안 됨")}");
            }
            if (!li) Log("[도우미] 자동 로그인 실패 → 고객 직접 누름 안내(앱이 처리)");

            // WaitAny returns the index of the signalled handle (0 accept, 1 reject, 2 quit) or
            // WaitHandle.WaitTimeout after 1 s.
            var sig = new WaitHandle[] { accept, reject, quit };
            var sw = Stopwatch.StartNew();
            int gone = 0;
            // The helper ends on its own after four hours at most.
            while (sw.Elapsed < TimeSpan.FromHours(4))
            {
                int n = WaitHandle.WaitAny(sig, 1000);
                if (n == 0 || n == 1)
                {
                    // The dialog is found fresh on each signal; s._main was set above, so
                    // FindDialog skips the main window.
                    IntPtr dlg = s.FindDialog();
                    if (dlg == IntPtr.Zero) { Log("[도우미] 확인 창이 없음"); continue; }
                    if (n == 0)
                    {
                        // Methods run in order until one makes the dialog close or hide within 2.5
                        // s; a method that cannot find the button is skipped without a log line.
                        bool done = false;
                        for (int m = 0; m < ClickMethods && !done; m++)
                            if (ClickButton(dlg, OkWords, m))
                            { done = WaitUntil(() => !IsWindow(dlg) || !IsWindowVisible(dlg), 2500); Log($"[도우미] 허용 방식{m + 1}: {(done ? "성공" : "창 그대로")}"); }
                    }
                    else
                    {
                        // 취소 버튼을 못 누르면 창을 닫아 거절한다
                        if (!ClickButton(dlg, CancelWords)) PostMessageW(dlg, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        Log("[도우미] 거절 처리");
                    }
                }
                else if (n == 2)
                {
                    // The quit path logs out first so the session ends cleanly before the
                    // processes are killed.
                    IntPtr win = s.LoggedInWindow();
                    if (win != IntPtr.Zero)
                    { ShowWindow(win, SW_RESTORE); ClickButton(win, new[] { "로그아웃" }); Thread.Sleep(1000); }
                    s.KillAll();
                    Log("[도우미] 종료 신호 → 시트롤 종료");
                    return;
                }
                // Counts milliseconds with no program process, resetting to 0 when one reappears;
                // with no signals arriving, about 11 empty one-second passes give 11000 > 10000
                // and end the helper.
                gone = s.ProcessGone() ? gone + 1000 : 0;
                if (gone > 10000) { Log("[도우미] 시트롤 종료됨 → 도우미 끝"); return; }
            }
        }
        catch (Exception e) { Log("[도우미] 오류: " + e); }
    }

    private static string Integrity(int pid)
    {
        // Failure to open the process or its token yields a "확인불가" label, never an exception.
        IntPtr p = OpenProcess(0x1000, false, pid);
        if (p == IntPtr.Zero) return "확인불가";
        try
        {
            if (!OpenProcessToken(p, 0x0008, out IntPtr tok)) return "확인불가(토큰)";
            try
            {
                // This first call passes zero length only to learn the required buffer size in nl.
                GetTokenInformationBuf(tok, 25, IntPtr.Zero, 0, out int nl);
                if (nl <= 0) return "확인불가";
                IntPtr buf = Marshal.AllocHGlobal(nl);
                try
                {
                    if (!GetTokenInformationBuf(tok, 25, buf, nl, out _)) return "확인불가";
                    // The buffer begins with a pointer to a SID; its last sub-authority is the RID
                    // that is compared. For example, rid 0x3000 gives "관리자(High)" and 0x2000 gives
                    // "보통(Medium)".
                    IntPtr sid = Marshal.ReadIntPtr(buf);
                    int cnt = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    int rid = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(cnt - 1)));
                    return rid >= 0x4000 ? "시스템" : rid >= 0x3000 ? "관리자(High)" : rid >= 0x2000 ? "보통(Medium)" : "낮음";
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { CloseHandle(tok); }
        }
        finally { CloseHandle(p); }
    }

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "GetTokenInformation")]
    private static extern bool GetTokenInformationBuf(IntPtr token, int cls, IntPtr info, int len, out int retLen);
    [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
    [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint n);

    /// <summary>
    /// Matches the five labels in MethodName, indices 0 to 4.
    /// </summary>
    private const int ClickMethods = 5;

    public void Stop(bool logout = true)
    {
        // _stop is set first so the loop stops acting. The helper is told to quit before this
        // instance tries to log out, and AgentQuit waits up to 4 s for the helper to log out and
        // kill the program.
        _stop = true;
        AgentQuit();
        try
        {
            // Start passes false so that a fresh launch skips the logout click.
            IntPtr li = logout ? LoggedInWindow() : IntPtr.Zero;
            if (li != IntPtr.Zero)
            {
                ShowWindow(li, SW_RESTORE);
                ClickButton(li, new[] { "로그아웃" });
                Thread.Sleep(1000);
            }
        }
        catch { }
        KillAll();
        _proc = null;
        _main = _dialog = IntPtr.Zero;
    }

    private void KillAll()
    {
        // Joins the known program PIDs with the owners of every matched window, because a title
        // match can come from a process not in the name list.
        var pids = SeetrolPids();
        foreach (IntPtr w in SeetrolTopWindows())
        {
            GetWindowThreadProcessId(w, out uint pid);
            pids.Add(pid);
        }
        // A title match could belong to this app's own process, which must never be killed here.
        pids.Remove((uint)Environment.ProcessId);
        foreach (uint pid in pids)
        {
            try
            {
                Process p = Process.GetProcessById((int)pid);
                // Kill(true) ends the whole process tree; failures are only logged.
                p.Kill(true);
                if (!p.WaitForExit(2000)) Log($"종료 안 됨: {p.ProcessName}({pid})");
            }
            catch (Exception e) { Log($"종료 실패 PID {pid}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Logging only: one line per matched window with PID, name, path and elevation. Reading
    /// MainModule can throw, and then the error message is logged in place of the path.
    /// </summary>
    private void LogProcessInfo()
    {
        foreach (IntPtr w in SeetrolTopWindows())
        {
            GetWindowThreadProcessId(w, out uint pid);
            string name = "?", path = "?";
            try
            {
                Process p = Process.GetProcessById((int)pid);
                name = p.ProcessName;
                path = p.MainModule?.FileName ?? "?";
            }
            catch (Exception e) { path = "읽기 실패(" + e.Message + ")"; }
            Log($"창 '{Text(w)}' PID={pid} 이름={name} 경로={path} 관리자권한={IsElevated((int)pid)}");
        }
    }

    /// <summary>시트롤이 관리자 권한으로 떠 있으면 우리 앱도 관리자 권한이어야 버튼을 누를 수 있다.</summary>
    private static string IsElevated(int pid)
    {
        IntPtr p = OpenProcess(0x1000, false, pid);
        if (p == IntPtr.Zero) return "확인불가";
        try
        {
            if (!OpenProcessToken(p, 0x0008, out IntPtr tok)) return "확인불가(토큰)";
            try
            {
                int elev = 0;
                // Reads a 4-byte value from the token; a nonzero value is reported as elevated
                // ("예").
                return GetTokenInformation(tok, 20, ref elev, 4, out _) ? (elev != 0 ? "예" : "아니오") : "확인불가";
            }
            finally { CloseHandle(tok); }
        }
        finally { CloseHandle(p); }
    }

    // ---------- 프로세스 ----------

    private HashSet<uint> SeetrolPids()
    {
        var pids = new HashSet<uint>();
        // The launched process counts only while it is running; HasExited errors are ignored.
        try { if (_proc != null && !_proc.HasExited) pids.Add((uint)_proc.Id); } catch { }
        foreach (string nm in new[] { "4594", "SeetrolAsk" })
            foreach (Process p in Process.GetProcessesByName(nm))
                pids.Add((uint)p.Id);
        return pids;
    }

    private bool ProcessGone() => SeetrolPids().Count == 0;

    // ---------- 창 찾기 ----------

    private List<IntPtr> SeetrolTopWindows()
    {
        // The PID set is computed once per enumeration, not once per window.
        var pids = SeetrolPids();
        var found = new List<IntPtr>();
        EnumWindows((h, l) =>
        {
            // Only visible windows qualify, so a hidden dialog or main window is never found.
            if (!IsWindowVisible(h)) return true;
            GetWindowThreadProcessId(h, out uint pid);
            string title = Text(h);
            // Checked before the PID match, so a matching title is skipped even when its process
            // belongs to the program.
            if (title.Contains("VIEW", StringComparison.OrdinalIgnoreCase)) return true; // 고객 화면
            if (pids.Contains(pid) || title.Replace(" ", "").Contains("SeetrolAsk", StringComparison.OrdinalIgnoreCase))
                found.Add(h);
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>시트롤의 메인 창 = 버튼(로그인 또는 로그아웃)이 있는 창</summary>
    private IntPtr FindMainWindow()
    {
        // Returns the first window, in enumeration order, whose collected texts include exactly
        // "로그인" or "로그아웃".
        foreach (IntPtr w in SeetrolTopWindows())
            if (AllTexts(w).Any(t => t is "로그인" or "로그아웃")) return w;
        return IntPtr.Zero;
    }

    /// <summary>
    /// FindButton and the UIA click compare these case-insensitively after Norm, but FindDialog and
    /// LoggedInWindow use List.Contains, which is case-sensitive.
    /// </summary>
    private static readonly string[] OkWords     = { "확인", "허용", "수락", "승인", "예", "OK", "Yes", "Accept", "Allow" };
    private static readonly string[] CancelWords = { "취소", "거부", "거절", "아니오", "아니요", "Cancel", "No", "Deny", "Reject" };
    /// <summary>방문 요청 대화상자 = 허용 버튼과 거절 버튼을 함께 가진 창</summary>
    private IntPtr FindDialog()
    {
        foreach (IntPtr w in SeetrolTopWindows())
        {
            // In the helper this skips s._main, since that field is set before any dialog search.
            if (w == _main) continue;
            List<string> texts = AllTexts(w);
            if (texts.Any(t => OkWords.Contains(t)) && texts.Any(t => CancelWords.Contains(t)))
                return w;
        }
        return IntPtr.Zero;
    }

    /// <summary>로그인된 창 = 확인 창이 아니면서 로그아웃 버튼이나 접속 번호가 보이는 창</summary>
    private IntPtr LoggedInWindow()
    {
        foreach (IntPtr w in SeetrolTopWindows())
        {
            List<string> texts = AllTexts(w);
            // A window holding both an accept word and a cancel word is treated as a dialog and
            // never counted as logged in.
            if (texts.Any(t => OkWords.Contains(t)) && texts.Any(t => CancelWords.Contains(t))) continue;
            if (texts.Contains("로그아웃") || ReadNumber(w) != "") return w;
        }
        return IntPtr.Zero;
    }

    // ---------- 동의 창 ----------

    /// <summary>원격 문의가 올 때까지 감시한다</summary>
    private void Loop(int gen)
    {
        _loopGen = gen;
        try
        {
            var sw = Stopwatch.StartNew();
            // Polls every 400 ms for up to 20 s and stops early once this loop is dead.
            while (!Dead && sw.ElapsedMilliseconds < 20000)
            {
                _main = FindMainWindow();
                if (_main != IntPtr.Zero) break;
                Thread.Sleep(400);
            }
            if (Dead) return;
            if (_main == IntPtr.Zero) { Log("시트롤 창을 찾지 못함"); Raise("failed"); return; }

            // ID가 서버에서 받아져 칸에 채워질 때까지 기다린 뒤 버튼을 누른다
            Thread.Sleep(2000);
            Snapshot(_main, "메인 창 (로그인 전)");
            LogProcessInfo();

            if (!WaitUntil(() => EditText(_main) != "", 10000)) Log("ID 칸이 비어 있음 (그래도 로그인 시도)");
            else Log("ID 칸: " + EditText(_main));
            Thread.Sleep(500);

            bool loggedInWindow = LoggedInWindow() != IntPtr.Zero;
            // Only methods 0 to 3 are tried here, so the physical mouse click (method 4) is never
            // used for the login in this loop.
            for (int m = 0; m < 4 && !loggedInWindow && !Dead; m++)
            {
                if (!IsWindow(_main))
                {
                    IntPtr fresh = FindMainWindow();
                    if (fresh != IntPtr.Zero) _main = fresh;
                }
                bool sent = ClickButton(_main, new[] { "로그인" }, m);
                Log($"로그인 클릭 방식{m + 1}({MethodName(m)}): {(sent ? "보냄" : "버튼 못 찾음")}");
                // Each attempt allows 2.5 s for a logged-in window to appear before moving to the
                // next method.
                loggedInWindow = WaitUntil(() => LoggedInWindow() != IntPtr.Zero, 2500);
                if (loggedInWindow) Log($"→ 방식{m + 1}로 로그인 성공");
            }

            if (Dead) return;
            if (!loggedInWindow)
            {
                // 자동 로그인이 안 되면 고객이 직접 로그인을 누르도록 안내하고 기다린다
                SnapshotAll("자동 로그인 안 됨 → 고객 직접 누름 안내");
                LogProcessInfo();
                // The window is restored and brought forward so the user can press login.
                ShowWindow(_main, SW_RESTORE);
                SetForegroundWindow(_main);
                Raise("manual");   // 화면에 '로그인' 안내를 띄운다
                // No timeout applies: the wait ends only when the loop is dead, the program exits,
                // or a logged-in window appears.
                while (!Dead && !loggedInWindow)
                {
                    if (ProcessGone()) { Raise("ended"); return; }
                    loggedInWindow = LoggedInWindow() != IntPtr.Zero;
                    Thread.Sleep(700);
                }
                if (Dead) return;
            }

            Log("로그인 확인");
            Thread.Sleep(700);
            // Switches _main to the window that matched as logged in, which may be a different top
            // window from the one that held the login button.
            _main = LoggedInWindow();
            _number = ReadNumber(_main);
            Snapshot(_main, "메인 창 (로그인 후)");
            Raise("loggedIn");
            ShowWindow(_main, SW_MINIMIZE);   // 시트롤 창을 최소화

            while (!Dead)
            {
                if (ProcessGone()) { Raise("ended"); return; }

                // If the tracked handle died, the loop looks for a logged-in window again and
                // keeps the old handle when none is found.
                if (!IsWindow(_main))
                {
                    IntPtr fresh = LoggedInWindow();
                    if (fresh != IntPtr.Zero) { _main = fresh; Log("메인 창 바뀜"); }
                }

                string n = ReadNumber(_main);
                if (n != "" && n != _number)
                {
                    _number = n;
                    // 확인 창이 없고 아직 허용 전일 때만 새 번호를 알린다
                    if (_dialog == IntPtr.Zero && !_accepted) Raise("loggedIn");
                }

                lock (_lock)
                {
                    // Once a dialog is recorded, it is not replaced until it closes or hides, so
                    // each dialog raises "incoming" once.
                    if (_dialog == IntPtr.Zero)
                    {
                        IntPtr d = FindDialog();
                        if (d != IntPtr.Zero)
                        {
                            _dialog = d;
                            Snapshot(d, "확인 창 감지");
                            Raise("incoming");
                        }
                    }
                    else if (!IsWindow(_dialog) || !IsWindowVisible(_dialog))
                    {
                        // 수락하면서 닫히면 연결됨, 거절하면 연결 안 됨
                        // (시트롤은 허용을 눌러도 앱에 따로 알리지 않고 창만 닫는다)
                        bool connected = !_rejected;
                        Log($"확인 창 닫힘 (앱에서 허용={_accepted}, 앱에서 거절={_rejected})" +
                            $" → {(connected ? "연결로 판단" : "대기로")}");
                        // _rejected is cleared for the next dialog, but _accepted stays set until
                        // the next Start, so later number changes no longer raise loggedIn.
                        _dialog = IntPtr.Zero;
                        _rejected = false;
                        Raise(connected ? "connected" : "loggedIn");
                    }
                }

                Thread.Sleep(700);
            }
        }
        catch (Exception e) { Log("감시 오류: " + e); }
    }

    /// <summary>
    /// _accepted is reset only by Start; _rejected is reset each time a dialog closes.
    /// </summary>
    private bool _accepted, _rejected;

    /// <summary>
    /// Returns false when no dialog is pending. After the helper, the local attempt tries methods 0
    /// to 4 and waits up to 2.5 s after each one that sent a click. The lock is held throughout,
    /// which pauses the loop.
    /// </summary>
    public bool Accept()
    {
        lock (_lock)
        {
            if (_dialog == IntPtr.Zero) return false;
            if (AgentAccept()) { _accepted = true; return true; }
            bool ok = false;
            for (int m = 0; m < ClickMethods && !ok; m++)
                if (ClickButton(_dialog, OkWords, m))
                {
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 2500 && IsWindow(_dialog) && IsWindowVisible(_dialog))
                        Thread.Sleep(200);
                    ok = !IsWindow(_dialog) || !IsWindowVisible(_dialog);
                    Log($"허용 클릭 방식{m + 1}({MethodName(m)}): {(ok ? "성공" : "창이 그대로")}");
                }
            if (ok) _accepted = true;
            return ok;
        }
    }

    public void Reject()
    {
        lock (_lock)
        {
            if (_dialog == IntPtr.Zero) return;
            // Set before clicking, so the later close, even one caused by WM_CLOSE, is reported as
            // loggedIn rather than connected.
            _rejected = true;
            if (AgentReject()) { Log("거절 처리(도우미)"); return; }
            // 취소 버튼을 못 누르면 창을 닫아 거절한다
            if (!ClickButton(_dialog, CancelWords)) PostMessageW(_dialog, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            Log("거절 처리");
        }
    }


    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, uint data, IntPtr extra);
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr proc, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int cls, ref int info, int len, out int retLen);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>클릭 방식: 버튼 명령 / 버튼 클릭 메시지 / 접근성 / 마우스 메시지 / 실제 마우스 클릭</summary>
    private static string MethodName(int m) => m switch
    { 0 => "버튼 명령", 1 => "버튼 클릭 메시지", 2 => "접근성", 3 => "마우스 메시지", _ => "실제 마우스 클릭" };

    /// <summary>method가 -1이면 앞의 세 방식을 차례로 시도하고, 한 방식이 성공하면 바로 끝낸다</summary>
    private static bool ClickButton(IntPtr top, string[] words, int method = -1)
    {
        // The default tries methods 0 to 2 only. "Success" means a message was posted or Invoke
        // was called, not that the target reacted.
        if (method == -1)
        {
            for (int m = 0; m < 3; m++)
                if (ClickButton(top, words, m)) return true;
            return false;
        }
        // The UIA path works without a Win32 child window: it invokes the first descendant whose
        // normalized name matches and that supports InvokePattern, and any exception yields false.
        if (method == 2)
        {
            try
            {
                foreach (AutomationElement el in AutomationElement.FromHandle(top)
                    .FindAll(TreeScope.Descendants, Condition.TrueCondition))
                {
                    string name = Norm(el.Current.Name);
                    if (words.Any(w => string.Equals(name, w, StringComparison.OrdinalIgnoreCase))
                        && el.TryGetCurrentPattern(InvokePattern.Pattern, out var p))
                    { ((InvokePattern)p).Invoke(); return true; }
                }
            }
            catch { }
            return false;
        }
        // Methods 0, 1, 3 and 4 need an enabled Win32 child whose normalized text matches a word.
        IntPtr btn = FindButton(top, words);
        if (btn == IntPtr.Zero) return false;
        switch (method)
        {
            case 0:   // 버튼 명령
                // The wParam holds the control ID in the low word and a zero notification code in
                // the high word; lParam is the button handle. It is posted to the button's parent,
                // or to the top window when the button has no parent.
                int id = GetDlgCtrlID(btn);
                IntPtr owner = GetParent(btn);
                if (owner == IntPtr.Zero) owner = top;
                PostMessageW(owner, WM_COMMAND, id & 0xFFFF, btn);
                break;
            case 1:   // 버튼 클릭 메시지 — 창을 앞으로 가져온 뒤
                BringToFront(top);
                PostMessageW(btn, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                break;
            case 3:   // 마우스 메시지
                // Packs the client point (10, 10), y in the high word and x in the low word,
                // giving 0x000A000A.
                IntPtr lp = (IntPtr)((10 << 16) | (10 & 0xFFFF));
                PostMessageW(btn, WM_LBUTTONDOWN, (IntPtr)1, lp);
                Thread.Sleep(80);
                PostMessageW(btn, WM_LBUTTONUP, IntPtr.Zero, lp);
                break;
            default:  // 실제 마우스 클릭
                BringToFront(top);
                // The rect is read after the window is brought forward, because restoring it can
                // move the button.
                if (!GetWindowRect(btn, out RECT r)) return false;
                GetCursorPos(out POINT old);
                // Uses the centre of the button's screen rect; Left 100, Right 180, Top 50, Bottom
                // 74 gives (140, 62). mouse_event then clicks at the cursor, and the old position
                // is restored afterwards.
                SetCursorPos((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
                Thread.Sleep(60);
                mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, IntPtr.Zero);
                Thread.Sleep(60);
                mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, IntPtr.Zero);
                Thread.Sleep(100);
                SetCursorPos(old.X, old.Y);
                break;
        }
        // Reports true once input is posted or sent, whether or not the target acted on it.
        return true;
    }

    // ---------- 숫자 읽기 ----------
    private static string EditText(IntPtr top)
    {
        // Only the first child of class Edit is read, up to 256 characters, and enumeration stops
        // there; the result is "" when none exists.
        string result = "";
        EnumChildWindows(top, (h, l) =>
        {
            if (Class(h).Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                var sb = new StringBuilder(256);
                SendMessageW(h, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
                result = sb.ToString().Trim();
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private static string ReadNumber(IntPtr main)
    {
        foreach (string s in AllTexts(main))
        {
            string t = s.Trim();
            // Returns the first text of 3 to 8 digits that is not the literal "4594", which is
            // also the executable name used here; for example, "123456" is returned and "12" is
            // ignored.
            if (Regex.IsMatch(t, @"^\d{3,8}$") && t != "4594" && t != "0") return t;
        }
        return "";
    }

    private static string LogPath => Path.Combine(Store.DataDir, "seetrol_log.txt");

    private static void Log(string msg)
    {
        try
        {
            var fi = new FileInfo(LogPath);
            // Once the log exceeds 512 KB it is deleted and starts over; any file error is
            // ignored, so logging never throws.
            if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n");
        }
        catch { }
    }

    private void SnapshotAll(string label)
    {
        List<IntPtr> wins = SeetrolTopWindows();
        Log($"{label}: 시트롤 창 {wins.Count}개");
        foreach (IntPtr w in wins)
            Snapshot(w, "  창");
    }

    /// <summary>
    /// Writes one entry listing the window's title and class, then every Win32 child and every UIA
    /// descendant, for diagnosing why a click failed.
    /// </summary>
    private static void Snapshot(IntPtr top, string label)
    {
        var sb = new StringBuilder();
        sb.Append($"{label}: 제목='{Text(top)}' 클래스='{Class(top)}'");
        EnumChildWindows(top, (h, l) =>
        {
            sb.Append($"\r\n    [{Class(h)}] '{Text(h)}'");
            return true;
        }, IntPtr.Zero);
        try
        {
            foreach (AutomationElement el in AutomationElement.FromHandle(top)
                .FindAll(TreeScope.Descendants, Condition.TrueCondition))
                sb.Append($"\r\n    (UIA {el.Current.ControlType.ProgrammaticName}) '{el.Current.Name}'");
        }
        catch { }
        Log(sb.ToString());
    }

    // ---------- 창 도구 ----------

    private const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, BM_CLICK = 0x00F5, WM_CLOSE = 0x0010;
    private const uint WM_COMMAND = 0x0111;
    private const uint WM_GETTEXT = 0x000D;
    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004;
    private const int SW_MINIMIZE = 6, SW_RESTORE = 9;

    private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern int GetDlgCtrlID(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessageW(IntPtr hWnd, uint msg, IntPtr w, StringBuilder l);
    [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>
    /// The condition is checked immediately and then every 400 ms, and an exception counts as
    /// false; with ms = 2500 it runs about 7 times (0, 400 … 2400 ms).
    /// </summary>
    private static bool WaitUntil(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            try { if (cond()) return true; } catch { }
            Thread.Sleep(400);
        }
        return false;
    }

    /// <summary>
    /// Input is attached to the foreground thread only when that thread differs and attaching
    /// succeeds, and it is always detached afterwards; the final 200 ms sleep gives activation time
    /// before the click.
    /// </summary>
    private static void BringToFront(IntPtr top)
    {
        if (IsIconic(top)) ShowWindow(top, SW_RESTORE);
        IntPtr fg = GetForegroundWindow();
        uint tgt = GetCurrentThreadId(), cur = GetWindowThreadProcessId(fg, out _);
        bool attached = cur != tgt && AttachThreadInput(tgt, cur, true);
        SetForegroundWindow(top);
        BringWindowToTop(top);
        if (attached) AttachThreadInput(tgt, cur, false);
        Thread.Sleep(200);
    }

    /// <summary>
    /// The top title is added raw, while child texts and UIA names go through Norm. Duplicates are
    /// kept, and UIA errors leave only the Win32 texts.
    /// </summary>
    private static List<string> AllTexts(IntPtr top)
    {
        var list = new List<string>();
        string t = Text(top);
        if (t != "") list.Add(t);
        EnumChildWindows(top, (h, l) =>
        {
            string s = Norm(Text(h));
            if (s != "") list.Add(s);
            return true;
        }, IntPtr.Zero);
        try
        {
            foreach (AutomationElement el in AutomationElement.FromHandle(top)
                .FindAll(TreeScope.Descendants, Condition.TrueCondition))
            {
                string name = Norm(el.Current.Name);
                if (name != "") list.Add(name);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Matches any enabled child window, not only buttons, and stops at the first whose normalized
    /// text equals a word.
    /// </summary>
    private static IntPtr FindButton(IntPtr top, string[] words)
    {
        IntPtr found = IntPtr.Zero;
        EnumChildWindows(top, (h, l) =>
        {
            string t = Norm(Text(h));
            if (words.Any(w => string.Equals(t, w, StringComparison.OrdinalIgnoreCase)) && IsWindowEnabled(h))
            { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Removes every space and '&amp;', trims, and strips a trailing single letter in parentheses:
    /// "취소(&amp;C)" becomes "취소(C)" and then "취소".
    /// </summary>
    private static string Norm(string? t) =>
        Regex.Replace((t ?? "").Replace(" ", "").Replace("&", "").Trim(), @"\([A-Za-z]\)$", "");
    /// <summary>
    /// Reads at most 511 characters of a window's text.
    /// </summary>
    private static string Text(IntPtr h) { var sb = new StringBuilder(512); GetWindowTextW(h, sb, sb.Capacity); return sb.ToString(); }
    private static string Class(IntPtr h) { var sb = new StringBuilder(256); GetClassNameW(h, sb, sb.Capacity); return sb.ToString(); }
}
