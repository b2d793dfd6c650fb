/*
 * Tests a frame-driven task and thread manager: every task runs on every thread in phase order,
 * workers can be switched off and on before start-up, barrier waits spin or block, a barrier
 * releases participants with the signalled value, work is split into index segments, and task
 * timings are recorded. Most tests drive the system through a disposable `Frames` fixture, while
 * the worker-toggling test first works on the shared `TaskManager.instance`.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

public class ThreadSystemTests
{
    [Fact]
    public void FramesRunEveryTaskOnEveryThreadPhaseByPhase()
    {
        WorkerThread[] workers;
        using (var frames = new Frames(3))
        {
            frames.Run(3);
            var tm = frames.tm;
            workers = tm.workerThreads;
            Assert.Equal(3, tm.frameCounter);
            foreach (var frame in frames.ran.GroupBy(r => r.frame))
            {
                // In every frame, each task ran exactly once under each of the ordinals 0 to 3.
                for (int taskIndex = 0; taskIndex < tm.taskCount; taskIndex++)
                    Assert.Equal(new[] { 0, 1, 2, 3 }, frame.Where(r => r.taskIndex == taskIndex).Select(r => r.ordinal).OrderBy(o => o));
                // Phase order: the latest stamp of task k-1 comes before the earliest stamp of
                // task k in the same frame, so no two tasks overlap.
                for (int taskIndex = 1; taskIndex < tm.taskCount; taskIndex++)
                    Assert.True(frame.Where(r => r.taskIndex == taskIndex - 1).Max(r => r.stamp) < frame.Where(r => r.taskIndex == taskIndex).Min(r => r.stamp));
            }
            Assert.Equal(3, frames.ran.Select(r => r.frame).Distinct().Count());
            Assert.All(workers, w => Assert.Equal(0, w.frameErrorCount));

            // The old thread is kept so the test can check that restarting worker 0 ended it. The
            // fourth frame's last task then still runs under all four ordinals, which shows the
            // new thread joined in.
            var old = workers[0].thread;
            workers[0].Start(); // a restart ends the old thread first
            Assert.False(old.IsAlive);
            frames.Run(1);
            Assert.Equal(new[] { 0, 1, 2, 3 }, frames.ran.Where(r => r.frame == 4 && r.taskIndex == 3).Select(r => r.ordinal).OrderBy(o => o));
        }
        // Disposing the fixture must leave no worker thread alive.
        Assert.All(workers, w => Assert.False(w.thread.IsAlive));
    }

    [Fact]
    public void DisablingAndEnablingWorkersBeforeStartKeepsOrdinalsInThreadOrder()
    {
        // Four workers are set up on the shared instance, with thread indexes 1 to 4, and no
        // threads running yet.
        TaskManager.instance.Init(4, typeof(TestTask));
        var tm = TaskManager.instance.threadManager;
        // Disabling returns true only on a real change: once for worker 2, false the second time,
        // and false for index 5, which is past the last worker.
        Assert.True(tm.DisableThread(2));
        Assert.False(tm.DisableThread(2));
        Assert.False(tm.DisableThread(5));
        Assert.Equal(3, tm.enabledWorkerThreadCount);
        // A disabled worker gets ordinal -1 and the enabled ones are renumbered in thread order,
        // so workers 1, 3 and 4 get 1, 2 and 3.
        Assert.Equal(new[] { 1, -1, 2, 3 }, Enumerable.Range(1, 4).Select(i => tm.GetWorkerThread(i).threadOrdinal));
        Assert.False(tm.IsWorkerThreadEnabled(2));
        Assert.True(tm.IsWorkerThreadEnabled(4));
        Assert.True(tm.DisableThread(3));
        // With worker 3 also off, worker 4 moves down to ordinal 2.
        Assert.Equal(new[] { 1, -1, -1, 2 }, Enumerable.Range(1, 4).Select(i => tm.GetWorkerThread(i).threadOrdinal));
        Assert.True(tm.EnableThread(3));
        Assert.True(tm.EnableThread(2));
        Assert.False(tm.EnableThread(2));
        // Re-enabling in any order restores both ordinals and indexes to 1 through 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, tm.workerThreads.Select(w => w.threadOrdinal));
        Assert.Equal(new[] { 1, 2, 3, 4 }, tm.workerThreads.Select(w => w.threadIndex));

        using var frames = new Frames(4, 2);
        // Once `Frames` has initialized, EnableThread refuses and returns false.
        Assert.False(frames.tm.EnableThread(2)); // not while initialized
        frames.Run(1);
        // Worker 2 has no thread, yet the ordinals seen by the last task stay consecutive, from 0
        // to 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, frames.ran.Where(r => r.taskIndex == 3).Select(r => r.ordinal).OrderBy(o => o));
        Assert.Null(frames.tm.GetWorkerThread(2).thread);
    }

    [Fact]
    public void BarrierWaitingStrategiesChooseSpinningOrBlocking()
    {
        using var frames = new Frames(1);
        var worker = frames.tm.workerThreads[0].thread;
        // WaitSleepJoin means the worker is parked in a wait rather than spinning.
        bool Blocked() => (worker.ThreadState & ThreadState.WaitSleepJoin) != 0;

        var busy = BarrierWaitingStrategy.EventWaiting; // turned to busy waiting by its setters
        busy.SetFrameBusyWaiting();
        busy.SetPhaseBusyWaiting();
        frames.tm.SetBarrierWaitingStrategy(busy);
        frames.Run(1);
        // After 200 ms of idling, the busy-waiting worker still has not blocked.
        Thread.Sleep(200);
        Assert.False(Blocked());

        frames.tm.SetBarrierWaitingStrategy(BarrierWaitingStrategy.EventWaiting);
        frames.Run(1);
        Assert.True(SpinWait.SpinUntil(Blocked, 1000));

        // Default is given up to 5 s to reach a blocked state, against 1 s for EventWaiting.
        frames.tm.SetBarrierWaitingStrategy(BarrierWaitingStrategy.Default);
        frames.Run(1);
        Assert.True(SpinWait.SpinUntil(Blocked, 5000));
        Assert.Equal(0, frames.tm.workerThreads[0].frameErrorCount);
    }

    [Fact]
    public void BarrierReleasesEachParticipantOncePerSignalWithItsValue()
    {
        var barrier = new HybridBarrier(0, 0, 1, 2);
        var quit = new CancellationTokenSource();
        barrier.EnableParticipant(2);
        barrier.EnableParticipant(3);
        long got2 = 0, got3 = 0;
        // Participant 2 waits twice, so after the first signal it is back at the barrier.
        var t2 = new Thread(() => { got2 = barrier.SpinWaitSignal(-1, 2, quit, out _); barrier.SpinWaitSignal(-1, 2, quit, out _); });
        var t3 = new Thread(() => got3 = barrier.SpinWaitSignal(-1, 3, quit, out _));
        t2.Start();
        Assert.False(SpinWait.SpinUntil(() => barrier.WaitParticipants(new CancellationTokenSource(50)), 100)); // participant 3 not there yet
        t3.Start();
        Assert.True(barrier.WaitParticipants(quit));
        // One signal releases both participants, and each gets the value 42.
        barrier.Signal(42);
        Assert.True(t3.Join(1000));
        Assert.Equal(42, got3);
        Assert.Equal(42, got2);
        Assert.False(t2.Join(200)); // waits for the next signal

        barrier.DisableParticipant(3);
        Assert.True(barrier.WaitParticipants(quit)); // 2 is back, 3 no longer counted
        quit.Cancel();
        Assert.True(t2.Join(1000)); // a cancelled token ends the wait
        // With the token already cancelled, the wait returns at once and reports no signal.
        barrier.SpinWaitSignal(-1, 2, quit, out var signaled);
        Assert.False(signaled);

        // a signal below the value waited for is consumed, and the participant waits on for the next
        barrier = new HybridBarrier(0, 0, 1, 1);
        barrier.EnableParticipant(2);
        quit = new CancellationTokenSource();
        t2 = new Thread(() => got2 = barrier.SpinWaitSignal(5, 2, quit, out _));
        t2.Start();
        // Participant 2 waits for a value of at least 5; the 3 is consumed without releasing it,
        // and the second WaitParticipants shows it is waiting again before 7 lets it go.
        Assert.True(barrier.WaitParticipants(quit));
        barrier.Signal(3);
        Assert.True(barrier.WaitParticipants(new CancellationTokenSource(1000)));
        barrier.Signal(7);
        Assert.True(t2.Join(1000));
        Assert.Equal(7, got2);
    }

    [Fact]
    public void WorkSegmentsSplitWork()
    {
        // Traced values: arguments (1, 3, 10, 5) give items 10 to 12 and (0, 3, 10, 5) give 13 to
        // 15, while 9 gives no segment and an empty range at 15.
        Assert.True(ParallelUtils.CalculateWorkSegment(1, 3, 10, 5, out var start, out var end));
        Assert.Equal((10, 12), (start, end));
        Assert.True(ParallelUtils.CalculateWorkSegment(0, 3, 10, 5, out start, out end));
        Assert.Equal((13, 15), (start, end));
        Assert.False(ParallelUtils.CalculateWorkSegment(9, 3, 10, 5, out start, out end)); // past the end
        Assert.Equal((15, 15), (start, end)); // the range ends at cursor + offset

        // The older function gives items 6 to 8 for (0, 10, 2, 1, 3), and clamps the next call's
        // segment to item 9.
        Assert.True(ParallelUtils.CalculateWorkSegmentOldFunction(0, 10, 2, 1, 3, out start, out end));
        Assert.Equal((6, 8), (start, end));
        Assert.True(ParallelUtils.CalculateWorkSegmentOldFunction(0, 10, 2, 2, 3, out start, out end));
        Assert.Equal((9, 9), (start, end)); // clamped to the last work item
        Assert.True(ParallelUtils.CalculateWorkSegmentOldFunction(5, 10, 2, 2, 3, out start, out end));
        Assert.Equal((14, 14), (start, end)); // the last item of work that starts at 5
    }

    [Fact]
    public void PerformanceCountersTimeEachTaskOfMainAndWorkers()
    {
        using var frames = new Frames(1);
        var tm = frames.tm;
        // Sampling must be on before the frames run, or no counters are recorded.
        tm.samplePerformanceCounters = true;
        var before = PerformanceCounter.CurrentCount;
        frames.Run(2);
        var after = PerformanceCounter.CurrentCount;
        // For every slot, begin is no later than end, and both lie between the counts read before
        // and after the two frames.
        for (int slot = 0; slot < tm.taskCount; slot++)
        {
            Assert.InRange(tm.performanceCountersOnTaskBegin[slot], before, tm.performanceCountersOnTaskEnd[slot]);
            Assert.InRange(tm.performanceCountersOnTaskEnd[slot], tm.performanceCountersOnTaskBegin[slot], after);
        }
        // slot k-1 holds task k, the last slot task 0: each task begins after the one before it ends
        int Slot(int task) => (task - 1 + tm.taskCount) % tm.taskCount;
        for (int task = 1; task < tm.taskCount; task++)
            Assert.True(tm.performanceCountersOnTaskBegin[Slot(task)] >= tm.performanceCountersOnTaskEnd[Slot(task - 1)]);
        // Worker slot 0 is checked the same way against the run's bounds.
        Assert.InRange(tm.performanceCountersOnWorkersTaskBegin[0], before, tm.performanceCountersOnWorkersTaskEnd[0]);
        Assert.InRange(tm.performanceCountersOnWorkersTaskEnd[0], before, after);
    }
}
