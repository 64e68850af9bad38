using System.Diagnostics;
using System.IO;

namespace FenneNex.Tests {
    /// <summary>Starts one of the built programs under Mono, as the README does.</summary>
    internal static class Helper {
        internal static string Run(string exe, string arguments, string input, out int exitCode, int timeoutMs = 20000) {
            var info = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info)) {
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs)) {
                    process.Kill();
                }
                exitCode = process.ExitCode;
                return output;
            }
        }
    }
}
