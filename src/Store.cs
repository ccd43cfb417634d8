/*
 * Persists Settings as indented JSON in a per-user folder, and adds or removes a Run-key entry for
 * starting with Windows. Load never throws: a missing or malformed file gives a fresh Settings.
 * DataDir is a public mutable field, and FilePath is recomputed from it on each access, so
 * changing DataDir redirects both Load and Save.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace PCGuard;

/// <summary>설정 저장소: %LOCALAPPDATA%\PCGuard\settings.json</summary>
public static class Store
{
    public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCGuard");
    static string FilePath => Path.Combine(DataDir, "settings.json");
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>파일이 없거나 읽을 수 없으면 기본값</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); }
    }

    public static void Save(Settings settings)
    {
        // Creates the folder, since Save may be the first write on this machine.
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>윈도우 시작 때 숨김 모드로 실행</summary>
    public static void ApplyAutostart(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // --hidden is the flag App checks to start in the tray and run the first check. Turning
        // autostart off deletes the value and does not throw if it is already gone.
        if (on) key.SetValue("PCGuard", $"\"{Environment.ProcessPath}\" --hidden");
        else key.DeleteValue("PCGuard", false);
    }
}
