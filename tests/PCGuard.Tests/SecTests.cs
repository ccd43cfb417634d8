/*
 * Checks that Sec.SeetrolOk accepts seetrol-sample.bin in the test output folder. It also checks
 * that SeetrolOk rejects a changed file with the expected reason, and rejects a path that does not
 * exist.
 */
using PCGuard;
using Xunit;

public class SecTests
{
    [Fact]
    public void SeetrolOk_MatchesOnlyTheBuildsFile()
    {
        string same = Path.Combine(AppContext.BaseDirectory, "seetrol-sample.bin");
        Assert.True(Sec.SeetrolOk(same, out _));

        string other = Path.GetTempFileName();
        File.WriteAllText(other, "바뀐 파일");
        Assert.False(Sec.SeetrolOk(other, out string why));
        Assert.Equal("시트롤 파일이 빌드 때와 달라요", why);

        Assert.False(Sec.SeetrolOk(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"), out _));
    }
}
