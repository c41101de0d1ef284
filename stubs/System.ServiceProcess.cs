// Stand-in for the Windows service manager: one file of Name=value lines per service in the folder SCM_ROOT names;
// the last Status line counts. There is no service program to run: starting marks it Running.
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceAccount
    {
        LocalSystem = 2
    }

    public enum ServiceStartMode
    {
        Automatic = 2
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            var account = Parent.Installers.OfType<ServiceProcessInstaller>().First().Account;
            var path = ServiceController.RecordPath(ServiceName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[]
            {
                $"DisplayName={DisplayName}", $"Description={Description}", $"StartType={StartType}", $"Account={account}", "Status=Stopped"
            });
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Rollback(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            File.Delete(ServiceController.RecordPath(ServiceName));
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        internal static string RecordPath(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("SCM_ROOT") ?? "/tmp/scm", name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                // Status rereads the record file on every get, while the framework's
                // ServiceController caches it until Refresh is called.
                var status = File.ReadAllLines(ExistingRecord()).Last(line => line.StartsWith("Status=")).Substring("Status=".Length);
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
            }
        }

        public void Start()
        {
            // The record turns Running at once here, whereas the framework's Start only asks the
            // service manager to start the service and returns, often while it is still
            // StartPending.
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void Dispose()
        {
        }

        private string ExistingRecord()
        {
            var path = RecordPath(name);
            if (!File.Exists(path))
                throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
            return path;
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            File.AppendAllLines(ExistingRecord(), new[] { $"Status={status}" });
        }
    }
}
