// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which cannot run here.
// A service is installed when the file "<name>.service" is in the current folder; it holds the status word.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : Component
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        private string StatusFile => _name + ".service";

        private ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile))
                {
                    throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
                }

                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StatusFile).Trim());
            }
        }

        /// <summary>
        /// Start writes Running even when the service already runs. The Windows service manager
        /// instead throws InvalidOperationException for a service that is already running.
        /// </summary>
        public void Start()
        {
            _ = Status;
            File.WriteAllText(StatusFile, nameof(ServiceControllerStatus.Running));
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException($"Cannot stop {_name} service on computer '.'.",
                    new Win32Exception(1062, "The service has not been started."));
            }

            File.WriteAllText(StatusFile, nameof(ServiceControllerStatus.Stopped));
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= deadline)
                {
                    // Throws System.TimeoutException, whereas the real WaitForStatus throws
                    // System.ServiceProcess.TimeoutException.
                    throw new TimeoutException($"Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(100);
            }
        }
    }
}
