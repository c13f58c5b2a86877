// Stand-in for the Windows service control manager as reached through System.ServiceProcess's
// ServiceController (Mono's throws NotImplementedException on Linux). Each service's state is one
// file, named after the service, in the folder ServiceControl under the temp directory, holding the
// status's name; no file means the service is not installed. Writing Stopped there installs it.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string stateFile;

        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
            stateFile = Path.Combine(Path.Combine(Path.GetTempPath(), "ServiceControl"), name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(stateFile))
                    throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(stateFile).Trim());
            }
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "start");
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "stop");
        }

        // A status file holds no handle, so there is nothing to release.
        public void Dispose()
        {
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to, string action)
        {
            if (Status != from)
                throw new InvalidOperationException("Cannot " + action + " service " + name + " on computer '.'.");
            File.WriteAllText(stateFile, to.ToString());
        }
    }
}
