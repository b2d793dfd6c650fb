using System.Threading;
using System.Runtime.CompilerServices;

// The barrier between the main thread, which signals, and the worker threads, its participants.
// The main thread waits until every enabled participant has come back to wait, then signals a value;
// each participant is released once by each signal. A waiter spins, then yields, then blocks on an event.
public class HybridBarrier
{
    public int spin_count_to_turn_busy_wait;
    public int spin_count_to_turn_event_wait;

    long m_generation = 0;
    long m_value = -1;
    long[] m_consumed;
    /// <summary>
    /// The generation each participant came back to wait at; -1 until its first wait, as
    /// generations start at 0.
    /// </summary>
    long[] m_arrived;
    bool[] m_enabled;
    int m_blocked = 0;
    readonly object m_lock = new object();

    public HybridBarrier(int spinCountToTurnBusyWait, int spinCountToTurnEventWait, int mainParticipantIndex, int workerParticipantCount)
    {
        spin_count_to_turn_busy_wait = spinCountToTurnBusyWait;
        spin_count_to_turn_event_wait = spinCountToTurnEventWait;
        // Indices run 0 to mainParticipantIndex + workerParticipantCount: main 0 with 4 workers
        // gives 5.
        int participantCount = mainParticipantIndex + workerParticipantCount + 1;
        m_consumed = new long[participantCount];
        m_arrived = new long[participantCount];
        m_enabled = new bool[participantCount];
        System.Array.Fill(m_arrived, -1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnableParticipant(int participantIndex)
    {
        m_enabled[participantIndex] = true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void DisableParticipant(int participantIndex)
    {
        m_enabled[participantIndex] = false;
        // Wakes a blocked main thread so it re-checks without this participant.
        SpinWaitSignal();
    }

    // Participant: waits for the next signal (value -1) or for one of at least value; returns the signalled value.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public long SpinWaitSignal(long value, int participantIndex, CancellationTokenSource cancellation, out bool signaled)
    {
        Volatile.Write(ref m_arrived[participantIndex], m_consumed[participantIndex]);
        // Full fence: the arrival must be visible before m_blocked is read, or the main thread
        // could block unseen.
        Interlocked.MemoryBarrier();
        if (Volatile.Read(ref m_blocked) > 0) SpinWaitSignal();

        signaled = Wait(participantIndex, value, cancellation);
        if (signaled) m_consumed[participantIndex] = Volatile.Read(ref m_generation);
        return Volatile.Read(ref m_value);
    }
    // Main thread: waits until every enabled participant has come back to wait.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool WaitParticipants(CancellationTokenSource cancellation)
    {
        return Wait(-1, -1, cancellation);
    }
    // Main thread: releases every participant with the value.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Signal(long value)
    {
        Volatile.Write(ref m_value, value);
        // The value is written before the generation moves, so a waiter that sees the new
        // generation sees its value.
        Interlocked.Increment(ref m_generation);
        if (Volatile.Read(ref m_blocked) > 0) SpinWaitSignal();
    }
    // Wakes every blocked waiter, so that it sees a quit.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SpinWaitSignal()
    {
        // Waiters test Ready under this lock before Monitor.Wait, so a pulse cannot fall between
        // test and wait.
        lock (m_lock) Monitor.PulseAll(m_lock);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool Ready(int participantIndex, long value)
    {
        var generation = Volatile.Read(ref m_generation);
        if (participantIndex >= 0)
        {
            // A signal below the asked value is skipped, and arrival is marked so the main thread
            // need not wait on it.
            if (generation > m_consumed[participantIndex] && value >= 0 && Volatile.Read(ref m_value) < value)
            {   // a smaller value: consumed, and back to wait for the next signal
                Volatile.Write(ref m_arrived[participantIndex], m_consumed[participantIndex] = generation);
                if (Volatile.Read(ref m_blocked) > 0) SpinWaitSignal();
            }
            return generation > m_consumed[participantIndex] && (value < 0 || Volatile.Read(ref m_value) >= value);
        }
        // Disabled participants are ignored.
        for (int i = 0; i < m_enabled.Length; i++)
            if (m_enabled[i] && Volatile.Read(ref m_arrived[i]) != generation) return false;
        return true;
    }

    bool Wait(int participantIndex, long value, CancellationTokenSource cancellation)
    {
        int spins = 0;
        while (!Ready(participantIndex, value))
        {
            if (cancellation.IsCancellationRequested) return false;
            var busy = spin_count_to_turn_busy_wait;
            var yielding = spin_count_to_turn_event_wait;
            // With busy 100 and yielding 50: spins 0-99 relax, 100-149 yield, then block. yielding
            // 0 with busy above 0 never blocks.
            if (spins < busy)
                TaskManager.Relax();
            else if ((yielding == 0 && busy > 0) || spins < busy + yielding)
                Thread.Yield();
            else
                Block(participantIndex, value, cancellation);
            if (spins < int.MaxValue) ++spins;
        }
        return true;
    }

    void Block(int participantIndex, long value, CancellationTokenSource cancellation)
    {
        using var registration = cancellation.Token.Register(SpinWaitSignal);
        lock (m_lock)
        {
            Interlocked.Increment(ref m_blocked);
            while (!Ready(participantIndex, value) && !cancellation.IsCancellationRequested)
                Monitor.Wait(m_lock);
            Interlocked.Decrement(ref m_blocked);
        }
    }
}
