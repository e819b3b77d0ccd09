/*
 * Pans a virtual view by shifting other processes' visible top-level windows across the screen,
 * and records each window's displacement so it can later be put back. Start and Stop drive a
 * target velocity that is eased by acceleration, SeekTo and MoveBy steer toward an absolute
 * offset, and ReturnHome animates back. Each of these sets mode flags and calls Run, which starts
 * an 8 ms DispatcherTimer whose Tick advances the active mode. Steps go through MoveAll and
 * ApplyMoves over a cached _tracked list, which is rebuilt when invalidated or every two seconds;
 * every applied step is added to _disp. OffsetX and OffsetY are passed to
 * AppSettings.SetPendingOffset when motion stops, about once a second while moving, and after an
 * immediate return home or a gather.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using DesktopSwitcher.Interop;

namespace DesktopSwitcher;

// OSの仮想デスクトップは切り替えず、ウィンドウをまとめてずらして視点を動かす。
// 動かすアプリは_filterで絞れる。
public sealed class WindowPanner
{
    /// <summary>
    /// The single shared instance; its timer is created in the private constructor, so Tick runs on
    /// the dispatcher of the thread that constructs it.
    /// </summary>
    public static WindowPanner Instance { get; } = new();

    // 加減速(この秒数で最高速へ/から停止)
    private const double AccelSeconds = 0.25;
    /// <summary>
    /// Rates come from PanSpeed divided by these times: with PanSpeed 1000, acceleration is 4000
    /// px/s² and deceleration 2500 px/s².
    /// </summary>
    private const double DecelSeconds = 0.4;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Windows belonging to this process are never moved (see IsMovable).
    /// </summary>
    private readonly uint _ownPid = (uint)Environment.ProcessId;
    /// <summary>
    /// Desktop and taskbar classes, skipped both when moving windows and when detecting a
    /// fullscreen foreground window.
    /// </summary>
    private static readonly HashSet<string> ExcludedClasses = new()
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"
    };

    /// <summary>
    /// Set by Start with the sign opposite to the view direction, and zeroed by Stop.
    /// </summary>
    private double _vx, _vy;        // 目標速度(px/秒)
    /// <summary>
    /// Eased toward _vx/_vy by Accelerate on each tick, so Stop still coasts until these reach
    /// zero.
    /// </summary>
    private double _curVx, _curVy;  // いまの速度
    /// <summary>
    /// Only whole pixels are moved; the fraction is carried into the next tick.
    /// </summary>
    private double _remX, _remY;    // 1px未満の端数
    private bool _seeking;
    private bool _homing;
    private int _goalX, _goalY;
    /// <summary>
    /// Timestamp of the previous tick, used to measure dt.
    /// </summary>
    private long _lastTicks;

    // 動かしたウィンドウHWND -> 元の位置からのズレ量。ホームで戻すのに使う
    private readonly Dictionary<nint, (int X, int Y)> _disp = new();
    // 移動対象のウィンドウと現在位置
    private readonly List<Tracked> _tracked = new();
    private bool _trackedValid;   // false なら次の移動で列挙し直す
    private bool _batchBroken;    // DeferWindowPos が失敗したら次の列挙までは使わない
    /// <summary>
    /// Time of the last rescan, used by EnsureTargets for the periodic refresh.
    /// </summary>
    private long _lastScanTicks;
    /// <summary>
    /// PID to process name, used only by ListWindows; the whole cache is dropped once it grows past
    /// 256 entries.
    /// </summary>
    private readonly Dictionary<uint, string> _nameCache = new();

    /// <summary>
    /// X,Y is the last position this class set, advanced by ApplyMoves without rereading the
    /// window; DX,DY is the step pending for the current tick.
    /// </summary>
    private sealed class Tracked
    {
        public nint Hwnd;
        public uint Pid;
        public int X, Y, DX, DY;
    }
    // 動かし始めから経っても開いたウィンドウに気づくよう、ときどき列挙し直す
    private static readonly long RescanTicks = 2 * Stopwatch.Frequency;  // 2秒

    private WindowPanner()
    {
        // Render priority with an 8 ms interval; speed does not depend on the interval because
        // each tick scales by measured dt.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(8)
        };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Cumulative view offset in pixels, changed by exactly the steps applied to the windows.
    /// </summary>
    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }

    // ===== アプリウィンドウの絞り込み =====
    private readonly HashSet<uint> _filter = new();
    public event Action? FilterChanged;

    // 絞っているか
    public bool FilterActive => _filter.Count > 0;
    public bool IsSelected(uint pid) => _filter.Contains(pid);

    public void SetSelected(uint pid, bool selected)
    {
        // Add and Remove return false when the set is unchanged, so selecting twice or removing an
        // unselected PID neither rescans nor raises FilterChanged.
        if (!(selected ? _filter.Add(pid) : _filter.Remove(pid))) return;
        // The next move rescans using the new selection.
        InvalidateTargets();
        FilterChanged?.Invoke();
    }

    public void ClearFilter()
    {
        if (_filter.Count == 0) return;
        _filter.Clear();
        InvalidateTargets();
        FilterChanged?.Invoke();
    }

    // 消えたアプリを選択から外す
    public void PruneFilter(IEnumerable<uint> alivePids)
    {
        // Only when at least one PID was dropped are targets invalidated and listeners notified.
        if (_filter.RemoveWhere(p => !alivePids.Contains(p)) > 0)
        {
            InvalidateTargets();
            FilterChanged?.Invoke();
        }
    }

    // ===== 移動 =====

    public void Start(int viewX, int viewY)
    {
        // Arrow input takes over from any seek or homing that is in progress.
        _seeking = false;
        _homing = false;            // ホーム戻し中でも矢印で動かせるように
        // With viewX = 1 and PanSpeed 1000, windows move left at 1000 px/s, so the view appears to
        // move right and OffsetX decreases.
        _vx = -viewX * AppSettings.PanSpeed;
        _vy = -viewY * AppSettings.PanSpeed;
        // If the timer is already running, Run returns at once and the next Tick uses the new
        // target.
        Run();
    }

    public void Stop()
    {
        // 減速しつつ止まる。完全に止まったら Tick がオフセットを保存する
        _vx = _vy = 0;
        // Saves immediately, and Tick saves again once deceleration has ended.
        PersistOffset();
    }

    // ズレが残っているのにオフセットが0だとホームと区別できないので、1にして残りがあることを示す
    private void PersistOffset()
    {
        int x = OffsetX, y = OffsetY;
        // Offset alone cannot mark "away from home" when windows are still displaced but the
        // offsets are both zero, so X is forced to 1 to keep the saved pair non-zero while _disp
        // has entries.
        if (x == 0 && y == 0 && _disp.Count > 0)
        {
            x = 1;
        }

        AppSettings.SetPendingOffset(x, y);
    }

    // ホームへ少しずつ戻す。_homingを立てるだけ
    public void ReturnHome()
    {
        // Current velocities are zeroed too, so no leftover motion carries into homing.
        _vx = _vy = _curVx = _curVy = 0;
        _seeking = false;
        // Already home: nothing is displaced and the offset is zero.
        if (_disp.Count == 0 && OffsetX == 0 && OffsetY == 0) return;
        _homing = true;
        Run();
    }

    // 絶対座標へ移動する
    public void SeekTo(int goalX, int goalY)
    {
        // Zeroing the current velocity stops arrow motion at once instead of letting it coast.
        _vx = _vy = _curVx = _curVy = 0;
        _homing = false;
        if (OffsetX == goalX && OffsetY == goalY) { _seeking = false; return; }  // 到着済み
        _goalX = goalX;
        _goalY = goalY;
        _seeking = true;
        Run();
    }

    // 今の目標(向かっていれば)から相対移動する
    public void MoveBy(int dx, int dy)
    {
        // Successive calls stack: if the goal is (100,0) and is still being approached,
        // MoveBy(50,0) sets it to (150,0), not to the partial offset plus 50.
        SeekTo((_seeking ? _goalX : OffsetX) + dx, (_seeking ? _goalY : OffsetY) + dy);
    }

    // アニメーションせず、ずらしたウィンドウを即座に元の位置へ戻す
    public void ReturnHomeImmediately()
    {
        // The timer is stopped first so no Tick moves windows while they are being restored.
        _timer.Stop();
        _seeking = false;
        _homing = false;
        _vx = _vy = _curVx = _curVy = 0;
        InvalidateTargets();
        // Iterates _disp rather than _tracked, so windows outside the filter or currently
        // minimized are also restored.
        foreach (var (hwnd, d) in _disp)
        {
            // 最小化・最大化中は GetWindowRect が元に戻したときの位置を示さないので、
            // その位置(rcNormalPosition)を戻す
            int style = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE);
            // length must be set for GetWindowPlacement to fill the structure.
            var wp = new NativeMethods.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>() };
            if ((style & (NativeMethods.WS_MINIMIZE | NativeMethods.WS_MAXIMIZE)) != 0
                && NativeMethods.GetWindowPlacement(hwnd, ref wp))
            {
                // Shifts the restored rectangle back by the recorded displacement, so the window
                // is home when it is un-minimized or un-maximized.
                wp.rcNormalPosition.Left -= d.X;
                wp.rcNormalPosition.Right -= d.X;
                wp.rcNormalPosition.Top -= d.Y;
                wp.rcNormalPosition.Bottom -= d.Y;
                if ((style & NativeMethods.WS_VISIBLE) == 0) wp.showCmd = NativeMethods.SW_HIDE;  // 隠れているものは隠したまま
                NativeMethods.SetWindowPlacement(hwnd, ref wp);
            }
            else if (NativeMethods.IsWindow(hwnd) && NativeMethods.GetWindowRect(hwnd, out var rect))
            {
                // Ordinary windows move from their current rectangle minus the displacement;
                // IsWindow skips handles that have closed. No async flag is used here, unlike
                // MoveFlags.
                NativeMethods.SetWindowPos(hwnd, nint.Zero,
                    rect.Left - d.X, rect.Top - d.Y, 0, 0,
                    NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE
                    | NativeMethods.SWP_NOOWNERZORDER);
            }
        }

        // All entries are dropped whatever each call returned, and the offset is reset to home.
        _disp.Clear();
        OffsetX = OffsetY = 0;
        PersistOffset();
    }

    private void Run()
    {
        if (_timer.IsEnabled) return;  // 動いていれば次のTickが新しい値で進める
        InvalidateTargets();  // 動かす前に対象を列挙し直す
        // Clears leftover sub-pixel fractions from the previous run.
        _remX = _remY = 0;
        // Makes the first dt measure from now rather than from when the timer last stopped.
        _lastTicks = Stopwatch.GetTimestamp();
        _timer.Start();
    }

    /// <summary>
    /// Moves current toward target by at most maxDelta and snaps when within it: current 0, target
    /// 1000, maxDelta 32 gives 32.
    /// </summary>
    private static double Approach(double current, double target, double maxDelta)
        => Math.Abs(target - current) <= maxDelta
            ? target
            : current + Math.Sign(target - current) * maxDelta;

    // 目標速度へ一定の時間で近づける。目標が0なら減速時間を使う
    private double Accelerate(double current, double target, double dt)
    {
        // A nonzero target, including a reversal from +1000 to -1000, uses the faster acceleration
        // rate. With PanSpeed 1000 and dt 0.008, that is 32 px/s per tick; decelerating to zero
        // uses 20.
        double seconds = target == 0 ? DecelSeconds : AccelSeconds;
        return Approach(current, target, AppSettings.PanSpeed / seconds * dt);
    }

    private void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // キーリピートの抜け・ウィンドウ操作でTickが遅れたときも移動量が伸びすぎないよう50msでクランプ
        double dt = Math.Min(0.05, (now - _lastTicks) / (double)Stopwatch.Frequency);
        _lastTicks = now;
        // Homing takes precedence over seeking and velocity.
        if (_homing)
        {
            TickHoming(dt, now);
            return;
        }

        // The timer stops only once the target and the eased velocity are both zero.
        if (!_seeking && _vx == 0 && _vy == 0 && _curVx == 0 && _curVy == 0)
        {
            _timer.Stop();
            PersistOffset();  // 完全に止まった
            return;
        }

        int stepX, stepY;
        if (_seeking)
        {
            // 残りに比例して近づき、最高速で飛ばし、目標の手前はゆっくり滑り着く
            double maxStep = Math.Max(AppSettings.PanSpeed * 3, 1500);
            // Speed is six times the remaining distance, clamped to 150..maxStep and scaled by dt,
            // with at least 1 px. With 1000 px left, PanSpeed 400 and dt 0.008: 6000 clamps to
            // 1500, which gives 12 px. With 10 px left, the speed is 150, giving 1.2, then 1 px.
            int StepFor(int remaining)
                => (int)Math.Max(1, Math.Min(maxStep, Math.Max(150, Math.Abs(remaining) * 6)) * dt);
            int remX = _goalX - OffsetX, remY = _goalY - OffsetY;
            // Capping at the remaining distance means a step never overshoots, so the exact
            // arrival check below is reached.
            stepX = Math.Sign(remX) * Math.Min(Math.Abs(remX), StepFor(remX));
            stepY = Math.Sign(remY) * Math.Min(Math.Abs(remY), StepFor(remY));
        }
        else
        {
            _curVx = Accelerate(_curVx, _vx, dt);
            _curVy = Accelerate(_curVy, _vy, dt);
            // With _curVx -1000 and dt 0.008, this adds -8 px.
            _remX += _curVx * dt;
            _remY += _curVy * dt;
            // Truncate rounds toward zero, so -8.3 moves 8 px left and keeps -0.3 for later.
            stepX = (int)Math.Truncate(_remX);
            stepY = (int)Math.Truncate(_remY);
            _remX -= stepX;
            _remY -= stepY;
        }

        // Ticks that total less than a pixel move nothing but keep the fraction.
        if (stepX == 0 && stepY == 0) return;

        MoveAll(stepX, stepY);
        OffsetX += stepX;
        OffsetY += stepY;

        // 動かし続けている間も1秒に1度保存する(クラッシュ・強制終了でズレを失くさない)
        if (now - _lastSaveTicks > Stopwatch.Frequency)
        {
            _lastSaveTicks = now;
            PersistOffset();
        }

        // Seeking ends on exact arrival at the goal; the offset is then saved.
        if (_seeking && OffsetX == _goalX && OffsetY == _goalY)
        {
            _seeking = false;
            _timer.Stop();
            PersistOffset();
        }
    }

    /// <summary>
    /// Shared by Tick and TickHoming for the once-a-second save.
    /// </summary>
    private long _lastSaveTicks;

    private void TickHoming(double dt, long now)
    {
        // Homing walks _tracked, so the filter and the periodic rescan still apply.
        EnsureTargets();  // 必要なら対象を列挙し直す
        double max = Math.Max(AppSettings.PanSpeed * 3, 1500);
        int StepFor(int remaining)
            => (int)Math.Max(1, Math.Min(max, Math.Max(150, Math.Abs(remaining) * 6)) * dt);

        bool moving = false;
        foreach (var t in _tracked)
        {
            // A window with no entry gets (0,0) and therefore no step.
            _disp.TryGetValue(t.Hwnd, out var d);
            // 戻す量は OffsetX ではなく各ウィンドウの _disp から決める
            t.DX = -Math.Sign(d.X) * Math.Min(Math.Abs(d.X), StepFor(d.X));
            t.DY = -Math.Sign(d.Y) * Math.Min(Math.Abs(d.Y), StepFor(d.Y));
            moving |= t.DX != 0 || t.DY != 0;
        }
        if (moving)
        {
            // ApplyMoves also subtracts these steps from _disp and removes entries that reach
            // zero.
            ApplyMoves();
            // 途中で矢印やシークに替わっても合うよう、オフセットも同じ歩幅で0へ近づける
            OffsetX -= Math.Sign(OffsetX) * Math.Min(Math.Abs(OffsetX), StepFor(OffsetX));
            OffsetY -= Math.Sign(OffsetY) * Math.Min(Math.Abs(OffsetY), StepFor(OffsetY));
            if (now - _lastSaveTicks > Stopwatch.Frequency)
            {
                _lastSaveTicks = now;
                PersistOffset();
            }

            return;
        }

        // 追っているウィンドウのズレが消えたらホームへ到着。絞りの外や最小化中で追っていない
        // ウィンドウのズレもここで戻し、オフセットを0にして即時に書き込む
        ReturnHomeImmediately();
    }

    // ずらしたことを忘れ、各ウィンドウをそのモニターの作業領域に収める
    public void GatherAll()
    {
        // 動作中の移動は止める
        _timer.Stop();
        // Gathering cancels every mode and stops the timer first.
        _seeking = false;
        _homing = false;
        _vx = _vy = _curVx = _curVy = 0;
        InvalidateTargets();
        // Recorded displacements are forgotten, so a later return home will not undo the gather.
        _disp.Clear();
        foreach (var hwnd in EnumMovable())
        {
            if ((NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE) & NativeMethods.WS_MAXIMIZE) != 0)
                continue;  // 最大化中は触らない
            if (!NativeMethods.GetWindowRect(hwnd, out var rc)) continue;
            var mon = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            if (!NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), ref mon))
                continue;
            int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
            // Each axis is fitted separately to the work area of the window's nearest monitor.
            int tgtX = Fit(rc.Left, w, mon.rcWork.Left, mon.rcWork.Right);
            int tgtY = Fit(rc.Top, h, mon.rcWork.Top, mon.rcWork.Bottom);
            if (tgtX != rc.Left || tgtY != rc.Top)
                NativeMethods.SetWindowPos(hwnd, nint.Zero, tgtX, tgtY, 0, 0, MoveFlags);
        }

        OffsetX = OffsetY = 0;
        PersistOffset();
    }

    /// <summary>
    /// Pos 1900 with size 400 in work area 0..1920 clamps to 1520; size 2000 does not fit, so it
    /// goes to 0.
    /// </summary>
    private static int Fit(int pos, int size, int min, int max)
        => size < max - min ? Math.Clamp(pos, min, max - size) : min;  // 広すぎる物は左上に揃える

    // ===== 移動対象の列挙 =====

    // 動かせるトップレベルウィンドウ(z順: 前面から)。絞りは反映しない
    private List<nint> EnumMovable()
    {
        var targets = new List<nint>();
        // EnumWindows visits top-level windows front to back; returning true continues the
        // enumeration.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (IsMovable(hwnd)) targets.Add(hwnd);
            return true;
        }, nint.Zero);
        return targets;
    }

    // 次の移動で列挙し直す。_disp は捨てない
    private void InvalidateTargets() => _trackedValid = false;

    /// <summary>
    /// With keepKnown, existing Tracked objects are reused so their recorded X,Y are kept rather
    /// than reread. New windows read GetWindowRect. Without keepKnown, every window is read fresh.
    /// </summary>
    private void RescanTargets(bool keepKnown)
    {
        var prev = keepKnown ? _tracked.ToDictionary(t => t.Hwnd) : new Dictionary<nint, Tracked>();
        _tracked.Clear();
        foreach (var hwnd in EnumMovable())
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            // The PID filter is applied here and not in EnumMovable.
            if (_filter.Count > 0 && !_filter.Contains(pid)) continue;
            if (prev.TryGetValue(hwnd, out var old)) _tracked.Add(old);  // 前の座標を引き継ぐ
            else if (NativeMethods.GetWindowRect(hwnd, out var rect))
                _tracked.Add(new Tracked { Hwnd = hwnd, Pid = pid, X = rect.Left, Y = rect.Top });
        }
        // Materialized with ToList before removal so _disp is not changed while it is enumerated.
        foreach (var gone in _disp.Keys.Where(h => !NativeMethods.IsWindow(h)).ToList())
            _disp.Remove(gone);  // 閉じたウィンドウはズレも追わない

        _trackedValid = true;
        // A rescan allows batched moves to be tried again.
        _batchBroken = false;
        _lastScanTicks = Stopwatch.GetTimestamp();
    }

    private void EnsureTargets()
    {
        // After invalidation, a full rescan with fresh positions; otherwise a rescan keeping known
        // positions every two seconds.
        if (!_trackedValid) { RescanTargets(false); return; }
        if (Stopwatch.GetTimestamp() - _lastScanTicks > RescanTicks) RescanTargets(keepKnown: true);
    }

    // 対象ウィンドウをすべて dx,dy 動かす。大きさは変えない
    private void MoveAll(int dx, int dy)
    {
        EnsureTargets();
        foreach (var t in _tracked)
        {
            t.DX = dx;
            t.DY = dy;
        }

        ApplyMoves();
    }

    // DX/DY が 0 でないウィンドウだけ動かす
    private void ApplyMoves()
    {
        // Only windows with a pending step are moved or recorded.
        var moved = _tracked.Where(t => t.DX != 0 || t.DY != 0).ToList();
        if (moved.Count == 0) return;

        // 新しい位置と、元の位置からのズレを記録する
        foreach (var t in moved)
        {
            t.X += t.DX;
            t.Y += t.DY;
            _disp.TryGetValue(t.Hwnd, out var d);
            // A displacement of (-30,0) plus a DX of 30 gives (0,0) and is removed, so _disp holds
            // only displaced windows; ReturnHome relies on this to detect home.
            d = (d.X + t.DX, d.Y + t.DY);
            if (d.X == 0 && d.Y == 0) _disp.Remove(t.Hwnd);
            else _disp[t.Hwnd] = d;
        }

        // まとめて1回で動かす
        if (!_batchBroken)
        {
            // Sized for every window in this step, so all of them are positioned in one
            // EndDeferWindowPos call.
            nint batch = NativeMethods.BeginDeferWindowPos(moved.Count);
            foreach (var t in moved)
            {
                // DeferWindowPos returns zero on failure, which ends the batch.
                if (batch == nint.Zero) break;
                batch = NativeMethods.DeferWindowPos(batch, t.Hwnd, nint.Zero, t.X, t.Y, 0, 0, MoveFlags);
            }

            // On success, returns; any failure marks the batch broken until the next rescan.
            if (batch != nint.Zero && NativeMethods.EndDeferWindowPos(batch)) return;
            _batchBroken = true;
        }

        // 結合が失敗したら、その1回はこれで動かし、2回目以降は最初から個別に動かす
        foreach (var t in moved)
            NativeMethods.SetWindowPos(t.Hwnd, nint.Zero, t.X, t.Y, 0, 0, MoveFlags);
    }

    // 画面上のアプリ単位。同じプロセスのウィンドウを1つにまとめる
    // タイトルは最前面のウィンドウのものを使う
    public List<AppEntry> ListApps()
    {
        var byPid = new Dictionary<uint, (string Title, int Count)>();

        foreach (var hwnd in EnumMovable())
        {
            if (!TryGetAppTitle(hwnd, out var title)) continue;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            // The z-order is front first, so the first title seen for a PID is kept and later
            // windows only raise the count.
            byPid[pid] = byPid.TryGetValue(pid, out var v) ? (v.Title, v.Count + 1) : (title, 1);
        }

        // Names come from ProcessName, not the cache, and are sorted case-insensitively for the
        // current culture.
        return byPid
            .Select(kv => new AppEntry(kv.Key, ProcessName(kv.Key), kv.Value.Title, kv.Value.Count))
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // アプリ一覧用のタイトル。オーナー付き、APPWINDOW の無いツールウィンドウ、タイトル無しは除く
    private static bool TryGetAppTitle(nint hwnd, out string title)
    {
        title = "";
        // Owned windows such as dialogs are not listed as apps.
        if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != nint.Zero) return false;
        int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        if ((ex & NativeMethods.WS_EX_TOOLWINDOW) != 0 && (ex & NativeMethods.WS_EX_APPWINDOW) == 0) return false;
        var sb = new StringBuilder(256);
        // Reads at most 255 characters; an empty title excludes the window.
        NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
        if (sb.Length == 0) return false;
        title = sb.ToString();
        return true;
    }

    // いま見えているウィンドウの一覧(アプリ名・位置・大きさ)
    public List<WindowInfo> ListWindows()
    {
        var list = new List<WindowInfo>();
        foreach (var hwnd in EnumMovable())
        {
            if (!TryGetAppTitle(hwnd, out var title)) continue;
            if (!NativeMethods.GetWindowRect(hwnd, out var rect)) continue;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            // プロセス名は PID ごとに覚えておく
            if (!_nameCache.TryGetValue(pid, out var name))
            {
                // Once the cache exceeds 256 entries it is emptied rather than trimmed.
                if (_nameCache.Count > 256) _nameCache.Clear();
                name = ProcessName(pid);
                _nameCache[pid] = name;
            }
            // UWP ホストは実体が分らないのでタイトルにする
            if (name == "ApplicationFrameHost") name = title;
            list.Add(new WindowInfo(name, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top));
        }

        return list;
    }

    private static string ProcessName(uint pid)
    {
        // If the process has exited or cannot be read, "PID n" is returned instead.
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch { return $"PID {pid}"; }
    }

    // 前面のウィンドウがフルスクリーンか(自分と、デスクトップ・タスクバーは数えない)
    public static bool IsForegroundFullscreen()
    {
        nint h = NativeMethods.GetForegroundWindow();
        if (h == nint.Zero) return false;
        NativeMethods.GetWindowThreadProcessId(h, out var pid);
        // A fullscreen window of this process is never reported.
        if ((int)pid == Environment.ProcessId) return false;
        var sb = new StringBuilder(64);
        NativeMethods.GetClassName(h, sb, sb.Capacity);
        return !ExcludedClasses.Contains(sb.ToString()) && IsFullscreen(h);
    }

    // 作業領域ではなくモニター全体を覆っているか
    private static bool IsFullscreen(nint hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return false;
        var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), ref info))
        {
            return false;
        }

        var m = info.rcMonitor;
        // The window must cover the whole monitor rectangle, including the taskbar area; a window
        // that exactly fills the work area does not count.
        return rect.Left <= m.Left && rect.Top <= m.Top && rect.Right >= m.Right && rect.Bottom >= m.Bottom;
    }

    // 動かしてよいウィンドウか
    private bool IsMovable(nint hwnd)
    {
        int style = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE);
        // Hidden or minimized windows are skipped.
        if ((style & NativeMethods.WS_VISIBLE) == 0 || (style & NativeMethods.WS_MINIMIZE) != 0) return false;
        if ((style & NativeMethods.WS_MAXIMIZE) != 0) return false;  // 最大化中は動かさない

        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == _ownPid) return false;

        // A zero return means the query succeeded; windows DWM reports as cloaked are not shown
        // even with WS_VISIBLE.
        if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
            && cloaked != 0) return false;

        // Windows whose rectangle cannot be read or has zero width or height are skipped.
        if (!NativeMethods.GetWindowRect(hwnd, out var rect) || rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0)
        {
            return false;
        }

        // Fullscreen windows stay where they are.
        if (IsFullscreen(hwnd)) return false;

        var cls = new StringBuilder(64);
        NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
        return !ExcludedClasses.Contains(cls.ToString());
    }
    // ウィンドウを動かすときのフラグ(大きさ・z順・アクティブは変えない)
    private const uint MoveFlags = NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER
                                   | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER
                                   | NativeMethods.SWP_ASYNCWINDOWPOS;

    // 一覧表示用のアプリ
    public sealed record AppEntry(uint Pid, string Name, string Title, int WindowCount);

    // 移動対象のウィンドウ(画面座標・幅・高さ)
    public sealed record WindowInfo(string Name, int Left, int Top, int Width, int Height);
}
