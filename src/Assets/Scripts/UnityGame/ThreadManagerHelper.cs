using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

public static class ThreadManagerHelper
{
    // The OS thread id of each managed thread that registered itself.
    static readonly ConcurrentDictionary<int, int> s_nativeThreadIds = new ConcurrentDictionary<int, int>();

    [DllImport("libc.so.6")] static extern int gettid();
    [DllImport("libc.so.6")] static extern int sched_getcpu();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void RegisterCurrentThread()
    {
        s_nativeThreadIds[Environment.CurrentManagedThreadId] = gettid();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetNativeThreadId(int managedThreadId)
    {
        if (managedThreadId == Environment.CurrentManagedThreadId) RegisterCurrentThread();
        return s_nativeThreadIds.TryGetValue(managedThreadId, out var tid) ? tid : -1;
    }

    // Returns the mask in force.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ThreadAffinityMask UnixThread_SetAffinityMask(int managedThreadId, ulong mask)
    {
        using var unix_thread = new UnixThread((ulong)managedThreadId);
        unix_thread.SetAffinityMask(mask);
        return (ThreadAffinityMask)unix_thread.GetAffinityMask();
    }
    // Sharing: the processors of the big cores; exclusive: the first of them alone. Returns the mask in force.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ThreadAffinityMask AutoThreadSchedule(int managedThreadId, bool sharing)
    {
        var topology = CpuInfoClient.GetCpuTopology(out _, out _, out _);
        var bigCapacity = topology.cores.Max(core => core.capacity);
        ulong mask = 0;
        foreach (var core in topology.cores.Where(core => core.capacity == bigCapacity))
            foreach (var cpu in core.cpus)
                mask |= 1UL << cpu.index;
        if (!sharing) mask &= (ulong)-(long)mask; // lowest processor only
        return UnixThread_SetAffinityMask(managedThreadId, mask);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetCurrentRunningProcessorIndex()
    {
        return sched_getcpu();
    }
}

// A managed thread's OS thread, by the managed thread id (pthread_handle); affinity through libc.
public class UnixThread : IDisposable
{
    public ulong pthread_handle;

    [DllImport("libc.so.6")] static extern int sched_setaffinity(int tid, IntPtr cpusetsize, ref ulong mask);
    [DllImport("libc.so.6")] static extern int sched_getaffinity(int tid, IntPtr cpusetsize, out ulong mask);

    public UnixThread(ulong handle)
    {
        pthread_handle = handle;
    }
    public static explicit operator UnixThread(System.Threading.Thread thread) => new UnixThread((ulong)thread.ManagedThreadId);

    int tid => ThreadManagerHelper.GetNativeThreadId((int)pthread_handle);

    public void SetAffinityMask(ulong mask)
    {
        sched_setaffinity(tid, sizeof(ulong), ref mask);
    }
    public ulong GetAffinityMask()
    {
        return sched_getaffinity(tid, sizeof(ulong), out var mask) == 0 ? mask : 0;
    }
    // Every processor the process may use.
    public void ResetAffinityMask()
    {
        SetAffinityMask(ulong.MaxValue);
    }
    // Holds no OS resource: a thread id is not a handle to close.
    public void Dispose() { }
}
