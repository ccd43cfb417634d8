// GameGuard — 문제 발생 전 헬스체크 모듈.
// 로컬 이벤트 로그에서 고장의 '전조'를 찾는다. 관리자/네트워크/정책 건드림 없음(읽기 전용).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;

namespace PCGuard
{
    public static class Checker
    {
        /// <summary>
        /// The XPath timediff measures milliseconds between each event's SystemTime and now, so
        /// 604800000 is 7 × 24 × 3600 × 1000, which is seven days. Last30Days follows the same
        /// rule: 2592000000 is thirty days.
        /// </summary>
        private const string Last7Days  = "TimeCreated[timediff(@SystemTime) <= 604800000]";
        private const string Last30Days = "TimeCreated[timediff(@SystemTime) <= 2592000000]";

        /// <summary>
        /// Runs each check inside its own Safe wrapper, so a check that throws adds nothing more
        /// but the rest still run. Each check appends zero or more CheckItem entries. Advice is
        /// attached to every item at the end, and the list is returned sorted by Level, with 0
        /// first.
        /// </summary>
        public static List<CheckItem> Run()
        {
            var Items = new List<CheckItem>();
            // Shared between checks: the app-crash check fills it and the firmware check reads it
            // later. It stays empty if the crash check finds nothing or throws before assigning
            // it.
            var crashModules = new List<string>();

            Safe(() =>
            {
                // (1) 전원/갑작스런 정지: Kernel-Power 41 vs EventLog 6008
                var ev41 = Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and " + Last30Days + "]]", 50, false);
                int ev6008 = 0;
                // Has its own try so a failure reading the 6008 count leaves it at 0 instead of
                // dropping the whole block and the Kernel-Power item with it.
                try { ev6008 = Query("System", "*[System[Provider[@Name='EventLog'] and (EventID=6008) and " + Last30Days + "]]", 50, false).Count; } catch { }
                if (ev41.Count > 0)
                {
                    string bc = "알 수 없음";
                    // Query returns newest events first, so ev41[0] is the latest one. Its first
                    // property is shown in hex: a value of 159 becomes "0x9F". If the property is
                    // missing or not numeric, the placeholder text is kept.
                    try { bc = "0x" + Convert.ToUInt64(ev41[0].Props[0]).ToString("X"); } catch { }
                    Items.Add(new CheckItem
                    {
                        Level = 0,
                        Simple = "컴퓨터가 갑자기 꺼졌어요",
                        Detail = $"Kernel-Power 41 {ev41.Count}회, 이전 비정상 종료(6008) {ev6008}회(30일). " +
                                 $"마지막 {ev41[0].Time:MM-dd HH:mm}. BugcheckCode {bc} (0x0이면 블루스크린 없이 꺼짐: 전원·멈춤 의심)",
                    });
                }
            });

            Safe(() =>
            {
                // (2) 앱 충돌 — X-Ray 핵심: 여러 앱이 같은 모듈에서 죽으면 '드라이버/하드웨어' 공통 원인
                var apps = Query("Application", "*[System[Provider[@Name='Application Error'] and (EventID=1000) and " + Last30Days + "]]", 300, false);
                // With no crash events, this block adds nothing and crashModules stays empty.
                if (apps.Count == 0) return;
                // Takes properties 0, 3 and 6 of each crash event as app, module and code. Prop
                // returns "" for any index the event does not have.
                var rows = apps.Select(e => new { App = Prop(e, 0), Module = Prop(e, 3), Code = Prop(e, 6) }).ToList();
                crashModules = rows.Select(x => x.Module).ToList();
                // Groups are ordered by crash count, so cross-app items come out for the most
                // frequent modules first.
                var byModule = rows.GroupBy(x => x.Module).OrderByDescending(g => g.Count());
                bool crossApp = false;
                foreach (var g in byModule)
                {
                    var apps2 = g.Select(x => x.App).Distinct().ToList();
                    string mod = g.Key ?? "";
                    // A module is reported only when at least two distinct apps crashed in it and
                    // it is not in IsGenericModule's list. For example, module X crashing twice in
                    // app A and once in app B gives one item reading "A, B / 3회". One item is
                    // added per qualifying module.
                    if (apps2.Count >= 2 && !IsGenericModule(mod))
                    {
                        crossApp = true;
                        Items.Add(new CheckItem
                        {
                            Level = 0,
                            Simple = "게임·프로그램이 같은 원인으로 자꾸 꺼져요",
                            Detail = $"오류 모듈 {mod}: {string.Join(", ", apps2)} / {g.Count()}회. 드라이버·하드웨어·BIOS 원인 가능",
                        });
                    }
                }
                // Lists the five apps with the most crashes as "name(count)", most frequent first.
                var top = string.Join(", ", rows.GroupBy(x => x.App).OrderByDescending(g => g.Count()).Take(5).Select(g => $"{g.Key}({g.Count()})"));
                Items.Add(new CheckItem
                {
                    Level = crossApp ? 2 : 1,
                    Simple = "프로그램이 가끔 저절로 꺼져요",
                    Detail = $"강제 종료 {apps.Count}회(30일). 많이 꺼진 순: {top}",
                });
            });

