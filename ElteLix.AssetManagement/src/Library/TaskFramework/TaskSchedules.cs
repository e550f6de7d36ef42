/*
 * Keeps a lock-guarded list of task schedules and pairs each one with an ExecuteTaskSchedule. The
 * executioner is started when its schedule is added or deserialized, and stopped when the schedule
 * is removed. Add, Remove and the indexer setter all take _locker, and the Update merge reuses Add
 * and Remove, so executioners stay in step with the list. Executioner events feed
 * UpdateTaskExecutionHistory. When history is enabled, it reads the JSON history file, appends or
 * updates a record, trims old entries and writes the file back under its own lock. The list
 * round-trips as XML through a shared DataContractSerializer, and loading it starts every
 * schedule.
 */
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.TaskFramework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// List of task schedules
    /// </summary>
    [DataContract(Namespace = "http://schemas.evritro.com/ElteLix/TaskFramework")]
    public class TaskSchedules : BaseDataContract, IEnumerable<TaskSchedule>
    {
        /// <summary>
        /// The serialized member is this property rather than the field, so deserialization goes
        /// through the setter and attaches property handlers to every loaded schedule. The getter
        /// creates an empty list on first use, so callers never see null.
        /// </summary>
        [DataMember(IsRequired = false)]
        private List<TaskSchedule> Schedules
        {
            get
            {
                if (_taskSchedules == null)
                {
                    _taskSchedules = new List<TaskSchedule>();
                }

                return _taskSchedules;
            }
            set
            {
                // Kept before SetProperty replaces the field, so that handlers can be detached
                // from the old list's schedules before the new list's schedules are attached.
                var previousTaskSchedules = _taskSchedules;

                SetProperty("Schedules", ref _taskSchedules, value);

                previousTaskSchedules.IfNotNull(taskSchedules =>
                {
                    foreach (var taskSchedule in taskSchedules)
                    {
                        RemovePropertyEventHandlers(taskSchedule);
                    }
                });

                _taskSchedules.IfNotNull(taskSchedules =>
                {
                    foreach (var taskSchedule in taskSchedules)
                    {
                        AddPropertyEventHandlers(taskSchedule);
                    }
                });
            }
        }
        private List<TaskSchedule> _taskSchedules;

        /// <summary>
        /// The date and time of the most recent modification to the scheduler (or this list of schedules).
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime LastModifiedTimeUtc
        {
            get
            {
                return _lastModifiedTimeUtc;
            }

            set
            {
                // Each value passes through ArgumentValidator.ValidateDateTimeIsUtc before
                // SetProperty stores it and raises the change notification.
                SetProperty("LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc(value).Value);
            }
        }
        private DateTime _lastModifiedTimeUtc;

        #region Task Schedule Executioners

        /// <summary>
        /// Holds one executioner per schedule, matched to its TaskSchedule with ==. Add, Remove and
        /// OnDeserialized create the list lazily.
        /// </summary>
        private List<ExecuteTaskSchedule> _taskScheduleExecutioners;

        /// <summary>
        /// Add a task scheduled to run.
        /// </summary>
        /// <param name="taskSchedule"></param>
        /// <returns></returns>
        public TaskSchedule Add(TaskSchedule taskSchedule)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskSchedule", taskSchedule);

            // A blank identifier is replaced by a new GUID in upper case. Lookups through
            // TaskSchedule(string) compare case-sensitively, so they must use that exact form.
            if (taskSchedule.Identifier.IsNullOrWhiteSpace())
            {
                taskSchedule.Identifier = System.Guid.NewGuid().ToString().ToUpper();
            }

            lock (_locker)
            {
                Schedules.Add(taskSchedule);
                AddPropertyEventHandlers(taskSchedule);
                this.OnPropertyChanged("Schedules");

                if (_taskScheduleExecutioners == null)
                {
                    _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
                }

                ExecuteTaskSchedule taskScheduleExecutioner = new ExecuteTaskSchedule(taskSchedule);
                // Subscribed before Start so that events from the first run are seen. Events whose
                // context is not a CancelableTask are ignored. Only operations whose value
                // TaskExecuteOperationStatus defines are recorded, converted to the enum by name
                // with Enum.Parse.
                taskScheduleExecutioner.OnTaskExecutionOperated += RecordTaskExecutionOperation;
                _taskScheduleExecutioners.Add(taskScheduleExecutioner);

                // Started while _locker is still held, so StartTask and StopTask, which search the
                // list under the same lock, find the executioner only after it has been added and
                // started.
                taskScheduleExecutioner.Start();
            }

            return taskSchedule;
        }

        /// <summary>
        /// Remove a scheduled task from the list of scheduled tasks.
        /// </summary>
        /// <param name="taskSchedule"></param>
        public void Remove(TaskSchedule taskSchedule)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskSchedule", taskSchedule);

            lock (_locker)
            {
                // Removes the schedule first, then stops and drops the executioner whose
                // TaskSchedule is the same object; when none matches, only the list and handlers
                // change. The change notification is raised even when the schedule was not in the
                // list.
                Schedules.Remove(taskSchedule);
                RemovePropertyEventHandlers(taskSchedule);
                this.OnPropertyChanged("Schedules");

                if (_taskScheduleExecutioners == null)
                {
                    _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
                }

                _taskScheduleExecutioners.FirstOrDefault(taskScheduleExecutioner => taskScheduleExecutioner.TaskSchedule == taskSchedule).IfNotNull(taskSchedulerExecutioner =>
                {
                    taskSchedulerExecutioner.Stop();
                    _taskScheduleExecutioners.Remove(taskSchedulerExecutioner);
                });
            }
        }

        /// <summary>
        /// Remove a scheduled task from the list of scheduled tasks.
        /// </summary>
        /// <param name="taskIdentifier"></param>
        public void Remove(string taskIdentifier)
        {
            // Passes the lookup result on unchanged, so an unknown identifier reaches the other
            // overload as null and meets its argument check.
            this.Remove(this.TaskSchedule(taskIdentifier));
        }

        #endregion Task Schedule Executioners

        /// <summary>
        /// Return a task schedule by the schedule identifier.
        /// </summary>
        /// <param name="taskScheduelIdentifier"></param>
        /// <returns></returns>
        public TaskSchedule TaskSchedule(string taskScheduelIdentifier)
        {
            // string.Equals is an ordinal, case-sensitive comparison, and null is returned when
            // nothing matches. The search runs over the snapshot that GetEnumerator copies under
            // _locker.
            return this.FirstOrDefault(task => task.Identifier.Equals(taskScheduelIdentifier));
        }

        /// <summary>
        /// Update the task scheduler with the source list of scheduled tasks.
        /// This method will determine the changes that need to be made to the current list of tasks based
        /// on the new list of tasks passed into this method.  This ensures minimal change notifications.
        /// Any changes deemed necessary to adjust the current list of tasks to duplicate the new list of tasks
        /// are applied to the tasks.
        /// 
        /// The new list of tasks in the source should already include the latest modifications to the data.
        /// </summary>
        /// <param name="source"></param>
        public void Update(TaskSchedules source)
        {
            // Property events are held back for the whole merge, and LastModifiedTimeUtc is
            // stamped only if ResumePropertyEvents returns true at the end. Schedules with the
            // same Identifier on both sides are merged in place through TaskSchedule.Update
            // instead of being replaced.
            SuspendPropertyEvents();

            // (1) Update the collection of scheduled tasks.
            source.Schedules.IfNotNull(taskSchedules =>
            {
                foreach (var merge in this.Join(taskSchedules
                    , outer => outer.Identifier
                    , inner => inner.Identifier
                    , (outer, inner) => new { Current = outer, Merge = inner }))
                {
                    merge.Current.Update(merge.Merge);
                }

                // Both sequences use the default equality of TaskSchedule and are deferred, so
                // each is computed when its loop begins. That means add is worked out after the
                // removals. Removing while iterating is possible because enumerating this yields a
                // copy. Example: current A, B and source B, C give remove A, then add C.
                var remove = this.Except(taskSchedules);
                var add = taskSchedules.Except(this);

                foreach (var taskSchedule in remove)
                {
                    Remove(taskSchedule);
                }

                foreach (var taskSchedule in add)
                {
                    Add(taskSchedule);
                }
            });

            // (2) Update the properties.
            if (ResumePropertyEvents())
            {
                LastModifiedTimeUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// If this setting is enabled then the Task framework will record the history of all scheduled task executions.
        /// </summary>
        public bool EnableTaskExecutionHistory
        {
            // Not a data member, so it is not saved with the XML and is false after construction
            // or loading. History is written only while it is true.
            get;
            set;
        }

        /// <summary>
        /// Age limit to apply to task execution history records.  Execution history older than this age will be deleted
        /// as a maintenance action to manage the size of the history record.
        /// </summary>
        public TimeSpan TaskExecutionHistoryAgeLimit
        {
            get
            {
                return _taskExecutionHistoryAgeLimit;
            }
            set
            {
                _taskExecutionHistoryAgeLimit = value;
            }
        }
        /// <summary>
        /// Also not serialized. A history record is kept while its end time, or its start time if
        /// it has none, lies within this span before the current UTC time.
        /// </summary>
        private TimeSpan _taskExecutionHistoryAgeLimit = TimeSpan.FromDays(31 /* days */);

        /// <summary>
        /// Location of the Task Execution histor file.
        /// </summary>
        private string TaskExecutionHistoryFilePath
        {
            get
            {
                // The file sits in the application data directory and holds JSON despite its .txt
                // extension. Every history update reads and rewrites the whole file.
                return Path.Combine(Configuration.AssetManagementConfiguration.ApplicationDataDirectory, "TaskExecutionHistory.txt");
            }
        }
        /// <summary>
        /// Guards the read-modify-write of the history file, separately from _locker, which guards
        /// the schedule list.
        /// </summary>
        private object _tasksExecutionHistoryLock = new object();

        /// <summary>
        /// Not readonly because OnDeserialized must create it: DataContractSerializer does not run
        /// field initializers, so after loading this field would otherwise be null.
        /// </summary>
        private object _locker = new object();

        /// <summary>
        /// Records a run operation of an executioner in the task execution history.
        /// </summary>
        private void RecordTaskExecutionOperation(object sender, OperationEventArgs e)
        {
            CancelableTask cancelableTask = e.Context as CancelableTask;

            if (cancelableTask != null && Enum.IsDefined(typeof(TaskExecuteOperationStatus), e.Operation))
            {
                TaskExecuteOperationStatus status = (TaskExecuteOperationStatus)Enum.Parse(typeof(TaskExecuteOperationStatus), e.Operation.ToString());
                UpdateTaskExecutionHistory(new TaskExecutionHistory(cancelableTask.Task.Identifier.ToString()
                    , cancelableTask.UniqueID
                    , cancelableTask.CreatedUTCTime
                    , status
                    ));
            }
        }

        /// <summary>
        /// Update the Task Execution History record.
        /// </summary>
        /// <param name="taskHistory"></param>
        private void UpdateTaskExecutionHistory(TaskExecutionHistory taskHistory)
        {
            // Returns before logging, so nothing about a run is recorded or logged while history
            // is off.
            if (!this.EnableTaskExecutionHistory)
            {
                return;
            }

            Logger.Log("[TaskSchedules](UpdateTaskExecutionHistory) {0} - {1}", taskHistory.TaskName, taskHistory.Status);

            lock (_tasksExecutionHistoryLock)
            {
                // Loaded unfiltered because SaveTaskExecutionHistory trims old records before
                // writing. History is grouped into one queue per TaskName, created on the first
                // event for that name.
                var taskExecutionHistory = LoadTaskExecutionHistory(false);
                if (taskExecutionHistory == null)
                {
                    return;
                }

                Queue<TaskExecutionHistory> tasks;

                if (!taskExecutionHistory.TryGetValue(taskHistory.TaskName, out tasks))
                {
                    tasks = new Queue<TaskExecutionHistory>();
                    taskExecutionHistory.Add(taskHistory.TaskName, tasks);
                }

                // A succeeded or already-running event appends a new record. Any other status
                // updates the status and end time of the queued record with the same ID. If no
                // such record is queued, for example because it aged out, that event is dropped.
                if (taskHistory.Status == TaskExecuteOperationStatus.OperationSucceeded
                    || taskHistory.Status == TaskExecuteOperationStatus.OperationErrorInstanceAlreadyRunning)
                {
                    tasks.Enqueue(taskHistory);                    
                }
                else
                {
                    TaskExecutionHistory existing = tasks.FirstOrDefault(t => t.ID.Equals(taskHistory.ID));
                    if (existing != null)
                    {
                        existing.Status = taskHistory.Status;
                        existing.EndUtcTime = taskHistory.EndUtcTime;
                    }
                }

                // Written back while the lock is still held, so two events for the same task
                // cannot both read the old file and lose each other's change.
                SaveTaskExecutionHistory(taskExecutionHistory);
            }
        }

        /// <summary>
        /// Filter the task execution history record based on the age filtering properties.
        /// </summary>
        /// <param name="taskExecutionHistory"></param>
        private void FilterTaskExecutionHistory(Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory)
        {
            // Drops records from the front of each queue and stops at the first recent one, so
            // queues are taken to be in enqueue order. Example: a 31-day limit on day 40 gives a
            // cut-off of day 9. A queue ending on days 5, 12 and 7 loses day 5 and keeps days 12
            // and 7, since trimming stops at day 12. Queues that empty stay in the dictionary
            // under their name.
            var cutOff = DateTime.UtcNow - this.TaskExecutionHistoryAgeLimit;
            foreach (var kvp in taskExecutionHistory)
            {
                var queue = kvp.Value;
                while (queue.Count > 0)
                {
                    var task = queue.Peek();

                    if ((task.EndUtcTime.HasValue ? task.EndUtcTime.Value : task.StartUtcTime) >= cutOff)
                    {
                        break;
                    }

                    queue.Dequeue();
                }
            }
        }

        /// <summary>
        /// Return the history cache in a form where it can be easily serialized.
        /// </summary>
        public Dictionary<string, IEnumerable<TaskExecutionHistory>> GetTaskExecutionHistory()
        {
            lock (_tasksExecutionHistoryLock)
            {
                // Returns a trimmed copy read from the file without writing it back. Each queue is
                // exposed as an IEnumerable so the result serializes easily.
                return LoadTaskExecutionHistory(true).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.AsEnumerable());
            }
        }

        /// <summary>
        /// Load the task execution history record.  This is a rather primitive serialization mechanism
        /// but works for our purposes.
        /// </summary>
        /// <param name="filterHistory"></param>
        /// <returns></returns>
        private Dictionary<string, Queue<TaskExecutionHistory>> LoadTaskExecutionHistory(bool filterHistory)
        {   
            // Starts empty, so a missing file gives an empty history. On a read failure the error
            // is logged; an unfiltered load then gives null so the update writes nothing, while a
            // filtered load gives this empty dictionary.
            Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory = new Dictionary<string, Queue<TaskExecutionHistory>>();

            try
            {
                if (File.Exists(this.TaskExecutionHistoryFilePath))
                {
                    using (var fileStream = File.OpenRead(this.TaskExecutionHistoryFilePath))
                    {
                        taskExecutionHistory = (Dictionary<string, Queue<TaskExecutionHistory>>)new System.Runtime.Serialization.Json.DataContractJsonSerializer(taskExecutionHistory.GetType()).ReadObject(fileStream);
                    }

                    if (filterHistory)
                    {
                        FilterTaskExecutionHistory(taskExecutionHistory);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[TaskSchedules](LoadTaskExecutionHistory) Failed to load task execution history from the file '{0}'. {1}", this.TaskExecutionHistoryFilePath, ex.Message);
                if (!filterHistory)
                {
                    return null;
                }
            }

            return taskExecutionHistory;
        }

        /// <summary>
        /// Save the task execution history record.
        /// </summary>
        /// <param name="taskExecutionHistory"></param>
        private void SaveTaskExecutionHistory(Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory)
        {
            // Trims the dictionary passed in before writing it, so the caller's instance changes
            // as well.
            FilterTaskExecutionHistory(taskExecutionHistory);

            try
            {
                // CreateText creates or truncates the file. The JSON is written straight to the
                // underlying stream, and write failures are logged rather than thrown.
                using (var fileStream = File.CreateText(this.TaskExecutionHistoryFilePath))
                {
                    new System.Runtime.Serialization.Json.DataContractJsonSerializer(taskExecutionHistory.GetType()).WriteObject(fileStream.BaseStream, taskExecutionHistory);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[TaskSchedules](SaveTaskExecutionHistory) Failed to save task execution history to the file '{0}'. {1}", this.TaskExecutionHistoryFilePath, ex.Message);
            }
        }

        #region Start/Stop Task
        
        /// <summary>
        /// Start now a scheduled task.
        /// </summary>
        /// <param name="taskSchedule"></param>
        /// <param name="task"></param>
        public TaskOperationResponse StartTask(TaskSchedule taskSchedule, Task task)
        {
            ExecuteTaskSchedule taskScheduleExecutioner = null;
            lock (_locker)
            {
                // The executioner is found under _locker but started outside it, so the list lock
                // is not held while Start runs. Returns null when the schedule has no executioner.
                taskScheduleExecutioner = (_taskScheduleExecutioners ?? new List<ExecuteTaskSchedule>()).FirstOrDefault(item => item.TaskSchedule == taskSchedule);
            }

            if (taskScheduleExecutioner != null)
            {
                CancelableTask cancelableTask = taskScheduleExecutioner.Start(task);
                // Returns the new run's InstanceIdentifier converted with ToString.
                return new TaskOperationResponse { InstanceIdentifier = cancelableTask.InstanceIdentifier.ToString() };
            }

            return null;
        }

        /// <summary>
        /// Stop a currently running instance of a task.
        /// </summary>
        /// <param name="taskSchedule"></param>
        /// <param name="task"></param>
        /// <param name="instanceIdentifier"></param>
        public TaskOperationResponse StopTask(TaskSchedule taskSchedule, Task task, object instanceIdentifier)
        {
            ExecuteTaskSchedule taskScheduleExecutioner = null;
            lock (_locker)
            {
                taskScheduleExecutioner = (_taskScheduleExecutioners ?? new List<ExecuteTaskSchedule>()).FirstOrDefault(item => item.TaskSchedule == taskSchedule);
            }

            if (taskScheduleExecutioner != null)
            {
                // Returns null both when the schedule has no executioner and when Stop returns
                // null for the given task and instance.
                CancelableTask cancelableTask = taskScheduleExecutioner.Stop(task, instanceIdentifier);

                if (cancelableTask != null)
                {
                    return new TaskOperationResponse { InstanceIdentifier = cancelableTask.InstanceIdentifier.ToString() };
                }
            }

            return null;
        }

        #endregion Start/Stop Task

        /// <summary>
        /// Return a task schedule by the schedule identifier.
        /// </summary>
        /// <param name="taskScheduelIdentifier"></param>
        /// <returns></returns>
        public TaskSchedule this[string taskScheduelIdentifier]
        {
            get
            {
                lock (_locker)
                {
                    // Throws KeyNotFoundException rather than returning null, unlike
                    // TaskSchedule(string). Monitor locks are reentrant, so taking _locker again
                    // inside the enumerator does not block.
                    var taskSchedule = this.TaskSchedule(taskScheduelIdentifier);

                    if (taskSchedule == null)
                    {
                        throw new KeyNotFoundException();
                    }

                    return taskSchedule;
                }
            }
            set
            {
                // A value with a blank identifier takes the key as its identifier. A value with a
                // different identifier is rejected before anything changes. Assigning null removes
                // the schedule for that key.
                if (value != null)
                {
                    if (value.Identifier.IsNullOrWhiteSpace())
                    {
                        value.Identifier = taskScheduelIdentifier;
                    }

                    if (value.Identifier != taskScheduelIdentifier)
                    {
                        throw new Exception(string.Format("[TaskSchedulers] (this[{0}]) Attempting to set task with mis-matching identifiers.", taskScheduelIdentifier));
                    }
                }

                lock (_locker)
                {
                    // Replacement is done as Remove then Add, which stops the old executioner and
                    // starts a new one. The nested locks succeed because this thread already holds
                    // _locker. The notification names TaskSchedules and fires only when
                    // ResumePropertyEvents returns true.
                    SuspendPropertyEvents();

                    var existingTaskSchedule = this.TaskSchedule(taskScheduelIdentifier);
                    if (existingTaskSchedule != null)
                    {
                        this.Remove(existingTaskSchedule);
                    }

                    if (value != null)
                    {
                        this.Add(value);
                    }

                    if (ResumePropertyEvents())
                    {
                        OnPropertyChanged("TaskSchedules");
                    }
                }
            }
        }

        #region Enumeration

        public IEnumerator<TaskSchedule> GetEnumerator()
        {
            IEnumerable<TaskSchedule> taskSchedules = null;

            // The list is copied under the lock and yielded afterwards, so callers can iterate
            // while schedules are added or removed. Because this is an iterator, the lock is taken
            // on the first MoveNext, not when GetEnumerator is called.
            lock (_locker)
            {
                IEnumerable<TaskSchedule> schedules = this.Schedules;
                taskSchedules = new List<TaskSchedule>(schedules != null ? schedules : Enumerable.Empty<TaskSchedule>());
            }

            foreach (var taskSchedule in taskSchedules)
            {
                yield return taskSchedule;
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
        #region Serialization

        [OnDeserializing]
        void OnDeserializing(StreamingContext streamingContext)
        {
            // Runs before members are read, so a LastModifiedTimeUtc in the XML replaces this
            // value. The current time remains only when the XML has none.
            this.LastModifiedTimeUtc = DateTime.UtcNow;
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext streamingContext)
        {
            if (_taskScheduleExecutioners == null)
            {
                _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
            }

            if (_tasksExecutionHistoryLock == null)
            {
                _tasksExecutionHistoryLock = new object();
                _taskExecutionHistoryAgeLimit = TimeSpan.FromDays(31 /* days */);
            }

            // Every loaded schedule gets an executioner that starts at once, so loading XML begins
            // running its tasks.
            foreach (var taskSchedule in Schedules)
            {
                ExecuteTaskSchedule taskScheduleExecutioner = new ExecuteTaskSchedule(taskSchedule);
                taskScheduleExecutioner.OnTaskExecutionOperated += RecordTaskExecutionOperation;
                _taskScheduleExecutioners.Add(taskScheduleExecutioner);

                taskScheduleExecutioner.Start();
            }

            if (_locker == null)
            {
                _locker = new Object();
            }
        }

        /// <summary>
        /// Serialized cache for the <see cref="DataContractSerializer"/>.
        /// </summary>
        private static DataContractSerializer _serializer;

        /// <summary>
        /// Cached static <see cref="DataContractSerializer"/>.
        /// </summary> 
        private static DataContractSerializer Serializer
        {
            get
            {
                if (_serializer == null)
                {
                    // Built on first use, then shared by every instance and by the static
                    // Deserialize methods.
                    _serializer = new DataContractSerializer(typeof(TaskSchedules));
                }

                return _serializer;
            }
        }

        /// <summary>
        /// Serialize this schedule to xml.
        /// </summary>
        /// <returns></returns>
        public virtual string Serialize()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Rewound so that the reader starts at the beginning of the XML just written.
                Serializer.WriteObject(memoryStream, this);
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (StreamReader streamReader = new StreamReader(memoryStream))
                {
                    return (streamReader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Deserialize xml into the equivalent object.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="obj"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static bool Deserialize(string xml, out TaskSchedules obj, out Exception exception)
        {
            // Try-style wrapper: on a failure it returns false, leaves obj null and hands back the
            // exception instead of throwing.
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(xml);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return (false);
            }
        }

        /// <summary>
        /// Deserialize an xml string to an instance of this object.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static bool Deserialize(string xml, out TaskSchedules obj)
        {
            Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }

        /// <summary>
        /// Deserialize an xml string to an instance of this object.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static TaskSchedules Deserialize(string xml)
        {
            using (StringReader stringReader = new StringReader(xml))
            {
                // Reading the XML runs OnDeserializing and OnDeserialized, so a successful result
                // already has an executioner started for each schedule.
                return (TaskSchedules)Serializer.ReadObject(XmlReader.Create(stringReader));
            }
        }

        /// <summary>
        /// Save this task schedule to a file.
        /// </summary>
        /// <param name="fileName"></param>
        public virtual bool SaveToFile(string fileName, out Exception exception)
        {
            exception = null;
            try
            {
                // Same try-style pattern as Deserialize, capturing any exception from SaveToFile.
                this.SaveToFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return (false);
            }
        }

        /// <summary>
        /// Save this task schedule to a file.
        /// </summary>
        /// <param name="fileName"></param>
        public virtual void SaveToFile(string fileName)
        {
            // Holds _locker while serializing, so the list cannot change between being read and
            // being written. CreateText overwrites any existing file, and WriteLine adds a
            // trailing line break.
            lock (_locker)
            {
                FileInfo fileInfo = new FileInfo(fileName);
                using (StreamWriter streamWriter = fileInfo.CreateText())
                {
                    streamWriter.WriteLine(Serialize());
                }
            }
        }

        /// <summary>
        /// Load a task schedule xml file and create an equivalent <see cref="TaskSchedules"/> object.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="obj"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static bool LoadFromFile(string fileName, out TaskSchedules obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return (false);
            }
        }

        /// <summary>
        /// Load a task schedule xml file and create an equivalent <see cref="TaskSchedules"/> object.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool LoadFromFile(string fileName, out TaskSchedules obj)
        {
            Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        /// <summary>
        /// Load a task schedule xml file and create an equivalent <see cref="TaskSchedules"/> object.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static TaskSchedules LoadFromFile(string fileName)
        {
            // Reads the whole file and deserializes it, which starts the loaded schedules. A
            // missing file or invalid XML throws here, and the try-style overloads catch it.
            return Deserialize(File.ReadAllText(fileName));
        }

        #endregion Serialization
    }
}
