/*
 * Builds a two-part system report for a WPF window: a static hardware and check-result summary
 * built once on load, and a live CPU, memory and GPU line refreshed every two seconds. Both texts
 * come from WMI queries and a GPU command-line tool, run on worker threads through Task.Run, and
 * their results are assigned back on the UI thread. The busy and closed flags coordinate the timer
 * with the window lifetime so refreshes never overlap and stop once the window closes. Copy_Click
 * joins the two texts under a timestamped header and places them on the clipboard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Windows;

namespace PCGuard
{
    public partial class DetailsWindow : Window
    {
        /// <summary>
        /// Check results shown at the top of the info text; never null after construction.
        /// </summary>
        private readonly List<CheckItem> _checks;
        /// <summary>
        /// Drives the live refresh; its Tick handler is attached only after the info text loads.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// _busy keeps a slow refresh from overlapping the next tick; _closed is set once the
        /// window closes.
        /// </summary>
        private bool _busy, _closed;

        /// <summary>
        /// A null list is treated as empty, so the info text then reports no problems.
        /// </summary>
        public DetailsWindow(List<CheckItem> checks)
        {
            InitializeComponent();
            _checks = checks ?? new List<CheckItem>();
            Loaded += async (s, e) =>
            {
                // The WMI queries are slow, so the info is built off the UI thread. The timer
                // starts only after the info text is in place, and not once the window is closed.
                InfoBox.Text = await Task.Run(() => BuildInfo(_checks));
                if (_closed) return;
                _timer.Tick += async (s2, e2) => await RefreshLive();
                _timer.Start();
                await RefreshLive();
            };
            // Stopping the timer here ends further ticks, and the flag tells the pending Loaded
            // handler not to start it.
            Closed += (s, e) => { _closed = true; _timer.Stop(); };
        }

        private async Task RefreshLive()
        {
            // Awaits resume on the UI thread, so a plain bool is enough; a tick arriving while a
            // refresh runs is simply dropped.
            if (_busy) return; _busy = true;
            try { LiveText.Text = await Task.Run(() => BuildLive()); }
            finally { _busy = false; }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText($"=== melvador 게임 지킴이 ({DateTime.Now:yyyy-MM-dd HH:mm}) ===\r\n{LiveText.Text}\r\n\r\n{InfoBox.Text}");
                MessageBox.Show("복사했어요. 카톡이나 문자에 붙여 넣으세요.", "melvador 게임 지킴이");
            }
            catch (Exception ex) { MessageBox.Show("복사하지 못했어요: " + ex.Message); }
        }

        internal static string BuildLive()
        {
            StringBuilder sb = new();
            try
            {
                using var s = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                // Only the '_Total' instance is selected, so at most one CPU figure is appended.
                foreach (ManagementObject o in s.Get()) sb.Append("CPU " + o["PercentProcessorTime"] + "%   ");
            }
            catch { sb.Append("CPU -   "); }
            try
            {
                using var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
                foreach (ManagementObject o in s.Get())
                {
                    // WMI reports these sizes in kilobytes, so two divisions by 1024 give GB:
                    // 16,777,216 KB total and 8,388,608 KB free give 8.0/16.0 GB (50%).
                    double total = Convert.ToDouble(o["TotalVisibleMemorySize"]) / 1024.0 / 1024.0;
                    double free = Convert.ToDouble(o["FreePhysicalMemory"]) / 1024.0 / 1024.0;
                    sb.Append($"메모리 {total - free:F1}/{total:F1} GB ({(total - free) / total * 100:F0}%)   ");
                }
            }
            catch { sb.Append("메모리 -   "); }
            // Any failure inside Gpu yields null, which becomes the fallback text.
            sb.Append(Gpu() ?? "GPU 정보 없음(엔비디아만 지원)");
            return sb.ToString();
        }
        private static string? NvSmiPath()
        {
            // The System folder is tried before Program Files; the first existing file wins.
            foreach (string c in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
                                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe") })
                if (File.Exists(c)) return c;
            return null;
        }
        private static string? Gpu()
        {
            string? p = NvSmiPath(); if (p == null) return null;
            try
            {
                ProcessStartInfo psi = new(p, "--query-gpu=name,temperature.gpu,utilization.gpu,memory.used,memory.total,driver_version --format=csv,noheader,nounits") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using Process proc = Process.Start(psi)!;
                // Only the first output line is read, so just the first GPU is reported; the wait
                // is capped at three seconds.
                string? line = proc.StandardOutput.ReadLine(); proc.WaitForExit(3000);
                if (string.IsNullOrWhiteSpace(line)) return null;
                var a = line.Split(',').Select(x => x.Trim()).ToArray();
                // The fields follow the query order, so index 2 is utilization, 1 is temperature,
                // and 3 and 4 are used and total VRAM; "X, 55, 30, 2048, 8192, D" becomes "GPU 30%
                // 55℃  VRAM 2048/8192 MB".
                return a.Length < 6 ? null : $"GPU {a[2]}%  {a[1]}℃  VRAM {a[3]}/{a[4]} MB";
            }
            catch { return null; }
        }
        internal static string BuildInfo(List<CheckItem> checks)
        {
            StringBuilder sb = new();
            sb.AppendLine("[점검 결과 - 최근 7일]");
            if (checks.Count == 0) sb.AppendLine("  특별한 문제 없음");
            foreach (var c in checks)
            {
                // Level 0 and 1 get their own tags; every other level falls to the third.
                string tag = c.Level == 0 ? "위험" : c.Level == 1 ? "주의" : "정보";
                sb.AppendLine($"  [{tag}] {c.Simple}");
                sb.AppendLine($"        {c.Detail}");
            }
            sb.AppendLine();

            // Each section runs inside Try, so a failing query adds one failure line and the later
            // sections still run.
            Try(sb, () =>
            {
                foreach (ManagementObject os in Q("SELECT Caption, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    DateTime boot = ManagementDateTimeConverter.ToDateTime(Convert.ToString(os["LastBootUpTime"]));
                    // Uptime is split into components: 26.5 hours shows as 1 day, 2 hours, 30
                    // minutes.
                    TimeSpan up = DateTime.Now - boot;
                    sb.AppendLine($"[윈도우] {os["Caption"]} (빌드 {os["BuildNumber"]})  PC 이름 {Environment.MachineName}");
                    sb.AppendLine($"  가동시간 {up.Days}일 {up.Hours}시간 {up.Minutes}분");
                }
            });

            Try(sb, () =>
            {
                foreach (ManagementObject b in Q("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    sb.AppendLine($"[메인보드] {b["Manufacturer"]} {b["Product"]}");
                foreach (ManagementObject b in Q("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                {
                    string rel = "";
                    // An unparsable release date leaves empty parentheses instead of failing the
                    // whole section.
                    try { rel = ManagementDateTimeConverter.ToDateTime(Convert.ToString(b["ReleaseDate"])).ToString("yyyy-MM-dd"); } catch { }
                    sb.AppendLine($"  BIOS {b["SMBIOSBIOSVersion"]} ({rel})");
                }
            });

            Try(sb, () =>
            {
                foreach (ManagementObject c in Q("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                    sb.AppendLine($"[CPU] {Convert.ToString(c["Name"]).Trim()}  {c["NumberOfCores"]}코어/{c["NumberOfLogicalProcessors"]}스레드  기본 {c["MaxClockSpeed"]} MHz");
            });

            Try(sb, () =>
            {
                var dimms = Q("SELECT DeviceLocator, Capacity, Manufacturer, PartNumber, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory").Cast<ManagementObject>().ToList();
                // Capacity is in bytes, so dividing by 1024 three times gives binary GB.
                double totalGb = dimms.Sum(m => Convert.ToDouble(m["Capacity"])) / 1024.0 / 1024 / 1024;
                sb.AppendLine($"[메모리] 총 {totalGb:F0} GB, {dimms.Count}개 장착");
                foreach (ManagementObject m in dimms)
                    sb.AppendLine($"  {m["DeviceLocator"]}: {Convert.ToDouble(m["Capacity"]) / 1024 / 1024 / 1024:F0}GB  {Convert.ToString(m["Manufacturer"]).Trim()} {Convert.ToString(m["PartNumber"]).Trim()}  정격 {m["Speed"]} / 설정 {m["ConfiguredClockSpeed"]}");
            });

            Try(sb, () =>
            {
                sb.AppendLine("[그래픽카드]");
                foreach (ManagementObject g in Q("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
                {
                    string ddate = "";
                    try { ddate = ManagementDateTimeConverter.ToDateTime(Convert.ToString(g["DriverDate"])).ToString("yyyy-MM-dd"); } catch { }
                    sb.AppendLine($"  {g["Name"]}  드라이버 {g["DriverVersion"]} ({ddate})");
                }
            });

            Try(sb, () =>
            {
                sb.AppendLine("[디스크]");
                // MSFT_PhysicalDisk lives in the Storage namespace, not the default one that Q
                // uses, so the searcher is built with its own scope.
                using var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"), new ObjectQuery("SELECT FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk"));
                foreach (ManagementObject d in s.Get())
                {
                    // A missing HealthStatus becomes 5, which the switch maps to the unknown
                    // label, as it does any value other than 0, 1 or 2.
                    int hs = Convert.ToInt32(d["HealthStatus"] ?? 5);
                    string health = hs switch { 0 => "정상", 1 => "경고", 2 => "나쁨", _ => "알 수 없음" };
                    // Disk size is divided by 1e9 (decimal GB), unlike the binary GB used for
                    // memory and drives.
                    sb.AppendLine($"  {Convert.ToString(d["FriendlyName"]).Trim()}  {Convert.ToDouble(d["Size"]) / 1e9:F0} GB  상태 {health}");
                }
            });

            Try(sb, () =>
            {
                sb.AppendLine("[드라이브 여유공간]");
                // Drives that are not ready, not fixed or of zero size are skipped, which also
                // keeps the percentage from dividing by zero; 50 GB free of 200 GB shows 25.0%.
                foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.TotalSize > 0))
                    sb.AppendLine($"  {d.Name} {d.AvailableFreeSpace / 1024.0 / 1024 / 1024:F1} GB 남음 / {d.TotalSize / 1024.0 / 1024 / 1024:F1} GB ({d.AvailableFreeSpace * 100.0 / d.TotalSize:F1}%)");
            });

            return sb.ToString();
        }
        private static List<ManagementObject> Q(string query)
        {
            using var s = new ManagementObjectSearcher(query);
            using var results = s.Get();
            // The results are copied into a list before the searcher and collection are disposed,
            // so callers can iterate them afterwards.
            return results.Cast<ManagementObject>().ToList();
        }
        private static void Try(StringBuilder sb, Action a)
        {
            // Only the exception message is kept, indented under whatever the section had already
            // appended.
            try { a(); } catch (Exception ex) { sb.AppendLine("  (읽기 실패: " + ex.Message + ")"); }
        }
    }
}
