using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace FenneNex.Tests {
    public class PerformanceSamplerTests {
        [Fact]
        public void EachPidsLineIsAnsweredWithCpuRamAndNoGpu() {
            int exitCode;
            var request = "{\"pids\":[" + Process.GetCurrentProcess().Id + "]}\n";
            var output = Helper.Run("FenneNex.Input.exe", "--performance", request + request, out exitCode);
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
            Assert.Null(second["gpus"]);
        }

        [Fact]
        public void OversizedLineEndsWithExitTwo() {
            int exitCode;
            Helper.Run("FenneNex.Input.exe", "--performance", "{\"pids\":[" + new string('1', 5000) + "]}\n", out exitCode);
            Assert.Equal(2, exitCode);
        }
    }
}
