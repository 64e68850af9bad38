/*
 * Runs the capture helper with five and with four arguments and checks exit code and stdout. The
 * five-argument run, starting with this process's id, must end with code 1 and one JSON error line
 * that echoes the last argument as its token. The four-argument run must end with code 2 and print
 * nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using Xunit;

namespace FenneNex.Tests {
    public class CaptureHelperTests {
        [Fact]
        public void UnsupportedCaptureEndsWithOneErrorLineCarryingTheToken() {
            int exitCode;
            var output = Helper.Run("CaptureHelper.exe", Process.GetCurrentProcess().Id + " 0 0 30 5f0c1a2e-3b4d-4e5f-8a9b-0c1d2e3f4a5b", "", out exitCode);
            // Trim drops the trailing newline, so a single output line splits into exactly one
            // element.
            var lines = output.Trim().Split('\n');
            var message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lines[0]);
            Assert.Equal(1, exitCode);
            Assert.Single(lines);
            Assert.Equal("error", message["type"]);
            Assert.Equal("5f0c1a2e-3b4d-4e5f-8a9b-0c1d2e3f4a5b", message["token"]);
        }

        [Fact]
        public void WrongArgumentCountExitsTwoSilently() {
            int exitCode;
            var output = Helper.Run("CaptureHelper.exe", "1 2 3 4", "", out exitCode);
            Assert.Equal(2, exitCode);
            Assert.Equal("", output);
        }
    }
}
