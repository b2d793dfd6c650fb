using System.Runtime.CompilerServices;
using UnityEngine;

using TaskJob = System.Func<int, int, int, bool>;


public static class ParallelUtils
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool CalculateWorkSegment(int _threadOrdinal, int _threadCount, int _workCursor, int _workCursorOffset, out int _workStart, out int _workEnd)
    {
        // Ordinal 0 takes the segment ending at cursor+offset; ordinal k>0 starts at
        // cursor+(k-1)*(threadCount-1). E.g. count 4, cursor 10, offset 20: ordinal 1 gets 10..13,
        // ordinal 2 13..16, ordinal 0 27..30.
        _workStart = _threadOrdinal == 0 ? _workCursor + _workCursorOffset : _workCursor;
        _workStart += (_threadOrdinal - 1) * (_threadCount - 1);

        _workEnd = _workStart + _threadCount - 1;
        // Clamping both ends to cursor+offset shrinks a segment past the limit to start == end, so
        // it returns false.
        _workEnd = Mathf.Min(_workEnd, _workCursor + _workCursorOffset);

        _workStart = Mathf.Min(_workStart, _workCursor + _workCursorOffset);

        return _workStart != _workEnd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool CalculateWorkSegmentOldFunction(int _workStartIdx, int _totalWorkCount, int _threadCount, int _threadOrdinal, int _minimumWorkCount, out int _start, out int _end)
    {
        // Validate input parameters
        System.Diagnostics.Debug.Assert(_totalWorkCount > 0, "Total work count must be positive.");
        System.Diagnostics.Debug.Assert(_threadCount > 0, "Thread count must be positive.");
        System.Diagnostics.Debug.Assert(_minimumWorkCount > 0, "Minimum work count must be positive.");
        System.Diagnostics.Debug.Assert(_threadOrdinal > 0 && _threadOrdinal <= _threadCount, "Thread ordinal must be in valid range.");

        _start = 0;
        _end = _minimumWorkCount;

        // Calculate the number of work chunks needed
        int chunkCount = (_totalWorkCount + _minimumWorkCount - 1) / _minimumWorkCount;

        // Calculate the total chunks distribution with interleaved pattern
        int totalChunks = _threadCount * (chunkCount / _threadCount) +
                                 Mathf.Min(chunkCount % _threadCount, _threadCount);

        // Main thread claims additional chunks from workers
        int mainAdditionalChunks = totalChunks - _threadCount;

        // Worker thread index
        int workerIndex = _threadOrdinal - 1;

        // Calculate chunks for this thread
        int threadChunks;
        if (_threadOrdinal == 0)
        {
            // Main thread: the additional chunks, ahead of the workers' ones
            threadChunks = mainAdditionalChunks;
        }
        else
        {
            // Worker thread: base chunks only
            threadChunks = totalChunks / _threadCount;
        }

        // Calculate work range for this thread
        if (_threadOrdinal == 0)
        {
            // Main thread: first chunk(s)
            _start = _workStartIdx;
            _end = _workStartIdx + _minimumWorkCount * threadChunks - 1;
        }
        else
        {
            // Worker thread: interleaved pattern
            // Skip the additional chunks claimed by main thread
            int adjustedIndex = workerIndex + mainAdditionalChunks;
            // Each worker takes one chunk after the main thread's chunks, with an inclusive end.
            // E.g. total 10, minimum 3, 2 threads: 4 chunks, main claims 2, ordinal 1 gets
            // start+6..start+8, ordinal 2 start+9..start+9 after clamping.
            _start = _workStartIdx + (adjustedIndex * _minimumWorkCount);
            _end = _start + _minimumWorkCount - 1;
        }

        // Apply boundary checks
        _end = Mathf.Min(_end, _workStartIdx + _totalWorkCount - 1);

        // Return true if this thread has valid work to do
        return _start <= _end;
    }
}
