using System;
using System.Linq;
using System.ServiceProcess;

namespace ElteLix.Library
{
    /// <summary>
    /// Questions to the service control manager about installed services.
    /// </summary>
    public static class ServiceOperations
    {
        /// <summary>
        /// The current status of the service; a service that is not installed throws InvalidOperationException.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                return service.Status;
            }
        }

        /// <summary>
        /// True when a service of this name (case ignored, as the SCM does) is installed.
        /// </summary>
        public static bool IsServiceInstalled(string serviceName)
        {
            var services = ServiceController.GetServices();
            try
            {
                return services.Any(service => String.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                foreach (var service in services)
                {
                    service.Dispose();
                }
            }
        }
    }
}
