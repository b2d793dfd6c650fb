// The engine's part (the frame loop) and the game's part (a task enum and its logic) around the thread system.
// Usage: dotnet run --project example -- [ThreadAffinityStrategy] [--disable THREAD_INDEX]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

enum GameTask { Physics, Logic, Render }

static class Program
{
    static void Main(string[] args)
    {
        var strategy = args.Length > 0 && !args[0].StartsWith("--") ? Enum.Parse<ThreadAffinityStrategy>(args[0]) : ThreadAffinityStrategy.UNITY_DEFAULT;
        var disable = Array.IndexOf(args, "--disable");

        var taskManager = TaskManager.instance;
        taskManager.Init(Math.Min(3, ThreadManager.supportedMaxWorkerThreadCount), typeof(GameTask));
        var tm = taskManager.threadManager;
        tm.InitCpuTopology();
        Console.WriteLine($"Topology: {tm.cpuTopology.processorCount} processors, {tm.cpuTopology.physicalCoreCount} cores, {tm.cpuTopology.bigCoreCount} big; cores: " +
            string.Join(" ", tm.cpuTopology.cores.Select(core => "[" + string.Join(",", core.cpus.Select(cpu => cpu.index)) + "]")) + (tm.cpuTopologyErrors == null ? "" : " errors: " + tm.cpuTopologyErrors));
        if (disable >= 0) Console.WriteLine($"Disable worker {args[disable + 1]}: {tm.DisableThread(int.Parse(args[disable + 1]))}");

        // The game's task logic: note which thread ordinal ran which task.
        var ran = new List<int>[tm.taskEnumValues.Length];
        tm.OnTaskLogic = (taskIndex, threadOrdinal, threadCount) =>
        {
            if (taskIndex < 3) return;
            lock (ran) ran[taskIndex - 3].Add(threadOrdinal);
        };
        tm.OnTaskBegin = _ => { for (int i = 0; i < ran.Length; i++) ran[i] = new List<int>(); };
        tm.OnTaskEnd = _ => { };

        taskManager.Start();
        if (strategy >= ThreadAffinityStrategy.CUSTOM_MASK)
        {
            // Custom masks: every processor for each thread; the strategy decides how they are shared.
            var all = (ThreadAffinityMask)((1UL << tm.cpuTopology.processorCount) - 1);
            tm.mainThreadAffinityMask = ThreadAffinityMask.NONE;
            tm.customMainThreadAffinityMask = all;
            tm.customWorkerThreadAffinityMasks = Enumerable.Repeat(all, tm.maxWorkerThreadCount).ToArray();
        }
        tm.threadAffinityStrategy = strategy;
        Console.WriteLine($"Strategy {tm.threadAffinityStrategy}; mask in force: main 0b{Convert.ToString((long)((UnixThread)Thread.CurrentThread).GetAffinityMask(), 2)}" +
            string.Concat(tm.workerThreads.Where(w => w.thread != null).Select(w => $", worker {w.threadIndex} 0b{Convert.ToString((long)((UnixThread)w.thread).GetAffinityMask(), 2)}")));

        for (long frame = 1; frame <= 5; frame++)
        {
            tm.ProcessFrame(frame);
            Console.WriteLine($"Frame {frame}: " + string.Join("  ", ran.Select((ordinals, i) => $"{tm.taskEnumNames[i]} ran on [{string.Join(",", ordinals.OrderBy(o => o))}]")) +
                $"  frame errors: workers [{string.Join(",", tm.workerThreads.OrderBy(w => w.threadIndex).Select(w => w.frameErrorCount))}]");
        }
        taskManager.Quit();
    }
}
