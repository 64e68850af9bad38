/*
 * Runs the input program in performance mode, which answers each JSON line of pids with one JSON
 * line of CPU, RAM and GPU figures. A request line that is too long ends the run with code 2. The
 * desktop file lists two adapters and per-process engine loads, so the expected GPU figures can be
 * worked out by hand.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace FenneNex.Tests {
    public class PerformanceSamplerTests {
        [Fact]
        public void EachPidsLineIsAnsweredWithCpuRamAndGpuLoad() {
            int exitCode;
            var pid = Process.GetCurrentProcess().Id;
            var request = "{\"pids\":[" + pid + "]}\n";
            // One hardware and one software card; engine 0 of the hardware card is shared with pid 999999.
            var desktop = Helper.TempFile("adapter 0x00000000 0x0000abcd 0 Example Graphics\nadapter 0x00000000 0x0000beef 2 Software\n" +
                $"gpu-engine pid_{pid}_luid_0x00000000_0x0000abcd_phys_0_eng_0_engtype_3D 20\n" +
                "gpu-engine pid_999999_luid_0x00000000_0x0000abcd_phys_0_eng_0_engtype_3D 30\n" +
                "gpu-engine pid_999999_luid_0x00000000_0x0000abcd_phys_0_eng_1_engtype_Copy 40\n" +
                $"gpu-engine pid_{pid}_luid_0x00000000_0x0000beef_phys_0_eng_0_engtype_3D 90\n");
            // The same request is sent twice, giving two answers; the assertions look mainly at
            // the second.
            var output = Helper.Run("FenneNex.Input.exe", "--performance", request + request, out exitCode,
                environment: new Dictionary<string, string> { { "FENNENEX_DESKTOP", desktop } });
            var lines = output.Trim().Split('\n');
            Assert.Equal(0, exitCode);
            Assert.Equal(2, lines.Length);
            var second = Helper.Json.Deserialize<Dictionary<string, object>>(lines[1]);
            var cpu = (Dictionary<string, object>)second["cpu"];
            var ram = (Dictionary<string, object>)second["ram"];
            // Processor use needs two collections: the second answer has it.
            Assert.NotNull(cpu["total"]);
            Assert.True(System.Convert.ToInt64(ram["totalBytes"]) >= System.Convert.ToInt64(ram["usedBytes"]));
            Assert.True(System.Convert.ToInt64(ram["appBytes"]) > 0);
            // GPU figures are also missing from the first answer, where gpus is null.
            Assert.Null(Helper.Json.Deserialize<Dictionary<string, object>>(lines[0])["gpus"]);
            // The busiest engine counts, summed over all processes for total and over the requested pids for app.
            var gpu = (Dictionary<string, object>)Assert.Single((System.Collections.ArrayList)second["gpus"]);
            Assert.Equal("Example Graphics", gpu["name"]);
            // On the first adapter, engine 0 carries 20 plus 30, which beats engine 1's 40, so
            // total is 50. App counts only this process's 20. The second adapter's 90 shows up
            // nowhere, since just one GPU is listed.
            Assert.Equal(50, System.Convert.ToDouble(gpu["total"]));
            Assert.Equal(20, System.Convert.ToDouble(gpu["app"]));
        }

        [Fact]
        public void OversizedLineEndsWithExitTwo() {
            int exitCode;
            // A pid list of 5000 digits makes a line long enough to be rejected.
            Helper.Run("FenneNex.Input.exe", "--performance", "{\"pids\":[" + new string('1', 5000) + "]}\n", out exitCode);
            Assert.Equal(2, exitCode);
        }
    }
}
