using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public enum TestTask { Physics, Logic, Render }

// Runs the thread system as the game joins it: TaskManager init, start, frames, quit.
public sealed class Frames : IDisposable
{
    public readonly ThreadManager tm;
    public readonly ConcurrentQueue<(long frame, int taskIndex, int ordinal, long stamp)> ran = new();
    long m_stamp;
    public Action<int, int> onTask = (taskIndex, ordinal) => { };

    public Frames(int workers, params int[] disabled)
    {
        TaskManager.instance.Init(workers, typeof(TestTask));
        tm = TaskManager.instance.threadManager;
        // Threads are disabled after Init and before Start, the only time DisableThread and
        // EnableThread are accepted.
        foreach (var threadIndex in disabled) Assert.True(tm.DisableThread(threadIndex));
        tm.OnTaskLogic = (taskIndex, ordinal, count) =>
        {
            // The Interlocked counter orders records across all threads, which lets the tests
            // check that one phase ends before the next begins.
            ran.Enqueue((tm.frameCounter, taskIndex, ordinal, Interlocked.Increment(ref m_stamp)));
            onTask(taskIndex, ordinal);
        };
        tm.OnTaskBegin = tm.OnTaskEnd = _ => { };
        TaskManager.instance.Start();
    }

    public void Run(int frames)
    {
        for (int i = 0; i < frames; i++) tm.ProcessFrame(tm.frameCounter + 1);
    }

    // The mask in force on a thread, as the OS reports it in /proc (not through the code under test).
    public static ulong OsMask(Thread thread)
    {
        // /proc is keyed by the native thread id, not the managed one.
        var tid = ThreadManagerHelper.GetNativeThreadId(thread.ManagedThreadId);
        foreach (var line in System.IO.File.ReadLines($"/proc/self/task/{tid}/status"))
            if (line.StartsWith("Cpus_allowed:")) return Convert.ToUInt64(line.Substring(13).Trim().Replace(",", ""), 16);
        throw new InvalidOperationException("no Cpus_allowed");
    }

    public void Dispose()
    {
        TaskManager.instance.Quit();
    }
}
