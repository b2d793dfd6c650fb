using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public class DeepProfilerTimebase {
    public long time; // ticks
}

// The deep profiler's model: the frames of TaskManager.instance.threadManager from its performance counters,
// the processors' times and states from the OS (Linux /proc). A frame's times are in ticks since the end of
// the frame before it, so that the view from 0 shows the current frame.
public class DeepProfilerModel {
    public const int kFrameSlotCount = 64;

    public DeepProfilerRenderDeviceAgent _render_device_agent;
    public long freq;
    public double invFreq;
    public DPEntryType[] kOrdinalDescArray = { DPEntryType.FUNC };
    public int gamestate_status; // 1 while frames run

    // frames, in a ring of slots
    public int cur_model_frame_index;
    public long[] posBuffer = new long[kFrameSlotCount]; // the frame number in each slot
    /// <summary>
    /// Slot i writes [i] and [i + 1], so the next frame overwrites [i + 1] with its start; only the
    /// current slot's end is sure to be there.
    /// </summary>
    public long[] frame_event_time = new long[kFrameSlotCount + 1]; // a slot's frame from [slot] to [slot + 1]
    public Dictionary<int, DPEntryFunc>[] funcMap = new Dictionary<int, DPEntryFunc>[kFrameSlotCount];
    public Dictionary<int, DPEntryTalent>[] talentsDataMap = new Dictionary<int, DPEntryTalent>[kFrameSlotCount];
    public double[] per_core_running_cost_sum = new double[kFrameSlotCount]; // ticks the processors ran in the frame
    public double[] per_core_running_cost_sum_overall = new double[kFrameSlotCount]; // ticks of it in user space
    public long prev_end_frame_event_time;
    public long current_start_frame_event_time;
    public long current_end_frame_event_time;
    // the profiler's own cost of an update
    public DeepProfilerTimebase timebase = new DeepProfilerTimebase();
    public DeepProfilerTimebase shadow_timebase;

    // processors, in ms: the last update, and the whole since boot or since Infos reset them
    public float[] cpu_time_time;
    public float[] cpu_time_time_overall;
    public float per_core_runnable_time;
    public float per_core_uninterruptible_sleep_time;
    public float per_core_interruptible_sleep_time;

    bool m_hasFrame;
    long m_lastFrameCounter;
    long m_lastFrameEnd;
    long[][] m_lastCpuTicks;
    long m_lastRunnableUs;

    /// <summary>
    /// Reads /proc/stat, so where that file is missing the constructor throws.
    /// </summary>
    public DeepProfilerModel(long freq) {
        this.freq = freq;
        invFreq = 1.0 / freq;
        gamestate_status = TaskManager.instance.active ? 1 : 0;
        m_lastFrameCounter = TaskManager.instance.threadManager.frameCounter; // frames before the window opened were not sampled
        _render_device_agent = new DeepProfilerRenderDeviceAgent(this);
        for (int i = 0; i < kFrameSlotCount; i++) {
            funcMap[i] = new Dictionary<int, DPEntryFunc>();
            talentsDataMap[i] = new Dictionary<int, DPEntryTalent>();
        }
        m_lastCpuTicks = ReadCpuTicks();
        cpu_time_time = new float[m_lastCpuTicks.Length];
        // Ticks of 10 ms: 250 busy ticks since boot give 2500 ms.
        cpu_time_time_overall = m_lastCpuTicks.Select(t => (float)Busy(t) * 10).ToArray();
        per_core_interruptible_sleep_time = m_lastCpuTicks.Sum(t => t[3]) * 10f;
        per_core_uninterruptible_sleep_time = m_lastCpuTicks.Sum(t => t[4]) * 10f;
        m_lastRunnableUs = ReadRunnableUs();
        per_core_runnable_time = m_lastRunnableUs / 1000f;
    }

    // Takes the thread system's last frame when there is a new one, then the processors' times.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() {
        var updateBegin = PerformanceCounter.CurrentCount;
        var tm = TaskManager.instance.threadManager;
        gamestate_status = TaskManager.instance.active ? 1 : 0;

        var cpuTicks = ReadCpuTicks();
        var runnableUs = ReadRunnableUs();
        double busyUs = 0, userUs = 0;
        for (int cpu = 0; cpu < cpuTicks.Length; cpu++) {
            var last = m_lastCpuTicks[cpu];
            var now = cpuTicks[cpu];
            cpu_time_time[cpu] = (Busy(now) - Busy(last)) * 10f;
            busyUs += cpu_time_time[cpu] * 1000;
            userUs += (now[0] + now[1] - last[0] - last[1]) * 10000;
        }

        // Only a new frame is taken; if several frames ran since the last Update, only the latest
        // is kept.
        if (tm != null && tm.samplePerformanceCounters && tm.frameCounter != m_lastFrameCounter) {
            TakeFrame(tm);
            // us * freq / 1e6 gives counter ticks: 5000 us at 10,000,000 per second is 50,000.
            per_core_running_cost_sum[cur_model_frame_index] = busyUs * freq / 1e6;
            per_core_running_cost_sum_overall[cur_model_frame_index] = userUs * freq / 1e6;
            ManualBehaviour.DispatchEvent(EUIEvent.UIDPEntriesInModel);
        }

