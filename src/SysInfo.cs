namespace PCGuard;

/// <summary>화면 위 PC 상태 한 줄 (CPU·메모리·GPU)</summary>
public static class SysInfo
{
    public static object Status() => new { cmd = "status", text = DetailsWindow.BuildLive() };
}
