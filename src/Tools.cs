/*
 * Routes a tool name from the UI to its action and always returns a Result instead of throwing,
 * because Run catches every exception into an ok=false message. The full report and the upgrade
 * quote both turn Checker.Run output into lines through DetailsWindow.BuildInfo. The driver check
 * queries WMI. The network and update fixes run one hidden, elevated cmd. The boss-key switch
 * saves the setting and then raises BossKeyChanged so listeners can react.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace PCGuard;

/// <summary>'문제 해결'·'바로 고치기' 도구: 종합 진단, 견적 문의, 드라이버 점검, 인터넷·업데이트 고치기, 보스 키</summary>
public static class Tools
{
    /// <summary>
    /// ok tells whether the action ran, message is the sentence shown to the user, and lines holds
    /// optional detail rows.
    /// </summary>
    public class Result
    {
        public bool ok { get; set; }
        public string message { get; set; } = "";
        public List<string> lines { get; set; } = new();
    }

    /// <summary>
    /// Raised only after the setting is saved, so handlers read the new value from App.Settings.
    /// </summary>
    public static event Action? BossKeyChanged;

    public static Result Run(string name, string arg)
    {
        try
        {
            switch (name)
            {
                case "pc-info":
                    return new Result { ok = true, message = "종합 진단을 마쳤어요.", lines = Report() };
                case "driver-check":
                    return DriverCheck();
                case "net-reset":
                    // The commands are joined with &, so each runs in turn whether or not the one
                    // before it succeeded.
                    return Elevated("ipconfig /flushdns & netsh winsock reset & netsh int ip reset",
                        "인터넷 설정을 정리했어요. 컴퓨터를 다시 시작해 주세요.");
                case "wu-fix":
                    string sd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution");
                    // The services are stopped before the folder is renamed and restarted after.
                    // The yyyyMMddHHmmss suffix gives each run its own backup name.
                    return Elevated($"net stop wuauserv & net stop bits & ren \"{sd}\" SoftwareDistribution.{DateTime.Now:yyyyMMddHHmmss} & net start wuauserv & net start bits",
                        "윈도우 업데이트 오류를 고쳤어요. 컴퓨터를 다시 시작한 뒤 업데이트를 다시 해 주세요.");
                case "boss-key":
                    // Any argument other than "on", including an empty one, turns the boss key
                    // off.
                    App.Settings.bossKey = arg == "on";
                    Store.Save(App.Settings);
                    BossKeyChanged?.Invoke();
                    return new Result { ok = true, message = App.Settings.bossKey ? "보스 키를 켰어요. Ctrl+Alt+Z 를 누르면 창이 모두 내려가요." : "보스 키를 껐어요." };
            }
            if (name.StartsWith("upg-"))
            {
                // name[4..] drops the "upg-" prefix. Known parts get display names, and anything
                // else is shown as is, so "upg-hdd" gives "hdd".
                string part = name[4..] switch { "cpu" => "CPU", "gpu" => "그래픽카드", "ram" => "메모리", "ssd" => "SSD", var p => p };
                var lines = new List<string> { $"[견적 문의] {part} 업그레이드" };
                // A customer memo line is added only when the trimmed argument is not blank.
                if (arg.Trim() != "") lines.Add("고객 메모: " + arg.Trim());
                lines.AddRange(Report());
                return new Result { ok = true, message = "견적 문의 내용을 만들었어요. 기사님께 보내 주세요.", lines = lines };
            }
            return new Result { ok = false, message = "알 수 없는 도구예요." };
        }
        catch (Exception ex) { return new Result { ok = false, message = "실행하지 못했어요: " + ex.Message }; }
    }

    /// <summary>
    /// Line endings are normalized to \n, and TrimEnd removes trailing newlines so the split yields
    /// no empty last line.
    /// </summary>
    static List<string> Report() =>
        DetailsWindow.BuildInfo(Checker.Run()).ReplaceLineEndings("\n").TrimEnd().Split('\n').ToList();

    static Result DriverCheck()
    {
        var lines = new List<string>();
        // The filter returns only devices with a nonzero ConfigManagerErrorCode, so an empty
        // result means no device reported a problem.
        using var s = new ManagementObjectSearcher("SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
        foreach (ManagementObject o in s.Get())
            lines.Add($"{o["Name"] ?? "이름 없는 장치"} (오류 코드 {o["ConfigManagerErrorCode"]})");
        return new Result
        {
            ok = true,
            message = lines.Count == 0 ? "문제 있는 장치가 없어요." : $"문제 있는 장치가 {lines.Count}개 있어요. 기사님께 점검을 받아 보세요.",
            lines = lines,
        };
    }

    /// <summary>관리자 권한의 숨은 cmd 하나로 실행. 확인 창에서 '아니요'면 ok=false</summary>
    static Result Elevated(string commands, string done)
    {
        try
        {
            // UseShellExecute is required for the runas verb. Declining the elevation prompt
            // throws Win32Exception, which is caught below.
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            // Waits at most 120000 ms, which is two minutes.
            p?.WaitForExit(120000);
            return new Result { ok = true, message = done };
        }
        catch (Win32Exception) { return new Result { ok = false, message = "관리자 권한 확인 창에서 '예'를 눌러야 고칠 수 있어요." }; }
    }

    /// <summary>보스 키: 모든 창을 최소화 (작업 표시줄의 '모든 창 최소화'와 같음)</summary>
    public static void BossHide()
    {
        try
        {
            // The Shell.Application COM object is late-bound through dynamic, and any failure is
            // ignored.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            shell.MinimizeAll();
        }
        catch { }
    }
}
