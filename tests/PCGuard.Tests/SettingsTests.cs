/*
 * Tests the clock-based Settings checks against the current local time.
 */
using PCGuard;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void IsOpenNow_FollowsHoursAndDays()
    {
        var now = DateTime.Now;
        // All seven days are listed, so only the hours decide the result.
        var s = new Settings { openDays = "일월화수목금토" };
        s.openHour = now.Hour; s.closeHour = now.Hour + 1;
        Assert.True(s.IsOpenNow());
        s.openHour = now.Hour + 1; s.closeHour = now.Hour + 2;
        Assert.False(s.IsOpenNow());
        // closeHour equals the current hour, and the upper bound is exclusive, so the shop is
        // closed now.
        s.openHour = 0; s.closeHour = now.Hour;
        Assert.False(s.IsOpenNow());
        s.openHour = 0; s.closeHour = 24;
        // Today's character is removed, so the shop is closed even with hours from 0 to 24.
        s.openDays = "일월화수목금토".Replace("일월화수목금토"[(int)now.DayOfWeek].ToString(), "");
        Assert.False(s.IsOpenNow());
    }

    [Fact]
    public void ResumePending_OnlyForAGuideUnderADayOld()
    {
        // The "o" round-trip format is one that DateTime.TryParse in ResumePending reads back.
        var s = new Settings { resumeTut = "remote-help", resumeAt = DateTime.Now.AddHours(-1).ToString("o") };
        Assert.True(s.ResumePending());
        // Twenty-five hours is past the 24-hour limit.
        s.resumeAt = DateTime.Now.AddHours(-25).ToString("o");
        Assert.False(s.ResumePending());
        s.resumeTut = ""; s.resumeAt = DateTime.Now.ToString("o");
        Assert.False(s.ResumePending());
    }
}
