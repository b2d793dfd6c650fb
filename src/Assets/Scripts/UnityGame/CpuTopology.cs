/*
 * Builds the processor layout from sysfs. Every online processor goes into a core keyed by its
 * package and core id, and each core takes the highest capacity among its processors. The counts
 * of processors, cores and top-capacity cores follow from that grouping. Read failures go into an
 * error text rather than throwing, and /proc/cpuinfo supplies the model name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class CpuTopology
{
    public class Cpu
    {
        public int index;
    }
    public class Core
    {
        public int capacity;
        public List<Cpu> cpus = new List<Cpu>();
    }

    public List<Core> cores = new List<Core>();
    public int processorCount;
    public int physicalCoreCount;
    public int bigCoreCount;
}

// Reads this machine's processors, cores and core capacities from the OS (Linux sysfs and procfs).
public static class CpuInfoClient
{
    const string kCpuDir = "/sys/devices/system/cpu/";

    public static CpuTopology GetCpuTopology(out string modelName, out int packageCount, out string errors)
    {
        var topology = new CpuTopology();
        var errorText = new StringBuilder();
        // Sorted by (package, core id), so cores come out in that order; processors that share a
        // core id in one package, such as hyperthread siblings, join one Core.
        var coresById = new SortedDictionary<(int, int), CpuTopology.Core>();
        var packages = new HashSet<int>();
        foreach (var index in ReadCpuList(kCpuDir + "online", errorText))
        {
            var package = ReadInt($"{kCpuDir}cpu{index}/topology/physical_package_id", 0, errorText);
            // Without topology files, a processor falls into package 0 with its own index as core
            // id, so each becomes a core of its own.
            var coreId = ReadInt($"{kCpuDir}cpu{index}/topology/core_id", index, errorText);
            packages.Add(package);
            if (!coresById.TryGetValue((package, coreId), out var core))
                coresById.Add((package, coreId), core = new CpuTopology.Core());
            // cpu_capacity is there only where the OS knows big and little cores
            core.capacity = Math.Max(core.capacity, ReadInt($"{kCpuDir}cpu{index}/cpu_capacity", 0, null));
            core.cpus.Add(new CpuTopology.Cpu { index = index });
        }
        topology.cores.AddRange(coresById.Values);
        topology.processorCount = topology.cores.Sum(core => core.cpus.Count);
        topology.physicalCoreCount = topology.cores.Count;
        // With no capacity files every capacity is 0, so every core counts as big; capacities
        // 1024, 1024 and 512 give 2. DefaultIfEmpty keeps Max from throwing when no processor is
        // listed.
        var bigCapacity = topology.cores.Select(core => core.capacity).DefaultIfEmpty(0).Max();
        topology.bigCoreCount = topology.cores.Count(core => core.capacity == bigCapacity);

        modelName = "";
        if (File.Exists("/proc/cpuinfo"))
            modelName = File.ReadLines("/proc/cpuinfo").Where(line => line.StartsWith("model name")).Select(line => line.Substring(line.IndexOf(':') + 1).Trim()).FirstOrDefault() ?? "";
        packageCount = packages.Count;
        errors = errorText.Length == 0 ? null : errorText.ToString();
        return topology;
    }

    // "0-3,6" -> 0 1 2 3 6
    static IEnumerable<int> ReadCpuList(string path, StringBuilder errors)
    {
        var list = new List<int>();
        if (!File.Exists(path))
        {
            errors.AppendLine("Missing " + path);
            return list;
        }
        foreach (var range in File.ReadAllText(path).Trim().Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = range.Split('-');
            // Without a dash both bounds are the same number, so "6" yields 6 alone; a malformed
            // number makes int.Parse throw.
            int first = int.Parse(bounds[0]), last = int.Parse(bounds[^1]);
            for (int i = first; i <= last; i++) list.Add(i);
        }
        return list;
    }

    static int ReadInt(string path, int fallback, StringBuilder errors)
    {
        if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var value)) return value;
        errors?.AppendLine("Cannot read " + path);
        return fallback;
    }
}
