/*
 * Backs up or restores a ServerSearchList registry key under HKEY_LOCAL_MACHINE, depending on the
 * first command-line argument. Main sends trace output to a timestamped file in the temp folder
 * and to the console, then dispatches. Backup copies the live key, with its values and subkeys,
 * into a fresh ServerSearchListBackup key under a second SOFTWARE key, replacing any older backup.
 * Restore copies that backup over the live key, deletes the backup and restarts a Windows service.
 * RecurseCopyKey does the copying in both directions.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace CodeMeterUtil {
    class Program {
        /// <summary>
        /// Copies each value with its original kind, then recurses into each subkey. CreateSubKey
        /// opens a subkey that already exists in the destination instead of failing. Destination
        /// values that are absent from the source are left in place, so callers pass a freshly
        /// created key.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey) {
            foreach (string valueName in sourceKey.GetValueNames()) {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valueKind = sourceKey.GetValueKind(valueName);

                destinationKey.SetValue(valueName, objValue, valueKind);
            }

            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames()) {
                // A read-only open is enough because the source is only read. Both handles are
                // disposed after each branch is copied.
                using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
                using (RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName)) {
                    RecurseCopyKey(sourceSubKey, destSubKey);
                }
            }
        }

        /// <summary>
        /// Returns 0 whether or not the live key exists. A registry failure throws and is turned
        /// into exit code 1 by Main.
        /// </summary>
        private static int BackupServerSearchList() {
            RegistryKey codemeterServers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion\ServerSearchList");
            if (codemeterServers != null) {
                Trace.TraceInformation("ServerSearchList key found");

                RegistryKey openMind = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OPEN MIND", true);
                if (openMind == null) {
                    Trace.TraceInformation("OPEN MIND key not found");

                    // Creates the parent key when it is missing, which needs write access to
                    // SOFTWARE under HKEY_LOCAL_MACHINE.
                    openMind = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).CreateSubKey("OPEN MIND");
                    Trace.TraceInformation("OPEN MIND key created");
                }

                // An older backup is deleted rather than merged because RecurseCopyKey only adds
                // and overwrites. Otherwise entries removed from the live list since the last
                // backup would survive in the new one.
                RegistryKey omBackup = openMind.OpenSubKey("ServerSearchListBackup", true);
                if (omBackup != null) {
                    Trace.TraceInformation("ServerSearchListBackup key found");

                    omBackup.Close();
                    openMind.DeleteSubKeyTree("ServerSearchListBackup");
                    Trace.TraceInformation("ServerSearchListBackup key deleted");
                }
                
                omBackup = openMind.CreateSubKey("ServerSearchListBackup");
                Trace.TraceInformation("ServerSearchListBackup key created");
                RecurseCopyKey(codemeterServers, omBackup);
                Trace.TraceInformation("ServerSearchList backed up");
                omBackup.Close();
                openMind.Close();
                codemeterServers.Close();
            } else {
                Trace.TraceInformation("ServerSearchList not found");
            }
            return 0;
        }

        private static void RestartCMService() {
            // Allows two minutes per wait. WaitForStatus throws a timeout exception if the status
            // is not reached, and Main reports that as code 1.
            TimeSpan timeout = new TimeSpan(0, 2, 0);
            using (ServiceController controller = new ServiceController()) {
                controller.ServiceName = "Codemeter.exe";
                // A running service that can stop is stopped and waited on, so the Stopped check
                // below sees the new state and starts it. A service that is already stopped is
                // only started.
                if (controller.Status == ServiceControllerStatus.Running) {
                    Trace.TraceInformation("Codemeter service running");

                    if (controller.CanStop) {
                        Trace.TraceInformation("Stopping Codemeter service...");
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                if (controller.Status == ServiceControllerStatus.Stopped) {
                    Trace.TraceInformation("Codemeter service stopped");

                    Trace.TraceInformation("Starting Codemeter service...");
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                if (controller.Status == ServiceControllerStatus.Running) {
                    Trace.TraceInformation("Codemeter service started");
                }
            }
        }


        /// <summary>
        /// Removes the backup after a restore, so a later restore run finds nothing and leaves the
        /// live list alone.
        /// </summary>
        private static void DeleteServerSearchListBackup() {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OPEN MIND", true);
            if (key != null) {
                key.DeleteSubKeyTree("ServerSearchListBackup");
                Trace.TraceInformation("ServerSearchListBackup deleted");
                key.Close();
            }
        }

        /// <summary>
        /// Restores only when both the backup and the live CurrentVersion key exist. Returns 0 even
        /// when nothing was restored.
        /// </summary>
        private static int RestoreServerSearchList() {
            RegistryKey omServers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OPEN MIND\ServerSearchListBackup");
            if (omServers != null) {
                Trace.TraceInformation("ServerSearchListBackup key found");

                RegistryKey currentVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion", true);
                if (currentVersion != null) {
                    Trace.TraceInformation(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion found");

                    RegistryKey cmList = currentVersion.OpenSubKey("ServerSearchList", true);
                    if (cmList != null) {
                        Trace.TraceInformation("ServerSearchList found");

                        cmList.Close();
                        // The live list is deleted and recreated so that it ends up holding
                        // exactly the backup's contents, with no leftover entries.
                        currentVersion.DeleteSubKeyTree("ServerSearchList");
                        Trace.TraceInformation("ServerSearchList deleted");
                    }
                    cmList = currentVersion.CreateSubKey("ServerSearchList");
                    Trace.TraceInformation("ServerSearchList created");
                    RecurseCopyKey(omServers, cmList);
                    Trace.TraceInformation("ServerSearchList restored");
                    cmList.Close();
                    // These handles are closed before the backup tree is deleted and the service
                    // is restarted.
                    currentVersion.Close();
                    omServers.Close();

                    DeleteServerSearchListBackup();

                    RestartCMService();
                } else {
                    Trace.TraceInformation(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion not found");
                    omServers.Close();
                }
            } else {
                Trace.TraceInformation("ServerSearchListBackup not found");
            }
            return 0;
        }

        static int Main(string[] args) {
            // Exit codes are 0 for a completed command, 1 if an exception was thrown, 2 for no
            // argument and 3 for an unrecognised argument.
            int retCode = 1;
            try {
                AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
                // Names the log after the assembly and the local start time in yyyyMMdd-HHmmss
                // form, so each run writes its own file in the temp folder.
                string logFileName = string.Format("{0}_{1}.txt", assembly.Name, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                Stream logStream = File.Create(Path.Combine(Path.GetTempPath(), logFileName));
                Trace.Listeners.Add(new TextWriterTraceListener(logStream));
                Trace.Listeners.Add(new ConsoleTraceListener());

                if (args.Count() > 0) {
                    // ToLower makes the match case-insensitive, so BackupServerSearchList and
                    // backupserversearchlist both select backup. Arguments after the first are
                    // ignored.
                    switch (args[0].ToLower()) {
                        case "backupserversearchlist":
                            retCode = BackupServerSearchList();
                            break;
                        case "restoreserversearchlist":
                            retCode = RestoreServerSearchList();
                            break;
                        default:
                            retCode = 3;
                            break;
                    }
                } else {
                    retCode = 2;
                }
            } catch (Exception ex) {
                Trace.TraceError(ex.Message);
                Trace.TraceError(ex.StackTrace);
            } finally {
                // Logs the code in every path, including after an exception. Flush pushes buffered
                // output to the file before the process returns.
                Trace.TraceInformation("RC: {0}", retCode);
                Trace.Flush();
            }
            return retCode;
        }

    }

}
