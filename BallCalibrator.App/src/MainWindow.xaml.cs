/*
 * Shows a full-screen plot in projector pixel space and lets the user calibrate the geometry
 * parameters. For each shot it draws the point BallTracker judged, the impact point the user
 * clicked, and where the edited geometry would now put that shot. Trigger messages from the pipe
 * client are passed to the UI thread and added to the CalibrationSession. The session's Changed
 * event drives Refresh, which syncs the parameter rows, shot list, status texts and canvas.
 * Sliders, text boxes, mouse clicks and the solver all write back through the session, and the
 * _updating flag stops Refresh's own control updates from being written back again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BallCalibrator.Core;

namespace BallCalibrator.App;

/// <summary>全屏硬件校准窗口。</summary>
public partial class MainWindow : Window
{
    // 绘图颜色（判定点 / 实际撞击点 / 调整后预测 / 网格与标注）
    private static readonly Brush TrackerBrush = Frozen(0xFF, 0x48, 0x48);
    private static readonly Brush ObservedBrush = Frozen(0x3C, 0xF0, 0x6A);
    private static readonly Brush PredictedBrush = Frozen(0xFF, 0xA7, 0x26);
    private static readonly Brush MinorGrid = Frozen(0x26, 0x2B, 0x32);
    private static readonly Brush MajorGrid = Frozen(0x44, 0x4C, 0x58);
    private static readonly Brush CenterLine = Frozen(0x2F, 0xA8, 0xC8);
    private static readonly Brush ScreenEdge = Frozen(0xC8, 0xB4, 0x3C);
    private static readonly Brush LabelBrush = Frozen(0x80, 0x88, 0x94);

    /// <summary>
    /// Holds all calibration state: running and edited geometry, shots, selection and undo. Every
    /// edit in this window goes through it.
    /// </summary>
    private readonly CalibrationSession _session;
    private readonly int _monitorIndex;
    private readonly bool _demo;
    /// <summary>
    /// Created in the constructor, started in Loaded only outside demo mode, and disposed when the
    /// window closes.
    /// </summary>
    private readonly TrackerPipeClient _tracker;
    private readonly DemoTracker _demoTracker = new();
    /// <summary>
    /// Filled once by BuildParamRows, keyed by parameter. Refresh, FreeParams and the row handlers
    /// look rows up here.
    /// </summary>
    private readonly Dictionary<GeometryParam, ParamRow> _rows = new();
    /// <summary>
    /// Hides the toast after 4 s. ShowToast restarts it, so each new message gets the full
    /// interval.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// The last reported link state. OnLinkState compares it with the new state to detect leaving
    /// Connected.
    /// </summary>
    private TrackerLinkState _linkState;
    private string _linkText = "等待 BallTracker";
    private string _solveText = "";
    private string? _monitorWarning;
    /// <summary>
    /// True while Refresh assigns slider values and the list selection. The ValueChanged and
    /// SelectionChanged handlers then return early instead of writing those values back into the
    /// session.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set by BeginDrag and cleared on left button up. Plot_MouseMove moves the observed point only
    /// while it is set.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Once the user has confirmed quitting with unsaved changes, later Closing events skip the
    /// prompt.
    /// </summary>
    private bool _closingConfirmed;
    /// <summary>
    /// True while SaveAsync runs. UpdateTexts keeps the save button disabled as long as it is set.
    /// </summary>
    private bool _saving;

    public MainWindow(CalibrationSession session, int monitorIndex, bool demo)
    {
        // Must run before the named elements such as DemoButton and ParamRows are used below.
        InitializeComponent();
        _session = session;
        _monitorIndex = monitorIndex;
        _demo = demo;
        DemoButton.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;

        // Rows are built before any handler can call Refresh, so Refresh always finds a full
        // _rows.
        BuildParamRows();

        // The pipe name is read from control.pipe_name in the config document. A missing or
        // whitespace value falls back to the fixed default name.
        var pipe = session.Document.Root["control"]?["pipe_name"]?.ToString();
        _tracker = new TrackerPipeClient(string.IsNullOrWhiteSpace(pipe) ? "TalrafenBallTrackerBus" : pipe);
        // Each tracker event is forwarded through Dispatcher.BeginInvoke, so its handler runs on
        // the window's thread whatever thread raised it.
        _tracker.StateChanged += (s, why) => Dispatcher.BeginInvoke(() => OnLinkState(s, why));
        _tracker.Connected += () => Dispatcher.BeginInvoke(() => _session.OnTrackerConnected());
        _tracker.TriggerReceived += t => Dispatcher.BeginInvoke(() => OnTrigger(t));
        // Handlers below that change the session do not refresh the view themselves; they rely on
        // this subscription.
        _session.Changed += Refresh;
        _toastTimer.Tick += (_, _) => { Toast.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };

        // PlaceOnMonitor needs the native window handle, which exists by SourceInitialized.
        SourceInitialized += (_, _) => PlaceOnMonitor();
        Loaded += (_, _) =>
        {
            Refresh();
            // In demo mode the pipe client is never started, so shots come only from F9 or the
            // demo button.
            if (!_demo) _tracker.Start();
            ShowToast(_demo ? "演示模式：按 F9 模拟一球" : "击球后点击实际撞击位置。F1 帮助，F2 参数面板");
        };
        // ToScreen scales by the plot's actual size, so every resize needs a full redraw.
        Plot.SizeChanged += (_, _) => Redraw();

        Plot.MouseLeftButtonDown += Plot_MouseDown;
        Plot.MouseMove += Plot_MouseMove;
        // Ends a drag and releases the mouse capture that BeginDrag took.
        Plot.MouseLeftButtonUp += (_, _) => { _dragging = false; Plot.ReleaseMouseCapture(); };

        PreviewKeyDown += Window_PreviewKeyDown;
        Closing += Window_Closing;
        Closed += (_, _) => _tracker.Dispose();
    }

    /// <summary>
    /// Frozen brushes cannot change, which lets one static instance be shared by every drawing
    /// call.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // ---------- 显示器 ----------

    private void PlaceOnMonitor()
    {
        // With no monitors reported, the window just maximizes and no resolution warning is
        // produced.
        var monitors = Monitors.All();
        if (monitors.Count == 0) { WindowState = WindowState.Maximized; return; }
        // The requested index is clamped. For example, index 3 with two monitors selects monitor
        // 1, the last one.
        var m = monitors[Math.Clamp(_monitorIndex, 0, monitors.Count - 1)];
        Monitors.Cover(new System.Windows.Interop.WindowInteropHelper(this).Handle, m);
        var geo = _session.Edited;
        // A mismatch only produces a warning. Drawing still maps in configured pixel units, scaled
        // to the plot size.
        if (m.Width != geo.WidthPx || m.Height != geo.HeightPx)
            _monitorWarning = $"显示器为 {m.Width}×{m.Height}，配置分辨率为 {geo.WidthPx}×{geo.HeightPx}，已按比例映射；请确认投影画面与此显示器一致。";
    }

    // ---------- 参数面板 ----------

    private void BuildParamRows()
    {
        // Only these three parameters start ticked for the automatic solver.
        var solvable = new HashSet<GeometryParam> { GeometryParam.Height, GeometryParam.XScreen, GeometryParam.YScreen };
        foreach (var info in GeometryParams.All)
        {
            var rowGrid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });      // 求解勾选
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });     // 名称
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 滑块
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });      // 数值框
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });      // 变化量

            // A checked box marks the parameter as free for Solve_Click, which reads it through
            // FreeParams.
            var free = new CheckBox { IsChecked = solvable.Contains(info.Id), ToolTip = "参与自动求解" };
            var label = new TextBlock
            {
                Text = $"{info.Label} ({info.Unit})", VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 13,
            };
            // The slider snaps to ticks spaced by the parameter step. Values still pass through
            // TrackerConfigDocument.Round before entering the session.
            var slider = new Slider
            {
                SmallChange = info.Step, LargeChange = info.Step * 10, TickFrequency = info.Step,
                IsSnapToTickEnabled = true, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0),
            };
            var box = new TextBox { VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 13, Padding = new Thickness(3, 1, 3, 1) };
            var delta = new TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 12,
                Foreground = LabelBrush, Margin = new Thickness(6, 0, 0, 0),
            };

            Grid.SetColumn(label, 1); Grid.SetColumn(slider, 2); Grid.SetColumn(box, 3); Grid.SetColumn(delta, 4);
            rowGrid.Children.Add(free); rowGrid.Children.Add(label); rowGrid.Children.Add(slider);
            rowGrid.Children.Add(box); rowGrid.Children.Add(delta);
            ParamRows.Children.Add(rowGrid);

            var row = new ParamRow(info, free, slider, box, delta);
            _rows[info.Id] = row;

            // 滑动条与方向键各自一次撤销
            slider.PreviewMouseLeftButtonDown += (_, _) => _session.PushUndo();
            slider.PreviewKeyDown += (_, _) => _session.PushUndo();
            slider.ValueChanged += (_, e) =>
            {
                // Ignores values assigned by Refresh, which would otherwise be written straight
                // back as edits.
                if (_updating) return;
                _session.SetEdited(_session.Edited.With(info.Id, TrackerConfigDocument.Round(info.Id, e.NewValue)));
            };

            // Escape restores the session value before dropping focus, so the LostKeyboardFocus
            // commit that follows parses the unchanged value.
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { CommitBox(row); e.Handled = true; }
                else if (e.Key == Key.Escape) { box.Text = Format(info, _session.Edited.Get(info.Id)); Keyboard.ClearFocus(); e.Handled = true; }
            };
            // Leaving the box commits its text just as Enter does.
            box.LostKeyboardFocus += (_, _) => CommitBox(row);
        }
    }

    private void CommitBox(ParamRow row)
    {
        // A full-width comma is read as a decimal point under the invariant culture, so "1，25"
        // parses as 1.25. Unparsable, NaN or infinite text leaves the session unchanged.
        if (double.TryParse(row.Box.Text.Trim().Replace('，', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value))
        {
            _session.SetEdited(_session.Edited.With(row.Info.Id, TrackerConfigDocument.Round(row.Info.Id, value)), pushUndo: true);
        }
        row.Box.Text = Format(row.Info, _session.Edited.Get(row.Info.Id)); // 显示会话中的实际值
    }

    /// <summary>
    /// Pixel values get at most two decimals, others four. For example, 1.23456 gives "1.2346" and
    /// 1920.0 gives "1920".
    /// </summary>
    private static string Format(ParamInfo info, double v)
        => v.ToString(info.Unit == "px" ? "0.##" : "0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the ticked parameters in dictionary enumeration order.
    /// </summary>
    private IReadOnlyList<GeometryParam> FreeParams()
        => _rows.Values.Where(r => r.Free.IsChecked == true).Select(r => r.Info.Id).ToList();

    private void Refresh()
    {
        // Set first and cleared in finally, so an exception cannot leave the edit handlers muted.
        _updating = true;
        try
        {
            var geo = _session.Edited;
            foreach (var row in _rows.Values)
            {
                var info = row.Info;
                var running = _session.Running.Get(info.Id);
                var target = geo.Get(info.Id);
                var span = info.SliderSpan;
                // The range is running ± span, widened to include the target. For example, running
                // 2.0, span 0.5 and target 2.8 give a range of 1.5 to 2.8.
                row.Slider.Minimum = Math.Min(running - span, target);
                row.Slider.Maximum = Math.Max(running + span, target);
                row.Slider.Value = target;
                // A box being typed in keeps its text, so a refresh does not wipe partial input.
                if (!row.Box.IsKeyboardFocusWithin)
                    row.Box.Text = Format(info, target);

                var delta = target - running;
                // Differences under 1e-9 count as none. Otherwise the sign is always shown, as in
                // "Δ +0.012" or "Δ -3.5".
                row.Delta.Text = Math.Abs(delta) < 1e-9 ? "" :
                    "Δ " + delta.ToString(info.Unit == "px" ? "+0.##;-0.##" : "+0.####;-0.####", CultureInfo.InvariantCulture);
                row.Delta.Foreground = Math.Abs(delta) < 1e-9 ? LabelBrush : PredictedBrush;
            }

            UndoButton.IsEnabled = _session.CanUndo;
            ModeText.Text = _session.Store.ModeText + "：" + _session.Store.ConfigPath;

            var items = _session.Shots.Select(DescribeShot).ToList();
            ShotList.ItemsSource = items;
            // Finds the selected shot's position in the list, or -1 to clear the list selection.
            ShotList.SelectedIndex = _session.Selected == null ? -1 : _session.Shots.ToList().IndexOf(_session.Selected);
            if (ShotList.SelectedItem != null) ShotList.ScrollIntoView(ShotList.SelectedItem);
        }
        finally { _updating = false; }

        UpdateTexts();
        Redraw();
    }

    private string DescribeShot(CalibrationShot s)
    {
        // Converts pixel errors to metres using the screen's physical width over its pixel width.
        // For example, 3 m over 1920 px makes a 10 px miss about 1.6 cm.
        var metersPerPx = _session.Edited.Width / _session.Edited.WidthPx;
        var sb = new System.Text.StringBuilder(s.Describe());
        var observed = s.Observed;
        if (observed.HasValue)
        {
            var (ox, oy) = observed.Value;
            // Both errors are pixel distances from the observed point. Dist yields NaN when
            // Predict returns no pixel.
            var runningError = Dist(s.Predict(_session.Running), (ox, oy));
            var editedError = Dist(s.Predict(_session.Edited), (ox, oy));
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"  误差 {runningError * metersPerPx * 100:0.0} cm"));
            // The arrow and edited error appear only when the edited geometry differs from the
            // running one.
            if (_session.Edited != _session.Running)
                sb.Append(string.Create(CultureInfo.InvariantCulture, $" → {editedError * metersPerPx * 100:0.0} cm"));
        }
        if (!s.Trigger.WithinScreen) sb.Append("  (屏外)");
        // Shots whose recomputed pixel disagrees by more than 2 px are tagged.
        if (s.ConsistencyErrorPx > 2) sb.Append("  (参数不一致)");
        return sb.ToString();
    }

    /// <summary>
    /// Euclidean distance in pixels, or NaN when the first point is null.
    /// </summary>
    private static double Dist((double X, double Y)? a, (double X, double Y) b)
        => a is { } p ? Math.Sqrt((p.X - b.X) * (p.X - b.X) + (p.Y - b.Y) * (p.Y - b.Y)) : double.NaN;

    private void UpdateTexts()
    {
        var running = _session.CurrentErrors;
        var edited = _session.EditedErrors;
        var changed = _session.Edited != _session.Running;

        var link = _demo ? "演示模式" : _linkText;
        var status = new System.Text.StringBuilder();
        status.Append($"BallTracker：{link}    {_session.Store.ModeText}    击球 {_session.Shots.Count}（已标注 {_session.LabeledCount}）");
        // Error figures are shown only once at least one shot has an error to report.
        if (running.Count > 0)
        {
            status.Append(string.Create(CultureInfo.InvariantCulture, $"    当前误差 RMS {running.RmsMeters * 100:0.0} cm / 最大 {running.MaxMeters * 100:0.0} cm"));
            if (changed)
                status.Append(string.Create(CultureInfo.InvariantCulture, $"    调整后 RMS {edited.RmsMeters * 100:0.0} cm / 最大 {edited.MaxMeters * 100:0.0} cm"));
        }
        status.Append("    F1 帮助  F2 参数");
        StatusText.Text = status.ToString();

        var warnings = new List<string>();
        // The busy-pipe warning is suppressed in demo mode, where the pipe is never opened.
        if (!_demo && _linkState == TrackerLinkState.Busy)
            warnings.Add("BallTracker 管道被占用：请先关闭 CyviVel（Unity），本程序会自动连接。");
        if (_session.PendingRestart)
            warnings.Add(_session.Store is ManagedConfigStore
                ? "已保存。等待 EvreNix 重启 BallTracker 加载新参数，之后请再击几球验证。"
                : "已保存。请重启 BallTracker 加载新参数，之后再击几球验证。");
        var inconsistent = _session.InconsistentShots.Count();
        if (inconsistent > 0)
            warnings.Add($"有 {inconsistent} 球的判定像素与配置文件参数复算不一致：BallTracker 可能没有使用当前配置文件（尚未重启？）。这些球的预测不可靠。");
        if (_monitorWarning != null) warnings.Add(_monitorWarning);
        WarningText.Text = string.Join("\n", warnings);
        WarningText.Visibility = warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var stats = new System.Text.StringBuilder();
        if (_solveText.Length > 0) stats.AppendLine(_solveText);
        var pending = _session.PendingChanges.Count;
        stats.AppendLine(pending == 0 ? "参数与配置文件一致。" : $"有 {pending} 项参数与配置文件不同，尚未保存。");
        // The acceptance check uses the edited errors when parameters changed. For example, 8
        // shots with RMS 2.5 cm and max 5.9 cm pass, while 7 shots never pass.
        var shown = changed ? edited : running;
        if (shown.Count >= 8 && shown.RmsMeters < 0.03 && shown.MaxMeters < 0.06)
            stats.Append("已达到建议验收标准（8 球以上，RMS < 3 cm，最大 < 6 cm）。");
        else
            stats.Append("建议验收标准：四角与中间共 8 球以上，RMS < 3 cm，最大 < 6 cm。");
        StatsText.Text = stats.ToString();

        // The button is enabled only with unsaved changes and no save in progress.
        SaveButton.IsEnabled = pending > 0 && !_saving;
    }

    // ---------- 坐标变换 ----------

    private Point ToScreen(double px, double py)
    {
        // Pixel y grows upward and canvas y downward, hence the flip. For a 1920 px width drawn
        // 960 wide, px 960 maps to x 480, and py 0 maps to the canvas bottom.
        var geo = _session.Edited;
        return new Point(px / geo.WidthPx * Plot.ActualWidth,
                         Plot.ActualHeight - py / geo.HeightPx * Plot.ActualHeight);
    }

    private (double X, double Y) ToPixel(Point p)
    {
        // Exact inverse of ToScreen, used to turn mouse positions into configured pixel
        // coordinates.
        var geo = _session.Edited;
        return (p.X / Plot.ActualWidth * geo.WidthPx,
                (Plot.ActualHeight - p.Y) / Plot.ActualHeight * geo.HeightPx);
    }

    private Point FieldToScreen(double x, double y)
    {
        // Uses the edited geometry, so the field grid shifts on screen while parameters are
        // adjusted.
        var (px, py) = ScreenMapping.FieldToPixel(_session.Edited, x, y);
        return ToScreen(px, py);
    }

    // ---------- 图形 ----------

    private void Redraw()
    {
        // Rebuilds every shape on each call. Sizes under 10 DIP, such as before the first layout,
        // draw nothing.
        Plot.Children.Clear();
        if (Plot.ActualWidth < 10 || Plot.ActualHeight < 10) return;
        DrawGrid();
        foreach (var shot in _session.Shots)
            DrawShot(shot, shot == _session.Selected);
    }

    private void DrawGrid()
    {
        var geo = _session.Edited;
        // Field coordinates of the two pixel corners. The loops run from the first corner up to
        // the second.
        var (x0, y0) = ScreenMapping.PixelToField(geo, 0, 0);
        var (x1, y1) = ScreenMapping.PixelToField(geo, geo.WidthPx, geo.HeightPx);

        // Starts at the first multiple of 0.25 m at or above x0; for example, x0 = -1.6 starts at
        // -1.5. The 1e-9 slack keeps x1 itself despite rounding.
        for (var x = Math.Ceiling(x0 / 0.25) * 0.25; x <= x1 + 1e-9; x += 0.25)
        {
            // Whole metres are major lines with a label, and x = 0 is the centre line drawn 2
            // thick.
            var isMajor = Math.Abs(x - Math.Round(x)) < 1e-6;
            var isCenter = Math.Abs(x) < 1e-6;
            Line(FieldToScreen(x, y0), FieldToScreen(x, y1),
                isCenter ? CenterLine : isMajor ? MajorGrid : MinorGrid, isCenter ? 2 : 1);
            if (isMajor) Label(FieldToScreen(x, y0) + new Vector(4, -22), x.ToString("0' m'", CultureInfo.InvariantCulture));
        }
        for (var y = Math.Ceiling(y0 / 0.25) * 0.25; y <= y1 + 1e-9; y += 0.25)
        {
            var isMajor = Math.Abs(y - Math.Round(y)) < 1e-6;
            Line(FieldToScreen(x0, y), FieldToScreen(x1, y), isMajor ? MajorGrid : MinorGrid, 1);
            if (isMajor) Label(FieldToScreen(x0, y) + new Vector(6, -20), y.ToString("0' m'", CultureInfo.InvariantCulture));
        }

        // 屏幕矩形（校准基准）
        var tl = FieldToScreen(geo.XScreen - geo.Width / 2, geo.YScreen);
        var br = FieldToScreen(geo.XScreen + geo.Width / 2, geo.YScreen + geo.Height);
        var rect = new Rectangle
        {
            Width = Math.Abs(br.X - tl.X), Height = Math.Abs(br.Y - tl.Y),
            Stroke = ScreenEdge, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 6, 4 },
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(rect, Math.Min(tl.X, br.X));
        Canvas.SetTop(rect, Math.Min(tl.Y, br.Y));
        Plot.Children.Add(rect);
    }

    private void DrawShot(CalibrationShot shot, bool selected)
    {
        // The selected shot's markers are drawn 1.5 times larger.
        var s = selected ? 1.5 : 1.0;
        var tracker = ToScreen(shot.TrackerPixel.px, shot.TrackerPixel.py);
        Point? predicted = null;
        // A prediction is drawn only when the edited geometry differs from the one the shot was
        // recorded under, and only if it lands more than 1 DIP from the ring.
        if (_session.Edited != shot.RunningGeometry && shot.Predict(_session.Edited) is { } predictedPixel)
        {
            var p = ToScreen(predictedPixel.Item1, predictedPixel.Item2);
            if ((p - tracker).Length > 1) predicted = p;
        }
        Point? observed = shot.Observed is { } observedPixel ? ToScreen(observedPixel.Item1, observedPixel.Item2) : null;

        // 判定点到各点的引线
        if (observed is { } o1) Line(predicted ?? tracker, o1, selected ? Brushes.White : LabelBrush, 1, dashed: true);
        if (predicted is { } o2) Line(tracker, o2, PredictedBrush, 1, dashed: true);

        // 判定点：环；调整后预测：实心点
        var ring = new Ellipse { Width = 22 * s, Height = 22 * s, Stroke = TrackerBrush, StrokeThickness = 3 * s, IsHitTestVisible = false };
        Place(ring, tracker);
        if (predicted is { } o3)
        {
            var dot = new Ellipse { Width = 14 * s, Height = 14 * s, Fill = PredictedBrush, IsHitTestVisible = false };
            Place(dot, o3);
        }
        if (observed is { } o)
        {
            // 击球点：加号
            var arm = 12 * s;
            Line(o - new Vector(arm, 0), o + new Vector(arm, 0), ObservedBrush, 3 * s);
            Line(o - new Vector(0, arm), o + new Vector(0, arm), ObservedBrush, 3 * s);
        }

        Label(tracker + new Vector(14 * s, -26 * s), "#" + shot.Index, selected ? Brushes.White : LabelBrush, selected ? 16 : 13);
        // A selected shot without an observed point gets a prompt to click the actual impact.
        if (selected && observed == null)
            Label(tracker + new Vector(14 * s, 4), "点击实际撞击位置", Brushes.White, 14);
    }

    private void Line(Point a, Point b, Brush brush, double thickness, bool dashed = false)
    {
        var l = new Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = brush, StrokeThickness = thickness, IsHitTestVisible = false,
        };
        if (dashed) l.StrokeDashArray = new DoubleCollection { 4, 3 };
        Plot.Children.Add(l);
    }

    private void Label(Point at, string text, Brush? brush = null, double size = 12)
    {
        var t = new TextBlock { Text = text, Foreground = brush ?? LabelBrush, FontSize = size, IsHitTestVisible = false };
        Canvas.SetLeft(t, at.X);
        Canvas.SetTop(t, at.Y);
        Plot.Children.Add(t);
    }

    /// <summary>
    /// Centres the element using its explicit Width and Height, which the callers' ellipses always
    /// set.
    /// </summary>
    private void Place(FrameworkElement e, Point center)
    {
        Canvas.SetLeft(e, center.X - e.Width / 2);
        Canvas.SetTop(e, center.Y - e.Height / 2);
        Plot.Children.Add(e);
    }

    // ---------- BallTracker ----------

    private void OnLinkState(TrackerLinkState state, string why)
    {
        // The session is told of a disconnect only on the transition away from Connected, not on
        // every non-connected report.
        if (_linkState == TrackerLinkState.Connected && state != TrackerLinkState.Connected)
            _session.OnTrackerDisconnected();
        _linkState = state;
        _linkText = why;
        UpdateTexts();
    }

    private void OnTrigger(TriggerMessage trigger)
    {
        // The session creates and numbers the shot; the index is used in the off-screen toast.
        var shot = _session.AddTrigger(trigger, DateTime.UtcNow);
        if (!trigger.WithinScreen)
            ShowToast($"#{shot.Index} BallTracker 判定在屏幕外");
    }

    // ---------- 输入 ----------

    private void Plot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(Plot);
        // 优先命中已有标注点
        CalibrationShot? hit = null;
        // Picks the marker nearest the click within 18 DIP, across the tracker and observed points
        // of every shot.
        var hitDist = 18.0;
        foreach (var shot in _session.Shots)
            foreach (var point in MarkerPoints(shot))
            {
                var d = (point - pos).Length;
                if (d < hitDist) { hitDist = d; hit = shot; }
            }
        // Clicking another shot's marker only selects it, and starts dragging its observed point
        // if it has one. A hit on the already-selected shot falls through and moves its observed
        // point to the cursor.
        if (hit != null && hit != _session.Selected)
        {
            _session.Selected = hit;
            Refresh();
            if (hit.Observed != null) BeginDrag();
            return;
        }
        if (_session.Selected == null)
        {
            ShowToast(_session.Shots.Count == 0 ? "请先击球，等待 BallTracker 判定点出现" : "请先选择一个击球");
            return;
        }
        // Otherwise the click sets the selected shot's observed point and begins a drag, so the
        // point can be adjusted before release.
        var (px, py) = ToPixel(pos);
        _session.SetObserved(_session.Selected, px, py);
        BeginDrag();
    }

    /// <summary>
    /// Predicted dots are not yielded, so they cannot be clicked to select a shot.
    /// </summary>
    private IEnumerable<Point> MarkerPoints(CalibrationShot s)
    {
        yield return ToScreen(s.TrackerPixel.px, s.TrackerPixel.py);
        if (s.Observed is { } observedPixel) yield return ToScreen(observedPixel.Item1, observedPixel.Item2);
    }

    private void BeginDrag()
    {
        _dragging = true;
        Plot.CaptureMouse();
    }

    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves the observed point only during a drag with the left button still held.
        if (!_dragging || _session.Selected == null || e.LeftButton != MouseButtonState.Pressed) return;
        var (px, py) = ToPixel(e.GetPosition(Plot));
        _session.SetObserved(_session.Selected, px, py);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox keep Escape, Ctrl+Z, Delete and paging for the box. F1, F2, F9
        // and Ctrl+Q work everywhere.
        var typing = e.OriginalSource is TextBox;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        switch (e.Key)
        {
            case Key.F1:
                HelpPanel.Visibility = HelpPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                e.Handled = true; break;
            case Key.F2:
                ParamPanel.Visibility = ParamPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                // Hiding the panel moves focus to the window so later keys do not go to a hidden
                // text box.
                if (ParamPanel.Visibility != Visibility.Visible) Keyboard.Focus(this);
                e.Handled = true; break;
            case Key.F9 when _demo:
                DemoShot();
                e.Handled = true; break;
            case Key.Escape when !typing:
                // Escape closes help first; only when help is hidden does it close the parameter
                // panel.
                if (HelpPanel.Visibility == Visibility.Visible) HelpPanel.Visibility = Visibility.Collapsed;
                else ParamPanel.Visibility = Visibility.Collapsed;
                e.Handled = true; break;
            case Key.Z when ctrl && !typing:
                _session.Undo();
                e.Handled = true; break;
            case Key.Q when ctrl:
                Close();
                e.Handled = true; break;
            case Key.Delete when !typing && _session.Selected != null:
                _session.Remove(_session.Selected);
                e.Handled = true; break;
            case Key.PageUp when !typing:
                _session.SelectRelative(-1);
                e.Handled = true; break;
            case Key.PageDown when !typing:
                _session.SelectRelative(+1);
                e.Handled = true; break;
        }
    }

    private void ShotList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by Refresh and indexes outside the shot list.
        if (_updating || ShotList.SelectedIndex < 0 || ShotList.SelectedIndex >= _session.Shots.Count) return;
        _session.Selected = _session.Shots[ShotList.SelectedIndex];
        Redraw();
    }

    // ---------- 按钮 ----------

    private void Undo_Click(object sender, RoutedEventArgs e) => _session.Undo();

    private void ResetRunning_Click(object sender, RoutedEventArgs e) => _session.ResetToRunning();

    private void ResetFile_Click(object sender, RoutedEventArgs e) => _session.ResetToFile();

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Errors from Reload are shown in a warning box instead of escaping the handler.
            _session.Reload();
            ShowToast("已重新载入配置文件");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "重新载入失败：" + ex.Message, "BallCalibrator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Solve_Click(object sender, RoutedEventArgs e)
    {
        var free = FreeParams();
        if (free.Count == 0) { ShowToast("请先勾选要求解的参数"); return; }
        // Solving needs at least one ticked parameter and three shots with observed points.
        if (_session.LabeledCount < 3) { ShowToast("至少需要 3 个已标注观测点的击球"); return; }
        var result = _session.Solve(free);
        // Only the first space-separated word of each parameter label is listed. Before and after
        // RMS come from the solver result.
        _solveText = string.Create(CultureInfo.InvariantCulture, $"自动求解（{string.Join("、", free.Select(p => GeometryParams.Info(p).Label.Split(' ')[0]))}）：RMS {result.Before.RmsMeters * 100:0.0} cm → {result.After.RmsMeters * 100:0.0} cm，最大 {result.After.MaxMeters * 100:0.0} cm。{result.Message}");
        // For example, three labelled shots with four ticked parameters add a warning that the
        // result may not be unique.
        if (_session.LabeledCount < free.Count)
            _solveText += "\n标注的击球少于求解参数个数，结果可能不唯一，请多打几球。";
        // _solveText belongs to this window, so texts are updated here rather than through the
        // session.
        UpdateTexts();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var changes = _session.PendingChanges;
        if (changes.Count == 0) { ShowToast("参数与配置文件一致，无需保存"); return; }
        // The confirmation names where the save goes: the managed store, or a direct file write
        // with backup.
        var how = _session.Store is ManagedConfigStore
            ? "将通过 EvreNix 保存，EvreNix 随后会重启 BallTracker。"
            : "将直接写入配置文件（自动备份），需要重启 BallTracker 才会生效。";
        var text = $"即将保存以下修改：\n\n{TrackerConfigDocument.Describe(changes, _session.Document.Geometry)}\n{how}\n\n继续？";
        // Anything but OK cancels before any state changes.
        if (MessageBox.Show(this, text, "保存校准参数", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // Disabled while saving so a second click cannot start another save. UpdateTexts
        // re-enables the button from the pending count, once _saving is cleared.
        _saving = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Failed results show a warning, while thrown exceptions reach the catch below; the
            // handler is async void, so nothing escapes it.
            var result = await _session.SaveAsync();
            MessageBox.Show(this, result.Message, "保存校准参数", MessageBoxButton.OK,
                result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "保存失败：" + ex.Message, "保存校准参数", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _saving = false; UpdateTexts(); }
    }

    private void DeleteShot_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Selected != null) _session.Remove(_session.Selected);
    }

    private void ClearShots_Click(object sender, RoutedEventArgs e)
    {
        // With no shots there is nothing to clear and no prompt.
        if (_session.Shots.Count == 0) return;
        if (MessageBox.Show(this, "清空全部击球记录？", "BallCalibrator", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            _session.ClearShots();
    }

    private void DemoShot_Click(object sender, RoutedEventArgs e) => DemoShot();

    private void DemoShot()
    {
        // The demo tracker builds a trigger from the running geometry plus a simulated click. The
        // shot is labelled at once with that click.
        var (trigger, click) = _demoTracker.Shoot(_session.Running);
        var shot = _session.AddTrigger(trigger, DateTime.UtcNow);
        _session.SetObserved(shot, click.X, click.Y);
    }

    private void ShowToast(string text)
    {
        Toast.Text = text;
        Toast.Visibility = Visibility.Visible;
        // Restarting the timer gives each message its full display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // No prompt once confirmed, or when nothing is unsaved.
        if (_closingConfirmed || _session.PendingChanges.Count == 0) return;
        if (MessageBox.Show(this, "有未保存的参数修改，确定退出？", "BallCalibrator", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            // Cancelling keeps the window open and the session intact.
            e.Cancel = true;
            return;
        }
        _closingConfirmed = true;
    }

    /// <summary>
    /// Keeps the controls of one parameter row together with the row's ParamInfo.
    /// </summary>
    private sealed record ParamRow(ParamInfo Info, CheckBox Free, Slider Slider, TextBox Box, TextBlock Delta);
}
