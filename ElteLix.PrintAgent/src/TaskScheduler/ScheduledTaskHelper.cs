/*
 * Base for Windows Task Scheduler jobs. Subclasses supply the name, description, executable and
 * arguments. Schedule registers a task that runs the executable from the install directory on an
 * hourly, daily, weekly or monthly trigger. Schedule and UnSchedule then open a fresh TaskService,
 * look the task up by name, and log whether it is present.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using ElteLix.Library;

namespace ElteLix.PrintAgent.TaskScheduler
{
    public abstract partial class ScheduledTaskHelper
    {
        public abstract string TaskName { get; }
        public abstract string Description { get; }
        public abstract string ExeArgs { get; }
        public abstract string ExeFile { get; }

        /// <summary>
        /// Internal, so only types in this assembly can derive from it.
        /// </summary>
        internal ScheduledTaskHelper()
        {
        }

        public void Schedule(
            Contracts.AgentSettings.ScheduleFrequency runFrequency, 
            int runDay, 
            TimeSpan startTime, 
            TimeSpan endTime)
        {
            var fullExeFilePath = Utilities.PathCombine(LocalConfig.Current.BaseInstallPath, ExeFile);

            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Version = LocalConfig.Current.CurrentVersion;
                td.RegistrationInfo.Author = "ElteLix";
                td.RegistrationInfo.Description = this.Description;

                // endTime is used only by the hourly schedule and runDay only by the weekly and
                // monthly ones; any other frequency adds no trigger.
                switch (runFrequency)
                {
                    case Contracts.AgentSettings.ScheduleFrequency.Hourly:
                        SetHourlySchedule(td, startTime, endTime);
                        break;
                    case Contracts.AgentSettings.ScheduleFrequency.Daily:
                        SetDailySchedule(td, startTime);
                        break;
                    case Contracts.AgentSettings.ScheduleFrequency.Weekly:
                        SetWeeklySchedule(td, startTime, runDay);
                        break;
                    case Contracts.AgentSettings.ScheduleFrequency.Monthly:
                        SetMonthlySchedule(td, startTime, runDay);
                        break;
                }

                td.Actions.Add(new ExecAction(fullExeFilePath, ExeArgs));

                TaskFolder tf = ts.RootFolder;
                // CreateOrUpdate replaces an existing task of the same name, so calling Schedule
                // again changes the schedule instead of adding a second task.
                tf.RegisterTaskDefinition(this.TaskName, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.ServiceAccount);
            }

            using (TaskService ts = new TaskService())
            {
                if (ts.GetTask(this.TaskName) != null)
                {
                    Log.ReportInfo("Successfully Scheduled: '{0}' to launch at {1}",
                        this.TaskName, startTime.ToString());
                }
                else
                {
                    Log.ReportInfo("Failed to Successfully Schedule: '{0}'", this.TaskName);
                }
            }
        }

        public void UnSchedule()
        {
            using (TaskService ts = new TaskService())
            {
                TaskFolder tf = ts.RootFolder;
                // false suppresses the exception when no task of that name exists, so a second
                // UnSchedule only logs success again.
                tf.DeleteTask(this.TaskName, false);
            }

            using (TaskService ts = new TaskService())
            {
                if (ts.GetTask(this.TaskName) != null)
                {
                    Log.ReportInfo("Failed to Successfully Unschedule: '{0}'", this.TaskName);
                }
                else
                {
                    Log.ReportInfo("Successfully Unscheduled: '{0}'", this.TaskName);
                }
            }
        }
    }
}
