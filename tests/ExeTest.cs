using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs share one registry, so their tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// Starts a built program under Mono as a child process, as a user does, with LocalMachine in a
    /// temp folder for the whole run and a temp folder of each test's own for the child.
    /// </summary>
    public abstract class ExeTest {
        static ExeTest() {
            // Mono reads this at the first registry use, and the children inherit it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        protected readonly string Temp = NewFolder();
        protected string Output;

        private static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Returns the exit code read back as the signed byte that the program returned.</summary>
        protected int Run(string program, string arguments) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, arguments)) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["TMPDIR"] = Temp;
            using (Process process = Process.Start(info)) {
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (sbyte)process.ExitCode;
            }
        }
    }
}
