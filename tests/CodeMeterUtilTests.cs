/*
 * Runs the built utility against a throwaway LocalMachine registry and checks how it copies the
 * server search list to a backup key, puts the backup back, and logs each run's return code. Each
 * test seeds keys with AddServers or SetValue, runs one command, then reads back the registry, the
 * stub service's status file and the log in the test's own temp folder. The child's temp folder is
 * this test's Temp, so the stub's status file and the log land where the assertions look.
 */
using Microsoft.Win32;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
    public class CodeMeterUtilTests : ExeTest {
        private const string ListPath = @"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion\ServerSearchList";
        private const string BackupPath = @"SOFTWARE\OPEN MIND\ServerSearchListBackup";

        /// <summary>
        /// xUnit builds a new instance for every test, but LocalMachine lives for the whole run, so
        /// both trees are cleared first; passing false keeps a missing tree from throwing.
        /// </summary>
        public CodeMeterUtilTests() {
            using (RegistryKey software = Registry.LocalMachine.CreateSubKey("SOFTWARE")) {
                software.DeleteSubKeyTree("WIBU-SYSTEMS", false);
                software.DeleteSubKeyTree("OPEN MIND", false);
            }
        }

        /// <summary>
        /// Creates the list key if absent and one subkey per server, each holding Address set to
        /// the server name plus ".example", e.g. "server1" gets "server1.example".
        /// </summary>
        private static void AddServers(string path, params string[] servers) {
            using (RegistryKey list = Registry.LocalMachine.CreateSubKey(path)) {
                foreach (string server in servers) {
                    using (RegistryKey key = list.CreateSubKey(server)) {
                        key.SetValue("Address", server + ".example");
                    }
                }
            }
        }

        [Fact]
        public void BackupMirrorsTheListAndDropsTheOlderBackup() {
            AddServers(ListPath, "server1");
            using (RegistryKey list = Registry.LocalMachine.OpenSubKey(ListPath, true)) {
                list.SetValue("Name", "list", RegistryValueKind.String);
                list.SetValue("Count", 1, RegistryValueKind.DWord);
                list.SetValue("Hosts", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }
            // A leftover backup whose server must not survive the new backup.
            AddServers(BackupPath, "stale");

            Assert.Equal(0, Run("CodeMeterUtil", "BackupServerSearchList"));

            using (RegistryKey backup = Registry.LocalMachine.OpenSubKey(BackupPath)) {
                // Names are sorted because registry enumeration order is not asserted; each kind
                // is checked too, so String, DWord and MultiString must all survive the copy.
                Assert.Equal(new[] { "Count", "Hosts", "Name" }, backup.GetValueNames().OrderBy(name => name));
                Assert.Equal(RegistryValueKind.String, backup.GetValueKind("Name"));
                Assert.Equal("list", backup.GetValue("Name"));
                Assert.Equal(RegistryValueKind.DWord, backup.GetValueKind("Count"));
                Assert.Equal(1, backup.GetValue("Count"));
                Assert.Equal(RegistryValueKind.MultiString, backup.GetValueKind("Hosts"));
                Assert.Equal(new[] { "a", "b" }, backup.GetValue("Hosts"));
                // Only server1 is present, so the stale subkey was dropped, not merged.
                Assert.Equal(new[] { "server1" }, backup.GetSubKeyNames());
                using (RegistryKey server = backup.OpenSubKey("server1")) {
                    Assert.Equal("server1.example", server.GetValue("Address"));
                }
            }
        }

        [Fact]
        public void BackupWithoutAListWritesNoBackup() {
            Assert.Equal(0, Run("CodeMeterUtil", "BackupServerSearchList"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(BackupPath));
        }

        [Fact]
        public void RestorePutsTheBackupBackAndRestartsTheService() {
            AddServers(BackupPath, "server1", "server2");
            AddServers(ListPath, "server1", "added");
            // The stub service controller reads its state from this file, so "Running" here is the
            // state the restart starts from.
            string status = Path.Combine(Temp, "Codemeter.exe.status");
            File.WriteAllText(status, "Running");

            Assert.Equal(0, Run("CodeMeterUtil", "RestoreServerSearchList"));

            using (RegistryKey list = Registry.LocalMachine.OpenSubKey(ListPath)) {
                // The list now equals the backup: "added" is gone and server2 is back.
                Assert.Equal(new[] { "server1", "server2" }, list.GetSubKeyNames().OrderBy(name => name));
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(BackupPath));
            // Still "Running" after the run, which the stub writes on Start; the log lines show a
            // stop happened in between.
            Assert.Equal("Running", File.ReadAllText(status));
            string log = File.ReadAllText(Assert.Single(Directory.GetFiles(Temp, "CodeMeterUtil_*.txt")));
            Assert.Contains("Codemeter service stopped", log);
            Assert.Contains("Codemeter service started", log);
        }

        [Fact]
        public void RestoreWithoutABackupLeavesTheList() {
            AddServers(ListPath, "added");

            Assert.Equal(0, Run("CodeMeterUtil", "RestoreServerSearchList"));

            using (RegistryKey list = Registry.LocalMachine.OpenSubKey(ListPath)) {
                Assert.Equal(new[] { "added" }, list.GetSubKeyNames());
            }
        }

        /// <summary>
        /// Empty arguments give 2, an unknown command 3, and command names match
        /// case-insensitively.
        /// </summary>
        [Theory]
        [InlineData("", 2)]
        [InlineData("Unknown", 3)]
        [InlineData("backupSERVERsearchLIST", 0)]
        public void EachRunLogsItsReturnCode(string arguments, int returnCode) {
            Assert.Equal(returnCode, Run("CodeMeterUtil", arguments));

            // One log per run, since every test has a fresh Temp; its name carries an eight-digit
            // and a six-digit group.
            string log = Assert.Single(Directory.GetFiles(Temp, "CodeMeterUtil_*.txt"));
            Assert.Matches(@"CodeMeterUtil_\d{8}-\d{6}\.txt$", log);
            Assert.EndsWith("RC: " + returnCode, File.ReadAllText(log).TrimEnd());
        }
    }
}
