/*
 * Supplies ScheduledTaskHelper with the HR export task's fixed name, description and executable.
 * Schedule combines the executable with the install path and runs it with no arguments.
 */
namespace ElteLix.PrintAgent.TaskScheduler
{
    public class HrExportScheduledTask : ScheduledTaskHelper
    {
        public HrExportScheduledTask()
            : base() { }

        public override string TaskName
        {
            get { return "Evritro Print Agent HR Export"; }
        }

        public override string Description
        {
            get { return "Handles exporting of data for Evritro print management"; }
        }

        public override string ExeArgs
        {
            get { return ""; }
        }

        public override string ExeFile
        {
            get { return "EvritroHrExport.exe"; }
        }
    }
}
