using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace DesktopSwitcher;

// 設定はユーザーのアプリケーションデータの JSON ファイル1つに保存する
public static class AppSettings
{
    // 保存した位置。メニューはこのインスタンスで削除するのでクラスにする
    public sealed class SnapPoint
    {
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
    }

    // ファイルに書く中身
    public sealed class Data
    {
        public double NormalOpacity { get; set; } = 0.3;
        public double HoverOpacity { get; set; } = 0.8;
        public double ButtonWidth { get; set; } = 40;
        public double ButtonHeight { get; set; } = 120;
        public double PanSpeed { get; set; } = 1500;  // px/秒
        public int MonitorIndex { get; set; }
        public bool HotkeysEnabled { get; set; } = true;
        public bool EdgeHoverEnabled { get; set; }
        public bool AppListOnHover { get; set; }
        public bool MiniMapEnabled { get; set; }
        public List<SnapPoint> Snaps { get; set; } = new();
        // ずらしたまま終わったかを次の起動で知るためのオフセット
        public int PendingOffsetX { get; set; }
        public int PendingOffsetY { get; set; }
    }

    private static Data _data = new();

    // Modify のたびに呼ばれる。矢印・ホットキー・ミニマップが設定をすぐ反映する
    public static event Action? Changed;

    // XDG_CONFIG_HOME などが変わっても追えるよう、毎回組み立てる
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopSwitcher", "settings.json");

    public static double NormalOpacity => _data.NormalOpacity;
    public static double HoverOpacity => _data.HoverOpacity;
    public static double ButtonWidth => _data.ButtonWidth;
    public static double ButtonHeight => _data.ButtonHeight;
    public static double PanSpeed => _data.PanSpeed;
    public static int MonitorIndex => _data.MonitorIndex;
    public static bool HotkeysEnabled => _data.HotkeysEnabled;
    public static bool EdgeHoverEnabled => _data.EdgeHoverEnabled;
    public static bool AppListOnHover => _data.AppListOnHover;
    public static bool MiniMapEnabled => _data.MiniMapEnabled;
    public static List<SnapPoint> Snaps => _data.Snaps;
    public static int PendingOffsetX => _data.PendingOffsetX;
    public static int PendingOffsetY => _data.PendingOffsetY;

    // ファイルが無い・読めないときは既定値
    public static void Load()
    {
        try
        {
            _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch
        {
            _data = new Data();
        }
    }

    public static void Modify(Action<Data> change)
    {
        change(_data);
        Save();
        Changed?.Invoke();
    }

    public static void SetPendingOffset(int x, int y)
    {
        _data.PendingOffsetX = x;
        _data.PendingOffsetY = y;
        Save();
    }

    private static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
    }
}

// Windows 起動時の自動開始(現在のユーザーの Run キー)
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DesktopSwitcher";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) != null;
        }
    }

    public static void Set(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
