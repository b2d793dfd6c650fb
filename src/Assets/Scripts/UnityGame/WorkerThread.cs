using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;

[StructLayout(LayoutKind.Explicit, Size = 256)]
public class WorkerThread
{
    [FieldOffset(  0)] public ThreadManager manager;
    [FieldOffset(  8)] public Thread thread;
    [FieldOffset( 16)] public object context;
    [FieldOffset( 24)] public volatile int running;
    [FieldOffset( 32)] public CancellationTokenSource quitTokenSource; // the manager's quit, or this worker's End

    [FieldOffset( 40)] public int threadIndex;
    [FieldOffset( 44)] public int threadOrdinal;
    [FieldOffset( 48)] public int participantIndex;     // barrier participant index
    [FieldOffset( 52)] public ThreadAffinityMask affinityMask;
    [FieldOffset( 72)] public ThreadAffinityMask affinityMaskApplied;
    [FieldOffset( 92)] public int runningProcessorIndex;

    [FieldOffset( 96)] public int frameErrorCount;
    [FieldOffset(112)] public int _affinity_correction_trial;

    public int currentRunningProcessorIndex
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => runningProcessorIndex;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(ThreadManager manager, int index)
    {
        if (this != TaskManager.instance.threadManager.workerThreads[index - 1]) UnityEngine.Debug.LogError("?Why are you here!!?");

        this.manager = manager;
        this.threadIndex = index;
        this.threadOrdinal = 0;
        participantIndex = this.threadIndex + 1;
        frameErrorCount = 0;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free()
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Start()
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (0 <= threadOrdinal) End();
        running = 1;
        quitTokenSource = CancellationTokenSource.CreateLinkedTokenSource(manager.quitTokenSource.Token);

        thread = new Thread(Run);
        thread.Start();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void End(int millisecondsTimeOut = 500)
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
        if (threadOrdinal < 0 || thread == null) return;
        running = 0;
        quitTokenSource.Cancel();

        manager.frameBarrier.SpinWaitSignal();
        manager.phaseBarrier.SpinWaitSignal();

        thread.Join(millisecondsTimeOut);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnableParticipant()
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");

        manager.frameBarrier.EnableParticipant(participantIndex);
        manager.phaseBarrier.EnableParticipant(participantIndex);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DisableParticipant()
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");

        manager.frameBarrier.DisableParticipant(participantIndex);
        manager.phaseBarrier.DisableParticipant(participantIndex);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Run()
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
        ThreadManagerHelper.RegisterCurrentThread();

        var quit = quitTokenSource;
        HybridBarrier fb = manager.frameBarrier;
        HybridBarrier pb = manager.phaseBarrier;
        var TASKINDEX_ACTIVE_LAST = TaskManager.TASKINDEX_ACTIVE_LAST;
        while (!quit.IsCancellationRequested)
        {
            fb.SpinWaitSignal(-1, participantIndex, quit, out _);
            if (quit.IsCancellationRequested) break;
            var frameNumber = manager.frameCounter;
            var taskCount = TaskManager.instance.taskCount;

            long barrierResult = -1;
            int curTaskIndex = 0;
            while (!quit.IsCancellationRequested && curTaskIndex != TASKINDEX_ACTIVE_LAST)
            {
                barrierResult = pb.SpinWaitSignal(-1, participantIndex, quit, out _);
                if (quit.IsCancellationRequested) break;
                if(barrierResult != frameNumber * taskCount + curTaskIndex)
                {
                    ++frameErrorCount;
                }
                else if(manager.samplePerformanceCounters) 
                {
                    BeginSamplePerformanceCounter(curTaskIndex);
                }

                if (manager.initialized)
                    manager.OnTaskLogic(curTaskIndex, threadOrdinal, manager.enabledWorkerThreadCount);

                if (manager.samplePerformanceCounters)
                {
                     EndSamplePerformanceCounter(curTaskIndex);
                }
                Thread.MemoryBarrier();

                ++curTaskIndex;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ApplyAffinityMask(bool force_apply = false)
    {
        if (manager.IsCustomWorkerThreadAffinityStrategy()) { ThreadManager.CalculateThreadMasksToCustomStrategy(manager, out var thread_masks); affinityMaskApplied = ThreadManagerHelper.UnixThread_SetAffinityMask(this.thread.ManagedThreadId, (ulong)thread_masks[threadOrdinal]); return; }
        if (manager.threadAffinityStrategy == ThreadAffinityStrategy.UNITY_DEFAULT || affinityMask == ThreadAffinityMask.NONE) return;
        var thread = this.thread;
        var result_mask = affinityMask;
#if UNITY_STANDALONE
        if (!force_apply)
        {
            var unix_thread = (UnixThread)thread;
            unix_thread.SetAffinityMask((ulong)affinityMask);
            var got_mask = unix_thread.GetAffinityMask();
            if ((ulong)affinityMask != got_mask) 
                UnityEngine.Debug.LogError($"Failed to set affinity! (Thread: WorkerThread#{threadIndex}-{thread.ManagedThreadId}, Expected: {Convert.ToString((long)affinityMask, 2)}, Got: {Convert.ToString((long)got_mask, 2)})");
        } else 
            result_mask = ThreadManagerHelper.UnixThread_SetAffinityMask(thread.ManagedThreadId, (ulong)affinityMask);
#else
        UnityEngine.Debug.LogError("I didn't implement that!");
        result_mask = ThreadManagerHelper.UnixThread_SetAffinityMask(thread.ManagedThreadId, (ulong)affinityMask);
#endif
        affinityMaskApplied = result_mask;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void FetchRunningProcessor()
    {
        runningProcessorIndex = ThreadManagerHelper.GetCurrentRunningProcessorIndex();
    }

    /* Performance Counter */

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void BeginSamplePerformanceCounter(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
        manager.performanceCountersOnWorkersTaskBegin[threadIndex - 1] = PerformanceCounter.CurrentCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EndSamplePerformanceCounter(int taskIndex)
    {
        if (this != TaskManager.instance.threadManager.GetWorkerThread(threadIndex)) UnityEngine.Debug.LogError("?Why are you here!!?");
        manager.performanceCountersOnWorkersTaskEnd[threadIndex - 1] = PerformanceCounter.CurrentCount;
    }
}
