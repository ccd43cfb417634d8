using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace PCGuard;

/// <summary>
/// 새 버전 확인·설치. updateUrl 의 작은 JSON(version, notes, url, sig)을 읽고,
/// 내려받은 설치 파일은 Sec.Verify 를 통과해야만 실행한다.
/// </summary>
public static class Updater
{
    public class Info
    {
        public string version { get; set; } = "";
        public string notes { get; set; } = "";
        public string url { get; set; } = "";
        public string sig { get; set; } = "";
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string AppVersion => typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>새 버전이 있으면 그 정보, 없거나 확인하지 못하면 null</summary>
    public static async Task<Info?> Check(Settings settings)
    {
        // 공개키가 없으면 새 버전을 받지 않음
        if (settings.updateUrl == "" || !Sec.HasKey) return null;
        try
        {
            var info = JsonSerializer.Deserialize<Info>(await Http.GetStringAsync(settings.updateUrl));
            if (info == null || !Version.TryParse(info.version, out var v)) return null;
            return v > Version.Parse(AppVersion) ? info : null;
        }
        catch { return null; }
    }

    /// <summary>내려받아 서명을 확인한 뒤 설치 파일을 실행. 하나라도 실패하면 false</summary>
    public static async Task<bool> Install(Info info, Settings settings)
    {
        try
        {
            var url = new Uri(new Uri(settings.updateUrl), info.url);
            byte[] data = await Http.GetByteArrayAsync(url);
            if (!Sec.Verify(data, info.sig)) return false;
            string dir = Path.Combine(Store.DataDir, "update");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, Path.GetFileName(url.LocalPath));
            await File.WriteAllBytesAsync(file, data);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
