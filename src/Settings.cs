/*
 * Holds the persisted options, the store-supplied contact and opening hours, the state of an
 * interrupted guide, and history lists. Store reads and writes it as JSON using these property
 * names. IsOpenNow and HoursText are built from openDays, openHour and closeHour. ResumePending is
 * built from resumeTut and resumeAt.
 */
using System;
using System.Collections.Generic;

namespace PCGuard;

/// <summary>settings.json 에 저장되는 설정. 이름은 화면(JSON)과 같게 소문자로 둔다.</summary>
public class Settings
{
    public bool autostart { get; set; }
    public bool bubble { get; set; } = true;
    public bool large { get; set; }
    public bool sound { get; set; } = true;
    public bool readAloud { get; set; }
    public bool introDone { get; set; }
    public bool resumeRemote { get; set; }
    public bool resumeView { get; set; }
    public bool bossKey { get; set; }
    public bool seetrolAgent { get; set; }

    // 매장에서 정해 주는 값
    public string techName { get; set; } = "";
    public string kakaoUrl { get; set; } = "";
    public string remoteCode { get; set; } = "";
    public string updateUrl { get; set; } = "";
    public int waitMinutes { get; set; }
    /// <summary>
    /// The day check is a character test, so each character listed here marks one open weekday, in
    /// any order.
    /// </summary>
    public string openDays { get; set; } = "월화수목금";
    public int openHour { get; set; } = 10;
    /// <summary>
    /// closeHour is exclusive and openHour is inclusive. With the defaults, 18:59 is open and 19:00
    /// is closed.
    /// </summary>
    public int closeHour { get; set; } = 19;

    public string resumeTut { get; set; } = "";
    public int resumeStep { get; set; }
    /// <summary>
    /// Read with DateTime.TryParse. If it cannot be parsed, ResumePending is false even when
    /// resumeTut is set.
    /// </summary>
    public string resumeAt { get; set; } = "";
    public string lastCheck { get; set; } = "";
    public string lastReport { get; set; } = "";
    public string lastAlert { get; set; } = "";

    public List<HistoryItem> history { get; set; } = new();
    public List<string> missedSearches { get; set; } = new();
    public List<string> guideReports { get; set; } = new();

    public string HoursText() => $"{openDays} {openHour}시~{closeHour}시";

    public bool IsOpenNow()
    {
        var now = DateTime.Now;
        // DayOfWeek runs from Sunday = 0 to Saturday = 6, so it indexes a seven-character string
        // that starts with Sunday. A Monday gives index 1, the second character, which must then
        // appear in openDays.
        return openDays.Contains("일월화수목금토"[(int)now.DayOfWeek]) && openHour <= now.Hour && now.Hour < closeHour;
    }

    /// <summary>끊긴 안내가 있고 24시간이 안 지났으면 이어서 하기를 권한다</summary>
    public bool ResumePending() =>
        resumeTut != "" && DateTime.TryParse(resumeAt, out var at) && DateTime.Now - at < TimeSpan.FromHours(24);
}

public class HistoryItem
{
    public string time { get; set; } = "";
    public string message { get; set; } = "";
    public int rating { get; set; }
    public string comment { get; set; } = "";
}
