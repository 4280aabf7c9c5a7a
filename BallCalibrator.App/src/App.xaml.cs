/*
 * Starts the calibrator as a single instance: a named local mutex blocks a second copy,
 * command-line arguments choose a config store, and a file dialog stands in when an unmanaged
 * config file is missing. The chosen store builds a CalibrationSession, which is passed with the
 * --monitor index and the --demo flag into the main window. DemoTracker builds shots by offsetting
 * the running geometry and reprojecting a random landing point.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using BallCalibrator.Core;

namespace BallCalibrator.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process lifetime and released in OnExit.
        /// </summary>
        private Mutex? _single;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // With initiallyOwned true, created comes back false when another process already
            // holds this name, so the new instance shows a notice and exits.
            _single = new Mutex(true, @"Local\TalrafenBallCalibrator", out bool created);
            if (!created)
            {
                MessageBox.Show("BallCalibrator 已在运行。", "BallCalibrator", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(1);
                return;
            }
            var args = e.Args;
            TrackerConfigStore store;
            CalibrationSession session;
            try
            {
                store = TrackerConfigStore.Resolve(args);
                // A missing file is fatal for a managed store; only other stores fall back to
                // asking the user.
                if (!System.IO.File.Exists(store.ConfigPath))
                {
                    if (store is ManagedConfigStore)
                        throw new System.IO.FileNotFoundException("未找到托管配置：" + store.ConfigPath);
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "选择 balltracker_config.json",
                        Filter = "BallTracker 配置|balltracker_config.json|JSON|*.json"
                    };
                    // Cancelling the dialog exits with code 1 and no error box.
                    if (dialog.ShowDialog() != true) { Shutdown(1); return; }
                    store = new StandaloneConfigStore(dialog.FileName);
                }
                session = new CalibrationSession(store);
            }
            catch (Exception ex)
            {
                // Any failure while resolving the store or building the session ends startup here.
                MessageBox.Show("无法载入 BallTracker 配置：\n" + ex.Message, "BallCalibrator", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
            int monitor = 0;
            var monitorArg = TrackerConfigStore.Arg(args, "--monitor");
            // A missing or non-numeric --monitor value leaves monitor at 0.
            if (monitorArg != null && int.TryParse(monitorArg, out var m)) monitor = m;
            var demo = args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));
            var window = new MainWindow(session, monitor, demo);
            this.MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _single?.Dispose();
            base.OnExit(e);
        }
    }

    internal sealed class DemoTracker
    {
        private readonly Random _rng = new();

        /// <summary>产生一次到达/经过标定屏的轨迹，模拟到达在标定屏上的坐标（米）与像素。</summary>
        public (TriggerMessage msg, (double X, double Y) pixel) Shoot(TrackerGeometry running)
        {
            // 无校准/略偏的“当前”安装几何，用于算像素
            var claimed = running with
            {
                PitchDeg = running.PitchDeg + 1.2,
                YawDeg = running.YawDeg - 0.7,
                RollDeg = running.RollDeg + 0.5,
                YScreen = running.YScreen + 0.03,
            };
            // 真实落点（场地坐标）：标定屏范围内
            double fx = claimed.XScreen + (_rng.NextDouble() - 0.5) * claimed.Width * 0.85;
            // The factor runs from 0.08 to 0.92, so with Height 2 the point lies between 0.16 and
            // 1.84 above YScreen.
            double fy = claimed.YScreen + (0.08 + _rng.NextDouble() * 0.84) * claimed.Height;
            var center = new Vec3(fx, fy, claimed.ZScreen);
            // The x component follows fx, so points farther off-centre travel more sideways; z
            // stays at 1 before scaling.
            var worldV = new Vec3(fx * 0.08 + (_rng.NextDouble() - 0.5) * 0.1, -0.12 + (_rng.NextDouble() - 0.5) * 0.1, 1);
            double speed = 22 + _rng.NextDouble() * 12;
            // Scales the direction to a length equal to speed, which is 22 to 34.
            var vel = worldV * (speed / worldV.Length);
            // If no screen hit is found, the unprojected point is used.
            var hit = Reprojection.HitOnScreen(claimed, running, center, vel) ?? center;
            var (u, v) = ScreenMapping.FieldToTrackerPixel(running, hit.X, hit.Y);
            // Item2 is the velocity re-expressed under the running geometry, which the message
            // reports.
            var runningVelocity = Reprojection.Transform(claimed, running, center, vel).Item2;
            var msg = new TriggerMessage(
                Position: new Vec3(System.Math.Round(hit.X, 3), System.Math.Round(hit.Y, 3), System.Math.Round(hit.Z, 3)),
                Direction: runningVelocity * (1 / runningVelocity.Length),
                Speed: System.Math.Round(runningVelocity.Length, 3),
                HitScreen: ScreenMapping.WithinScreen(running, hit.X, hit.Y),
                PixelU: u, PixelV: v,
                Timestamp: System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            var pixel = ScreenMapping.FieldToPixel(claimed, fx, fy);
            // The pixel comes from the offset geometry at the true point, with up to ±2 pixels of
            // jitter per axis.
            return (msg, (pixel.Item1 + (_rng.NextDouble() - 0.5) * 4, pixel.Item2 + (_rng.NextDouble() - 0.5) * 4));
        }
    }
}
