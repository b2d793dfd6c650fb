using System.Runtime.CompilerServices;

public partial class UIDeepProfilerInfos {
    public long cpuStatWindowBeginFrame;

    // The legend shows the averaged costs of the entry types in the legend's order (priority >= 0).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAveComboBoxItemIndexChange() {
        RefreshEntryNames();
        for (int i = 0; i < DPEntryLength; i++) {
            if (legendEntryPriority[i] >= 0) legendEnties[i].RefreshTimeCostText(legendTimeCostsAve[i] / 1000);
        }
    }

    // Starts a new window of the summed time costs and of the model's processor times once aveFrame frames have passed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCpuStat() {
        var model = barGraphRef.profiler.profiler;
        var frame = model.posBuffer[model.cur_model_frame_index];
        // Before aveFrame frames have passed this does nothing: with aveFrame 60 and a window
        // begun at frame 100, it resets at 160.
        if (frame - cpuStatWindowBeginFrame < aveFrame) return;
        cpuStatWindowBeginFrame = frame;
        System.Array.Clear(timeCostsTotalFrame);
        System.Array.Clear(timeCostsMaxFrame);
        System.Array.Clear(timeCostsSummaryFrame);
        System.Array.Clear(model.cpu_time_time_overall);
        // The model's sums now count from this reset, not from boot.
        model.per_core_runnable_time = 0;
        model.per_core_uninterruptible_sleep_time = 0;
        model.per_core_interruptible_sleep_time = 0;
    }
}
