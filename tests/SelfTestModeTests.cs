/*
 * Runs the input program's self-test mode, expecting exit code 0 and two named PASS lines in its
 * output, and checks that an unknown mode switch ends with code 2.
 */
using Xunit;

namespace FenneNex.Tests {
    public class SelfTestModeTests {
        [Fact]
        public void SelfTestModePassesEveryCheck() {
            int exitCode;
            var output = Helper.Run("FenneNex.Input.exe", "--self-test", "", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("PASS: inactive gating", output);
            Assert.Contains("PASS click grant", output);
        }

        [Fact]
        public void UnknownModeExitsTwo() {
            int exitCode;
            Helper.Run("FenneNex.Input.exe", "--unknown", "", out exitCode);
            Assert.Equal(2, exitCode);
        }
    }
}
