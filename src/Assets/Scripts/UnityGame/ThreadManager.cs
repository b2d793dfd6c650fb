using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;

public partial class ThreadManager
{
    public ThreadManager() { }

    bool m_initialized = false;
    long m_frameCounter = 0;
    CpuTopology m_cpu_topology = null;
    string m_cpu_topology_errors = null;

    public WorkerThread[] workerThreads;
    int m_maxWorkerThreadCount = 0;

    public int[] taskEnumValues;
    public string[] taskEnumNames;
    public Dictionary<int, int> taskIndexByEnumValues;

    public delegate void TaskFunc(int iTask, int threadOrdinal, int threadCount);
    public delegate void TaskStateFunc(int iTask);

    public TaskFunc OnTaskLogic;
    public TaskStateFunc OnTaskBegin;
    public TaskStateFunc OnTaskEnd;

    ThreadAffinityStrategy m_threadAffinityStrategy = 0;
    bool m_threadAffinityMaskByAbsoluteIndex = false;
    public ThreadAffinityMask mainThreadAffinityMask = ThreadAffinityMask._0;
    public ThreadAffinityMask mainThreadAffinityMaskApplied = ThreadAffinityMask.NONE;
    ThreadAffinityMask m_customMainThreadAffinityMask = ThreadAffinityMask.NONE;
    ThreadAffinityMask[] m_customWorkerThreadAffinityMasks = null;
    public int _currentRunningProcessorIndex = -1;
    public string last_affinity_error_log = "";

    HybridBarrier m_frameBarrier;
    HybridBarrier m_phaseBarrier;
    ushort m_phaseBarrierMask = 0;

    public CancellationTokenSource quitTokenSource;

    public bool samplePerformanceCounters = false;

    public long[] performanceCountersOnTaskBegin;
    public long[] performanceCountersOnTaskEnd;
    public long[] performanceCountersOnWorkersTaskBegin;
    public long[] performanceCountersOnWorkersTaskEnd;

    public int maxFrameErrorCount = 0;
    public int maxErroredFrameCount = 0;
    public int frameErrorCountAllThreads = 0;
    public int frameErrorCountMainThread = 0;
    public int erroredFrameCount = 0;
    public int totalErrorCount = 0;
    public int _affinity_correction_trial = 0;
    public static ThreadAffinityMask[] tmp_thread_masks = null;
    public static int[] tmp_right_match;
    public static bool[] tmp_visited;