            Safe(() =>
            {
                // (3) 하드웨어 영역 WHEA
                var whea = Query("System", "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3) and " + Last30Days + "]]", 50, false);
                // Any warning, error or critical WHEA event in 30 days is enough for a Level 0
                // item. whea[0] is the newest record.
                if (whea.Count > 0)
                    Items.Add(new CheckItem
                    {
                        Level = 0,
                        Simple = "부품(하드웨어) 오류가 기록됐어요",
                        Detail = $"WHEA {whea.Count}회. 마지막 {whea[0].Time:MM-dd HH:mm}. CPU·메모리·PCIe 점검 필요",
                    });
            });

            Safe(() =>
            {
                // (4) 저장장치 로그 오류 (Ntfs/disk)
                var d = Query("System", "*[System[Provider[@Name='Ntfs' or @Name='disk' or @Name='Microsoft-Windows-Ntfs'] and (EventID=50 or EventID=55 or EventID=7 or EventID=153) and " + Last30Days + "]]", 50, true);
                if (d.Count > 0)
                    Items.Add(new CheckItem
                    {
                        Level = 0,
                        Simple = "저장 장치에 오류가 있어요",
                        Detail = $"저장장치 오류 {d.Count}회. 마지막 {d[0].Time:MM-dd HH:mm} {d[0].Message}  → 중요 파일 백업 권장",
                    });
            });

