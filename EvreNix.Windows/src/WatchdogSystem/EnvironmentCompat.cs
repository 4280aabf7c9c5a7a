#if NETFRAMEWORK
using System.Diagnostics;

namespace WatchdogSystem;

/// <summary>
/// Environment.TickCount64 for net48, which lacks it: milliseconds from a monotonic clock that doesn't wrap.
/// </summary>
internal static class EnvironmentCompat
{
    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }
}
#endif
