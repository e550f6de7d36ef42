/*
 * Installer whose rollback and uninstall both turn off print queue monitoring, using the cluster
 * printer provider on a cluster server and the basic provider otherwise.
 */
using System.Collections;
using System.ComponentModel;

namespace ElteLix.PrintAgent.PrintTracker
{
    [RunInstaller(true)]
    public class ProjectInstaller : ElteLix.Library.BaseInstaller
    {
        public ProjectInstaller()
            : base()
        {
        }

        /// <summary>
        /// Reusing the uninstall path means a failed install leaves monitoring disabled, just as
        /// removal does.
        /// </summary>
        protected override void OnRollback(IDictionary savedState)
        {
            OnUninstall(savedState);
        }

        protected override void OnUninstall(IDictionary savedState)
        {
            if (Library.ClusterInformation.IsClusterServer)
            {
                PrintQueueMonitor.DisablePrintQueueMonitoring(new ClusterPrinterProvider());
            }
            else
            {
                PrintQueueMonitor.DisablePrintQueueMonitoring(new BasicPrinterProvider());
            }
        }
    }
}
