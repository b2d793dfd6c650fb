/*
 * Turns the profiler model's current frame into per-category time costs and shows them through a
 * grid of legend entries and a set of summary texts. Arrays indexed by DPEntryType hold, for the
 * frame, a summed cost, the largest single cost and a summary sum. Refresh is fired by the
 * UIDPEntriesInModel event registered in _OnInit; it rebuilds these arrays and scales them by the
 * averaging window. Each late update also keeps the shadow timebase from running ahead of the
 * timebase, refreshes the overhead entries on every 14th call, and rewrites the CPU state texts
 * from per-core totals.
 */
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public partial class UIDeepProfilerInfos : ManualBehaviour {
    [SerializeField] public UIDeepProfilerBarGraph barGraphRef;
    [SerializeField] public UIDeepProfilerLegendEntry legendEntryPrefab;
    [SerializeField] public RectTransform rectTrans;
    [SerializeField] public RectTransform scrollContentRect;
    [SerializeField] public RectTransform legendGroupRect;
    [SerializeField] public Text[] summaryTexts;
    [HideInInspector] public int timeCostsMode;
    [HideInInspector] public DPEntry hoverLegend;
    [HideInInspector] public DPEntry highlightLegend;

    /// <summary>
    /// Averaging window in frames. It starts at 300 and is replaced through OnSetWindowSize.
    /// </summary>
    public long aveFrame;
    public int DPEntryLength;
    public float[] timeCostsTotalFrame;
    public float[] timeCostsMaxFrame;
    public float[] timeCostsSummaryFrame;
    public float[] timeCostsTotalAve;
    public float[] timeCostsMaxAve;
    public float[] timeCostsSummaryAve;
    /// <summary>
    /// Sort keys, one per DPEntryType, used by SortLegendEntryByPriority.
    /// </summary>
    public int[] legendEntryPriority;
    public UIDeepProfilerLegendEntry[] legendEnties;
    public StringBuilder sb;
    public long profiler_extra_cost_counter;

    #region Property
    public int contentHeight {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get {
            return (int)scrollContentRect.sizeDelta.y;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set {
            // Setting the height also resets the content width to 0.
            scrollContentRect.sizeDelta = new Vector2(0, value);
        }
    }
    public float[] legendTimeCostsAve {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get {
            return timeCostsTotalAve;
        }
    }
    #endregion

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnCreate() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnDestroy() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool _OnInit() {
        RegisterEvent(EUIEvent.UIDPEntriesInModel, Refresh);
        aveFrame = 300;
        // One array slot for each DPEntryType value from 0 through ORDINAL_LEVEL_LAST.
        DPEntryLength = (int)DPEntryType.ORDINAL_LEVEL_LAST + 1;
        timeCostsTotalFrame = new float[DPEntryLength];
        timeCostsMaxFrame = new float[DPEntryLength];
        timeCostsSummaryFrame = new float[DPEntryLength];
        timeCostsTotalAve = new float[DPEntryLength];
        timeCostsMaxAve = new float[DPEntryLength];
        timeCostsSummaryAve = new float[DPEntryLength];
        ConfigurationLegendPriorityArray(DPEntryLength);
        legendEnties = new UIDeepProfilerLegendEntry[DPEntryLength];
        for (int i = 0; i < DPEntryLength; i++) {
            legendEnties[i] = Instantiate(legendEntryPrefab);
            legendEnties[i].name = ((DPEntryType)i).ToString();
            // Each colour channel steps through 0, 0.5 and 1 from the base-3 digits of the index,
            // so i = 5 gives (1, 0.5, 0). The DPEntry built here has entryIndex -1 and only its
            // type set.
            legendEnties[i].Init(new DPEntry { entryIndex = -1, entryType = (DPEntryType)i }, new Color(i % 3 * 0.5f, i / 3 % 3 * 0.5f, i / 9 * 0.5f, 1f));
            legendEnties[i].transform.SetParent(legendGroupRect.transform);
            legendEnties[i].transform.localScale = Vector3.one;
            legendEnties[i].transform.localPosition = Vector3.zero;
            // Entries sit in three columns 400 px apart, with rows 22 px apart measured from the
            // top. For example i = 4 goes to X 400, 28 px below the group's height.
            legendEnties[i].rectTrans.localPosition = new Vector3(400 * (i % 3), legendGroupRect.rect.height - 22 * (i / 3) - 6, 0);
        }
        sb = new StringBuilder(10);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnFree() {
        UnRegisterEvent(EUIEvent.UIDPEntriesInModel, Refresh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnRegEvent() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnUnregEvent() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnOpen() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnClose() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void _OnLateUpdate() {
        var model = barGraphRef.profiler.profiler;
        // A lifted comparison that has a null side is false, so the clamp runs only when both
        // timebases exist.
        if (model.shadow_timebase?.time > model.timebase?.time) {
            model.shadow_timebase.time = model.timebase?.time ?? 0;
        }
        // The counter is reset to 0 whenever it reaches a multiple of 14, so the overhead texts
        // update once every 14 late updates.
        if (++profiler_extra_cost_counter % 14 == 0) {
            profiler_extra_cost_counter = 0;
            SetProfilerExtraCost();
        }
        UpdateCPUPart();
    }
    #endregion

    #region 函数

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() {
        // Averaging must follow the rebuild of the frame sums, and the window reset comes last.
        SummarizeCpuStats();
        SlideAverage();
        OnAveComboBoxItemIndexChange();
        ResetCpuStatAverageWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProfilerExtraCost() {
        var model = barGraphRef.profiler.profiler;
        // The gap cost is the frame length in ticks minus the shadow timebase time, or minus the
        // timebase time when there is no shadow, converted to microseconds. When both are null the
        // difference is null and 0 is used. The code reads frame_event_time at
        // cur_model_frame_index + 1, so that index must exist.
        float profiler_gap_cost = (float)(((model.frame_event_time[model.cur_model_frame_index + 1] - model.frame_event_time[model.cur_model_frame_index]) - (model.shadow_timebase?.time ?? model.timebase?.time) ?? 0) * model.invFreq * 1000000);
        float profiler_frame_cost = (float)((model.frame_event_time[model.cur_model_frame_index + 1] - model.frame_event_time[model.cur_model_frame_index]) * model.invFreq * 1000000);
        var entryExtraTotal = legendEnties[(int)DPEntryType.MACHINE_SPECIAL_OVERHEAD];
        var entryExtraTotalPercent = legendEnties[(int)DPEntryType.MACHINE_SPECIAL_OVERHEAD_PERCENT];
        // Overhead is the gap minus the summed thread execution from the last SummarizeCpuStats
        // call, shown in ms and as a fraction of the gap.
        entryExtraTotal.RefreshTimeCostText((profiler_gap_cost - timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION]) / 1000);
        entryExtraTotalPercent.RefreshTimeCostText((profiler_gap_cost - timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION]) / profiler_gap_cost);
        var entryTotal = legendEnties[(int)DPEntryType.FPS_FRAME_COST];
        var entryProfilerTotalPercent = legendEnties[(int)DPEntryType.PROFILER_FRAME_PERCENT];
        entryTotal.RefreshTimeCostText((profiler_frame_cost) / 1000); // 这一帧的真正时间成本
        entryProfilerTotalPercent.RefreshTimeCostText((profiler_gap_cost) / profiler_frame_cost); // 间隔和这一帧的时间成本百分比
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCPUPart() {
        var model = barGraphRef.profiler.profiler;
        const string runnable = "Runnable";
        const string uninterruptible_sleep = "Uninterruptible Sleep";
        const string interruptible_sleep = "Interruptible Sleep";
        float runningTime = 0f;
        // These totals are divided by 1000 below and labelled in seconds.
        float runnableTime = model.per_core_runnable_time;
        float uninterruptible_sleepTime = 0f;
        float interruptible_sleepTime = 0f;

        for (var cpu = 0; cpu < model.cpu_time_time_overall.Length; cpu++) {
            runningTime += model.cpu_time_time_overall[cpu];
        }

        runningTime /= 1000;

        runnableTime /= 1000;
        uninterruptible_sleepTime = (model.per_core_uninterruptible_sleep_time) / 1000;
        interruptible_sleepTime = (model.per_core_interruptible_sleep_time) / 1000;

        sb.Clear();
        sb.Append(runnable);
        sb.Append(" ");
        sb.Append(runnableTime.ToString("0.000000"));
        sb.Append("s / ");
        // Each state is shown as a percentage of the total running time; when runningTime is 0,
        // the float division prints Infinity or NaN.
        sb.Append((runnableTime / runningTime * 100).ToString("0.000000"));
        sb.Append("%");
        // The output slots are fixed: 4 for runnable, 5 for running, 7 for uninterruptible sleep
        // and 6 for interruptible sleep.
        summaryTexts[4].text = sb.ToString();

        sb.Clear();
        sb.Append("Running Time  ");
        sb.Append(runningTime.ToString("0.000000"));
        sb.Append(" s");
        summaryTexts[5].text = sb.ToString();

        sb.Clear();
        sb.Append(uninterruptible_sleep);
        sb.Append(" ");
        sb.Append(uninterruptible_sleepTime.ToString("0.000000"));
        sb.Append("s  / ");
        sb.Append((uninterruptible_sleepTime / runningTime * 100).ToString("0.000000"));
        sb.Append("%");
        summaryTexts[7].text = sb.ToString();

        sb.Clear();
        sb.Append(interruptible_sleep);
        sb.Append(" ");
        sb.Append(interruptible_sleepTime.ToString("0.000000"));
        sb.Append("s / ");
        sb.Append((interruptible_sleepTime / runningTime * 100).ToString("0.000000"));
        sb.Append("%");
        summaryTexts[6].text = sb.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SummarizeCpuStats() {
        var model = barGraphRef.profiler.profiler;
        float profiler_gap_cost = (float)(((model.frame_event_time[model.cur_model_frame_index + 1] - model.frame_event_time[model.cur_model_frame_index]) - (model.shadow_timebase?.time ?? model.timebase?.time) ?? 0) * model.invFreq * 1000000);

        // Only these four categories are zeroed here; the func and talent loops below add onto
        // whatever value every other slot already holds.
        timeCostsTotalFrame[(int)DPEntryType.ALL_THREADS_EXECUTION] = 0;
        timeCostsMaxFrame[(int)DPEntryType.ALL_THREADS_EXECUTION] = 0;
        timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION] = 0;
        timeCostsTotalFrame[(int)DPEntryType.BUILDING] = 0;
        timeCostsMaxFrame[(int)DPEntryType.BUILDING] = 0;
        timeCostsSummaryFrame[(int)DPEntryType.BUILDING] = 0;
        timeCostsTotalFrame[(int)DPEntryType.ORDINAL_LEVEL] = 0;
        timeCostsMaxFrame[(int)DPEntryType.ORDINAL_LEVEL] = 0;
        timeCostsSummaryFrame[(int)DPEntryType.ORDINAL_LEVEL] = 0;
        timeCostsTotalFrame[(int)DPEntryType.ENTRY_MARKER] = 0;
        timeCostsMaxFrame[(int)DPEntryType.ENTRY_MARKER] = 0;
        timeCostsSummaryFrame[(int)DPEntryType.ENTRY_MARKER] = 0;

        // merge some category 
        foreach (var func in model.funcMap[model.cur_model_frame_index].Values) {
            // Cost in microseconds, from ticks times invFreq. Total and Summary accumulate it,
            // while Max keeps the largest single cost.
            var costs = (double)(func.end - func.start) * model.invFreq * 1e6;
            timeCostsTotalFrame[(int)func.entryType] += (float)costs;
            timeCostsMaxFrame[(int)func.entryType] = Mathf.Max(timeCostsMaxFrame[(int)func.entryType], (float)costs);
            timeCostsSummaryFrame[(int)func.entryType] += (float)costs;
        }

        foreach (var talent in model.talentsDataMap[model.cur_model_frame_index].Values) {
            var costs = (double)(talent.end - talent.begin) * model.invFreq * 1e6;
            timeCostsTotalFrame[(int)talent.entryType] += (float)costs;
            timeCostsMaxFrame[(int)talent.entryType] = Mathf.Max(timeCostsMaxFrame[(int)talent.entryType], (float)costs);
            timeCostsSummaryFrame[(int)talent.entryType] += (float)costs;
        }

        // The all-threads figure is the sum of the Summary values of every category listed in
        // kOrdinalDescArray.
        foreach (var type in model.kOrdinalDescArray) {
            timeCostsTotalFrame[(int)DPEntryType.ALL_THREADS_EXECUTION] += timeCostsSummaryFrame[(int)type];
            timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION] += timeCostsSummaryFrame[(int)type];
        }

        var pcrc_sum = model.per_core_running_cost_sum[model.cur_model_frame_index];
        // Total is this frame's running-cost sum minus the overall value at the frame index
        // wrapped by posBuffer.Length. Max divides the sum by the core count taken from
        // cpu_time_time.Length, and Summary is the plain sum.
        timeCostsTotalFrame[(int)DPEntryType.KERNELSPACE_OVERAHEAD] = (float)((pcrc_sum - model.per_core_running_cost_sum_overall[model.cur_model_frame_index % model.posBuffer.Length]) * model.invFreq * 1e6);
        timeCostsMaxFrame[(int)DPEntryType.KERNELSPACE_OVERAHEAD] = (float)(pcrc_sum) * (float)(model.invFreq) * (float)1e6 / model.cpu_time_time.Length;
        timeCostsSummaryFrame[(int)DPEntryType.KERNELSPACE_OVERAHEAD] = (float)(pcrc_sum * model.invFreq * 1e6);

        // Machine overhead is the part of the gap cost left after all-thread execution.
        timeCostsTotalFrame[(int)DPEntryType.MACHINE_SPECIAL_OVERHEAD] = profiler_gap_cost - timeCostsTotalFrame[(int)DPEntryType.ALL_THREADS_EXECUTION];
        timeCostsMaxFrame[(int)DPEntryType.MACHINE_SPECIAL_OVERHEAD] = profiler_gap_cost - timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION];
        timeCostsSummaryFrame[(int)DPEntryType.MACHINE_SPECIAL_OVERHEAD] = profiler_gap_cost - timeCostsSummaryFrame[(int)DPEntryType.ALL_THREADS_EXECUTION];
    }

    /// <summary>
    /// Calculate the average value of statistics per [window size] frame 
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlideAverage() {
        // Frame sums are scaled by 1 / aveFrame; for example 6000 microseconds over a 300-frame
        // window gives 20. Max values are copied unscaled.
        float ratio = 1.0f / aveFrame;
        for (var i = 0; i < DPEntryLength; i++) {
            timeCostsTotalAve[i] = timeCostsTotalFrame[i] * ratio;
            timeCostsSummaryAve[i] = timeCostsSummaryFrame[i] * ratio;
            timeCostsMaxAve[i] = timeCostsMaxFrame[i];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSetWindowSize(long aveWindow) {
        // Averages already computed are not rescaled here; SlideAverage applies the new window the
        // next time it is called.
        this.aveFrame = aveWindow;
        RefreshEntryNames();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCpuStatAverageWindow() {
        ResetCpuStat();
    }

    /// <summary>
    /// Fills legendEntryPriority, indexed by entry type, where lower values sort first and -1
    /// entries sort ahead of all others. It then registers each title group below with the language
    /// table.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigurationLegendPriorityArray(int legendLength) {
        /*
         * 下面的指标结构为：
         * A
         *   - a
         *   - b
         * B
         *   - b0
         *   - b1
         * C  
         * 
         * A是总和，a和b是A的组成部分
         * 所有的指标在UI中都需要显示，因此需要参考结构来安排执行顺序
         */
        legendEntryPriority = new int[] {
        2,3,5,7,9,11,1,0,-1,-1,4,6,8,10,-1,-1,-1,12,13,15,14,16,-1
        };
        // Each row is registered with GlobalLanguage under its index as a string key, "0" to "15";
        // row 8 holds three strings.
        string[][] title = new string[][]{
            new string[]{ "Category.localRecord" }, // 0
            new string[]{ "Category.asyncRecord" }, // 1
            new string[]{ "Category.fixedUpdate" }, // 2
            new string[]{ "Category.lateUpdate" },  // 3
            new string[]{ "Category.microUpdate" }, // 4
            new string[]{ "Category.preRender" },   // 5
            new string[]{ "Category.update" },      // 6
            new string[]{ "Category.all" },     // 7
            new string[]{ "Category.pw.main", "Category.pw.worker.one", "Category.pw.unknown" },    // 8
            new string[]{ "Category.pw.all" },    // 9
            new string[]{ "internalProfiler.profile.render" },  // 10
            new string[]{ "internalProfiler.flush" },   // 11
            new string[]{ "userProfiler.preInit.call" },    // 12
            new string[]{ "userProfiler.init.call" },   // 13
            new string[]{ "userProfiler.checkpoint.call" }, // 14
            new string[]{ "userProfiler.endProfiler.call" } // 15
            };
        for (int i = 0; i < title.Length; i++) {

            GlobalLanguage.ins.AddMultilanguageText(i.ToString(), title[i]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SortLegendEntryByPriority(UIDeepProfilerLegendEntry lhs, UIDeepProfilerLegendEntry rhs) {
        // Returns the difference of the priorities, so a sort puts lower priorities first;
        // priorities 2 and 7 give -5, which places lhs first.
        return legendEntryPriority[(int)lhs.type.entryType] - legendEntryPriority[(int)rhs.type.entryType];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEntryNames() {
        sb.Clear();
        sb.Append("Ave(in micro second)");
        // Slot 3 holds a fixed unit label and slot 0 holds the current window size, such as
        // "Ave(300 Frame)".
        summaryTexts[3].text = sb.ToString();

        sb.Clear();
        sb.Append("Ave(");
        sb.Append(aveFrame);
        sb.Append(" Frame)");
        summaryTexts[0].text = sb.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelEntriesHighlight() {
        // Clears both the entry's flag and the reference, so a null check alone tells whether
        // anything is highlighted.
        if (highlightLegend != null) {
            highlightLegend.highlight = false;
            highlightLegend = null;
        }
    }
    #endregion
}
