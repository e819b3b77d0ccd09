/*
 * Runs a notification-area program with no main window that pans the view of desktop windows
 * through WindowPanner.Instance, using four edge hotspot windows, a tray menu, Ctrl+Alt digit
 * hotkeys and saved positions, plus a mini map of the windows. App.OnStartup loads AppSettings,
 * gathers windows when a saved offset is pending, then creates the tray menu, the arrows, the mini
 * map and the hotkeys in that order; the mini map must come after the arrows because it follows
 * their Shown state through ShownChanged. The settings window writes every value through
 * AppSettings.Modify, and the arrows, mini map and hotkeys re-read settings whenever
 * AppSettings.Changed is raised. Saved positions are stored offsets numbered by their list
 * position, which lets the tray submenu and the hotkeys find the same entry. On exit the windows
 * are returned home before the hotkeys and tray icon are released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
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

            // Controls are filled from AppSettings before any handler is attached below, so these
            // assignments do not each trigger Save with a half-filled form.
            NormalSlider.Value = AppSettings.NormalOpacity;
            HoverSlider.Value = AppSettings.HoverOpacity;
            WidthSlider.Value = AppSettings.ButtonWidth;
            HeightSlider.Value = AppSettings.ButtonHeight;
            SpeedSlider.Value = AppSettings.PanSpeed;

            var monitors = MonitorHelper.GetAll();
            // Each entry shows the 1-based number and the monitor size in physical pixels from
            // Bounds; for example, a 2560 by 1440 primary monitor at index 0 reads モニター
            // 1（2560×1440） 主. The list order matches MonitorHelper.GetAll, so the selected index
            // is the stored MonitorIndex.
            for (int i = 0; i < monitors.Count; i++)
            {
                NativeMethods.RECT r = monitors[i].Bounds;
                MonitorBox.Items.Add(
                    $"モニター {i + 1}（{r.Right - r.Left}×{r.Bottom - r.Top}）"
                    + (monitors[i].IsPrimary ? " 主" : ""));
            }
            // A stored index beyond the current monitor count, such as 2 when only two monitors
            // exist, selects the first monitor, the same fallback MonitorHelper.GetChosen uses.
            MonitorBox.SelectedIndex =
                AppSettings.MonitorIndex < monitors.Count ? AppSettings.MonitorIndex : 0;

            // Auto start is read from and written to AutoStart rather than AppSettings, so Save
            // leaves it out and its checkbox has its own handler.
            AutoStartBox.IsChecked = AutoStart.IsEnabled;
            HotkeysBox.IsChecked = AppSettings.HotkeysEnabled;
            EdgeHoverBox.IsChecked = AppSettings.EdgeHoverEnabled;
            AppListBox.IsChecked = AppSettings.AppListOnHover;
            MiniMapBox.IsChecked = AppSettings.MiniMapEnabled;

            NormalSlider.ValueChanged += OnChanged;
            HoverSlider.ValueChanged += OnChanged;
            WidthSlider.ValueChanged += OnChanged;
            HeightSlider.ValueChanged += OnChanged;
            SpeedSlider.ValueChanged += OnChanged;
            MonitorBox.SelectionChanged += OnMonitorChanged;
            // Checkboxes save on Click, which is raised by user input and not by setting
            // IsChecked, so the values assigned above do not save.
            HotkeysBox.Click += (_, _) => Save();
            EdgeHoverBox.Click += (_, _) => Save();
            AppListBox.Click += (_, _) => Save();
            MiniMapBox.Click += (_, _) => Save();
            AutoStartBox.Click += (_, _) => AutoStart.Set(AutoStartBox.IsChecked == true);
        }

        private void OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Save();

        private void OnMonitorChanged(object sender, SelectionChangedEventArgs e) => Save();

        /// <summary>
        /// Writes every control's value in one Modify call, whichever control changed, so the
        /// stored settings always mirror the whole form.
        /// </summary>
        private void Save()
        {
            AppSettings.Modify(d =>
            {
                d.NormalOpacity = NormalSlider.Value;
                d.HoverOpacity = HoverSlider.Value;
                d.ButtonWidth = WidthSlider.Value;
                d.ButtonHeight = HeightSlider.Value;
                d.PanSpeed = SpeedSlider.Value;
                // SelectedIndex is -1 when nothing is selected; that case is stored as monitor 0.
                d.MonitorIndex = Math.Max(0, MonitorBox.SelectedIndex);
                // IsChecked is a nullable bool, so comparing it with true stores an indeterminate
                // box as false.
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
        /// <summary>
        /// The icon loaded from resources, kept in its own field so Dispose frees only an icon this
        /// class created and never the shared SystemIcons.Application fallback.
        /// </summary>
        private readonly WindowsIcon? _ownedIcon;
        /// <summary>
        /// The settings window last opened, reused by ShowSettings while it is still loaded.
        /// </summary>
        private SettingsWindow? _settings;
        /// <summary>
        /// Cap on saved positions, equal to the nine Ctrl+Alt digit hotkeys, so every saved
        /// position can have a hotkey.
        /// </summary>
        private const int MaxSnaps = 9;

        public TrayIconManager(App app)
        {
            var pause = new ToolStripMenuItem("矢印を一時的に隠す (Hide arrows)")
            {
                CheckOnClick = true
            };
            // Pausing goes through App.Paused, whose setter re-evaluates arrow visibility at once
            // instead of waiting for the arrows' half-second timer.
            pause.CheckedChanged += (_, _) => app.Paused = pause.Checked;

            var autoStart = new ToolStripMenuItem("Windows 起動時に自動で開始 (Auto start)")
            {
                CheckOnClick = true
            };
            // With CheckOnClick, Checked is toggled before Click is raised, so the new state is
            // the one passed to AutoStart.Set.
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
            // Both items are refreshed from current state on every opening, because auto start can
            // also change from the settings window and the saved positions change through this
            // submenu.
            menu.Opening += (_, _) =>
            {
                autoStart.Checked = AutoStart.IsEnabled;
                RebuildSnapMenu(snaps);
            };

            _ownedIcon = LoadIcon();
            // Falls back to the stock application icon when the embedded icon could not be loaded.
            _icon = new NotifyIcon
            {
                Icon = _ownedIcon ?? SystemIcons.Application,
                Text = "DesktopSwitcher",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the icon opens or focuses the same settings window as the Settings
            // menu item.
            _icon.DoubleClick += (_, _) => ShowSettings();
        }

        /// <summary>
        /// Rebuilds the submenu from scratch: a save item, then, when positions exist, a separator
        /// and one item per position whose number matches its Ctrl+Alt hotkey, because both use the
        /// list position (HotkeyManager reads Snaps[n - 1]).
        /// </summary>
        private static void RebuildSnapMenu(ToolStripMenuItem root)
        {
            root.DropDownItems.Clear();

            var save = root.DropDownItems.Add("現在位置を保存 (Save current)");
            // Disabled once nine positions are stored; the count is checked each time the menu
            // opens.
            save.Enabled = AppSettings.Snaps.Count < MaxSnaps;
            save.Click += (_, _) =>
            {
                // The offsets are read when the item is clicked, not when the menu was built. The
                // name is numbered from the list length inside Modify, so with two positions
                // stored the new one is named 位置 3.
                int x = WindowPanner.Instance.OffsetX;
                int y = WindowPanner.Instance.OffsetY;
                AppSettings.Modify(d => d.Snaps.Add(new AppSettings.SnapPoint
                {
                    Name = $"位置 {d.Snaps.Count + 1}",
                    X = x,
                    Y = y
                }));
            };

            // With nothing saved, the submenu holds only the save item and no separator.
            if (AppSettings.Snaps.Count == 0)
            {
                return;
            }

            root.DropDownItems.Add(new ToolStripSeparator());
            for (int i = 0; i < AppSettings.Snaps.Count; i++)
            {
                AppSettings.SnapPoint snap = AppSettings.Snaps[i];
                var item = new ToolStripMenuItem($"{i + 1}: {snap.Name}（Ctrl+Alt+{i + 1}）");
                // snap is declared inside the loop, so each handler keeps its own entry rather
                // than the last one.
                item.Click += (_, _) => WindowPanner.Instance.SeekTo(snap.X, snap.Y);

                var del = new ToolStripMenuItem("削除 (Delete)");
                // Deleting removes this entry; the next rebuild numbers the remaining items by
                // their new positions, so after deleting item 1 of 3 the old item 2 answers
                // Ctrl+Alt+1.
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
            // A missing resource gives null from GetResourceStream or throws; both end as null so
            // the caller uses the fallback icon. The Size argument makes Icon pick the image
            // closest to the system small-icon size from the .ico data.
            try
            {
                StreamResourceInfo? resource = SwitcherApp.GetResourceStream(
                    new Uri("pack://application:,,,/app.ico"));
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
            // The pattern is false for null and for a window that is not loaded, such as one
            // already closed, so only a live window is reused and otherwise a fresh one is
            // created.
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
            // Hiding before Dispose takes the icon out of the notification area right away.
            _icon.Visible = false;
            _icon.Dispose();
            _ownedIcon?.Dispose();
        }
    }

    /// <summary>
    /// The program itself: a tray icon, the arrows, the mini map and the hotkeys, and no main
    /// window. Closing the settings window does not end it (ShutdownMode OnExplicitShutdown).
    /// </summary>
    public partial class App : SwitcherApp
    {
        private TrayIconManager? _tray;
        private EdgeArrows? _arrows;
        private HotkeyManager? _hotkeys;
        private bool _paused;

        // 矢印を一時的に隠す(トレイのメニューから)
        public bool Paused
        {
            get => _paused;
            set
            {
                _paused = value;
                // Refreshes the arrows immediately; _arrows is null only before OnStartup has
                // created them.
                _arrows?.UpdateVisibility();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Settings are loaded first because every object created below reads them in its
            // constructor.
            AppSettings.Load();
            // A non-zero saved offset means the last run ended with windows shifted, so they are
            // gathered into their monitors' work areas.
            if (AppSettings.PendingOffsetX != 0 || AppSettings.PendingOffsetY != 0)
            {
                WindowPanner.Instance.GatherAll();
            }

            // The mini map takes the arrows to follow their Shown state, so the arrows must exist
            // before it.
            _tray = new TrayIconManager(this);
            _arrows = new EdgeArrows(this);
            // The mini map is kept alive by its timer and its event handlers.
            new MiniMap(_arrows);
            _hotkeys = new HotkeyManager();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Windows are put back at their home positions before the hotkeys and tray icon are
            // released.
            WindowPanner.Instance.ReturnHomeImmediately();
            _hotkeys?.Dispose();
            _tray?.Dispose();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// The clickable hotspots on the edges of the chosen monitor. Pressing one pans the view.
    /// </summary>
    public sealed class EdgeArrows
    {
        private readonly App _app;
        /// <summary>
        /// Each arrow window with its pan direction, -1, 0 or 1 on each axis.
        /// </summary>
        private readonly List<(Window Arrow, int X, int Y)> _arrows = new();
        /// <summary>
        /// The app list menu opened last, checked so that hovering again does not open a second
        /// list while one is showing.
        /// </summary>
        private ContextMenu? _appList;

        public EdgeArrows(App app)
        {
            _app = app;
            // X and Y are the direction the view moves.
            foreach (var (glyph, x, y) in new[] { ("←", -1, 0), ("→", 1, 0), ("↑", 0, -1), ("↓", 0, 1) })
            {
                _arrows.Add((CreateArrow(glyph, x, y), x, y));
            }

            // Layout runs on every settings change, so size, opacity and monitor follow the
            // settings window live; the background follows the panner's filter.
            AppSettings.Changed += Layout;
            WindowPanner.Instance.FilterChanged += UpdateLook;
            Layout();
            UpdateLook();
            // 前面がフルスクリーンになったことはイベントで分からないので、半秒ごとに確かめる
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) => UpdateVisibility();
            timer.Start();
            // Shown starts false, so this first call shows the arrows and raises ShownChanged only
            // when they should be visible; otherwise they stay hidden until the timer sees a
            // change.
            UpdateVisibility();
        }

        // 矢印が出ているか。ミニマップもこれに合わせる
        public bool Shown { get; private set; }

        /// <summary>
        /// Raised only when Shown actually flips; MiniMap shows or hides itself on it.
        /// </summary>
        public event Action? ShownChanged;

        // 枠が無く、最前面で、タスクバーに出ず、表示してもアクティブにならないウィンドウ
        internal static Window CreateOverlay() => new()
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false
        };

        /// <summary>
        /// Builds one hotspot window; x and y are captured by its handlers and passed to the panner
        /// on press or hover.
        /// </summary>
        private Window CreateArrow(string glyph, int x, int y)
        {
            Window arrow = CreateOverlay();
            arrow.Foreground = WpfBrushes.White;
            arrow.Content = new TextBlock
            {
                Text = glyph,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 押している間だけ動かす。離すか外へ出たら止める
            arrow.MouseLeftButtonDown += (_, _) => WindowPanner.Instance.Start(x, y);
            arrow.MouseLeftButtonUp += (_, _) => WindowPanner.Instance.Stop();
            // With edge hover on, entering an arrow starts panning without a click; a later press
            // calls Start again with the same direction.
            arrow.MouseEnter += (_, _) =>
            {
                arrow.Opacity = AppSettings.HoverOpacity;
                if (AppSettings.EdgeHoverEnabled) WindowPanner.Instance.Start(x, y);
                if (AppSettings.AppListOnHover) ShowAppList(arrow);
            };
            // Leaving always stops, so panning started by a press or by hover ends when the
            // pointer exits, even with the button still down.
            arrow.MouseLeave += (_, _) =>
            {
                arrow.Opacity = AppSettings.NormalOpacity;
                WindowPanner.Instance.Stop();
            };
            return arrow;
        }

        // 大きさ・不透明度・モニターは設定のとおりに。設定が変わるたびに置き直す
        private void Layout()
        {
            // Positions come from the chosen monitor's work area, so the arrows do not overlap the
            // taskbar, converted to DIPs at each arrow's DPI.
            NativeMethods.RECT work = MonitorHelper.GetChosen().WorkArea;
            foreach (var (arrow, x, y) in _arrows)
            {
                WpfRect area = MonitorHelper.ToDips(arrow, work);
                // ← → は ButtonWidth × ButtonHeight、↑ ↓ はそれを横に倒した形
                arrow.Width = x != 0 ? AppSettings.ButtonWidth : AppSettings.ButtonHeight;
                arrow.Height = x != 0 ? AppSettings.ButtonHeight : AppSettings.ButtonWidth;
                // Horizontal arrows hug the left or right edge and are centred vertically;
                // vertical ones hug the top or bottom and are centred horizontally. With a 1920 by
                // 1040 DIP work area at 0,0, ButtonWidth 40 and ButtonHeight 120, the → arrow is
                // 40 by 120 at Left 1880, Top 460, and its glyph size is 40 × 0.6 = 24.
                arrow.Left = x < 0 ? area.Left
                    : x > 0 ? area.Right - arrow.Width
                    : area.Left + (area.Width - arrow.Width) / 2;
                arrow.Top = y < 0 ? area.Top
                    : y > 0 ? area.Bottom - arrow.Height
                    : area.Top + (area.Height - arrow.Height) / 2;
                // An arrow under the pointer keeps hover opacity, so a settings change while
                // hovering does not dim it.
                arrow.Opacity = arrow.IsMouseOver ? AppSettings.HoverOpacity : AppSettings.NormalOpacity;
                ((TextBlock)arrow.Content).FontSize = Math.Min(arrow.Width, arrow.Height) * 0.6;
            }
        }

        // 絞り込み中は色を変えて、一部のアプリだけが動くことを示す
        private void UpdateLook()
        {
            WpfBrush background = WindowPanner.Instance.FilterActive ? WpfBrushes.DarkOrange : WpfBrushes.DimGray;
            foreach (var (arrow, _, _) in _arrows)
            {
                arrow.Background = background;
            }
        }

        // 「矢印を一時的に隠す」の間と、前面がフルスクリーンの間は隠す
        public void UpdateVisibility()
        {
            // Paused comes from App; fullscreen is found by polling from the timer.
            bool show = !_app.Paused && !WindowPanner.IsForegroundFullscreen();
            // Returning when nothing changed keeps the half-second timer from calling Show or Hide
            // and raising ShownChanged on every tick.
            if (show == Shown) return;
            Shown = show;
            foreach (var (arrow, _, _) in _arrows)
            {
                if (show) arrow.Show();
                else arrow.Hide();
            }

            ShownChanged?.Invoke();
        }

        // 画面上のアプリの一覧。チェックしたアプリだけが動く
        private void ShowAppList(Window arrow)
        {
            // MouseEnter fires on every entry, so a list that is already open is left as it is.
            if (_appList is { IsOpen: true }) return;
            List<WindowPanner.AppEntry> apps = WindowPanner.Instance.ListApps();
            // The pids of the apps now listed are passed to PruneFilter before any tick is read,
            // so the ticks are computed against the pruned filter.
            WindowPanner.Instance.PruneFilter(apps.ConvertAll(a => a.Pid));

            // A new menu is built each time so it reflects the windows on screen at that moment.
            _appList = new ContextMenu { PlacementTarget = arrow };
            var all = new MenuItem { Header = "すべて (All)" };
            all.Click += (_, _) => WindowPanner.Instance.ClearFilter();
            _appList.Items.Add(all);
            foreach (WindowPanner.AppEntry app in apps)
            {
                // StaysOpenOnClick keeps the list open so several apps can be ticked in a row. The
                // header is a TextBlock so underscores in titles are not taken as access keys.
                var item = new MenuItem
                {
                    Header = new TextBlock { Text = $"{app.Name} — {app.Title} ({app.WindowCount})" },
                    IsCheckable = true,
                    IsChecked = WindowPanner.Instance.IsSelected(app.Pid),
                    StaysOpenOnClick = true
                };
                // The tick and the filter start equal and both flip on each click.
                item.Click += (_, _) =>
                    WindowPanner.Instance.SetSelected(app.Pid, !WindowPanner.Instance.IsSelected(app.Pid));
                _appList.Items.Add(item);
            }

            _appList.IsOpen = true;
        }
    }

    /// <summary>
    /// A small map of the windows and of the current view, in a corner of the chosen monitor.
    /// </summary>
    public sealed class MiniMap : FrameworkElement
    {
        /// <summary>
        /// Map size in DIPs, also the size of the overlay window that hosts it.
        /// </summary>
        private const double MapWidth = 240;
        private const double MapHeight = 150;
        /// <summary>
        /// Labels use the family of the system default GUI font.
        /// </summary>
        private static readonly Typeface LabelFace = new(WindowsFonts.DefaultFont.FontFamily.Name);
        private readonly EdgeArrows _arrows;
        private readonly Window _window;
        /// <summary>
        /// Latest window list from the panner, refreshed by Redraw and drawn by OnRender.
        /// </summary>
        private List<WindowPanner.WindowInfo> _windows = new();
        /// <summary>
        /// The chosen monitor's full bounds in physical pixels, drawn as the yellow frame of the
        /// visible area.
        /// </summary>
        private NativeMethods.RECT _view;

        public MiniMap(EdgeArrows arrows)
        {
            _arrows = arrows;
            _window = EdgeArrows.CreateOverlay();
            _window.Focusable = false;
            _window.Width = MapWidth;
            _window.Height = MapHeight;
            // Alpha 0xC0 is 192 of 255, so the backdrop is about three-quarters opaque.
            _window.Background = new SolidColorBrush(SwitcherColor.FromArgb(0xC0, 0x20, 0x20, 0x20));
            _window.Content = this;
            // クリックされてもアクティブにならない
            _window.SourceInitialized += (_, _) =>
            {
                // The style can only be changed once the handle exists; ORing keeps the window's
                // other extended styles.
                nint hwnd = new WindowInteropHelper(_window).Handle;
                NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
                    NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE) | NativeMethods.WS_EX_NOACTIVATE);
            };
            // 動かしていることが分かるよう半秒ごとに描き直す
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) => Redraw();
            timer.Start();
            // Update runs when the arrows appear or hide and when settings change; the timer only
            // redraws.
            arrows.ShownChanged += Update;
            AppSettings.Changed += Update;
            Update();
        }

        // 設定で有効なときだけ、矢印と一緒に出し入れする
        private void Update()
        {
            if (!AppSettings.MiniMapEnabled || !_arrows.Shown)
            {
                _window.Hide();
                return;
            }

            MonitorHelper.Monitor monitor = MonitorHelper.GetChosen();
            // The frame uses the full monitor bounds, while the map itself is placed in the
            // bottom-right corner of the work area converted to DIPs.
            _view = monitor.Bounds;
            WpfRect area = MonitorHelper.ToDips(_window, monitor.WorkArea);
            _window.Left = area.Right - MapWidth;
            _window.Top = area.Bottom - MapHeight;
            _window.Show();
            Redraw();
        }

        private void Redraw()
        {
            // Nothing is listed while the map is hidden, so a disabled map costs only the timer
            // tick.
            if (!_window.IsVisible) return;
            _windows = WindowPanner.Instance.ListWindows();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // 見えている範囲(選んだモニター)とすべてのウィンドウが収まるよう縮める
            double left = _view.Left, top = _view.Top, right = _view.Right, bottom = _view.Bottom;
            foreach (WindowPanner.WindowInfo w in _windows)
            {
                left = Math.Min(left, w.Left);
                top = Math.Min(top, w.Top);
                right = Math.Max(right, w.Left + w.Width);
                bottom = Math.Max(bottom, w.Top + w.Height);
            }

            // The smaller ratio keeps proportions. With view 0..1920 by 0..1080 and a window from
            // x -1920 to -920, the union is 3840 by 1080, so on a 240 by 150 element scale =
            // min(240/3840, 150/1080) = 0.0625, and Map subtracts left = -1920 so that window
            // starts at x 0.
            double scale = Math.Min(ActualWidth / (right - left), ActualHeight / (bottom - top));
            WpfRect Map(double x, double y, double width, double height)
                => new((x - left) * scale, (y - top) * scale, width * scale, height * scale);

            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            WpfBrush fill = new SolidColorBrush(SwitcherColor.FromArgb(0x60, 0x80, 0xA0, 0xFF));
            var outline = new Pen(WpfBrushes.LightGray, 1);
            // ListWindows は前面から並ぶので、奥のウィンドウから描く
            for (int i = _windows.Count - 1; i >= 0; i--)
            {
                WindowPanner.WindowInfo w = _windows[i];
                WpfRect r = Map(w.Left, w.Top, w.Width, w.Height);
                dc.DrawRectangle(fill, outline, r);
                // The clip keeps each label inside its window's rectangle; Pop removes it before
                // the next window is drawn.
                dc.PushClip(new RectangleGeometry(r));
                dc.DrawText(new FormattedText(w.Name, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    LabelFace, 9, WpfBrushes.White, pixelsPerDip), r.TopLeft);
                dc.Pop();
            }

            // The view frame is drawn last so it stays above every window rectangle.
            dc.DrawRectangle(null, new Pen(WpfBrushes.Yellow, 2),
                Map(_view.Left, _view.Top, _view.Right - _view.Left, _view.Bottom - _view.Top));
        }
    }

    /// <summary>
    /// Ctrl+Alt+1 to Ctrl+Alt+9 go to saved positions 1 to 9 while HotkeysEnabled.
    /// </summary>
    public sealed class HotkeyManager : IDisposable
    {
        private const int KeyCount = 9;
        // WM_HOTKEY を受けるだけの見えないウィンドウ (WindowStyle 0 で WS_VISIBLE を外す)
        private readonly HwndSource _source = new(new HwndSourceParameters("DesktopSwitcher") { WindowStyle = 0 });
        /// <summary>
        /// Whether the hotkeys are meant to be registered; it is set even when some RegisterHotKey
        /// calls fail.
        /// </summary>
        private bool _registered;

        public HotkeyManager()
        {
            _source.AddHook(WndProc);
            AppSettings.Changed += Apply;
            Apply();
        }

        /// <summary>
        /// Runs on every settings change; Register returns early when the state is unchanged, so
        /// unrelated changes do not re-register.
        /// </summary>
        private void Apply() => Register(AppSettings.HotkeysEnabled);

        // ホットキー N の番号は N。ほかのプログラムが使っているキーは登録に失敗し、そのまま飛ばす
        private void Register(bool on)
        {
            if (on == _registered) return;
            _registered = on;
            for (int n = 1; n <= KeyCount; n++)
            {
                // Digit virtual-key codes equal the ASCII digits, so '0' + n is the key for n; n =
                // 3 gives 0x33.
                if (on) NativeMethods.RegisterHotKey(_source.Handle, n, NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, (uint)('0' + n));
                else NativeMethods.UnregisterHotKey(_source.Handle, n);
            }
        }

        /// <summary>
        /// For WM_HOTKEY, wParam carries the id given to RegisterHotKey, which is the digit itself.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // 保存した位置が N 個より少なければ何もしない
            int n = (int)wParam;
            // With two saved positions, Ctrl+Alt+3 arrives as n = 3 and is ignored, while
            // Ctrl+Alt+2 seeks to Snaps[1].
            if (msg == NativeMethods.WM_HOTKEY && n >= 1 && n <= AppSettings.Snaps.Count)
            {
                AppSettings.SnapPoint snap = AppSettings.Snaps[n - 1];
                WindowPanner.Instance.SeekTo(snap.X, snap.Y);
                // Only a hotkey that was acted on is marked handled; every other message goes on
                // to default processing.
                handled = true;
            }

            return nint.Zero;
        }

        public void Dispose()
        {
            // Unsubscribing first stops a later settings change from registering keys on the
            // disposed window.
            AppSettings.Changed -= Apply;
            Register(false);
            _source.Dispose();
        }
    }

    /// <summary>
    /// The monitors in EnumDisplayMonitors order.
    /// </summary>
    internal static class MonitorHelper
    {
        // Bounds と WorkArea は物理ピクセル
        internal sealed record Monitor(NativeMethods.RECT Bounds, NativeMethods.RECT WorkArea, bool IsPrimary);

        public static List<Monitor> GetAll()
        {
            var monitors = new List<Monitor>();
            // The callback runs once per monitor during the call, so the list is complete when
            // EnumDisplayMonitors returns.
            NativeMethods.EnumDisplayMonitors(nint.Zero, nint.Zero, (hMonitor, _, _, _) =>
            {
                // GetMonitorInfo requires cbSize to hold the structure's size before the call.
                var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                // A monitor whose info cannot be read is skipped, which shifts the indices of the
                // monitors after it.
                if (NativeMethods.GetMonitorInfo(hMonitor, ref info))
                {
                    monitors.Add(new Monitor(info.rcMonitor, info.rcWork,
                        (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0));
                }

                // Returning true continues the enumeration to the next monitor.
                return true;
            }, nint.Zero);
            return monitors;
        }

        // 設定で選んだモニター。番号がモニターの数を超えていれば最初のモニター
        public static Monitor GetChosen()
        {
            // Enumerates afresh on each call, so added or removed monitors are picked up at the
            // next Layout or Update.
            List<Monitor> monitors = GetAll();
            return monitors[AppSettings.MonitorIndex < monitors.Count ? AppSettings.MonitorIndex : 0];
        }

        // 物理ピクセルの矩形を、visual を描く DPI での WPF の単位 (1/96 インチ) へ換算する
        public static WpfRect ToDips(Visual visual, NativeMethods.RECT r)
        {
            // At 144 DPI DpiScaleX is 1.5, so a work area from 0,0 to 2880,1560 becomes a
            // rectangle at 0,0 of 1920 by 1040 DIPs.
            DpiScale dpi = VisualTreeHelper.GetDpi(visual);
            return new WpfRect(r.Left / dpi.DpiScaleX, r.Top / dpi.DpiScaleY,
                (r.Right - r.Left) / dpi.DpiScaleX, (r.Bottom - r.Top) / dpi.DpiScaleY);
        }
    }
}
