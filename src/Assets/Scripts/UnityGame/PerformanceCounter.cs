/*
 * Exposes Stopwatch.GetTimestamp as an inlined property: a raw tick count, and the difference of
 * two readings measures elapsed time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

public static class PerformanceCounter
{
    // High-resolution timestamp, Stopwatch.Frequency ticks per second.
    public static long CurrentCount
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return Stopwatch.GetTimestamp(); }
    }
}
