/*
 * Starts the input program in grant mode for an owner process id and checks the outcome line and
 * exit code. A click written to the local-input file gives granted and code 0. An owner that exits
 * gives cancelled and code 1. Standard input is closed at once, so each run depends only on the
 * files and the owner process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FenneNex.Tests {
    public class GrantTests {
        private static Process Start(int owner, string localInput) {
            var process = Helper.Start("FenneNex.Input.exe", "--grant --owner-pid=" + owner,
                new Dictionary<string, string> { { "FENNENEX_DESKTOP", Helper.SampleDesktop() }, { "FENNENEX_LOCAL_INPUT", localInput } });
            process.StandardInput.Close();
            return process;
        }

        [Fact]
        public void PhysicalClickOnTheTargetGrants() {
            var localInput = Helper.TempFile("");
            using (var process = Start(Process.GetCurrentProcess().Id, localInput)) {
                // Give the hook time to start before the user clicks.
                Thread.Sleep(2000);
                // The program reads this file, so appending a down line and an up line at the same
                // point is how a physical click is simulated.
                File.AppendAllText(localInput, "down 960 540\nup 960 540\n");
                Assert.Equal("granted", Helper.ReadUntil(process, "grant")["result"]);
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void OwnerExitCancels() {
            // The owner is a sleep process that lives about one second, so the grant run sees its
            // owner exit soon after starting.
            using (var owner = Process.Start("sleep", "1"))
            using (var process = Start(owner.Id, Helper.TempFile(""))) {
                Assert.Equal("cancelled", Helper.ReadUntil(process, "grant")["result"]);
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(1, process.ExitCode);
            }
        }
    }
}