    public bool initialized
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_initialized; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_initialized = value; }
    }
    public long frameCounter
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_frameCounter; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_frameCounter = value; }
    }
    public CpuTopology cpuTopology
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_cpu_topology; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_cpu_topology = value; }
    }
    public string cpuTopologyErrors
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_cpu_topology_errors; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_cpu_topology_errors = value; }
    }
    public int maxWorkerThreadCount => m_maxWorkerThreadCount;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public WorkerThread GetWorkerThread(int threadIndex) => Array.Find(workerThreads, workerThread => workerThread.threadIndex == threadIndex);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsWorkerThreadEnabled(int threadIndex) => GetWorkerThread(threadIndex).threadOrdinal > 0;
    public int enabledWorkerThreadCount { get; set; }
    public int workerThreadHolderCount => m_maxWorkerThreadCount;

    /* Task Index
     * 0 : Inactive
     * 1 : Execute LastTask (Main thread)
     * 2 : Execute LastTask (Worker Threads)
     * 3 ~ taskEnumValues.Length+2 : Execute Corresponding Tasks*/

    public int taskCount
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return taskEnumValues == null ? 0 : taskEnumValues.Length + 3; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public string GetTaskEnumName(int taskIndex) => (taskIndex >= 3 ? taskEnumNames[taskIndex - 3] : null);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetTaskEnumValue(int taskIndex) => (taskIndex >= 3 ? taskEnumValues[taskIndex - 3] : 0);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTaskEnumType(Type enumType)
    {
        var taskEnumValuesObj = Enum.GetValues(enumType);
        int enumTaskCount = taskEnumValuesObj.Length;
        taskEnumValues = new int[enumTaskCount];
        taskEnumNames = new string[enumTaskCount];
        taskIndexByEnumValues = new Dictionary<int, int>();
        for (int index = 0; index < enumTaskCount; index++)
        {
            int enumValue = (int)taskEnumValuesObj.GetValue(index);
            taskEnumValues[index] = enumValue;
            taskEnumNames[index] = Enum.GetName(enumType, enumValue);
            taskIndexByEnumValues.Add(enumValue, index + 3);
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetTaskIndexByEnumValue(int enumValue) => taskIndexByEnumValues[enumValue];

    public ThreadAffinityStrategy threadAffinityStrategy
    {
        get { return m_threadAffinityStrategy; }
        set { SetThreadAffinityStrategy(value); }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetThreadAffinityStrategy(ThreadAffinityStrategy strategy, bool force_apply = false)
    {
        if (m_threadAffinityStrategy == strategy) return;
        RevertThreadAffinity();
        m_threadAffinityStrategy = strategy;
        ApplyThreadAffinityStrategy();
    }
    public bool threadAffinityMaskByAbsoluteIndex { get { return m_threadAffinityMaskByAbsoluteIndex; } set { m_threadAffinityMaskByAbsoluteIndex = value; } }
    public ThreadAffinityMask customMainThreadAffinityMask
    {
        get { return m_customMainThreadAffinityMask; }
        set
        {
            if (threadAffinityStrategy == ThreadAffinityStrategy.UNITY_DEFAULT)
                m_customMainThreadAffinityMask = value;
            else if (m_customMainThreadAffinityMask != value)
            {
                RevertThreadAffinity();
                m_customMainThreadAffinityMask = value;
                ApplyThreadAffinityStrategy();
            }
        }
    }
    public ThreadAffinityMask[] customWorkerThreadAffinityMasks
    {
        get { return m_customWorkerThreadAffinityMasks; }
        set
        {
            if (threadAffinityStrategy == ThreadAffinityStrategy.UNITY_DEFAULT)
                m_customWorkerThreadAffinityMasks = value;
            else if(m_customWorkerThreadAffinityMasks != value)
            {
                RevertThreadAffinity();
                m_customWorkerThreadAffinityMasks = value;
                ApplyThreadAffinityStrategy();
            }
        }
    }
    public int currentRunningProcessorIndex
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _currentRunningProcessorIndex;
    }

    public HybridBarrier frameBarrier
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_frameBarrier; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_frameBarrier = value; }
    }
    public HybridBarrier phaseBarrier
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return m_phaseBarrier; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { m_phaseBarrier = value; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBarrierWaitingStrategy(BarrierWaitingStrategy strategy)
    {
        if (strategy.isFrameBusyWaiting)
        {
            frameBarrier.spin_count_to_turn_busy_wait = 10240;
            frameBarrier.spin_count_to_turn_event_wait = 0;
        }
        else if (strategy.isFrameEventWaiting)
        {
            frameBarrier.spin_count_to_turn_busy_wait = 0;
            frameBarrier.spin_count_to_turn_event_wait = 0;
        }
        else if (strategy.frameForceEventWait)
        {
            frameBarrier.spin_count_to_turn_busy_wait = 0;
            frameBarrier.spin_count_to_turn_event_wait = -1;
        }
        else
        {
            frameBarrier.spin_count_to_turn_busy_wait = strategy.isFrameHybridWaiting ? BarrierWaitingStrategy.HYBRID_FRAME_SPIN_COUNT : BarrierWaitingStrategy.BUSY_FRAME_SPIN_COUNT;
            frameBarrier.spin_count_to_turn_event_wait = strategy.frameSpinCountThreshold;
        }
        if (strategy.isPhaseBusyWaiting)
        {
            phaseBarrier.spin_count_to_turn_busy_wait = 2048;
            phaseBarrier.spin_count_to_turn_event_wait = 0;
        }
        else if (strategy.isPhaseEventWaiting)
        {
            phaseBarrier.spin_count_to_turn_busy_wait = 0;
            phaseBarrier.spin_count_to_turn_event_wait = 0;
        }
        else if (strategy.phaseForceEventWait)
        {
            phaseBarrier.spin_count_to_turn_busy_wait = 0;
            phaseBarrier.spin_count_to_turn_event_wait = -1;
        }
        else
        {
            phaseBarrier.spin_count_to_turn_busy_wait = strategy.isPhaseHybridWaiting ? BarrierWaitingStrategy.HYBRID_PHASE_SPIN_COUNT : BarrierWaitingStrategy.BUSY_PHASE_SPIN_COUNT;
            phaseBarrier.spin_count_to_turn_event_wait = strategy.phaseSpinCountThreshold;
        }
    }

    public ushort phaseBarrierMask { get { return m_phaseBarrierMask; } set { m_phaseBarrierMask = value; } }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(int maxWorkerThreadCount, Type taskEnumType)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");

        quitTokenSource = new CancellationTokenSource();
        m_maxWorkerThreadCount = maxWorkerThreadCount;
        enabledWorkerThreadCount = m_maxWorkerThreadCount;
        SetTaskEnumType(taskEnumType);

        // Calculate masks
        var phase_barrier_mask_raw = enabledWorkerThreadCount;
        if ((phase_barrier_mask_raw & (phase_barrier_mask_raw - 1)) == 0) m_phaseBarrierMask = (ushort)(phase_barrier_mask_raw - 1);
        else
        {
            phase_barrier_mask_raw = 1;
            while (phase_barrier_mask_raw < enabledWorkerThreadCount) phase_barrier_mask_raw <<= 1;
            m_phaseBarrierMask = (ushort)(phase_barrier_mask_raw - 1);
        }

        // Barrier
        frameBarrier = new HybridBarrier(0, 0, 1, m_maxWorkerThreadCount);
        phaseBarrier = new HybridBarrier(0, 0, 1, m_maxWorkerThreadCount);

        // Performance Counters
        performanceCountersOnWorkersTaskBegin = new long[maxWorkerThreadCount];
        performanceCountersOnWorkersTaskEnd = new long[maxWorkerThreadCount];

        // Initialize WorkerThread Objects
        workerThreads = new WorkerThread[maxWorkerThreadCount];
        for (int i = 1; i <= maxWorkerThreadCount; i++)
        {
            var workerThread = new WorkerThread();
            workerThreads[i - 1] = workerThread;
            workerThread.Init(this, i);
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free()
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        RevertThreadAffinity();

        for (int i = 0; i < m_maxWorkerThreadCount; i++)
            workerThreads[i].Free();

        quitTokenSource.Dispose();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void InitCpuTopology()
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");

        m_cpu_topology = CpuInfoClient.GetCpuTopology(out _, out _, out m_cpu_topology_errors);
    }
    public int firstCpuProcessorIndex
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            foreach (var core in m_cpu_topology.cores)
                foreach (var cpu in core.cpus)
                    return cpu.index;
            return 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool EnableThread(int threadIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (initialized)
        {
            UnityEngine.Debug.LogError("You cannot modify ThreadManager while it is initialized!");
            return false;
        }
        if (threadIndex < 1 || threadIndex > m_maxWorkerThreadCount) return false;
        var position = Array.IndexOf(this.workerThreads, GetWorkerThread(threadIndex));
        if (this.workerThreads[position].threadOrdinal != -1) return false;
        var workerThreads = this.workerThreads;
        this.workerThreads = ArrayUtils.Copy(workerThreads, this.enabledWorkerThreadCount, position - this.enabledWorkerThreadCount, 1);
        ++this.enabledWorkerThreadCount;
        var workerThread = this.workerThreads[this.enabledWorkerThreadCount - 1] = workerThreads[position];
        var ith = this.enabledWorkerThreadCount - 1;
        while (0 < ith-- && this.workerThreads[ith].threadIndex > threadIndex)
            this.workerThreads[ith + 1] = this.workerThreads[ith];
        this.workerThreads[ith + 1] = workerThread;

        RefreshThreadOrdinals();

        return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool DisableThread(int threadIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (initialized)
        {
            UnityEngine.Debug.LogError("You cannot modify ThreadManager while it is initialized!");
            return false;
        }
        if (threadIndex < 1 || threadIndex > m_maxWorkerThreadCount) return false;
        var position = Array.IndexOf(this.workerThreads, GetWorkerThread(threadIndex));
        if (this.workerThreads[position].threadOrdinal == -1) return false;
        var workerThreads = this.workerThreads;
        this.workerThreads = ArrayUtils.Copy(workerThreads, position + 1, workerThreads.Length - position - 1, -1);
        --this.enabledWorkerThreadCount;
        var workerThread = this.workerThreads[^1] = workerThreads[position];
        var ith = this.workerThreads.Length - 1;
        while (this.enabledWorkerThreadCount < ith-- && this.workerThreads[ith].threadIndex > threadIndex)
            this.workerThreads[ith + 1] = this.workerThreads[ith];
        this.workerThreads[ith + 1] = workerThread;

        RefreshThreadOrdinals();

        return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RefreshThreadOrdinals()
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");

        for (int i = 0; i < enabledWorkerThreadCount; i++)
            workerThreads[i].threadOrdinal = i + 1;

        for(int i = enabledWorkerThreadCount; i < workerThreadHolderCount; i++)
            workerThreads[i].threadOrdinal = -1;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ProcessFrame(long frameCounter)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        TaskManager.instance.active = true;

        OnTaskBegin(0);

        TaskManager.instance.SetTask(frameCounter % 2 == 0 ? 1 : 2);

        TaskManager.instance.TriggerTaskProcess();

        OnTaskEnd(0);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ApplyThreadAffinityStrategy(bool force_apply = false)
    {
        SetProcessPriority();
        ApplyAffinityMask(force_apply);
        for (int i = 0; i < enabledWorkerThreadCount; i++)
            workerThreads[i].ApplyAffinityMask(force_apply);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ApplyAffinityMask(bool force_apply = false)
    {
        if (threadAffinityStrategy == ThreadAffinityStrategy.UNITY_DEFAULT) return;
        if (mainThreadAffinityMask != ThreadAffinityMask.NONE && mainThreadAffinityMaskApplied == mainThreadAffinityMask) return;

        var thread = Thread.CurrentThread;
        if (mainThreadAffinityMask != ThreadAffinityMask.NONE)
        {
            var result_mask = mainThreadAffinityMask;
#if UNITY_STANDALONE
            if (!force_apply)
            {
                var unix_thread = (UnixThread)thread;
                unix_thread.SetAffinityMask((ulong)mainThreadAffinityMask);
                var got_mask = unix_thread.GetAffinityMask();
                if ((ulong)mainThreadAffinityMask != got_mask)
                    UnityEngine.Debug.LogError($"Failed to set affinity! (Thread: MainThread - {thread.ManagedThreadId}, Expected: {Convert.ToString((long)mainThreadAffinityMask, 2)}, Got: {Convert.ToString((long)got_mask, 2)})");
            } else
                result_mask = ThreadManagerHelper.UnixThread_SetAffinityMask(thread.ManagedThreadId, (ulong)mainThreadAffinityMask);
#else
            UnityEngine.Debug.LogError("I didn't implement that!");
#endif
            mainThreadAffinityMaskApplied = result_mask;
        } else
        {
            var strategy = threadAffinityStrategy;
            if (strategy != ThreadAffinityStrategy.CUSTOM_THREAD_SHARING && strategy != ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE)
            {
                mainThreadAffinityMaskApplied = ThreadManagerHelper.AutoThreadSchedule(thread.ManagedThreadId, strategy == ThreadAffinityStrategy.AUTO_THREAD_SHARING);
            }
            else
            {
                CalculateThreadMasksToCustomStrategy(this, out var _thread_masks);
                mainThreadAffinityMaskApplied = ThreadManagerHelper.UnixThread_SetAffinityMask(thread.ManagedThreadId, (ulong)_thread_masks[0]);
            }
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RevertThreadAffinity()
    {
        var thread = Thread.CurrentThread;
#if UNITY_STANDALONE
        using var unix_thread = new UnixThread((ulong)thread.ManagedThreadId);
        for (int i = 0; i < enabledWorkerThreadCount; i++)
        {
            unix_thread.pthread_handle = (ulong)workerThreads[i].thread.ManagedThreadId;
            unix_thread.ResetAffinityMask();
        }
        unix_thread.pthread_handle = (ulong)thread.ManagedThreadId;
        unix_thread.ResetAffinityMask();
        mainThreadAffinityMaskApplied = ThreadAffinityMask.NONE;
#else
        UnityEngine.Debug.LogError("I didn't implement that!");
#endif
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetProcessPriority()
    {
        try
        {
            Process currentProcess = Process.GetCurrentProcess();
            var settedPriority = currentProcess.PriorityClass;

            if (threadAffinityStrategy != ThreadAffinityStrategy.UNITY_DEFAULT)
                settedPriority = ProcessPriorityClass.High;

            currentProcess.PriorityClass = settedPriority;
            UnityEngine.Debug.Log("Application process priority set: " + currentProcess.PriorityClass.ToString());
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("Failed to set process priority: " + e.Message);
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void FetchMainThreadRunningProcessor()
    {
        _currentRunningProcessorIndex = ThreadManagerHelper.GetCurrentRunningProcessorIndex();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsCustomMainThreadAffinityStrategy()
    {
        var strategy = threadAffinityStrategy;
        return strategy == ThreadAffinityStrategy.CUSTOM_THREAD_SHARING || strategy == ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsCustomWorkerThreadAffinityStrategy()
    {
        var strategy = threadAffinityStrategy;
        return strategy == ThreadAffinityStrategy.CUSTOM_THREAD_SHARING || strategy == ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE;
    }

    public int suggestedWorkerThreadCount
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get 
        {
            return CalculateSuggestedWorkerThreadCount(cpuTopology, threadAffinityStrategy);
        }
    }
    public static int supportedMaxWorkerThreadCount
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            var cpuTopology = CpuInfoClient.GetCpuTopology(out _, out _, out _);
            return CalculateSuggestedWorkerThreadCount(cpuTopology, ThreadAffinityStrategy.AUTO_THREAD_SHARING) + 1;
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CheckBusyWaitRiskLevel(
        ref ThreadAffinityStrategy affinityStrategy,
        ref BarrierWaitingStrategy waitingStrategy,
        int optionThreadCount,
        ref ThreadAffinityMask customMainThreadMask,
        ThreadAffinityMask[] customWorkerThreadMasks,
        CpuTopology cpuTopology)
    {
        // If not busy wait, no need to check
        if (!waitingStrategy.isFrameBusyWaiting && !waitingStrategy.isPhaseBusyWaiting) return 0;

        // Should be match for better thread allocation
        // Performance cores are scheduled first
        if (affinityStrategy == ThreadAffinityStrategy.CUSTOM_MASK && (customMainThreadMask == ThreadAffinityMask._0 || // 0 performance core for main thread = something wrong 
            customWorkerThreadMasks == null || customWorkerThreadMasks.Length < optionThreadCount)) // no masks input, or out of range
        {
            affinityStrategy = ThreadAffinityStrategy.AUTO_THREAD_SHARING; 

            return CheckBusyWaitRiskLevel(
                ref affinityStrategy,
                ref waitingStrategy,
                optionThreadCount,
                ref customMainThreadMask,
                customWorkerThreadMasks,
                cpuTopology);
        }

        // Trying to use performance simd in efficiency cores(?)
        if (cpuTopology.bigCoreCount < optionThreadCount && (affinityStrategy == ThreadAffinityStrategy.CUSTOM_THREAD_SHARING || affinityStrategy == ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE)) 
        {
            affinityStrategy = ThreadAffinityStrategy.AUTO_THREAD_SHARING;
            UnityEngine.Debug.LogWarning("[ThreadManager] One or more core masks having simd(performance) core on efficiency core found");
            return CheckBusyWaitRiskLevel(
                ref affinityStrategy,
                ref waitingStrategy,
                optionThreadCount,
                ref customMainThreadMask,
                customWorkerThreadMasks,
                cpuTopology);
        }

        int risk = 0;

        // Negative affinityMask, don't allow match or is_shifting, but allow custom masks
        bool isAutoSchedulingAndShift =
            affinityStrategy == ThreadAffinityStrategy.AUTO_THREAD_EXCLUSIVE_SHIFTING ||
            affinityStrategy == ThreadAffinityStrategy.AUTO_THREAD_SHARING_SHIFTING;
        bool isCustomMasking =
            affinityStrategy == ThreadAffinityStrategy.CUSTOM_MASK ||
            affinityStrategy == ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE ||
            affinityStrategy == ThreadAffinityStrategy.CUSTOM_THREAD_SHARING;
        if (isAutoSchedulingAndShift || isCustomMasking)
            ++risk;

        if (isAutoSchedulingAndShift)
        {
            // The shift goes 0 -> 1 -> ... -> largest -> 0 order
            // However, since busy waiting tasks are executed from the worker
            // thread with largest processor index, this will lead the situation
            // where the throughput of the busy waiting task cannot be achieved.
            UnityEngine.Debug.LogWarning("[ThreadManager] Affinity strategy that might slow down the busy waiting task is selected");
        }

        return risk;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int CalculateSuggestedWorkerThreadCount(
        CpuTopology cpuTopology,
        ThreadAffinityStrategy strategy)
    {
        if(strategy == ThreadAffinityStrategy.AUTO_THREAD_EXCLUSIVE || strategy == ThreadAffinityStrategy.AUTO_THREAD_EXCLUSIVE_SHIFTING)
        {
            return Math.Min(cpuTopology.physicalCoreCount, 15) - 1;
        } else
        {
            return Math.Min(cpuTopology.processorCount, 15) - 1;
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int BipartiteGraphMaxMatch(
        int threadCount,
        int processorCount,
        ThreadAffinityMask[] threadAffinityMasks)
    {
        // NOTE: https://en.wikipedia.org/wiki/Maximum_cardinality_matching#Approximating_the_maximum_matching_problem

        if (tmp_right_match == null || tmp_right_match.Length != processorCount)
        {
            tmp_right_match = new int[processorCount];
            tmp_visited = new bool[processorCount];
        }
        else
        {
            System.Array.Fill(tmp_right_match, 0);
        }

        int maxMatch = 0;
        for (int left = 1; left <= threadCount; ++left)
        {
            System.Array.Fill(tmp_visited, false);
            if (_bgraph_match_dfs(left, processorCount, threadAffinityMasks))
                ++maxMatch;
        }

        return maxMatch;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool _bgraph_match_dfs(
        int leftIdx,
        int processorCount,
        ThreadAffinityMask[] threadAffinityMasks)
    {
        var leftIndex = leftIdx - 1;
        for (int right = 0; right < processorCount; ++right)
        {
            if ((threadAffinityMasks[leftIndex] & (ThreadAffinityMask)(1 << right)) == 0)
                continue;

            if (tmp_visited[right])
                continue;

            tmp_visited[right] = true;

            var rightOwner = tmp_right_match[right];
            if (rightOwner == 0 || _bgraph_match_dfs(rightOwner, processorCount, threadAffinityMasks))
            {
                tmp_right_match[right] = leftIdx;
                return true;
            }
        }
        return false;
    }

    // performance counters
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void BeginSamplePerformanceCounter(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (!samplePerformanceCounters) return;

        if (taskIndex == 1)
        {
            performanceCountersOnWorkersTaskBegin[0] = PerformanceCounter.CurrentCount;
        }
        else if (taskIndex == 2)
        {
            for (; ; ) { TaskManager.Relax(); if (TaskManager.instance.threadManager.workerThreads[0].runningProcessorIndex == this.currentRunningProcessorIndex || this.currentRunningProcessorIndex < 0) break; }
            workerThreads[0].BeginSamplePerformanceCounter(TaskManager.TASKINDEX_WORKERS_LAST);
        }
        taskIndex -= 1;
        if (taskIndex < 0) taskIndex += TaskManager.instance.taskCount;
        performanceCountersOnTaskBegin[taskIndex] = PerformanceCounter.CurrentCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EndSamplePerformanceCounter(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (!samplePerformanceCounters) return;

        if (taskIndex == 2)
        {
            performanceCountersOnWorkersTaskEnd[0] = PerformanceCounter.CurrentCount;
        }
        else if (taskIndex == 1)
        {
            for (; ; ) { TaskManager.Relax(); if (TaskManager.instance.threadManager.workerThreads[0].runningProcessorIndex == this.currentRunningProcessorIndex || this.currentRunningProcessorIndex < 0) break; }
            workerThreads[0].EndSamplePerformanceCounter(TaskManager.TASKINDEX_WORKERS_LAST);
        }
        taskIndex -= 1; if (taskIndex < 0) taskIndex += TaskManager.instance.taskCount;
        performanceCountersOnTaskEnd[taskIndex] = PerformanceCounter.CurrentCount;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void BeginSamplePerformanceCounter_SingleThreaded(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (!samplePerformanceCounters) return;

        if (taskIndex == 2)
        {
            performanceCountersOnWorkersTaskBegin[0] = PerformanceCounter.CurrentCount;
        }
        else if (taskIndex == 1)
        {
            for (; ; ) { TaskManager.Relax(); if (TaskManager.instance.threadManager.workerThreads[0].runningProcessorIndex == this.currentRunningProcessorIndex || this.currentRunningProcessorIndex < 0) break; }
            workerThreads[0].BeginSamplePerformanceCounter(TaskManager.TASKINDEX_WORKERS_LAST);
        }
        taskIndex -= 1; if (taskIndex < 0) taskIndex += TaskManager.instance.taskCount;
        performanceCountersOnTaskBegin[taskIndex] = PerformanceCounter.CurrentCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EndSamplePerformanceCounter_SingleThreaded(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (!samplePerformanceCounters) return;

        if (taskIndex == 2)
        {
            performanceCountersOnWorkersTaskEnd[0] = PerformanceCounter.CurrentCount;
        }
        else if (taskIndex == 1)
        {
            for (; ; ) { TaskManager.Relax(); if (TaskManager.instance.threadManager.workerThreads[0].runningProcessorIndex == this.currentRunningProcessorIndex || this.currentRunningProcessorIndex < 0) break; }
            workerThreads[0].EndSamplePerformanceCounter(TaskManager.TASKINDEX_WORKERS_LAST);
        }
        taskIndex -= 1; if (taskIndex < 0) taskIndex += TaskManager.instance.taskCount;
        performanceCountersOnTaskEnd[taskIndex] = PerformanceCounter.CurrentCount;
    }
}
