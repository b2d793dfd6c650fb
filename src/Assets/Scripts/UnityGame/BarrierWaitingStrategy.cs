/*
 * Holds two separate barrier wait settings, one for frames and one for phases, each made of a
 * force-event flag and a spin-count threshold. Three static presets build complete values, the Set
 * methods switch one side at a time, and the is- properties classify a side by comparing its
 * threshold with the constants. Because this is a mutable struct, calling a Set method on a
 * property result or a readonly field changes a temporary copy, not the stored value.
 */
using System.Runtime.CompilerServices;

public struct BarrierWaitingStrategy
{
    /// <summary>
    /// The hybrid preset uses spin thresholds of 6000 for frames and 80 for phases, with both force
    /// flags cleared.
    /// </summary>
    public static BarrierWaitingStrategy Default
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new BarrierWaitingStrategy { frameForceEventWait = false, phaseForceEventWait = false, frameSpinCountThreshold = HYBRID_FRAME_SPIN_COUNT, phaseSpinCountThreshold = HYBRID_PHASE_SPIN_COUNT };
    }
    public static BarrierWaitingStrategy BusyWaiting
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new BarrierWaitingStrategy { frameForceEventWait = false, phaseForceEventWait = false, frameSpinCountThreshold = BUSY_FRAME_SPIN_COUNT, phaseSpinCountThreshold = BUSY_PHASE_SPIN_COUNT };
    }
    /// <summary>
    /// Sets both force flags and zeroes both thresholds. No Set method ever sets a force flag to
    /// true, so this preset is the only shown way to get one.
    /// </summary>
    public static BarrierWaitingStrategy EventWaiting
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new BarrierWaitingStrategy { frameForceEventWait = true, phaseForceEventWait = true, frameSpinCountThreshold = 0, phaseSpinCountThreshold = 0 };
    }

    public bool frameForceEventWait;
    public bool phaseForceEventWait;
    public int frameSpinCountThreshold;
    public int phaseSpinCountThreshold;

    /// <summary>
    /// The classification properties match these exact values, so a custom threshold such as 500
    /// makes every hybrid and busy check false for that side.
    /// </summary>
    public const int HYBRID_FRAME_SPIN_COUNT = 6000;
    public const int HYBRID_PHASE_SPIN_COUNT = 80;
    public const int BUSY_FRAME_SPIN_COUNT = 10000000;
    public const int BUSY_PHASE_SPIN_COUNT = 1000000;

    public bool isFrameHybridWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => frameSpinCountThreshold == HYBRID_FRAME_SPIN_COUNT; }
    public bool isPhaseHybridWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => phaseSpinCountThreshold == HYBRID_PHASE_SPIN_COUNT; }
    /// <summary>
    /// True only when the threshold is zero and the force flag is clear, which is the state
    /// SetFrameEventWaiting produces.
    /// </summary>
    public bool isFrameEventWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => frameSpinCountThreshold == 0 && !frameForceEventWait; }
    public bool isPhaseEventWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => phaseSpinCountThreshold == 0 && !phaseForceEventWait; }
    public bool isFrameBusyWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => frameSpinCountThreshold == BUSY_FRAME_SPIN_COUNT; }
    public bool isPhaseBusyWaiting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => phaseSpinCountThreshold == BUSY_PHASE_SPIN_COUNT; }

    /// <summary>
    /// Each Set method clears its side's force flag before writing the threshold and leaves the
    /// other side's fields untouched.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetFrameHybridWaiting()
    {
        frameForceEventWait = false;
        frameSpinCountThreshold = HYBRID_FRAME_SPIN_COUNT;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetPhaseHybridWaiting()
    {
        phaseForceEventWait = false;
        phaseSpinCountThreshold = HYBRID_PHASE_SPIN_COUNT;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetFrameEventWaiting()
    {
        frameForceEventWait = false;
        frameSpinCountThreshold = 0;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetPhaseEventWaiting()
    {
        phaseForceEventWait = false;
        phaseSpinCountThreshold = 0;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetFrameBusyWaiting()
    {
        frameForceEventWait = false;
        frameSpinCountThreshold = BUSY_FRAME_SPIN_COUNT;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetPhaseBusyWaiting()
    {
        phaseForceEventWait = false;
        phaseSpinCountThreshold = BUSY_PHASE_SPIN_COUNT;
    }
}
