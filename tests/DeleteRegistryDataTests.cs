/*
 * Runs the registry value deleter with a quoted "hive\key" path and a value name, checking that
 * only that value goes and that bad input leaves the key intact. Hive names come from
 * RegistryKey.Name, e.g. "HKEY_LOCAL_MACHINE".
 */
using Microsoft.Win32;
using Xunit;

namespace Tests {
    public class DeleteRegistryDataTests : ExeTest {
        private const string KeyPath = @"SOFTWARE\DeleteRegistryDataTests";

        [Fact]
        public void DeletesTheValueUnderEitherHive() {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                using (RegistryKey key = hive.CreateSubKey(KeyPath)) {
                    key.SetValue("Gone", "x");
                    key.SetValue("Kept", "y");
                }

                Assert.Equal(0, Run("DeleteRegistryData", string.Format("\"{0}\\{1}\" Gone", hive.Name, KeyPath)));

                using (RegistryKey key = hive.OpenSubKey(KeyPath)) {
                    Assert.Equal(new[] { "Kept" }, key.GetValueNames());
                }
                // Removed so the next test starts without it.
                hive.DeleteSubKeyTree(KeyPath);
            }
        }

        /// <summary>
        /// A lone argument gives -2, an unhandled hive or missing key -3, and a missing value -1
        /// with a message; an empty expected string always matches, so only that last case checks
        /// output.
        /// </summary>
        [Theory]
        [InlineData("OnlyAKey", -2, "")]
        [InlineData(@"""HKEY_USERS\SOFTWARE\DeleteRegistryDataTests"" Kept", -3, "")]
        [InlineData(@"""HKEY_LOCAL_MACHINE\SOFTWARE\Missing"" Kept", -3, "")]
        [InlineData(@"""HKEY_LOCAL_MACHINE\SOFTWARE\DeleteRegistryDataTests"" Missing", -1, "does not exist")]
        public void ReportsWhatItCannotDelete(string arguments, int returnCode, string printed) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath)) {
                key.SetValue("Kept", "y");
            }

            Assert.Equal(returnCode, Run("DeleteRegistryData", arguments));

            Assert.Contains(printed, Output);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath)) {
                Assert.Equal(new[] { "Kept" }, key.GetValueNames());
            }
        }
    }
}