        for (int cpu = 0; cpu < cpuTicks.Length; cpu++) {
            cpu_time_time_overall[cpu] += cpu_time_time[cpu];
            per_core_interruptible_sleep_time += (cpuTicks[cpu][3] - m_lastCpuTicks[cpu][3]) * 10f;
            per_core_uninterruptible_sleep_time += (cpuTicks[cpu][4] - m_lastCpuTicks[cpu][4]) * 10f;
        }
        per_core_runnable_time += (runnableUs - m_lastRunnableUs) / 1000f;
        // Replaced last, since both loops above read the previous values.
        m_lastCpuTicks = cpuTicks;
        m_lastRunnableUs = runnableUs;

        timebase.time = PerformanceCounter.CurrentCount - updateBegin;
        shadow_timebase ??= new DeepProfilerTimebase { time = timebase.time };
    }

    // The frame's entries: each timed task of the main thread, each worker's last task, and the frame itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeFrame(ThreadManager tm) {
        int taskCount = tm.taskCount;
        // Task i sits in slot (i - 1) mod taskCount: with 10 tasks, task 0 is in slot 9 and task 3
        // in slot 2.
        int Slot(int taskIndex) => (taskIndex - 1 + taskCount) % taskCount;
        var start = tm.performanceCountersOnTaskBegin[Slot(0)];
        var end = tm.performanceCountersOnTaskEnd[Slot(taskCount - 1)];
        for (int i = 0; i < tm.enabledWorkerThreadCount; i++)
            end = Math.Max(end, tm.performanceCountersOnWorkersTaskEnd[tm.workerThreads[i].threadIndex - 1]);
        // The first frame counts from its own start; later ones from the previous frame's end.
        var origin = m_hasFrame ? m_lastFrameEnd : start;

        // The first frame goes to slot 0; after slot 63 it wraps to 0, and Clear drops the frame
        // 64 back.
        cur_model_frame_index = m_hasFrame ? (cur_model_frame_index + 1) % kFrameSlotCount : 0;
        var funcs = funcMap[cur_model_frame_index];
        var talents = talentsDataMap[cur_model_frame_index];
        funcs.Clear();
        talents.Clear();
        int entryIndex = 0;
        // Task indices 0 to 2 get no entry, so the entry index here is taskIndex - 3.
        for (int taskIndex = 3; taskIndex < taskCount; taskIndex++, entryIndex++)
            funcs.Add(entryIndex, new DPEntryFunc { entryIndex = entryIndex, entryType = DPEntryType.FUNC, threadOrdinal = 0, name = tm.GetTaskEnumName(taskIndex),
                start = tm.performanceCountersOnTaskBegin[Slot(taskIndex)] - origin, end = tm.performanceCountersOnTaskEnd[Slot(taskIndex)] - origin });
        for (int i = 0; i < tm.enabledWorkerThreadCount; i++, entryIndex++) {
            var workerThread = tm.workerThreads[i];
            // Each worker gives one entry, named as the frame's last task.
            funcs.Add(entryIndex, new DPEntryFunc { entryIndex = entryIndex, entryType = DPEntryType.FUNC, threadOrdinal = workerThread.threadOrdinal, name = tm.GetTaskEnumName(taskCount - 1),
                start = tm.performanceCountersOnWorkersTaskBegin[workerThread.threadIndex - 1] - origin, end = tm.performanceCountersOnWorkersTaskEnd[workerThread.threadIndex - 1] - origin });
        }
        // The talent takes the index after all funcs, so indices are unique across both maps.
        talents.Add(entryIndex, new DPEntryTalent { entryIndex = entryIndex, entryType = DPEntryType.TALENT, threadOrdinal = 0, name = $"Frame {tm.frameCounter}", begin = start - origin, end = end - origin });

        posBuffer[cur_model_frame_index] = tm.frameCounter;
        prev_end_frame_event_time = m_lastFrameEnd - origin;
        current_start_frame_event_time = frame_event_time[cur_model_frame_index] = start - origin;
        current_end_frame_event_time = frame_event_time[cur_model_frame_index + 1] = end - origin;
        m_hasFrame = true;
        m_lastFrameCounter = tm.frameCounter;
        m_lastFrameEnd = end;
    }

    // /proc/stat per processor: user nice system idle iowait irq softirq steal, in 10 ms ticks
    static long[][] ReadCpuTicks() {
        // The digit after cpu skips the aggregate line and keeps cpu0, cpu1 and so on.
        return File.ReadLines("/proc/stat").Where(line => line.StartsWith("cpu") && char.IsDigit(line[3]))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray()).ToArray();
    }

    static long Busy(long[] ticks) {
        return ticks[0] + ticks[1] + ticks[2] + ticks[5] + ticks[6] + ticks[7];
    }

    // us that runnable tasks waited for a processor (/proc/pressure/cpu), 0 where the OS does not tell
    static long ReadRunnableUs() {
        const string path = "/proc/pressure/cpu";
        if (!File.Exists(path)) return 0;
        var some = File.ReadLines(path).First();
        // total= is the line's last field, so the rest of the line is the number.
        return long.Parse(some.Substring(some.IndexOf("total=") + 6));
    }
}
