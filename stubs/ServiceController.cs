// Stand-in for the Windows service manager, which this machine lacks: it keeps each named
// service's status for the life of the process, Stopped at first.
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace windows_exporter_controller
{
    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> statuses = new Dictionary<string, ServiceControllerStatus>();
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status => statuses.TryGetValue(name, out var status) ? status : ServiceControllerStatus.Stopped;

        /// <summary>
        /// Start takes effect at once and never throws in this stub, unlike the real class, where
        /// the service first passes through StartPending.
        /// </summary>
        public void Start() => statuses[name] = ServiceControllerStatus.Running;

        public void Stop() => statuses[name] = ServiceControllerStatus.Stopped;

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new System.ServiceProcess.TimeoutException($"Service {name} did not reach {desiredStatus}.");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
