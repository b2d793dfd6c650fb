using System;

// One bit a processor: bit i is the processor of index i.
[Flags]
public enum ThreadAffinityMask : ulong
{
    NONE = 0,
    _0 = 1UL << 0,
}