            Safe(() =>
            {
                // (5) SMART 건전성 (Storage WMI)
                using (var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"),
                       new ObjectQuery("SELECT FriendlyName, HealthStatus FROM MSFT_PhysicalDisk")))
                {
                    // Each physical disk is checked on its own. A missing HealthStatus is treated
                    // as 0 and produces no item.
                    foreach (ManagementObject mo in s.Get())
                    {
                        int h = Convert.ToInt32(mo["HealthStatus"] ?? 0);
                        // Only values 1 and 2 are reported, shown as Warning and Unhealthy. Other
                        // values add nothing.
                        if (h == 1 || h == 2)
                            Items.Add(new CheckItem
                            {
                                Level = 0,
                                Simple = "저장 장치가 고장 날 수 있어요",
                                Detail = $"{mo["FriendlyName"]} 상태 {(h == 1 ? "Warning" : "Unhealthy")}",
                            });
                    }
                }
            });

            Safe(() =>
            {
                // (6) 여유 공간 (10% 미만)
                foreach (var drv in DriveInfo.GetDrives())
                {
                    // Skips removable, network and optical drives, drives that are not ready, and
                    // drives smaller than 1 GiB.
                    if (drv.DriveType != DriveType.Fixed || !drv.IsReady || drv.TotalSize < (long)1024 * 1024 * 1024) continue;
                    // This is the free share as a percentage. For example, 50 GB free of 1000 GB
                    // gives 5.0, which is under 10 and adds an item. The detail line converts
                    // bytes to GiB by dividing by 1073741824.
                    double free = drv.AvailableFreeSpace * 100.0 / drv.TotalSize;
                    if (free < 10)
                        Items.Add(new CheckItem
                        {
                            Level = 1,
                            Simple = drv.Name.TrimEnd('\\') + " 저장 공간이 부족해요",
                            Detail = $"{drv.AvailableFreeSpace / 1073741824.0:F1} GB 남음 ({free:F1}%)",
                        });
                }
            });

            Safe(() =>
            {
                // (A) 펌웨어 문맥: 13·14세대(i?-13/14xxx[KF]) + 2025-05 이전 BIOS
                string cpu = QueryWmiProperty("SELECT Name FROM Win32_Processor", "Name");
                string rel = QueryWmiProperty("SELECT ReleaseDate FROM Win32_BIOS", "ReleaseDate");
                if (string.IsNullOrEmpty(cpu) || string.IsNullOrEmpty(rel)) return;
                // Matches names like "i7-14700K", where group 1 is "K", or "i5-13400", where group
                // 1 is empty. Names without a 13xxx or 14xxx model number end the check here.
                var m = System.Text.RegularExpressions.Regex.Match(cpu, @"i[3579]-1[34]\d{3}([A-Z]*)");
                if (!m.Success) return;
                string suf = m.Groups[1].Value;
                // Suffixes starting with H, U or P end the check, so "i7-13700H" adds nothing,
                // while an empty or K/KF/F suffix continues.
                if (suf.StartsWith("H") || suf.StartsWith("U") || suf.StartsWith("P")) return; // 모바일 제외(TDP 패치 대상 아님)
                // Parses the WMI CIM datetime string. A malformed value throws and Safe discards
                // the whole block.
                DateTime rd = ManagementDateTimeConverter.ToDateTime(rel);
                // Only firmware dated before 1 May 2025 is reported. The crash note is appended
                // only if the exact module name, in this casing, appeared in the earlier crash
                // check's list.
                if (rd < new DateTime(2025, 5, 1))
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "기사님 점검이 필요한 설정이 있어요",
                        Detail = $"CPU {cpu.Trim()}, BIOS {rd:yyyy-MM-dd}: 인텔 13·14세대 안정성 수정(마이크로코드 0x12F, 2025-05) 이전 BIOS." +
                                 (crashModules.Contains("nvgpucomp64.dll") ? " 최근 nvgpucomp64.dll 크래시 있음(이 문제에서 자주 보고되는 증상)." : ""),
                    });
            });

            Safe(() =>
            {
                // (B) 네트워크 장치 리셋(NDIS 10400): 랜 드라이버 문맥
                var n = Query("System", "*[System[Provider[@Name='Microsoft-Windows-NDIS'] and (EventID=10400) and " + Last7Days + "]]", 100, false);
                // Needs at least three resets within seven days. Fewer resets add nothing.
                if (n.Count >= 3)
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "인터넷이 자꾸 끊겨요",
                        Detail = $"네트워크 장치 리셋 {n.Count}회(7일). 랜 드라이버 업데이트 권장",
                    });
            });

            Safe(() =>
            {
                // (C) 디스플레이 드라이버 TDR: Display 4101 + nvlddmkm
                var t = Query("System", "*[System[((Provider[@Name='Display'] and EventID=4101) or (Provider[@Name='nvlddmkm'] and (Level=1 or Level=2))) and " + Last30Days + "]]", 50, false);
                // Counts Display 4101 events plus critical or error events from nvlddmkm together,
                // in one newest-first list.
                if (t.Count > 0)
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "그래픽 드라이버가 멈췄다 다시 켜졌어요",
                        Detail = $"Display 4101 / nvlddmkm 오류 {t.Count}회(30일). 마지막 {t[0].Time:MM-dd HH:mm}. 드라이버·발열·전원·그래픽카드 점검",
                    });
            });

            Safe(() =>
            {
                // (D) 응답 없음 Hang(1002)
                var h = Query("Application", "*[System[Provider[@Name='Application Hang'] and (EventID=1002) and " + Last30Days + "]]", 100, false);
                if (h.Count == 0) return;
                // Groups hangs by the first event property and lists the top five as
                // "name(count)".
                var top = string.Join(", ", h.GroupBy(e => Prop(e, 0)).OrderByDescending(g => g.Count()).Take(5).Select(g => $"{g.Key}({g.Count()})"));
                Items.Add(new CheckItem
                {
                    Level = h.Count >= 3 ? 1 : 2,
                    Simple = "프로그램이 응답 없음으로 닫혔어요",
                    Detail = $"Application Hang 1002 {h.Count}회(30일): {top}",
                });
            });

            Safe(() =>
            {
                // (G) 게임 보안/런처 서비스 시작 실패
                var multi = Query("System", "*[System[Provider[@Name='Service Control Manager'] and (EventID=7000 or EventID=7009 or EventID=7031 or EventID=7034) and " + Last30Days + "]]", 300, true);
                // These are lowercase substrings, matched against each event's lowercased first
                // message line.
                string[] games = { "steam", "battle.net", "blizzard", "riot", "vanguard", "nexon", "netmarble", "epic", "ea app", "origin", "xbox", "gaming services", "battleye", "easyanticheat", "easy anti", "nprotect", "gameguard", "xigncode", "stove", "kakao games" };
                // A message matching several names still counts once. Because Query keeps
                // newest-first order, hits[0] is the latest match.
                var hits = multi.Where(e => games.Any(g => (e.Message ?? "").ToLowerInvariant().Contains(g))).ToList();
                if (hits.Count >= 3)
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "게임 실행 프로그램이 제대로 시작되지 않아요",
                        Detail = $"게임 관련 서비스 오류 {hits.Count}회(30일). 마지막 {hits[0].Time:MM-dd HH:mm}: {hits[0].Message}",
                    });
            });

            Safe(() =>
            {
                // (I) 저장장치 I/O 30초 이상 무응답(Ntfs 147)
                int io = 0; DateTime last = DateTime.MinValue;
                // Both logs are read, each in its own try. A missing or unreadable Operational log
                // then only skips that log, not the System one.
                foreach (string logn in new[] { "System", "Microsoft-Windows-Ntfs/Operational" })
                {
                    try
                    {
                        var x = Query(logn, "*[System[Provider[@Name='Microsoft-Windows-Ntfs'] and (EventID=147) and " + Last30Days + "]]", 50, false);
                        io += x.Count;
                        // Sums counts across both logs and keeps the later of the two newest
                        // timestamps. If io stays 0, last is never shown.
                        if (x.Count > 0 && x[0].Time > last) last = x[0].Time;
                    }
                    catch { }
                }
                if (io > 0)
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "저장 장치가 가끔 한참 동안 응답하지 않았어요",
                        Detail = $"Ntfs 147(IO 30초 이상) {io}회(30일). 마지막 {last:MM-dd HH:mm}. 디스크 상태·케이블·드라이버 점검, 중요 파일 백업",
                    });
            });

            Safe(() =>
            {
                // (J) Windows Update 실패
                var wu = Query("System", "*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and (EventID=20) and " + Last30Days + "]]", 100, false);
                // One or two failures are ignored. At least three within 30 days are needed.
                if (wu.Count >= 3)
                    Items.Add(new CheckItem
                    {
                        Level = 1,
                        Simple = "윈도우 업데이트가 계속 실패해요",
                        Detail = $"WindowsUpdateClient 20 {wu.Count}회(30일). 마지막 {wu[0].Time:MM-dd HH:mm}",
                    });
            });

            Safe(() =>
            {
                // (E) 빠른 시작/계속 부팅 실패: Kernel-Boot 29
                var ev = Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Boot'] and (EventID=29) and " + Last30Days + "]]", 20, false);
                if (ev.Count > 0)
                    Items.Add(new CheckItem
                    {
                        Level = 2,
                        Simple = "켤 때 '빠른 시작'이 실패한 기록이 있어요",
                        Detail = $"Kernel-Boot 29 {ev.Count}회(30일). 마지막 {ev[0].Time:MM-dd HH:mm}",
                    });
            });

            Safe(() =>
            {
                // (F) CPU 전력 제한 급증: Kernel-Processor-Power 37 (발열·BIOS·전원 설정)
                var ev = Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Processor-Power'] and (EventID=37) and " + Last7Days + "]]", 300, false);
                // Reading stops at 300 records, so the count can never exceed 300. That is why the
                // detail text says "or more", and 100 is the cut-off for reporting.
                if (ev.Count >= 100) // 데스크톱에도 흔한 저가치 신호라 다량일 때만
                    Items.Add(new CheckItem
                    {
                        Level = 2,
                        Simple = "CPU가 제 속도를 못 낸 기록이 많아요",
                        Detail = $"Kernel-Processor-Power 37 {ev.Count}회 이상(7일): 시스템 펌웨어가 CPU 속도를 제한. 발열·전원 설정·BIOS 확인 필요(흔히 남는 경고일 수도 있음)",
                    });
            });

            Safe(() =>
            {
                // (H) 업타임 (재부팅 권장)
                double up = Environment.TickCount64 / 86400000.0;
                if (up >= 14)
                    Items.Add(new CheckItem
                    {
                        Level = 2,
                        Simple = "컴퓨터를 한 번 다시 켜 주세요",
                        Detail = $"{(int)up}일째 켜져 있음",
                    });
            });

            // Advice is filled in only after every check has run, based solely on each item's
            // Simple text.
            foreach (var x in Items) x.Advice = AdviceFor(x.Simple);
            // OrderBy is a stable sort, so items with the same Level keep the order in which the
            // checks added them.
            return Items.OrderBy(x => x.Level).ToList();
        }

        /// <summary>
        /// Picks advice by substring tests in a fixed order, and the first match wins. "그래픽 드라이버가
        /// 멈췄다 다시 켜졌어요" also contains "다시 켜", but it gets the graphics advice because that test
        /// comes earlier. Simple text matching none of the tests falls through to the generic
        /// remote-check sentence.
        /// </summary>
        private static string AdviceFor(string simple)
        {
            if (simple.Contains("갑자기 꺼졌")) return "전원이 갑자기 끊기거나 컴퓨터가 멈춰서 꺼진 기록이 있어요. 반복되면 부품 고장일 수 있어요.";
            if (simple.Contains("같은 원인")) return "여러 프로그램이 같은 곳에서 꺼지고 있어요. 드라이버나 메인보드 설정 문제일 수 있어요.";
            if (simple.Contains("하드웨어")) return "컴퓨터 부품이 오류를 보고했어요. 기사님 점검을 권해 드려요.";
            if (simple.Contains("저장 장치에 오류")) return "사진·문서가 저장되는 장치에 오류가 있었어요. 중요한 파일은 먼저 따로 백업해 두세요.";
            if (simple.Contains("고장 날 수")) return "저장 장치 상태가 좋지 않아요. 고장 나기 전에 백업과 교체를 권해 드려요.";
            if (simple.Contains("저장 공간")) return "남은 공간이 적으면 컴퓨터가 느려지고 업데이트가 안 될 수 있어요.";
            if (simple.Contains("설정이 있어요")) return "메인보드 기본 프로그램(BIOS)을 새 버전으로 바꾸면 안정성이 좋아질 수 있어요. 기사님이 확인해 드려요.";
            if (simple.Contains("인터넷")) return "인터넷 장치가 잠깐씩 멈췄다가 다시 연결됐어요. '문제 해결'의 인터넷 설정 정리를 해 보세요.";
            if (simple.Contains("프로그램이 가끔")) return "프로그램이 저절로 꺼진 기록이 있어요. 자주 반복되면 기사님께 물어보세요.";
            if (simple.Contains("그래픽 드라이버")) return "게임이나 영상 중에 화면이 잠깐 멈추거나 까맣게 됐을 수 있어요. '드라이버 점검'을 해 보시고, 반복되면 기사님 점검을 받아 보세요.";
            if (simple.Contains("응답 없음")) return "프로그램이 멈춰서 윈도우가 닫은 기록이 있어요. 같은 프로그램이 반복되면 기사님께 물어보세요.";
            if (simple.Contains("게임 실행 프로그램")) return "게임을 켜는 데 필요한 프로그램(서비스)이 제대로 시작되지 않았어요. 게임 실행기를 다시 설치하거나 기사님 점검을 받아 보세요.";
            if (simple.Contains("한참 동안 응답")) return "저장 장치가 오래 멈춘 적이 있어요. 고장의 앞 신호일 수 있으니 중요한 파일을 먼저 백업해 두세요.";
            if (simple.Contains("업데이트가 계속")) return "업데이트가 여러 번 실패했어요. '바로 고치기'의 윈도우 업데이트 오류 고치기를 해 보세요.";
            if (simple.Contains("빠른 시작")) return "컴퓨터를 켤 때 빠르게 켜는 기능이 실패한 적이 있어요. 반복되면 기사님께 물어보세요.";
            if (simple.Contains("제 속도")) return "CPU가 제 속도를 못 낸 기록이 많아요. 열이 많거나 메인보드 설정 때문일 수 있어 기사님 확인을 권해 드려요.";
            if (simple.Contains("다시 켜")) return "오래 켜 두면 업데이트가 덜 적용되고 느려질 수 있어요. 편한 시간에 다시 시작해 주세요.";
            return "기사님께 원격 점검을 받아 보세요.";
        }

        /// <summary>
        /// These modules are excluded from cross-app grouping. The check lowercases first, so
        /// "NTDLL.DLL" also counts, and the empty string is excluded as well. The caller replaces a
        /// null group key with "" before calling.
        /// </summary>
        private static bool IsGenericModule(string m)
        {
            m = m.ToLowerInvariant();
            return m == "unknown" || m == "ntdll.dll" || m == "kernelbase.dll" || m == "";
        }

        /// <summary>
        /// Swallows every exception from the check. Items added before the throw stay in the list.
        /// </summary>
        private static void Safe(Action a) { try { a(); } catch { } }

        /// <summary>
        /// Converts the property at index i to a string, or returns "" when the event has fewer
        /// properties.
        /// </summary>
        private static string Prop(EventRecord e, int i) { return i < e.Props.Count ? Convert.ToString(e.Props[i]) : ""; }

        // WMI 한 값 읽기 헬퍼(문맥 검사용, 실패 시 빈 문자열)
        public static string QueryWmiProperty(string query, string field)
        {
            // Returns the field from the first object the query yields. Convert.ToString turns a
            // null value into "". With no results or any exception, the result is "", which the
            // firmware check treats as a reason to stop.
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementBaseObject o in s.Get())
                        return Convert.ToString(o[field]);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// A small copy of one event: Time is MinValue when the event has no creation time, Props
        /// holds property values in event order, and Message is "" unless text was requested.
        /// </summary>
        public class EventRecord
        {
            public DateTime Time;
            public List<object> Props;
            public string Message;
        }

        /// <summary>
        /// Reads up to max events matching the XPath from the named log. Errors opening the log or
        /// reading events propagate to the caller; only message formatting is guarded.
        /// </summary>
        private static List<EventRecord> Query(string log, string xpath, int max, bool withMessage)
        {
            var list = new List<EventRecord>();
            var q = new EventLogQuery(log, PathType.LogName, xpath);
            // Reading in reverse gives newest-first order, which every caller relies on when it
            // uses element [0] as the latest event.
            q.ReverseDirection = true;
            using (var rd = new EventLogReader(q))
                for (int i = 0; i < max; i++)
                {
                    // Each record is disposed once its values are copied. A null record means the
                    // query has no more matches, so the loop ends early.
                    using (var rec = rd.ReadEvent())
                    {
                        if (rec == null) break;
                        string msg = "";
                        if (withMessage)
                        {
                            // Keeps only the trimmed first line of the formatted description. A
                            // formatting failure leaves the message empty.
                            try { msg = (rec.FormatDescription() ?? "").Split('\n')[0].Trim(); } catch { }
                        }
                        list.Add(new EventRecord
                        {
                            Time = rec.TimeCreated ?? DateTime.MinValue,
                            Props = rec.Properties.Select(p => p.Value).ToList(),
                            Message = msg,
                        });
                    }
                }
            return list;
        }
    }
}
