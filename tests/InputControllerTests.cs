/*
 * Drives the input program in input mode with JSON lines on stdin and checks what it writes to the
 * FENNENEX_INPUT_LOG file. Start sends a start message with 1920 by 1080 bounds and waits for an
 * active state before any test command. One test checks that moves, buttons, wheel and keys are
 * converted and logged, and that the held button and key are released when stdin closes. The other
 * checks that local input raises a blocked priority message and keeps a later remote key out of
 * the log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FenneNex.Tests {
    public class InputControllerTests {
        private static Process Start(string log, string localInput) {
            var process = Helper.Start("FenneNex.Input.exe", "--input --protect-pid=999999", new Dictionary<string, string> {
                { "FENNENEX_DESKTOP", Helper.SampleDesktop() }, { "FENNENEX_INPUT_LOG", log }, { "FENNENEX_LOCAL_INPUT", localInput }
            });
            process.StandardInput.WriteLine("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
            Assert.True((bool)Helper.ReadUntil(process, "state")["active"]);
            return process;
        }

        [Fact]
        public void RemoteCommandsReachTheBackendAndHeldInputIsReleasedAtTheEnd() {
            var log = Helper.TempFile("");
            using (var process = Start(log, Helper.TempFile(""))) {
                process.StandardInput.WriteLine("{\"type\":\"move\",\"x\":0.25,\"y\":0.5}");
                process.StandardInput.WriteLine("{\"type\":\"button\",\"button\":0,\"down\":true}");
                process.StandardInput.WriteLine("{\"type\":\"wheel\",\"deltaX\":0,\"deltaY\":100}");
                process.StandardInput.WriteLine("{\"type\":\"key\",\"code\":\"KeyA\",\"key\":\"a\",\"down\":true}");
                process.StandardInput.Close();
                var end = Helper.ReadUntil(process, "state");
                Assert.False((bool)end["active"]);
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(0, process.ExitCode);
            }
            var lines = File.ReadAllLines(log);
            // Coordinates are scaled to the bounds: 0.25 of 1920 is 480 and 0.5 of 1080 is 540.
            // Wheel deltaY 100 is logged as -120, and code KeyA is logged as virtual key 0x41.
            Assert.Equal(new[] { "mouse move 480 540", "mouse left-down 480 540", "mouse wheel -120", "key down vk 0x41" },
                new[] { lines[0], lines[1], lines[2], lines[3] });
            // The releases follow the close of stdin, so only their presence is checked, not their
            // position.
            Assert.Contains("mouse left-up 480 540", lines);
            Assert.Contains("key up vk 0x41", lines);
        }

        [Fact]
        public void PhysicalLocalInputBlocksRemoteInput() {
            var log = Helper.TempFile("");
            var localInput = Helper.TempFile("");
            using (var process = Start(log, localInput)) {
                File.AppendAllText(localInput, "key 65\n");
                var priority = Helper.ReadUntil(process, "priority");
                Assert.True((bool)priority["blocked"]);
                process.StandardInput.WriteLine("{\"type\":\"key\",\"code\":\"KeyB\",\"key\":\"b\",\"down\":true}");
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(5000));
            }
            Assert.DoesNotContain("vk 0x42", File.ReadAllText(log));
        }
    }
}
