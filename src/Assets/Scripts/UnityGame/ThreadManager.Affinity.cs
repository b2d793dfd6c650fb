/*
 * Fills one mask per running thread into the static tmp_thread_masks, which is reused while the
 * thread count is unchanged, so each call overwrites the array it last returned.
 */
using System;
using System.Runtime.CompilerServices;

public partial class ThreadManager
{
    // Masks of the main thread ([0]) and of each enabled worker ([threadOrdinal]) from the custom masks;
    // CUSTOM_THREAD_EXCLUSIVE gives each matched thread a processor of its own.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculateThreadMasksToCustomStrategy(ThreadManager manager, out ThreadAffinityMask[] threadMasks)
    {
        int threadCount = manager.enabledWorkerThreadCount + 1;
        if (tmp_thread_masks == null || tmp_thread_masks.Length != threadCount)
            tmp_thread_masks = new ThreadAffinityMask[threadCount];
        threadMasks = tmp_thread_masks;
        threadMasks[0] = manager.customMainThreadAffinityMask;
        for (int i = 0; i < manager.enabledWorkerThreadCount; i++)
        {
            var workerThread = manager.workerThreads[i];
            // Custom worker masks are indexed from thread index 1, so worker 3 reads element 2.
            threadMasks[workerThread.threadOrdinal] = manager.customWorkerThreadAffinityMasks[workerThread.threadIndex - 1];
        }
        if (manager.threadAffinityStrategy != ThreadAffinityStrategy.CUSTOM_THREAD_EXCLUSIVE) return;

        int processorCount = Environment.ProcessorCount;
        BipartiteGraphMaxMatch(threadCount, processorCount, threadMasks);
        for (int right = 0; right < processorCount; right++)
            if (tmp_right_match[right] != 0)
                threadMasks[tmp_right_match[right] - 1] = (ThreadAffinityMask)(1UL << right);
    }
}
