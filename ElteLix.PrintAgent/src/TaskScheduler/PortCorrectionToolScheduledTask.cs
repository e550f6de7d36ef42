/*
 * Supplies ScheduledTaskHelper with the port correction tool task's fixed name, description and
 * executable. Schedule resolves the executable against the install directory and registers it to
 * run with no arguments on the chosen trigger.
 */
namespace ElteLix.PrintAgent.TaskScheduler
{
    public class PortCorrectionToolScheduledTask : ScheduledTaskHelper
    {
        public PortCorrectionToolScheduledTask()
            : base() { }

        public override string TaskName
        {
            get { return "Evritro Print Agent Port Correction Tool"; }
        }

        public override string Description
        {
            get { return "Treats the revenue and cost code ports of the EvritroPrintAgent printer with the EvritroInstallAgent#device-id#[paused] port depending on how the device interacts with passthrough jobs"; }
        }

        public override string ExeArgs
        {
            get { return ""; }
        }

        public override string ExeFile
        {
            get { return "JobProcessor.Plugin.SPP.PortCorrectionTool.exe"; }
        }
    }
}
