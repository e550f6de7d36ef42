using System.ServiceProcess;
using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// This fault test ensures that the COM TaskMaster is running.
    /// </summary>
    internal class ComTaskMasterFaultTest : IFaultTest
    {
        #region Constructors

        /// <summary>
        /// Construct a COM TaskMaster fault test.
        /// </summary>
        public ComTaskMasterFaultTest()
        { }
        
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Checks to see if the COM TaskMaster is running.
        /// </summary>
        /// <param name="errorMessage">Fault message to log and/or send.</param>
        /// <returns>True if the COM TaskMaster is not running, otherwise false.</returns>
        public bool IsFaulted(out string errorMessage)
        {
            Log.ReportDebug(10, "[ComTaskMasterFaultTest.IsFaulted] Checking whether the COM TaskMaster is running.");

            // Starts as faulted so that a missing service counts as a fault, not only a stopped
            // one.
            bool faulted = true;
            errorMessage = null;

            // The service name must match the installed service name exactly; a mismatch always
            // reports a fault.
            if (ServiceOperations.IsServiceInstalled("HP GarnoDor Service"))
            {
                // Any state other than Running, including StartPending, counts as a fault.
                faulted = (ServiceControllerStatus.Running != ServiceOperations.GetServiceStatus("HP GarnoDor Service"));
            }

            if (faulted)
            {
                errorMessage = SR.FaultComTaskMasterNotRunning;
            }

            return faulted;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets the name of the fault test.
        /// </summary>
        public string TestName
        {
            get { return "ComTaskMaster Test"; }
        }

        #endregion Properties
    }
}
