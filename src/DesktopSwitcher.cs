using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using DesktopSwitcher.Interop;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using WindowsColor = System.Drawing.Color;
using WindowsFonts = System.Drawing.SystemFonts;
using WindowsIcon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;
using GdiFont = System.Drawing.Font;
using SwitcherApp = System.Windows.Application;
using SwitcherColor = System.Windows.Media.Color;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace DesktopSwitcher
{
    /// <summary>
    /// Allows changing the clickable hotspot size, appearance and monitor.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            NormalSlider.Value = AppSettings.NormalOpacity;
            HoverSlider.Value = AppSettings.HoverOpacity;
            WidthSlider.Value = AppSettings.ButtonWidth;
            HeightSlider.Value = AppSettings.ButtonHeight;
            SpeedSlider.Value = AppSettings.PanSpeed;

            var monitors = MonitorHelper.GetAll();
            for (int i = 0; i < monitors.Count; i++)
            {
                NativeMethods.RECT r = monitors[i].Bounds;
                MonitorBox.Items.Add(
                    $"モニター {i + 1}（{r.Right - r.Left}×{r.Bottom - r.Top}）"
                    + (monitors[i].IsPrimary ? " 主" : ""));
            }
            // The stored index can point past the end of the list when fewer monitors are present
            // now. In that case the first entry is selected instead.
            MonitorBox.SelectedIndex =
                AppSettings.MonitorIndex < monitors.Count ? AppSettings.MonitorIndex : 0;

            AutoStartBox.IsChecked = AutoStart.IsEnabled;
            HotkeysBox.IsChecked = AppSettings.HotkeysEnabled;
            EdgeHoverBox.IsChecked = AppSettings.EdgeHoverEnabled;
            AppListBox.IsChecked = AppSettings.AppListOnHover;
            MiniMapBox.IsChecked = AppSettings.MiniMapEnabled;

            // Handlers are attached only after every control holds its stored value. If they were
            // attached first, each assignment above would call Save while the later sliders still
            // held their defaults, and those defaults would overwrite the stored settings.
            NormalSlider.ValueChanged += OnChanged;
            HoverSlider.ValueChanged += OnChanged;
            WidthSlider.ValueChanged += OnChanged;
            HeightSlider.ValueChanged += OnChanged;
            SpeedSlider.ValueChanged += OnChanged;
            MonitorBox.SelectionChanged += OnMonitorChanged;
            HotkeysBox.Click += (_, _) => Save();
            EdgeHoverBox.Click += (_, _) => Save();
            AppListBox.Click += (_, _) => Save();
            MiniMapBox.Click += (_, _) => Save();
            // Auto start is not part of AppSettings. It is applied directly and is read back from
            // AutoStart.IsEnabled, not from the saved settings.
            AutoStartBox.Click += (_, _) => AutoStart.Set(AutoStartBox.IsChecked == true);
        }

        private void OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Save();

        private void OnMonitorChanged(object sender, SelectionChangedEventArgs e) => Save();

        private void Save()
        {
            AppSettings.Modify(d =>
            {
                d.NormalOpacity = NormalSlider.Value;
                d.HoverOpacity = HoverSlider.Value;
                d.ButtonWidth = WidthSlider.Value;
                d.ButtonHeight = HeightSlider.Value;
                d.PanSpeed = SpeedSlider.Value;
                // SelectedIndex is -1 when the box has no selection. It is clamped so a negative
                // monitor index is never stored.
                d.MonitorIndex = Math.Max(0, MonitorBox.SelectedIndex);
                d.HotkeysEnabled = HotkeysBox.IsChecked == true;
                d.EdgeHoverEnabled = EdgeHoverBox.IsChecked == true;
                d.AppListOnHover = AppListBox.IsChecked == true;
                d.MiniMapEnabled = MiniMapBox.IsChecked == true;
            });
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// The notification area icon and its menu.
    /// </summary>
    public sealed class TrayIconManager : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly WindowsIcon? _ownedIcon;
        private SettingsWindow? _settings;
        private const int MaxSnaps = 9;

        public TrayIconManager(App app)
        {
            var pause = new ToolStripMenuItem("矢印を一時的に隠す (Hide arrows)")
            {
                CheckOnClick = true
            };
            // With CheckOnClick the check state has already toggled when this runs, so Paused
            // follows the new state.
            pause.CheckedChanged += (_, _) => app.Paused = pause.Checked;

            var autoStart = new ToolStripMenuItem("Windows 起動時に自動で開始 (Auto start)")
            {
                CheckOnClick = true
            };
            autoStart.Click += (_, _) => AutoStart.Set(autoStart.Checked);

            var snaps = new ToolStripMenuItem("保存した位置 (Saved positions)");

            var menu = new ContextMenuStrip();
            menu.Items.Add("設定 (Settings)", null, (_, _) => ShowSettings());
            menu.Items.Add(pause);
            menu.Items.Add(autoStart);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(snaps);
            menu.Items.Add("元の位置に戻す (Reset)", null,
                (_, _) => WindowPanner.Instance.ReturnHome());
            menu.Items.Add("はみ出したウィンドウを集める (Gather)", null,
                (_, _) => WindowPanner.Instance.GatherAll());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終了 (Exit)", null, (_, _) => app.Shutdown());
            menu.Opening += (_, _) =>
            {
                // The check mark is read again on every opening, because the settings window can
                // change auto start after the menu was built.
                autoStart.Checked = AutoStart.IsEnabled;
                // The snap submenu is rebuilt on every opening, so saves and deletions show up
                // without keeping the menu in sync.
                RebuildSnapMenu(snaps);
            };

            _ownedIcon = LoadIcon();
            _icon = new NotifyIcon
            {
                Icon = _ownedIcon ?? SystemIcons.Application,
                Text = "DesktopSwitcher",
                ContextMenuStrip = menu,
                Visible = true
            };
            _icon.DoubleClick += (_, _) => ShowSettings();
        }

        private static void RebuildSnapMenu(ToolStripMenuItem root)
        {
            root.DropDownItems.Clear();

            var save = root.DropDownItems.Add("現在位置を保存 (Save current)");
            // At most MaxSnaps (9) positions are allowed, one for each Ctrl+Alt+1 to Ctrl+Alt+9
            // label below.
            save.Enabled = AppSettings.Snaps.Count < MaxSnaps;
            save.Click += (_, _) =>
            {
                // The offset is read when the item is clicked, not when the menu is built.
                int x = WindowPanner.Instance.OffsetX;
                int y = WindowPanner.Instance.OffsetY;
                AppSettings.Modify(d => d.Snaps.Add(new AppSettings.SnapPoint
                {
                    Name = $"位置 {d.Snaps.Count + 1}",
                    X = x,
                    Y = y
                }));
            };

            if (AppSettings.Snaps.Count == 0)
            {
                return;
            }

            root.DropDownItems.Add(new ToolStripSeparator());
            for (int i = 0; i < AppSettings.Snaps.Count; i++)
            {
                // Each iteration captures its own snap, so the click and delete handlers act on
                // this entry and not on the last one.
                AppSettings.SnapPoint snap = AppSettings.Snaps[i];
                var item = new ToolStripMenuItem($"{i + 1}: {snap.Name}（Ctrl+Alt+{i + 1}）");
                item.Click += (_, _) => WindowPanner.Instance.SeekTo(snap.X, snap.Y);

                var del = new ToolStripMenuItem("削除 (Delete)");
                // Removal is by the captured SnapPoint instance, not by index.
                del.Click += (_, _) => AppSettings.Modify(d => d.Snaps.Remove(snap));
                item.DropDownItems.Add(del);

                root.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Picks up the small variant of the icon embedded in the executable.
        /// </summary>
        private static WindowsIcon? LoadIcon()
        {
            try
            {
                StreamResourceInfo? resource = SwitcherApp.GetResourceStream(
                    new Uri("pack://application:,,,/app.ico"));
                // A missing resource or any load failure gives null, and the tray then shows the
                // stock application icon.
                return resource == null
                    ? null
                    : new WindowsIcon(resource.Stream, SystemInformation.SmallIconSize);
            }
            catch
            {
                return null;
            }
        }

        private void ShowSettings()
        {
            // A closed window no longer counts as loaded, so a new one is created. An open one is
            // brought to the front instead of opening a second copy.
            if (_settings is { IsLoaded: true })
            {
                _settings.Activate();
                return;
            }
            _settings = new SettingsWindow();
            _settings.Show();
        }

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.Dispose();
            // Only the icon loaded here is disposed. The shared system icon used as a fallback is
            // never disposed.
            _ownedIcon?.Dispose();
        }
    }
}
