using System;
using System.Threading;
using System.Runtime.CompilerServices;

public class TaskManager
{
    public static TaskManager instance = new TaskManager();

    /* Task Index: see ThreadManager */
    public const int TASKINDEX_WORKERS_LAST = 2;
    // The bound of a worker's phase loop: every task index of the frame runs.
    public static int TASKINDEX_ACTIVE_LAST
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return instance.taskCount; }
    }

    public ThreadManager threadManager;
    public bool active = false;
    public int task = 0;

    public int taskCount
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return threadManager.taskCount; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Relax()
    {
        Thread.SpinWait(1);
    }

    // Creates the ThreadManager; workers may be enabled or disabled until Start.
    public void Init(int maxWorkerThreadCount, Type taskEnumType)
    {
        threadManager = new ThreadManager();
        threadManager.Init(maxWorkerThreadCount, taskEnumType);
        // Sized after Init, as taskCount reads the ThreadManager.
        threadManager.performanceCountersOnTaskBegin = new long[taskCount];
        threadManager.performanceCountersOnTaskEnd = new long[taskCount];
    }
    // Starts the enabled workers and waits until each waits for the first frame.
    public void Start()
    {
        var tm = threadManager;
        tm.RefreshThreadOrdinals();
        tm.initialized = true;
        for (int i = 0; i < tm.enabledWorkerThreadCount; i++)
        {
            tm.workerThreads[i].EnableParticipant();
            tm.workerThreads[i].Start();
        }
        tm.frameBarrier.WaitParticipants(tm.quitTokenSource);
    }
    public void Quit()
    {
        var tm = threadManager;
        // Cancelled first, so a thread waiting at a barrier returns instead of blocking.
        tm.quitTokenSource.Cancel();
        // Every held worker is ended, not only the enabled ones.
        for (int i = 0; i < tm.workerThreadHolderCount; i++)
            tm.workerThreads[i].End();
        tm.initialized = false;
        active = false;
        tm.Free();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTask(int task)
    {
        this.task = task;
    }
    // Runs one frame: every enabled thread runs every task index of the frame once, phase after phase.
    public void TriggerTaskProcess()
    {
        var tm = threadManager;
        var quit = tm.quitTokenSource;
        var taskCount = this.taskCount;
        // Workers must be back from the previous frame before the frame number moves.
        tm.frameBarrier.WaitParticipants(quit);
        var frameNumber = ++tm.frameCounter;
        tm.frameBarrier.Signal(frameNumber);
        for (int taskIndex = 0; taskIndex < taskCount; taskIndex++)
        {
            tm.phaseBarrier.WaitParticipants(quit);
            // frameNumber * taskCount + taskIndex only grows: frame 3, task 4 of 10 gives 34, so a
            // waiter asking for at least a value skips older phases.
            tm.phaseBarrier.Signal(frameNumber * taskCount + taskIndex);
            tm.BeginSamplePerformanceCounter(taskIndex);
            tm.OnTaskLogic(taskIndex, 0, tm.enabledWorkerThreadCount);
            tm.EndSamplePerformanceCounter(taskIndex);
        }
        // Returns when every enabled participant has come back to wait after the last phase.
        tm.frameBarrier.WaitParticipants(quit);
    }
}
