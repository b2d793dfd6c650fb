/*
 * Maps a slider position to a bar-graph time scale along a quadratic ease-in-out curve, and back.
 */
using System;
using System.Runtime.CompilerServices;

public static class DeepProfilerUtil {
    // t in (0,1) -> time scale in [kMinTimeScale, kMaxTimeScale], eased in and out
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static double EaseInOutQuad(float t) {
        // Both branches meet at 0.5 when t is 0.5; t = 0.25 gives 0.125.
        double eased = t < 0.5f ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
        return UIDeepProfilerBarGraph.kMinTimeScale + eased * (UIDeepProfilerBarGraph.kMaxTimeScale - UIDeepProfilerBarGraph.kMinTimeScale);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ReverseEaseInOutQuad(double timeScale) {
        double eased = (timeScale - UIDeepProfilerBarGraph.kMinTimeScale) / (UIDeepProfilerBarGraph.kMaxTimeScale - UIDeepProfilerBarGraph.kMinTimeScale);
        // Inverts each branch: eased 0.125 gives sqrt(0.0625) = 0.25.
        return (float)(eased < 0.5 ? Math.Sqrt(eased / 2) : 1 - Math.Sqrt((1 - eased) * 2) / 2);
    }
}
