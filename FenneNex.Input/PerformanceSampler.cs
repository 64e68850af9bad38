/*
 * Measures processor, memory and graphics-card load for the system and for a set of process ids,
 * answering one JSON request line with one JSON line. Run parses the requested ids and hands them
 * to Sample, which adds this process's own id, reads system and per-process processor times, reads
 * memory totals and asks Gpus for per-adapter load. Processor and graphics figures are differences
 * from the previous request, so the first answer carries null for them. The constructor opens the
 * counter query and reads adapter names once; Dispose closes the query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenneNex.Input
{
    internal sealed class PerformanceSampler : IDisposable
    {
        /// <summary>
        /// Parses graphics-engine counter instance names into process id, adapter luid text,
        /// physical index and engine index; matching ignores case, so Aggregate lowercases the luid
        /// to match the keys built in ReadAdapterNames.
        /// </summary>
        private static readonly Regex Engine = new Regex(@"^pid_(\d+)_(luid_0x[0-9a-f]+_0x[0-9a-f]+)_phys_(\d+)_eng_(\d+)_engtype_", RegexOptions.IgnoreCase);
        /// <summary>
        /// Stopwatch tick of the previous Sample; zero means there was none, which keeps the
        /// application processor figure null.
        /// </summary>
        private long previousAt;
        private ulong previousIdle;
        private ulong previousKernel;
        private ulong previousUser;
        /// <summary>
        /// True once a GetSystemTimes reading is stored, so the next call can compute a difference.
        /// </summary>
        private bool cpuReady;
        /// <summary>
        /// Utilization needs two collections, so Gpus returns null on the first collection and
        /// after any failure, then sets or clears this flag.
        /// </summary>
        private bool gpuReady;
        /// <summary>
        /// Both handles stay zero when the query or counter cannot be created, which makes Gpus
        /// return null on every call.
        /// </summary>
        private IntPtr query;
        private IntPtr counter;
        /// <summary>
        /// Display names keyed by luid text; adapters with no entry get a numbered fallback label
        /// in Gpus.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        private readonly HashSet<string> softwareAdapters = new HashSet<string>();
        /// <summary>
        /// Per pid, the process start time in UTC ticks and its total processor time in ticks at
        /// the previous sample; a changed start time marks a reused pid.
        /// </summary>
        private readonly Dictionary<int, Tuple<long, long>> previousProcesses = new Dictionary<int, Tuple<long, long>>();
        private readonly Stopwatch clock = Stopwatch.StartNew();

        [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQueryW(string source, IntPtr data, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr data, out IntPtr counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, out uint count, IntPtr buffer);
        [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);
        [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);

        /// <summary>
        /// If either PDH call fails, the half-open query is closed and both handles zeroed, so
        /// graphics sampling stays off while the rest still works.
        /// </summary>
        private PerformanceSampler()
        {
            try
            {
                if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0
                    || PdhAddEnglishCounterW(query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out counter) != 0)
                {
                    if (query != IntPtr.Zero)
                    {
                        PdhCloseQuery(query);
                    }
                    query = counter = IntPtr.Zero;
                }
            }
            catch
            {
                query = counter = IntPtr.Zero;
            }
            // Adapter names are read only here, so adapters that appear later are shown under the
            // fallback label.
            ReadAdapterNames();
        }

        private void ReadAdapterNames()
        {
            IntPtr factory = IntPtr.Zero;
            try
            {
                // Interface identifier passed to CreateDXGIFactory1; the function-table slot read
                // below must belong to this interface.
                var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
                if (CreateDXGIFactory1(ref iid, out factory) != 0)
                {
                    return;
                }
                var factoryVtable = Marshal.ReadIntPtr(factory);
                // Takes the function pointer at slot 12 of the factory's table and calls it as
                // EnumAdapter, whose first argument is the factory itself.
                var enumerate = (EnumAdapter)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(factoryVtable, 12 * IntPtr.Size), typeof(EnumAdapter));
                // Looks at up to 16 adapters and stops at the first index the enumeration refuses.
                for (uint index = 0; index < 16; index += 1)
                {
                    IntPtr adapter;
                    if (enumerate(factory, index, out adapter) != 0)
                    {
                        break;
                    }
                    try
                    {
                        var adapterVtable = Marshal.ReadIntPtr(adapter);
                        var describe = (GetDescription)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(adapterVtable, 10 * IntPtr.Size), typeof(GetDescription));
                        AdapterDescription item;
                        if (describe(adapter, out item) == 0)
                        {
                            // Builds the key in the form counter names use, high part first; High
                            // 0 and Low 1 give luid_0x00000000_0x00000001.
                            var key = "luid_0x" + ((uint)item.Luid.High).ToString("x8") + "_0x" + item.Luid.Low.ToString("x8");
                            // Adapters with flag bit 2 go into softwareAdapters instead of names,
                            // and Gpus drops their engines.
                            if ((item.Flags & 2) != 0)
                            {
                                softwareAdapters.Add(key);
                            }
                            else
                            {
                                names[key] = item.Name;
                            }
                        }
                    }
                    finally
                    {
                        // Each adapter is released even when describe throws; exceptions then end
                        // the loop silently, leaving names partly filled.
                        Marshal.Release(adapter);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (factory != IntPtr.Zero)
                {
                    Marshal.Release(factory);
                }
            }
        }

        /// <summary>
        /// Limits a percentage to 0 through 100 and rounds to one decimal with ties to even; 101
        /// becomes 100 and -5 becomes 0.
        /// </summary>
        internal static double Clamp(double value)
        {
            return Math.Round(Math.Max(0, Math.Min(100, value)), 1, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Returns the share of non-idle time between two GetSystemTimes readings, or null when
        /// there is no usable interval.
        /// </summary>
        internal static double? CpuPercent(ulong idle, ulong kernel, ulong user, ulong oldIdle, ulong oldKernel, ulong oldUser)
        {
            // Any counter that went down cannot give a valid difference, so the interval is
            // rejected rather than producing a wrapped unsigned value.
            if (idle < oldIdle || kernel < oldKernel || user < oldUser)
            {
                return null;
            }
            // Kernel time includes idle time here, so busy time is kernel plus user minus idle;
            // idle 20, kernel 80, user 20 gives total 100, busy 80, result 80.
            var total = (double)(kernel - oldKernel) + (double)(user - oldUser);
            if (total <= 0)
            {
                return null;
            }
            return Clamp(100 * (total - (idle - oldIdle)) / total);
        }

        /// <summary>
        /// Adds one engine counter value to engines under its adapter, physical and engine key;
        /// index 0 sums all processes, index 1 only the given pids.
        /// </summary>
        internal static void Aggregate(Dictionary<string, double[]> engines, string name, double value, HashSet<int> pids)
        {
            var match = Engine.Match(name);
            int pid;
            // Names that do not match, ids that do not parse, and NaN, infinite or negative values
            // are dropped without effect.
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out pid) || double.IsNaN(value) || double.IsInfinity(value) || value < 0)
            {
                return;
            }
            // Pid is left out of the key so every process's use of the same engine is summed
            // together.
            var key = match.Groups[2].Value.ToLowerInvariant() + "|" + match.Groups[3].Value + "|" + match.Groups[4].Value;
            double[] totals;
            if (!engines.TryGetValue(key, out totals))
            {
                totals = new double[] { 0, 0 };
                engines[key] = totals;
            }
            totals[0] += value;
            if (pids.Contains(pid))
            {
                totals[1] += value;
            }
        }

        /// <summary>
        /// Returns a list of per-adapter total and application load, or null when sampling is off,
        /// not yet primed, empty or failed.
        /// </summary>
        private object Gpus(HashSet<int> pids)
        {
            if (query == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                if (PdhCollectQueryData(query) != 0)
                {
                    gpuReady = false;
                    return null;
                }
                if (!gpuReady)
                {
                    gpuReady = true;
                    return null;
                }
                uint bytes = 0;
                uint count;
                // The first call passes no buffer only to learn the needed size; anything other
                // than that one expected status, a zero size or more than 8 MiB ends this sample.
                if (PdhGetFormattedCounterArrayW(counter, 0x00008200, ref bytes, out count, IntPtr.Zero) != 0x800007D2 || bytes == 0 || bytes > 8 * 1024 * 1024)
                {
                    return null;
                }
                var buffer = Marshal.AllocHGlobal((int)bytes);
                var engines = new Dictionary<string, double[]>();
                try
                {
                    if (PdhGetFormattedCounterArrayW(counter, 0x00008200, ref bytes, out count, buffer) != 0)
                    {
                        return null;
                    }
                    var itemSize = Marshal.SizeOf(typeof(CounterItem));
                    // Guards against reading past the buffer when the reported item count exceeds
                    // what the returned size can hold.
                    if (count > bytes / itemSize)
                    {
                        return null;
                    }
                    for (var index = 0; index < count; index += 1)
                    {
                        var item = (CounterItem)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + index * itemSize), typeof(CounterItem));
                        // Only items with status 0 or 1 and a name are counted.
                        if (item.Value.Status <= 1 && item.Name != IntPtr.Zero)
                        {
                            Aggregate(engines, Marshal.PtrToStringUni(item.Name), item.Value.Value, pids);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                // Reduces engines to one entry per adapter and physical index by taking the
                // busiest engine, not the sum; engines at 30 and 50 give 50.
                var physical = new Dictionary<string, double[]>();
                foreach (var item in engines)
                {
                    var fields = item.Key.Split('|');
                    // Engines of adapters flagged as software in ReadAdapterNames are skipped.
                    if (softwareAdapters.Contains(fields[0]))
                    {
                        continue;
                    }
                    var key = fields[0] + "|" + fields[1];
                    double[] totals;
                    if (!physical.TryGetValue(key, out totals))
                    {
                        totals = new double[] { 0, 0 };
                        physical[key] = totals;
                    }
                    totals[0] = Math.Max(totals[0], item.Value[0]);
                    totals[1] = Math.Max(totals[1], item.Value[1]);
                }
                var result = new List<object>();
                var keys = new List<string>(physical.Keys);
                // Ordinal sorting keeps adapter order stable between answers, and thus the
                // fallback numbering.
                keys.Sort(StringComparer.Ordinal);
                foreach (var key in keys)
                {
                    string name;
                    if (!names.TryGetValue(key.Split('|')[0], out name))
                    {
                        // The fallback number is the position in this result list, so it can
                        // differ from the adapter's enumeration index.
                        name = "Grafikkarte " + (result.Count + 1).ToString(CultureInfo.InvariantCulture);
                    }
                    result.Add(new { id = key, name = name, total = Clamp(physical[key][0]), app = Clamp(physical[key][1]) });
                }
                return result.Count > 0 ? result : null;
            }
            catch
            {
                // Any failure also resets priming, so the next call only collects and returns
                // null.
                gpuReady = false;
                return null;
            }
        }

        /// <summary>
        /// Builds one answer object; the passed set is changed, since this process's own id is
        /// added and counts in the application figures.
        /// </summary>
        private object Sample(HashSet<int> pids)
        {
            using (var current = Process.GetCurrentProcess())
            {
                pids.Add(current.Id);
            }
            ulong idle, kernel, user;
            double? cpu = null;
            if (GetSystemTimes(out idle, out kernel, out user))
            {
                // Stores the reading in all cases, so a failed call forces the next difference to
                // start over from a fresh pair.
                if (cpuReady)
                {
                    cpu = CpuPercent(idle, kernel, user, previousIdle, previousKernel, previousUser);
                }
                previousIdle = idle;
                previousKernel = kernel;
                previousUser = user;
                cpuReady = true;
            }
            else
            {
                cpuReady = false;
            }
            var at = clock.ElapsedTicks;
            // Wall-clock seconds since the previous Sample, measured with the stopwatch rather
            // than the system clock.
            var seconds = (double)(at - previousAt) / Stopwatch.Frequency;
            long workingSet = 0;
            double cpuSeconds = 0;
            var count = 0;
            var next = new Dictionary<int, Tuple<long, long>>();
            foreach (var pid in pids)
            {
                try
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        var started = process.StartTime.ToUniversalTime().Ticks;
                        var total = process.TotalProcessorTime.Ticks;
                        Tuple<long, long> old;
                        // Processor time counts only for a pid seen last time with the same start
                        // time and no decrease; new or reused pids contribute nothing this round.
                        if (previousProcesses.TryGetValue(pid, out old) && old.Item1 == started && total >= old.Item2)
                        {
                            cpuSeconds += (double)(total - old.Item2) / TimeSpan.TicksPerSecond;
                        }
                        next[pid] = Tuple.Create(started, total);
                        workingSet += process.WorkingSet64;
                        count += 1;
                    }
                }
                catch
                {
                }
            }
            // Sums processor seconds of the selected processes over wall seconds and processor
            // count; 0.5 s over 1 s on 4 processors gives 12.5.
            double? appCpu = previousAt > 0 && seconds > 0 && count > 0
                ? Clamp(cpuSeconds / seconds / Environment.ProcessorCount * 100)
                : (double?)null;
            previousAt = at;
            // Only pids read successfully this time are kept, so exited processes drop out.
            previousProcesses.Clear();
            foreach (var item in next)
            {
                previousProcesses[item.Key] = item.Value;
            }
            var memory = new MemoryStatus();
            object ram = null;
            if (GlobalMemoryStatusEx(memory) && memory.Total > 0)
            {
                var used = memory.Total - memory.Available;
                // Percent is used over total physical memory; appBytes is the summed working sets,
                // or null when no process was read.
                ram = new { totalBytes = memory.Total, usedBytes = used, percent = Clamp(100.0 * used / memory.Total), appBytes = count > 0 ? (long?)workingSet : null };
            }
            // Gpus runs with the same pid set, so graphics application load includes this process
            // too.
            return new { cpu = new { total = cpu, app = appCpu }, ram = ram, gpus = Gpus(pids) };
        }

        /// <summary>
        /// Loops until standard input ends and returns 0; an over-long line or any parse, sampling
        /// or output error returns 2 at once.
        /// </summary>
        internal static int Run()
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            // The length cap also applies when serializing answers.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
            using (var sampler = new PerformanceSampler())
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Length > 4096)
                    {
                        return 2;
                    }
                    try
                    {
                        var request = serializer.Deserialize<Dictionary<string, object>>(line);
                        var pids = new HashSet<int>();
                        object raw;
                        if (request.TryGetValue("pids", out raw))
                        {
                            // A missing or non-array pids value, or more than 128 entries, leaves
                            // only this process selected.
                            var values = raw as ArrayList;
                            if (values != null && values.Count <= 128)
                            {
                                foreach (var value in values)
                                {
                                    int pid;
                                    // Numbers and numeric strings are accepted; fractions, zero
                                    // and negatives are ignored.
                                    if (int.TryParse(Convert.ToString(value), out pid) && pid > 0)
                                    {
                                        pids.Add(pid);
                                    }
                                }
                            }
                        }
                        Console.WriteLine(serializer.Serialize(sampler.Sample(pids)));
                        // Flushing per answer lets the host read each reply as soon as it is
                        // written.
                        Console.Out.Flush();
                    }
                    catch
                    {
                        return 2;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Checks the accounting helpers against fixed inputs and throws on the first mismatch.
        /// </summary>
        internal static void SelfTest()
        {
            var cpu = CpuPercent(20, 80, 20, 0, 0, 0);
            // All-zero readings give a zero interval and must yield null.
            if (!cpu.HasValue || cpu.Value != 80 || CpuPercent(0, 0, 0, 0, 0, 0).HasValue)
            {
                throw new Exception("CPU interval accounting failed.");
            }
            // Readings lower than the previous ones simulate a counter reset and must yield null.
            if (CpuPercent(19, 79, 19, 20, 80, 20).HasValue || Clamp(101) != 100)
            {
                throw new Exception("CPU reset accounting failed.");
            }
            var engines = new Dictionary<string, double[]>();
            var selected = new HashSet<int> { 1 };
            Aggregate(engines, "pid_1_luid_0x00000000_0x00000001_phys_0_eng_0_engtype_3D", 30, selected);
            Aggregate(engines, "pid_2_luid_0x00000000_0x00000001_phys_0_eng_0_engtype_3D", 40, selected);
            Aggregate(engines, "pid_1_luid_0x00000000_0x00000001_phys_0_eng_1_engtype_VideoEncode", 50, selected);
            // The unmatched name and the NaN value must be ignored, leaving two engine keys:
            // engine 0 at 70 total and 30 for pid 1.
            Aggregate(engines, "bad", 100, selected);
            Aggregate(engines, "pid_1_luid_0x00000000_0x00000001_phys_0_eng_0_engtype_3D", double.NaN, selected);
            if (engines.Count != 2 || engines["luid_0x00000000_0x00000001|0|0"][0] != 70 || engines["luid_0x00000000_0x00000001|0|0"][1] != 30)
            {
                throw new Exception("GPU engine accounting failed.");
            }
        }

        /// <summary>
        /// Closing the query also releases its counter; zeroing the handle makes a second Dispose
        /// do nothing.
        /// </summary>
        public void Dispose()
        {
            if (query != IntPtr.Zero)
            {
                PdhCloseQuery(query);
            }
            query = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private sealed class MemoryStatus
        {
            public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            public uint Load;
            public ulong Total;
            public ulong Available;
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtual;
            public ulong AvailableVirtual;
            public ulong ExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDescription
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
            public uint Vendor;
            public uint Device;
            public uint Subsystem;
            public uint Revision;
            public UIntPtr VideoMemory;
            public UIntPtr SystemMemory;
            public UIntPtr SharedMemory;
            public Luid Luid;
            public uint Flags;
        }

        /// <summary>
        /// One element of the formatted counter array; Marshal.SizeOf of this struct is the stride
        /// used to walk the buffer.
        /// </summary>
        private struct CounterItem
        {
            public IntPtr Name;
            public CounterValue Value;
        }

        private struct CounterValue
        {
            public uint Status;
            public double Value;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapter(IntPtr factory, uint index, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDescription(IntPtr adapter, out AdapterDescription description);

        /// <summary>
        /// Low and High parts of an adapter identifier; ReadAdapterNames formats High as unsigned
        /// before Low.
        /// </summary>
        private struct Luid
        {
            public uint Low;
            public int High;
        }
    }
}
