/*
 * Entry of FenneNex.Input.exe: the first argument picks the mode and Main returns its exit code.
 *   --self-test                               in-process checks; PASS and 0, or FAIL and 1
 *   --input --protect-pid=N                   input controller: JSON commands on stdin, events on stdout
 *   --windows --protect-pid=N [--dry-run]     window list/move service (WindowServices)
 *   --performance                             CPU/RAM/GPU sampler (PerformanceSampler)
 *   --grant --owner-pid=N                     click grant (GrantConsent)
 * Anything else exits 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenneNex.Input {
    internal static class Program {
        /// <summary>The longest command line read; a longer one is consumed and flagged.</summary>
        internal const int MaxLine = 4096;

        private static int Main(string[] args) {
            switch (args.Length > 0 ? args[0] : null) {
                case "--self-test":
                    try {
                        WindowServices.SelfTest();
                    } catch (Exception ex) {
                        Console.Error.WriteLine("FAIL: " + ex.Message);
                        return 1;
                    }
                    return SelfTest.Run();
                case "--input": return RunController(args);
                case "--windows": return WindowServices.Run(args);
                case "--performance": return args.Length == 1 ? PerformanceSampler.Run() : 2;
                case "--grant": return GrantConsent.Run(args);
                default: return 2;
            }
        }

        /// <summary>
        /// Reads one line of at most MaxLine characters. A longer line is read to its end and
        /// returned as "" with oversized set; null means the input ended.
        /// </summary>
        internal static string ReadBoundedLine(TextReader reader, out bool oversized) {
            var line = new StringBuilder();
            oversized = false;
            int next;
            while ((next = reader.Read()) != -1 && next != '\n') {
                if (line.Length < MaxLine) {
                    line.Append((char)next);
                } else {
                    oversized = true;
                }
            }
            if (oversized) {
                return string.Empty;
            }
            return next == -1 && line.Length == 0 ? null : line.ToString().TrimEnd('\r');
        }

        /// <summary>
        /// Drives a Controller over NativeBackend with the owner lease, the desktop guard and the
        /// local input monitor; ends at end of input or on an oversized line, releasing held input.
        /// </summary>
        private static int RunController(string[] args) {
            uint protectedPid = 0;
            foreach (var argument in args) {
                if (argument.StartsWith("--protect-pid=")) {
                    uint.TryParse(argument.Substring(14), out protectedPid);
                }
            }
            if (args.Length != 2 || protectedPid == 0) {
                return 2;
            }
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            NativeBackend.EnableDpiAwareness();
            var clock = Stopwatch.StartNew();
            var priority = new LocalPriorityState(() => clock.ElapsedMilliseconds, false);
            var json = new JavaScriptSerializer();
            Action<object> emit = value => {
                lock (json) {
                    try {
                        Console.WriteLine(json.Serialize(value));
                        Console.Out.Flush();
                    } catch (IOException) {
                    }
                }
            };
            using (var monitor = new LocalInputMonitor(priority))
            using (var controller = new Controller(new NativeBackend(protectedPid), emit, priority, false, true, new DesktopGuard().Allowed)) {
                monitor.Start();
                using (new Timer(_ => controller.PollPriority(), null, 100, 100)) {
                    string line;
                    bool oversized;
                    while ((line = ReadBoundedLine(Console.In, out oversized)) != null && !oversized) {
                        controller.Handle(line);
                    }
                }
            }
            return 0;
        }
    }
}
