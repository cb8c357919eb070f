// Stand-in for the Windows service manager, which this machine lacks and which Mono does not
// implement off Windows. It carries only what CodeMeterUtil's RestartCMService uses, and keeps a
// service's status as one word in the file <ServiceName>.status in the temp folder; no file means
// Stopped.
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped,
        Running
    }

    public class ServiceController : IDisposable {
        public string ServiceName { get; set; }

        private string StatusFile {
            get { return Path.Combine(Path.GetTempPath(), ServiceName + ".status"); }
        }

        public ServiceControllerStatus Status {
            get {
                if (!File.Exists(StatusFile)) {
                    return ServiceControllerStatus.Stopped;
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim(), true);
            }
        }

        public bool CanStop {
            get { return Status == ServiceControllerStatus.Running; }
        }

        public void Stop() {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start() {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus) {
                if (DateTime.UtcNow >= end) {
                    throw new TimeoutException(string.Format("{0} did not reach {1} in time", ServiceName, desiredStatus));
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
        }
    }
}
