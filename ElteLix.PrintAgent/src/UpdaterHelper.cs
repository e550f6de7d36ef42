/*
 * Reports whether any process is running under one of the updater program names known to
 * JobProcessor, stopping at the first name with at least one process id.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using ElectronSoftware.Library;
using ElectronSoftware.Library.Exceptions;
using ElectronSoftware.Library.Threading;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Commands;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.InteropService;
using ElteLix.PrintAgent.Registration;
using ElteLix.Utilities;
using Task = System.Threading.Tasks.Task;

namespace ElteLix.PrintAgent
{
    public static class UpdaterHelper
    {
        public static bool IsKnownUpdaterRunning()
        {
            foreach (string updaterName in JobProcessor.KnownUpdaterProgramNames)
            {
                // Names are matched through ProcessUtil.GetPidByName; an empty name list gives
                // false.
                if (ProcessUtil.GetPidByName(updaterName).Any())
                {
                    return true;
                }
            }

            return false;
        }

    }
}
