/*
 * Exercises the thread system's processor pinning on the running Linux machine. Each test builds a
 * Frames runner with one worker and switches affinity strategies, then reads the mask the kernel
 * reports in /proc for the main thread and the worker and compares it with the masks the
 * ThreadManager records as applied. Other tests check the CPU topology against /sys and
 * Environment.ProcessorCount, the busy-wait risk check's fallbacks on a made-up four-processor
 * topology, and the matching of threads to processors. The expected masks take processors 0 and 1
 * to be the only ones the process may use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class AffinityTests
{
    [Fact]
    public void AffinityStrategiesPinThreadsAsTheOsReports()
    {
        // Frames drives the static TaskManager.instance, so each test builds its own, and the
        // using declaration quits the workers when the test ends.
        using var frames = new Frames(1);
        var tm = frames.tm;
        var main = Thread.CurrentThread;
        var worker = tm.workerThreads[0];
        try
        {
            worker.affinityMask = (ThreadAffinityMask)0b10;
            // Assigning the strategy is expected to apply it at once: the masks are read straight
            // after, with no frame run in between.
            tm.threadAffinityStrategy = ThreadAffinityStrategy.AUTO_THREAD_SHARING;
            Assert.Equal(0b01UL, Frames.OsMask(main)); // mainThreadAffinityMask _0
            Assert.Equal(ThreadAffinityMask._0, tm.mainThreadAffinityMaskApplied);
            Assert.Equal(0b10UL, Frames.OsMask(worker.thread)); // the worker's own mask, on the worker
            Assert.Equal((ThreadAffinityMask)0b10, worker.affinityMaskApplied);
            // The auto strategy is also expected to raise the whole process to the High priority
            // class.
            Assert.Equal(ProcessPriorityClass.High, Process.GetCurrentProcess().PriorityClass);

            tm.FetchMainThreadRunningProcessor();
            // The main thread is pinned to processor 0 alone, so that is the only processor it can
            // report.
            Assert.Equal(0, tm.currentRunningProcessorIndex);
            // Ordinal 1 is taken as the worker's, so the fetch runs on the worker thread itself,
            // which mask 0b10 pins to processor 1.
            frames.onTask = (taskIndex, ordinal) => { if (ordinal == 1) worker.FetchRunningProcessor(); };
            frames.Run(1);
            Assert.Equal(1, worker.runningProcessorIndex);
            // Resets the hook so later frames no longer fetch the worker's processor.
            frames.onTask = (taskIndex, ordinal) => { };

            // Custom exclusive: every thread may use both processors, each gets one of its own
            tm.mainThreadAffinityMask = ThreadAffinityMask.NONE;
            worker.affinityMask = ThreadAffinityMask.NONE;
            tm.customMainThreadAffinityMask = (ThreadAffinityMask)0b11;
            tm.customWorkerThreadAffinityMasks = new[] { (ThreadAffinityMask)0b11 };
            tm.threadAffinityStrategy = ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE;
            // Both custom masks allow 0b11. Exclusive use must split the two processors, one each:
            // the union is 0b11 and the overlap is 0. Which thread gets processor 0 is left open.
            Assert.Equal(0b11UL, Frames.OsMask(main) | Frames.OsMask(worker.thread));
            Assert.Equal(0UL, Frames.OsMask(main) & Frames.OsMask(worker.thread));
            Assert.Equal((ulong)tm.mainThreadAffinityMaskApplied, Frames.OsMask(main));
            Assert.Equal((ulong)worker.affinityMaskApplied, Frames.OsMask(worker.thread));
            frames.Run(1);
            // A full frame must still run with both threads on separate processors.
            Assert.Equal(0, worker.frameErrorCount);

            tm.threadAffinityStrategy = ThreadAffinityStrategy.AUTO_THREAD_EXCLUSIVE; // the computed mask was not the worker's own
            Assert.Equal(0b11UL, Frames.OsMask(worker.thread));
            // affinityMask still reads NONE afterwards, so the strategy's own mask is not written
            // back into the field.
            Assert.Equal(ThreadAffinityMask.NONE, worker.affinityMask);

            tm.RevertThreadAffinity();
            Assert.Equal(0b11UL, Frames.OsMask(main));
            Assert.Equal(0b11UL, Frames.OsMask(worker.thread));

            tm.threadAffinityStrategy = ThreadAffinityStrategy.UNITY_DEFAULT; // pins nothing
            Assert.Equal(0b11UL, Frames.OsMask(main));
            Assert.Equal(0b11UL, Frames.OsMask(worker.thread));
        }
        finally
        {
            // Runs even when an assertion fails, so the test host's thread is not left pinned for
            // the tests after this one.
            tm.RevertThreadAffinity();
        }
    }

    [Fact]
    public void CpuTopologyIsReadFromThisMachine()
    {
        using var frames = new Frames(1);
        var tm = frames.tm;
        // Fills tm.cpuTopology from the machine, and the test expects no errors to be recorded
        // while doing so.
        tm.InitCpuTopology();
        var topology = tm.cpuTopology;
        Assert.Null(tm.cpuTopologyErrors);
        // Flattens the processors of every core into one list of indexes.
        var indexes = topology.cores.SelectMany(core => core.cpus).Select(cpu => cpu.index).ToArray();
        Assert.Equal(Environment.ProcessorCount, topology.processorCount);
        Assert.Equal(indexes.Length, topology.processorCount);
        // Together with the two counts above, this means each processor appears in exactly one
        // core, once.
        Assert.Equal(indexes.Length, indexes.Distinct().Count());
        Assert.Equal(topology.cores.Count, topology.physicalCoreCount);
        Assert.InRange(topology.bigCoreCount, 1, topology.physicalCoreCount);
        // The online file holds ranges such as "0-7" or "0,2-5". Splitting on '-' and ',' and
        // taking the first piece gives the first online processor, for example "0".
        Assert.Equal(File.ReadAllText("/sys/devices/system/cpu/online").Trim().Split('-', ',')[0], tm.firstCpuProcessorIndex.ToString());
        // One thread is left for main, and the count is capped at 15 processors: 8 processors give
        // 7 workers, and 32 give 14.
        Assert.Equal(Math.Min(topology.processorCount, 15) - 1, tm.suggestedWorkerThreadCount);
        Assert.Equal(tm.suggestedWorkerThreadCount + 1, ThreadManager.supportedMaxWorkerThreadCount);
    }

    [Fact]
    public void BusyWaitRiskFallsBackFromUnsafeStrategies()
    {
        // A made-up machine: four processors on four physical cores, two of them big.
        var topology = new CpuTopology { processorCount = 4, physicalCoreCount = 4, bigCoreCount = 2 };
        var busy = BarrierWaitingStrategy.BusyWaiting;
        var hybrid = BarrierWaitingStrategy.Default;
        var mainMask = ThreadAffinityMask._0;
        // The two workers ask for processor 1 and processor 2.
        var masks = new ThreadAffinityMask[] { (ThreadAffinityMask)0b10, (ThreadAffinityMask)0b100 };
        // The strategy is passed by ref, so the check may replace it; result hands back the
        // strategy as it stands after the call.
        int Risk(ThreadAffinityStrategy strategy, ref BarrierWaitingStrategy waiting, int threads, out ThreadAffinityStrategy result)
        {
            var risk = ThreadManager.CheckBusyWaitRiskLevel(ref strategy, ref waiting, threads, ref mainMask, masks, topology);
            result = strategy;
            return risk;
        }

        Assert.Equal(0, Risk(ThreadAffinityStrategy.AUTO_THREAD_SHARING_SHIFTING, ref hybrid, 2, out var strategy)); // not busy: no risk
        // Busy waiting under the same strategy and thread count raises the risk to 1.
        Assert.Equal(1, Risk(ThreadAffinityStrategy.AUTO_THREAD_SHARING_SHIFTING, ref busy, 2, out strategy));
        Assert.Equal(0, Risk(ThreadAffinityStrategy.CUSTOM_MASK, ref busy, 2, out strategy)); // main mask _0: falls back
        Assert.Equal(ThreadAffinityStrategy.AUTO_THREAD_SHARING, strategy);
        // Three threads do not fit on two big cores, so the exclusive strategy falls back as well.
        Assert.Equal(0, Risk(ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE, ref busy, 3, out strategy)); // more threads than big cores
        Assert.Equal(ThreadAffinityStrategy.AUTO_THREAD_SHARING, strategy);
        // Two threads fit on the two big cores, so the risk is reported and the strategy is kept.
        Assert.Equal(1, Risk(ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE, ref busy, 2, out strategy));
        Assert.Equal(ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE, strategy);
    }

    [Fact]
    public void BipartiteMatchGivesEachThreadAProcessorOfItsOwn()
    {
        // Turns raw bit patterns into masks, one per thread; the first argument of the match is
        // the thread count and the second the processor count.
        var m = new Func<ulong[], ThreadAffinityMask[]>(bits => bits.Select(b => (ThreadAffinityMask)b).ToArray());
        // Both threads can use only processor 0, so only one of them gets a processor.
        Assert.Equal(1, ThreadManager.BipartiteGraphMaxMatch(2, 2, m(new[] { 0b01UL, 0b01UL })));
        Assert.Equal(2, ThreadManager.BipartiteGraphMaxMatch(2, 2, m(new[] { 0b11UL, 0b01UL }))); // the first moves over
        // Read as thread index plus one, {2, 1} means processor 0 went to the second thread and
        // processor 1 to the first.
        Assert.Equal(new[] { 2, 1 }, ThreadManager.tmp_right_match);
        // Three threads compete for two processors, so at most two are matched.
        Assert.Equal(2, ThreadManager.BipartiteGraphMaxMatch(3, 2, m(new[] { 0b11UL, 0b11UL, 0b11UL })));
        // A chain: thread 0 takes processor 0, thread 1 takes processor 1, and thread 2 takes
        // processor 2, so all three are matched.
        Assert.Equal(3, ThreadManager.BipartiteGraphMaxMatch(3, 3, m(new[] { 0b001UL, 0b011UL, 0b110UL })));
    }
}
