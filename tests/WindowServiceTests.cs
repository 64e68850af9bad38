/*
 * Drives the input program in windows mode against a desktop file with two monitors and one window
 * owned by this test process. Start waits for the windows list, keeps the first window's id, then
 * waits for ready. Move asks to send that window to the second monitor and returns the
 * window-result. The tests cover three cases: a dry run only plans the move, a real move needs the
 * granted epoch, and a Winlogon input desktop stops startup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FenneNex.Tests {
    public class WindowServiceTests {
        /// <summary>
        /// string.Format fills {0} with the input desktop name, either Default or Winlogon in these
        /// tests.
        /// </summary>
        private static readonly string Desktop =
            "monitor \\\\.\\DISPLAY1 0 0 1920 1080 0 0 1920 1040 96\n" +
            "monitor \\\\.\\DISPLAY2 -2560 0 0 1440 -2560 0 0 1400 144\n" +
            $"window {Process.GetCurrentProcess().Id} 1 100 100 1100 800 Notes\n" +
            "foreground 1\ninput-desktop {0}\n";

        private static Process Start(string desktopFile, bool dryRun, out string windowId) {
            var process = Helper.Start("FenneNex.Input.exe", "--windows --protect-pid=999999" + (dryRun ? " --dry-run" : ""),
                new Dictionary<string, string> { { "FENNENEX_DESKTOP", desktopFile } });
            var windows = (ArrayList)Helper.ReadUntil(process, "windows")["windows"];
            windowId = (string)((Dictionary<string, object>)windows[0])["id"];
            Assert.NotNull(Helper.ReadUntil(process, "ready"));
            return process;
        }

        private static Dictionary<string, object> Move(Process process, string windowId, string epoch) {
            // Anonymous-type property names become the JSON keys, so windowId and epoch are sent
            // under those names.
            process.StandardInput.WriteLine(Helper.Json.Serialize(new {
                type = "move", requestId = "11111111-2222-3333-4444-555555555555", windowId, monitor = "\\\\.\\DISPLAY2", epoch
            }));
            return Helper.ReadUntil(process, "window-result");
        }

        [Fact]
        public void DryRunPlansTheMoveLeavesTheDesktopAndEndsWhenTheLeaseLapses() {
            var file = Helper.TempFile(string.Format(Desktop, "Default"));
            string windowId;
            using (var process = Start(file, true, out windowId)) {
                process.StandardInput.WriteLine("{\"type\":\"grant\",\"epoch\":\"e1\"}");
                var result = Move(process, windowId, "e1");
                Assert.True((bool)result["ok"]);
                var planned = (Dictionary<string, object>)result["plannedBounds"];
                // Planned bounds are x, y, width and height. The line written by the real move,
                // -2445 103 -945 1153, is the same rectangle as left, top, right, bottom: -2445
                // plus 1500 is -945 and 103 plus 1050 is 1153.
                Assert.Equal(new object[] { -2445, 103, 1500, 1050 }, new[] { planned["x"], planned["y"], planned["width"], planned["height"] });
                // Comparing with the untouched text shows the dry run left the desktop file
                // exactly as written.
                Assert.Equal(string.Format(Desktop, "Default"), File.ReadAllText(file));
                // No lease renewal: after 5000 ms the service reports it and ends.
                Assert.Equal("authorization-unavailable", Helper.ReadUntil(process, "unavailable")["reason"]);
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void RealMoveNeedsTheGrantedEpochAndRewritesThePlacement() {
            var file = Helper.TempFile(string.Format(Desktop, "Default"));
            string windowId;
            using (var process = Start(file, false, out windowId)) {
                process.StandardInput.WriteLine("{\"type\":\"grant\",\"epoch\":\"e1\"}");
                // A move tagged with an epoch other than the granted e1 is refused and leaves the
                // file unchanged.
                Assert.False((bool)Move(process, windowId, "e2")["ok"]);
                Assert.DoesNotContain("-2445", File.ReadAllText(file));
                Assert.True((bool)Move(process, windowId, "e1")["ok"]);
                Assert.Contains(" -2445 103 -945 1153 Notes", File.ReadAllText(file));
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(5000));
            }
        }

        [Fact]
        public void SecureDesktopRefusesToStart() {
            int exitCode;
            var output = Helper.Run("FenneNex.Input.exe", "--windows --protect-pid=999999", "", out exitCode,
                environment: new Dictionary<string, string> { { "FENNENEX_DESKTOP", Helper.TempFile(string.Format(Desktop, "Winlogon")) } });
            Assert.Equal(1, exitCode);
            // Stdout stays empty, so the refusal comes before the windows list is written.
            Assert.Equal("", output);
        }
    }
}
