/*
 * Launches the built programs under mono with all three standard streams redirected, adds per-test
 * environment variables, and reads their JSON output line by line. Run writes the whole input,
 * closes stdin and reads stdout to its end before waiting. Start leaves the streams to the caller.
 * Stderr is always read asynchronously and discarded, so output on it cannot fill the pipe and
 * block the child. TempFile and SampleDesktop give each run its own file to read or rewrite.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace FenneNex.Tests {
    /// <summary>Starts one of the built programs under Mono, as the README does.</summary>
    internal static class Helper {
        /// <summary>
        /// Shared by the tests to parse output lines and to serialize requests.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static string Run(string exe, string arguments, string input, out int exitCode, int timeoutMs = 20000, IDictionary<string, string> environment = null) {
            using (var process = Start(exe, arguments, environment)) {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // ReadToEnd returns once the child closes its stdout, normally at exit, so the
                // wait below usually finds the process already ended.
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs)) {
                    process.Kill();
                }
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>Environment values name the Win32 stand-in's desktop and log files.</summary>
        internal static Process Start(string exe, string arguments, IDictionary<string, string> environment = null) {
            var info = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var pair in environment ?? new Dictionary<string, string>()) {
                info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            var process = Process.Start(info);
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Reads JSON lines until one of the given type; null at the end of output.</summary>
        internal static Dictionary<string, object> ReadUntil(Process process, string type) {
            string line;
            // Lines of other types are parsed and dropped. Every line must be a JSON object with a
            // type field, or the lookup throws.
            while ((line = process.StandardOutput.ReadLine()) != null) {
                var message = Json.Deserialize<Dictionary<string, object>>(line);
                if ((string)message["type"] == type) {
                    return message;
                }
            }
            return null;
        }

        /// <summary>A copy of the stand-in's sample desktop, which a run may rewrite.</summary>
        internal static string SampleDesktop() {
            // The relative path climbs four folders up from the test binaries to reach the
            // repository's stubs folder.
            return TempFile(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/win32/desktop.txt")));
        }

        internal static string TempFile(string content) {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }
    }
}
