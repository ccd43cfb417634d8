/*
 * Starts the program either as a windowless helper or as a tray app. If the arguments contain
 * --seetrol-agent, it passes the argument after that flag to SeetrolSession.RunAgent and shuts
 * down. Otherwise it creates the main window and a tray icon whose menu and double-click open that
 * window. With --hidden, the flag Store writes for autostart, the window starts hidden and runs
 * its first check; without it, the window opens expanded.
 */
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace PCGuard;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Loaded once, when App is first used, and shared by every class that reads App.Settings.
    /// </summary>
    public static Settings Settings = Store.Load();
    MainWindow? _main;
    NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 관리자 권한 도우미로 실행됐을 때: 창 없이 시트롤만 맡고 끝냄
        int agent = System.Array.IndexOf(e.Args, "--seetrol-agent");
        if (agent >= 0)
        {
            // If the flag is the last argument there is nothing to pass, so the helper does
            // nothing but still shuts down.
            if (agent + 1 < e.Args.Length) SeetrolSession.RunAgent(e.Args[agent + 1]);
            Shutdown();
            return;
        }

        _main = new MainWindow();
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => _main.ShowExpanded());
        menu.Items.Add("종료", null, (_, _) => ExitApp());
        _tray = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = "melvador 게임 지킴이",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => _main.ShowExpanded();

        if (e.Args.Contains("--hidden"))
        {
            _main.StartHidden();
            _main.InitialCheck();
        }
        else _main.ShowExpanded();
    }

    public void ExitApp()
    {
        // The icon is hidden before it is disposed, then the window is closed.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        _main?.ForceClose();
        Shutdown();
    }
}
