/*
 * Owns the profiler model and drives the window's panels through their lifecycle. Awake builds the
 * model, then creates and initializes each panel. OnEnable turns on performance-counter sampling
 * and opens the panels. Each LateUpdate advances the model and updates the panels, the thread list
 * and the legend entries. OnDisable closes the panels and stops sampling.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

// The deep profiler window, where the engine enters: it holds the model and drives its panels.
public class UIDeepProfiler : MonoBehaviour {
    [SerializeField] public UIDeepProfilerBarGraph barGraph;
    [SerializeField] public UIDeepProfilerBarsSection barsSection;
    [SerializeField] public UIDeepProfilerBottomPanel bottomPanel;
    [SerializeField] public UIDeepProfilerInfos infos;
    [SerializeField] public UIDeepProfilerSettings settings;
    [SerializeField] public UIDeepProfilerThreadList threadList;

    public DeepProfilerModel profiler;
    public long freq;
    public Dictionary<int, DPEntryTalent> talentsDataMap; // the current frame's talents by entryIndex

    /// <summary>
    /// A new array on each read; threadList is not in it and is driven through SetData and _Update
    /// instead.
    /// </summary>
    ManualBehaviour[] panels => new ManualBehaviour[] { barGraph, barsSection, bottomPanel, infos, settings };

    #region Unity回调
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() {
        freq = Stopwatch.Frequency;
        profiler = new DeepProfilerModel(freq);
        talentsDataMap = profiler.talentsDataMap[profiler.cur_model_frame_index];
        // Every panel is created before the first one is initialized.
        foreach (var panel in panels) panel._Create();
        foreach (var panel in panels) panel._Init();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() {
        TaskManager.instance.threadManager.samplePerformanceCounters = true;
        foreach (var panel in panels) panel._Open();
        threadList.SetData(TaskManager.instance.threadManager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() {
        profiler.Update();
        // Refetched after each Update so it follows the model's current frame index.
        talentsDataMap = profiler.talentsDataMap[profiler.cur_model_frame_index];
        foreach (var panel in panels) panel._LateUpdate();
        threadList._Update();
        foreach (var legendEntry in infos.legendEnties) legendEntry._Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() {
        foreach (var panel in panels) panel._Close();
        // Sampling stops only once every panel is closed.
        TaskManager.instance.threadManager.samplePerformanceCounters = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() {
        foreach (var panel in panels) panel._Destroy();
    }
    #endregion
}
