// Stand-in for the framework's System.ServiceProcess, which Mono does not implement. The
// services are the machine description's lines "Service.<service name>=<status name>".
using System;
using System.Linq;
using WindowsHost;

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

    public class ServiceController
    {
        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        /// <summary>
        /// Lists only the services in the description, not the host's, and an unknown status name
        /// makes Enum.Parse throw.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            var machine = Machine.Read();
            if (machine == null)
            {
                return new ServiceController[0];
            }
            return machine.Where(pair => pair.Key.StartsWith("Service."))
                .Select(pair => new ServiceController
                {
                    ServiceName = pair.Key.Substring("Service.".Length),
                    Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), pair.Value)
                })
                .ToArray();
        }
    }
}
