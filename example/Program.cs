// The engine's part (the frame loop, mouse and wheel, the profiler window's objects) and the game's part
// (a task enum and its logic) around the thread system.
// Usage: dotnet run --project example -- [ThreadAffinityStrategy] [--disable THREAD_INDEX]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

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

        // The deep profiler window on the running frames: the engine's frame loop runs the game, then the window's late update.
        var window = DeepProfilerScene.Build();
        window.Awake();
        window.OnEnable();
        for (int i = 0; i < 30; i++)
        {
            tm.ProcessFrame(tm.frameCounter + 1);
            window.LateUpdate();
        }
        var model = window.profiler;
        var bars = window.barsSection.rectTrans.GetMouseInPos();
        // Zoom with the wheel, the mouse at the bars' left edge, until the current frame fills the view (the game paused meanwhile).
        double FrameEndInView() => ((double)model.current_end_frame_event_time / window.freq * 1e6 - window.barGraph.timeStart) / (window.barsSection.rectTrans.rect.width * window.barGraph.timeScale);
        Input.mousePosition = new Vector3(bars.x + 1, bars.y + 1, 0);
        for (Input.mouseScrollDelta = new Vector2(0, 1); FrameEndInView() < 0.5; ) window.LateUpdate();
        for (Input.mouseScrollDelta = new Vector2(0, -1); FrameEndInView() > 1; ) window.LateUpdate();
        Input.mouseScrollDelta = new Vector2(0, 0);
        Console.WriteLine($"Zoomed with the wheel to {window.barGraph.timeScale:F3} us per pixel; frame {model.posBuffer[model.cur_model_frame_index]} from {model.current_start_frame_event_time / 1000.0:F1} to {model.current_end_frame_event_time / 1000.0:F1} us");

        // Move the mouse over the first task's bar: the bars pick what is under it as they draw, the next update shows it.
        var func = model.funcMap[model.cur_model_frame_index][0];
        Input.mousePosition = new Vector3(bars.x + (float)(((func.start + func.end) / 2.0 / window.freq * 1e6 - window.barGraph.timeStart) / window.barGraph.timeScale), bars.y + 1, 0);
        window.LateUpdate();
        window.LateUpdate();
        Console.WriteLine($"Hover tip: {(window.barGraph.hoverTipRect.gameObject.activeSelf ? window.barGraph.hoverTipText.text : "(none)")}");
        Console.WriteLine("Legend: " + string.Join("; ", window.infos.legendEnties.Where(e => e.timeCostText.text != "").Select(e => $"{e.nameText.text} {e.timeCostText.text}")));
        Console.WriteLine("Summary: " + string.Join("; ", window.infos.summaryTexts.Select(t => t.text).Where(t => t != "")));
        Console.WriteLine($"Game status: {window.settings.gameStatusText.text}");
        foreach (var header in window.threadList.headers)
            Console.WriteLine($"Thread header: {header.threadText.text}, {header.cpuText.text}, {header.affinityMaskBtn.text}");

        Input.mousePosition = new Vector3(bars.x - 50, bars.y - 50, 0);
        window.LateUpdate();
        Console.WriteLine($"Mouse outside the bars: hover tip {(window.barGraph.hoverTipRect.gameObject.activeSelf ? "shown" : "hidden")}");
        window.OnDisable();
        window.OnDestroy();
        taskManager.Quit();
    }
}
