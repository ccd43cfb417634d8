/*
 * Saves Settings to disk and loads them back, then checks the defaults for a corrupt file. Each
 * test points Store.DataDir at a fresh temp folder. The shared DataDir collection keeps these
 * tests from running in parallel with UpdaterTests, which also changes that static field.
 */
using PCGuard;
using Xunit;

[Collection("DataDir")]
public class StoreTests
{
    [Fact]
    public void SaveThenLoad_KeepsSettingsAndRatedHistory()
    {
        Store.DataDir = Path.Combine(Path.GetTempPath(), "pcguard-" + Guid.NewGuid());
        var s = new Settings { techName = "김기사", openHour = 9, bubble = false };
        s.history.Insert(0, new HistoryItem { time = "2026-12-01 10:00", message = "소리가 안 나요", rating = 4, comment = "친절해요" });
        Store.Save(s);
        var back = Store.Load();
        Assert.Equal("김기사", back.techName);
        Assert.Equal(9, back.openHour);
        Assert.False(back.bubble);
        var h = Assert.Single(back.history);
        // The tuple compares message, rating and comment in one assertion.
        Assert.Equal(("소리가 안 나요", 4, "친절해요"), (h.message, h.rating, h.comment));
    }

    [Fact]
    public void Load_UnreadableFile_GivesDefaults()
    {
        Store.DataDir = Path.Combine(Path.GetTempPath(), "pcguard-" + Guid.NewGuid());
        Directory.CreateDirectory(Store.DataDir);
        // Invalid JSON makes the deserializer throw, and Load catches it and returns new Settings.
        // That is why bubble is true and the hours text matches the defaults.
        File.WriteAllText(Path.Combine(Store.DataDir, "settings.json"), "{ 깨진 파일");
        var s = Store.Load();
        Assert.True(s.bubble);
        Assert.Equal("월화수목금 10시~19시", s.HoursText());
        Assert.Empty(s.history);
    }
}
