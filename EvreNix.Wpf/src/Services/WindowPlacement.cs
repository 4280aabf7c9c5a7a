using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvreNix.Wpf.Services;

public static class WindowPlacement
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public int Flags; }
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Clamps the window's size and position to the work area of the monitor it is on. The size
    /// is only ever reduced to fit, never scaled by a DPI ratio.
    /// </summary>
    public static void FitCurrentDisplay(Window window)
    {
        var area = SystemParameters.WorkArea;
        var handle = new WindowInteropHelper(window).Handle;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // MONITOR_DEFAULTTONEAREST = 2. The monitor rectangle is in device pixels, so it is
        // converted to device-independent units with the window's own transform.
        if (handle != IntPtr.Zero && PresentationSource.FromVisual(window)?.CompositionTarget is { } target &&
            GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
        {
            var fromDevice = target.TransformFromDevice;
            area = new System.Windows.Rect(fromDevice.Transform(new Point(info.Work.Left, info.Work.Top)),
                fromDevice.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }
        if (window.Width > area.Width || double.IsNaN(window.Width) && window.ActualWidth > area.Width) window.Width = area.Width;
        if (window.Height > area.Height || double.IsNaN(window.Height) && window.ActualHeight > area.Height) window.Height = area.Height;
        double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
        {
            window.Left = area.Left + (area.Width - width) / 2;
            window.Top = area.Top + (area.Height - height) / 2;
        }
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
    }
}
