// Entries of the deep profiler's model; costs of the types below 12 show in ms, the others as ratios.
public enum DPEntryType {
    FUNC,
    TALENT,
    ANY_LEVEL,
    BUILDING,
    ENTRY_MARKER,
    ORDINAL_LEVEL,
    ALL_THREADS_EXECUTION,
    KERNELSPACE_OVERAHEAD,
    FPS_FRAME_COST,
    ORDINAL_LEVEL_1,
    MACHINE_SPECIAL_OVERHEAD,
    ORDINAL_LEVEL_2,
    ORDINAL_LEVEL_3,
    ORDINAL_LEVEL_4,
    MACHINE_SPECIAL_OVERHEAD_PERCENT,
    PROFILER_FRAME_PERCENT,
    ORDINAL_LEVEL_5,
    ORDINAL_LEVEL_6,
    ORDINAL_LEVEL_7,
    ORDINAL_LEVEL_8,
    ORDINAL_LEVEL_9,
    ORDINAL_LEVEL_10,
    ORDINAL_LEVEL_LAST,
}

public class DPEntry {
    public int entryIndex;
    public DPEntryType entryType;
    public bool highlight;
    public int threadOrdinal; // the row: 0 the main thread, then the enabled workers

    public override string ToString() {
        return entryType.ToString();
    }
}

// A timed task; times in ticks
public class DPEntryFunc : DPEntry {
    public string name;
    public long start;
    public long end;
    public long length => end - start;
}

// A span of a thread's frame; times in ticks
public class DPEntryTalent : DPEntry {
    public string name;
    public long begin;
    public long end;
}

public class DPEntryAnyLevel : DPEntry {
    public string name;
}
