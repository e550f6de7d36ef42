/*
 * Keeps a lock-guarded list of task schedules and pairs each one added or deserialized with an
 * executioner that is started at once. Add and Remove keep the list, the property-change handlers
 * and the executioners in step, and Update reconciles against another instance by identifier.
 * Executioners report run operations to RecordTaskExecutionOperation. When history is enabled,
 * that handler rewrites a JSON history file, keyed by task name and trimmed by age. StartTask and
 * StopTask find the executioner for a schedule and forward a single run or stop. The whole
 * collection round-trips as data contract XML.
 */
namespace ElteLix.AssetManagement.Library.TaskFramework
{
    using ElteLix.AssetManagement.Configuration;
    using ElteLix.AssetManagement.Library.Communications;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using ElteLix.AssetManagement.Library.Processing;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Xml;

    #region Public Types

    /// <summary>
    /// Enumeration, and so every LINQ query over this class, works on a copy of the schedule list
    /// taken under _locker.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/ElteLix/TaskFramework")]
    public class TaskSchedules : BaseDataContract, IEnumerable<TaskSchedule>
    {
        /// <summary>
        /// A locker to support synchronization on the class
        /// </summary>
        private object _locker = new object();

        /// <summary>
        /// The backing field for the TaskExecutionHistoryAgeLimit property.
        /// </summary>
        private TimeSpan _taskExecutionHistoryAgeLimit = TimeSpan.FromDays(31);

        /// <summary>
        /// A locker to support synchronization on the class
        /// </summary>
        private object _tasksExecutionHistoryLock = new object();

        /// <summary>
        /// The backing field for the <see cref="Schedules"/> property
        /// </summary>
        private List<TaskSchedule> _taskSchedules;

        /// <summary>
        /// The backing field for the <see cref="LastModifiedTimeUtc"/> property
        /// </summary>
        private DateTime _lastModifiedTimeUtc;

        /// <summary>
        /// It is private but serialized as a data member, so schedules round-trip through Serialize
        /// and Deserialize while callers reach them only through enumeration, the indexer, Add and
        /// Remove.
        /// </summary>
        [DataMember(IsRequired = false)]
        private List<TaskSchedule> Schedules
        {
            get
            {
                // Lazy creation means the getter never returns null, even when deserialization
                // left the field unset.
                if (_taskSchedules == null)
                {
                    _taskSchedules = new List<TaskSchedule>();
                }

                return _taskSchedules;
            }

            set
            {
                // This is captured before SetProperty replaces the field, so the handlers can be
                // detached from the old list afterwards.
                var priorValue = _taskSchedules;
                SetProperty("Schedules", ref _taskSchedules, value);

                //
                // Unregister the event handlers on any old collection of properties
                //
                priorValue.IfNotNull((taskSchedules) =>
                {
                    foreach (TaskSchedule schedule in taskSchedules)
                    {
                        RemovePropertyEventHandlers(schedule);
                    }
                });

                //
                // Register the event handlers on any new collection of properties
                //
                _taskSchedules.IfNotNull((taskSchedules) =>
                {
                    // Only property handlers move here; no executioner is created or stopped for
                    // schedules swapped in through this setter.
                    foreach (TaskSchedule schedule in taskSchedules)
                    {
                        AddPropertyEventHandlers(schedule);
                    }
                });
            }
        }

        /// <summary>
        /// The executioners of the task schedules.
        /// </summary>
        private List<ExecuteTaskSchedule> _taskScheduleExecutioners;

        /// <summary>
        /// Update sets this to DateTime.UtcNow, and so does OnDeserializing before the data members
        /// are read, so a serialized value then overwrites that stamp.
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
                SetProperty("LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc(value).Value);
            }
        }

        #region Public Methods

        /// <summary>
        /// Gives the schedule an upper-case GUID identifier when it has none. Under _locker it then
        /// appends the schedule, hooks its property events, raises a change for Schedules, and
        /// creates, subscribes and starts a new executioner for it. Duplicates are not checked:
        /// adding an instance already in the list gives it a second entry and a second running
        /// executioner. Returns the same instance, now carrying its identifier.
        /// </summary>
        public TaskSchedule Add(TaskSchedule taskSchedule)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskSchedule", taskSchedule);

            // create one if the schedule doesn't have
            if (taskSchedule.Identifier.IsNullOrWhiteSpace())
            {
                // This runs before the lock is taken; the identifier is the key that
                // Remove(string), the indexer and Update use to find the schedule.
                taskSchedule.Identifier = Guid.NewGuid().ToString().ToUpper();
            }

            lock (_locker)
            {
                Schedules.Add(taskSchedule);
                AddPropertyEventHandlers(taskSchedule);
                OnPropertyChanged("Schedules");

                // The field has no initializer, so the first Add creates the list.
                if (_taskScheduleExecutioners == null)
                {
                    _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
                }

                ExecuteTaskSchedule taskScheduleExecutioner = new ExecuteTaskSchedule(taskSchedule);
                // The handler is subscribed before Start, so no operation the executioner reports
                // once running is missed.
                taskScheduleExecutioner.OnTaskExecutionOperated += RecordTaskExecutionOperation;
                _taskScheduleExecutioners.Add(taskScheduleExecutioner);
                taskScheduleExecutioner.Start();
            }
            return taskSchedule;
        }

        /// <summary>
        /// Under _locker this removes the schedule, unhooks its property events and raises a change
        /// for Schedules. It then stops and drops the executioner whose TaskSchedule compares equal
        /// with == to this instance. A schedule not in the list still gets its handlers removed and
        /// the change raised, and no executioner is found.
        /// </summary>
        public void Remove(TaskSchedule taskSchedule)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskSchedule", taskSchedule);

            lock (_locker)
            {
                Schedules.Remove(taskSchedule);
                RemovePropertyEventHandlers(taskSchedule);
                OnPropertyChanged("Schedules");

                // An empty list here lets the lookup below find nothing instead of failing when no
                // schedule was ever added.
                if (_taskScheduleExecutioners == null)
                {
                    _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
                }

                _taskScheduleExecutioners.FirstOrDefault((taskScheduleExecutioner) =>
                {
                    return taskScheduleExecutioner.TaskSchedule == taskSchedule;
                }).IfNotNull((taskSchedulerExecutioner) =>
                {
                    taskSchedulerExecutioner.Stop();
                    _taskScheduleExecutioners.Remove(taskSchedulerExecutioner);
                });
            }
        }

        /// <summary>
        /// TaskSchedule returns null for an unknown identifier, so such a call reaches Remove with
        /// null and meets its ValidateArgumentNotNull check.
        /// </summary>
        public void Remove(string taskIdentifier)
        {
            Remove(TaskSchedule(taskIdentifier));
        }

        /// <summary>
        /// Searches the enumeration snapshot with ordinal string Equals and returns the first
        /// schedule whose Identifier matches, or null.
        /// </summary>
        public TaskSchedule TaskSchedule(string taskScheduelIdentifier)
        {
            return this.FirstOrDefault((task) => task.Identifier.Equals(taskScheduelIdentifier));
        }

        /// <summary>
        /// Merges another instance into this one by identifier while property events are suspended.
        /// Schedules in both are updated in place from the source, schedules only here are removed
        /// (stopping their executioners), and schedules only in the source are added (starting new
        /// ones). LastModifiedTimeUtc is stamped only when ResumePropertyEvents returns true.
        /// </summary>
        public void Update(TaskSchedules source)
        {
            SuspendPropertyEvents();
            source.Schedules.IfNotNull((taskSchedules) =>
            {
                var sharedRecords =
                    from outer in this
                    join inner in taskSchedules on outer.Identifier equals inner.Identifier
                    select new { Current = outer, Merge = inner };

                foreach (var record in sharedRecords)
                {
                    record.Current.Update(record.Merge);
                }

                // Except uses the schedules' own equality, not the Identifier key of the join
                // above. Both queries are lazy and run only when their loops start, after the
                // removals for the second one; each enumeration of this copies the list, so Remove
                // and Add inside the loops do not disturb it.
                var overTheWireMissing = this.Except(taskSchedules);
                var overTheWireExtras = taskSchedules.Except(this);

                foreach (var record in overTheWireMissing)
                {
                    this.Remove(record);
                }

                foreach (var record in overTheWireExtras)
                {
                    this.Add(record);
                }
            });

            if (ResumePropertyEvents())
            {
                LastModifiedTimeUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Gets or sets whether task execution history should be saved to disk.
        /// </summary>
        public bool EnableTaskExecutionHistory { get; set; }

        /// <summary>
        /// Gets or sets the age limit for task execution history. Default value is 31 days.
        /// </summary>
        public TimeSpan TaskExecutionHistoryAgeLimit
        {
            get { return _taskExecutionHistoryAgeLimit; }
            set { _taskExecutionHistoryAgeLimit = value; }
        }

        /// <summary>
        /// Gets the path of the file where task execution history is saved to.
        /// </summary>
        private string TaskExecutionHistoryFilePath
        {
            get
            {
                // The path depends on no instance state, so every TaskSchedules instance reads and
                // writes this same file.
                return Path.Combine(AssetManagementConfiguration.ApplicationDataDirectory, "TaskExecutionHistory.txt");
            }
        }

        /// <summary>
        /// Records a run operation of an executioner in the task execution history.
        /// </summary>
        private void RecordTaskExecutionOperation(object sender, OperationEventArgs e)
        {
            // Operations whose context is not a CancelableTask, or whose Operation is not a
            // defined TaskExecuteOperationStatus member, are ignored.
            CancelableTask task = e.Context as CancelableTask;

            if (task != null &&
                System.Enum.IsDefined(typeof(TaskExecuteOperationStatus), e.Operation))
            {
                // Parse accepts the ToString text whether it is a member name or a number, and
                // IsDefined above has already confirmed it is a member.
                TaskExecuteOperationStatus status = (TaskExecuteOperationStatus)System.Enum.Parse(typeof(TaskExecuteOperationStatus), e.Operation.ToString());

                // The history key is the task's Identifier text; UniqueID and CreatedUTCTime come
                // from the run's CancelableTask, so every operation reported for one run carries
                // the same values.
                UpdateTaskExecutionHistory(
                     new TaskExecutionHistory(
                        task.Task.Identifier.ToString(),
                        task.UniqueID,
                        task.CreatedUTCTime,
                        status));
            }
        }

        /// <summary>
        /// Update the task execution history with a new status for the task.
        /// </summary>
        /// <param name="taskHistory">The task execution history item.</param>
        private void UpdateTaskExecutionHistory(TaskExecutionHistory taskHistory)
        {
            // Nothing is logged or written while history is off, including later status updates
            // for runs whose start was recorded while it was on.
            if (!EnableTaskExecutionHistory)
            {
                return;
            }

            Logger.Log("[TaskSchedules](UpdateTaskExecutionHistory) {0} - {1}", taskHistory.TaskName, taskHistory.Status);

            lock (_tasksExecutionHistoryLock)
            {
                // The whole file is read unfiltered on every operation. Null means the existing
                // file could not be read, and returning then keeps it from being overwritten with
                // only the new entry.
                Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory = LoadTaskExecutionHistory(filterHistory: false);
                if (taskExecutionHistory == null)
                {
                    return;
                }

                Queue<TaskExecutionHistory> taskHistoryQueue;
                if (!taskExecutionHistory.TryGetValue(taskHistory.TaskName, out taskHistoryQueue))
                {
                    taskHistoryQueue = new Queue<TaskExecutionHistory>();
                    taskExecutionHistory.Add(taskHistory.TaskName, taskHistoryQueue);
                }

                // Successful and already-running operations append a new entry to the back of the
                // queue. Any other status only updates the entry with the same ID and is dropped
                // when no such entry is left.
                if (taskHistory.Status == TaskExecuteOperationStatus.OperationSucessful ||
                    taskHistory.Status == TaskExecuteOperationStatus.OperationErrorInstanceAlreadyRunning)
                {
                    taskHistoryQueue.Enqueue(taskHistory);
                }
                else
                {
                    var existingTaskHistory = taskHistoryQueue.FirstOrDefault(t => t.ID.Equals(taskHistory.ID));
                    if (existingTaskHistory != null)
                    {
                        // Updating in place keeps the entry's queue position, so the save below
                        // writes the new status and end time without reordering.
                        existingTaskHistory.Status = taskHistory.Status;
                        existingTaskHistory.EndUtcTime = taskHistory.EndUtcTime;
                    }
                }

                // Saving filters first, so entries past the age limit leave the file on each
                // write.
                SaveTaskExecutionHistory(taskExecutionHistory);
            }
        }

        /// <summary>
        /// Filter the task execution history to only the items newer than <see cref="TaskExecutionHistoryAgeLimit"/>
        /// </summary>
        /// <param name="taskExecutionHistory"></param>
        private void FilterTaskExecutionHistory(Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory)
        {
            // Example: with the default 31-day limit and the current time at noon UTC, an entry is
            // dropped when its time is before noon UTC 31 days earlier.
            DateTime ageLimit = DateTime.UtcNow - TaskExecutionHistoryAgeLimit;

            foreach (KeyValuePair<string, Queue<TaskExecutionHistory>> kvp in taskExecutionHistory)
            {
                Queue<TaskExecutionHistory> queue = kvp.Value;
                // Only the front of each queue is trimmed, and trimming stops at the first entry
                // young enough. This relies on entries being enqueued in run order; an old entry
                // behind a newer one stays.
                while (queue.Count > 0)
                {
                    var execHistory = queue.Peek();
                    // An entry's age comes from its end time once that is set, otherwise from its
                    // start time.
                    var historyTime = execHistory.EndUtcTime != null ?
                        execHistory.EndUtcTime.Value :
                        execHistory.StartUtcTime;
                    if (historyTime < ageLimit)
                    {
                        queue.Dequeue();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Get the history of all tasks.
        /// </summary>
        /// <returns>The task execution history.</returns>
        public Dictionary<string, IEnumerable<TaskExecutionHistory>> GetTaskExecutionHistory()
        {
            // Loading with filtering means a read failure yields an empty dictionary rather than
            // null. Aged-out entries are left out of the result without the file being rewritten.
            lock (_tasksExecutionHistoryLock)
            {
                return LoadTaskExecutionHistory(filterHistory: true).ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.AsEnumerable());
            }
        }

        private Dictionary<string, Queue<TaskExecutionHistory>> LoadTaskExecutionHistory(bool filterHistory)
        {
            var taskExecutionHistory = new Dictionary<string, Queue<TaskExecutionHistory>>();

            // Any read or parse failure is logged; an unfiltered load then gives null so the update
            // writes nothing, while a filtered load gives an empty history.
            try
            {
                // A missing file is not an error: both modes then return the empty dictionary, and
                // the first save creates the file.
                if (File.Exists(TaskExecutionHistoryFilePath))
                {
                    using (FileStream f = File.OpenRead(TaskExecutionHistoryFilePath))
                    {
                        DataContractJsonSerializer deserializer = new DataContractJsonSerializer(
                            taskExecutionHistory.GetType());
                        // The serializer is built for the same dictionary type that
                        // SaveTaskExecutionHistory writes, so the file round-trips.
                        taskExecutionHistory = (Dictionary<string, Queue<TaskExecutionHistory>>)
                            deserializer.ReadObject(f);
                    }
                    
                    if (filterHistory)
                    {
                        FilterTaskExecutionHistory(taskExecutionHistory);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[TaskSchedules](LoadTaskExecutionHistory) Failed to load task execution history from the file '{0}'. {1}", TaskExecutionHistoryFilePath, ex.Message);
                if (!filterHistory)
                {
                    return null;
                }
            }

            return taskExecutionHistory;
        }

        private void SaveTaskExecutionHistory(Dictionary<string, Queue<TaskExecutionHistory>> taskExecutionHistory)
        {
            // This trims the caller's dictionary in place before it is written.
            FilterTaskExecutionHistory(taskExecutionHistory);

            try
            {
                // CreateText creates or truncates the file, so each save rewrites the full
                // history. A failure is only logged, and the operation that triggered it carries
                // on.
                using (var fileWriter = File.CreateText(TaskExecutionHistoryFilePath))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                        taskExecutionHistory.GetType());
                    // The JSON serializer writes to the writer's underlying stream, and disposing
                    // the writer closes the file.
                    serializer.WriteObject(fileWriter.BaseStream, taskExecutionHistory);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[TaskSchedules](SaveTaskExecutionHistory) Failed to save task execution history to the file '{0}'. {1}", TaskExecutionHistoryFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Trigger a single execution of a task.
        /// </summary>
        /// <param name="taskSchedule">The task schedule.</param>
        /// <param name="task">The task.</param>
        public TaskOperationResponse StartTask(TaskSchedule taskSchedule, Task task)
        {
            // Only the executioner lookup holds _locker; Start runs outside it. Returns null when
            // no executioner holds this schedule instance, otherwise the run's InstanceIdentifier
            // as text.
            ExecuteTaskSchedule taskScheduleExecutioner = null;
            lock (_locker)
            {
                // Before the first Add or deserialization the list is null, and the empty fallback
                // makes the lookup return null.
                taskScheduleExecutioner = (_taskScheduleExecutioners ?? new List<ExecuteTaskSchedule>())
                    .FirstOrDefault(item => item.TaskSchedule == taskSchedule);
            }

            if (taskScheduleExecutioner != null)
            {
                CancelableTask cancelableTask = taskScheduleExecutioner.Start(task);
                return new TaskOperationResponse
                {
                    InstanceIdentifier = cancelableTask.InstanceIdentifier.ToString()
                };
            }

            return null;
        }

        /// <summary>
        /// Stop a task.
        /// </summary>
        /// <param name="taskSchedule">The task schedule.</param>
        /// <param name="task">The task.</param>
        /// <param name="instanceIdentifier">The task instance identifier.</param>
        public TaskOperationResponse StopTask(TaskSchedule taskSchedule, Task task, object instanceIdentifier)
        {
            // This uses the same lookup as StartTask. Null comes back both when no executioner
            // holds the schedule and when its Stop returns no CancelableTask for this task and
            // instance identifier.
            ExecuteTaskSchedule schd = null;
            lock (_locker)
            {
                schd = (_taskScheduleExecutioners ?? new List<ExecuteTaskSchedule>())
                    .FirstOrDefault(item => item.TaskSchedule == taskSchedule);
            }

            if (schd != null)
            {
                CancelableTask cancelableTask = schd.Stop(task, instanceIdentifier);
                if (cancelableTask != null)
                {
                    return new TaskOperationResponse
                    {
                        InstanceIdentifier = cancelableTask.InstanceIdentifier.ToString()
                    };
                }
            }

            return null;
        }

        #endregion Public Methods

        #region Indexer Implementation

        public TaskSchedule this[string taskScheduelIdentifier]
        {
            get
            {
                lock (_locker)
                {
                    // TaskSchedule enumerates through GetEnumerator, which takes _locker again;
                    // Monitor locks are reentrant, so this nested acquire does not block.
                    TaskSchedule task = TaskSchedule(taskScheduelIdentifier);
                    if (task == null)
                    {
                        // Unlike TaskSchedule(string), the getter throws for an unknown identifier
                        // instead of returning null.
                        throw new KeyNotFoundException();
                    }
                    return task;
                }
            }

            set
            {
                // A value without an identifier takes the indexer key; one with a different
                // identifier is rejected before anything changes. Assigning null only removes the
                // schedule under that key.
                if (value != null)
                {
                    // First make sure the identifiers are the same
                    if (value.Identifier.IsNullOrWhiteSpace())
                    {
                        value.Identifier = taskScheduelIdentifier;
                    }

                    if (value.Identifier != taskScheduelIdentifier)
                    {
                        throw new Exception(String.Format("[TaskSchedulers] (this[{0}]) Attempting to set task with mis-matching identifiers.", taskScheduelIdentifier));
                    }
                }

                lock (_locker)
                {
                    // Example: this["A"] = s with an empty identifier sets s.Identifier to "A".
                    // Any schedule "A" is then removed and its executioner stopped, and s is added
                    // with a newly started one. The indexer raises TaskSchedules, while Add and
                    // Remove raise Schedules.
                    SuspendPropertyEvents();

                    // An existing schedule with this identifier is replaced; otherwise the value
                    // is added.
                    if (TaskSchedule(taskScheduelIdentifier) != null)
                    {
                        Remove(taskScheduelIdentifier);
                    }

                    if (value != null)
                    {
                        Add(value);
                    }

                    if (ResumePropertyEvents())
                    {
                        //
                        // Notify any listeners that this value has changed
                        //
                        OnPropertyChanged("TaskSchedules");
                    }
                }
            }
        }

        #endregion Indexer Implementation

        #region IEnumerable<TaskSchedule> Implementation

        /// <summary>
        /// Because this is an iterator, the list is copied under _locker on the first MoveNext.
        /// Yielding from the copy outside the lock lets callers Add or Remove while enumerating and
        /// see the list as it was when enumeration began.
        /// </summary>
        public IEnumerator<TaskSchedule> GetEnumerator()
        {
            IEnumerable<TaskSchedule> schedules = null;
            lock (_locker)
            {
                var priorValue = Schedules;
                schedules = new List<TaskSchedule>(priorValue ?? Enumerable.Empty<TaskSchedule>());
            }

            foreach (TaskSchedule schedule in schedules)
            {
                yield return schedule;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion IEnumerable<TaskSchedule> Implementation

        #region Serialization

        /// <summary>
        /// Handle the the deserialization event
        /// </summary>
        /// <param name="streamingContext">The streaming context.</param>
        [OnDeserializing]
        void OnDeserializing(StreamingContext streamingContext)
        {
            // Deserialization skips field initializers, so the age limit and the history lock are
            // restored here. EnableTaskExecutionHistory is not a data member and comes back false.
            _taskExecutionHistoryAgeLimit = TimeSpan.FromDays(31);
            _tasksExecutionHistoryLock = new object();
            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Executioners created here get the same OnTaskExecutionOperated handler as those
        /// created in Add, so runs of loaded schedules reach the execution history.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext streamingContext)
        {
            // Deserialization skips the constructor, so an executioner is created
            // and started here for each deserialized schedule.
            if (_taskScheduleExecutioners == null)
            {
                _taskScheduleExecutioners = new List<ExecuteTaskSchedule>();
            }

            foreach (TaskSchedule schedule in Schedules)
            {
                ExecuteTaskSchedule taskScheduleExecutioner = new ExecuteTaskSchedule(schedule);
                taskScheduleExecutioner.OnTaskExecutionOperated += RecordTaskExecutionOperation;
                _taskScheduleExecutioners.Add(taskScheduleExecutioner);
                // Executioners start while deserialization is still running, before Deserialize or
                // LoadFromFile hands back the object.
                taskScheduleExecutioner.Start();
            }

            // _locker gets the same treatment; the loop above takes no lock, so it is restored
            // only afterwards.
            if (_locker == null)
            {
                _locker = new object();
            }
        }

        /// <summary>
        /// Get a data contract serializer for the this class
        /// </summary>
        static DataContractSerializer Serializer
        {
            get
            {
                // The serializer is built on first use, then kept in a static field and reused by
                // every Serialize and Deserialize call.
                if (_serializer == null)
                {
                    _serializer = new DataContractSerializer(typeof(TaskSchedules));
                }

                return _serializer;
            }
        }

        /// <summary>
        /// Backing field of <see cref="Serializer" />
        /// </summary>
        private static DataContractSerializer _serializer;

        /// <summary>
        /// Serialize this object to an XML document
        /// </summary>
        /// <returns>The XML document representing this object.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "it is safe to close the MemoryStream twice")]
        public virtual string Serialize()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // This writes the whole graph, every schedule included, as data contract XML.
                Serializer.WriteObject(memoryStream, this);
                // WriteObject leaves the position at the end, where ReadToEnd would return an
                // empty string.
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (StreamReader streamReader = new StreamReader(memoryStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// This never throws: on failure obj stays null, the exception comes back through the out
        /// parameter and the result is false.
        /// </summary>
        public static bool Deserialize(string xml, out TaskSchedules obj, out Exception exception)
        {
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
                return false;
            }
        }

        public static bool Deserialize(string xml, out TaskSchedules obj)
        {
            Exception exception = null;
            // The exception from the three-argument overload is discarded.
            return Deserialize(xml, out obj, out exception);
        }

        public static TaskSchedules Deserialize(string xml)
        {
            using (StringReader stringReader = new StringReader(xml))
            {
                // Malformed XML throws from here. A successful read runs OnDeserializing and
                // OnDeserialized, so the returned object already has its executioners started.
                return (TaskSchedules)Serializer.ReadObject(XmlReader.Create(stringReader));
            }
        }

        /// <summary>
        /// Returns false with the exception instead of throwing.
        /// </summary>
        public virtual bool SaveToFile(string fileName, out Exception exception)
        {
            exception = null;
            try
            {
                SaveToFile(fileName);
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        public virtual void SaveToFile(string fileName)
        {
            // Holding _locker through serialization and the write keeps schedules from being added
            // or removed while the file is produced.
            lock (_locker)
            {
                FileInfo file = new FileInfo(fileName);
                // CreateText overwrites an existing file, and WriteLine adds a trailing newline
                // after the XML.
                using (StreamWriter sw = file.CreateText())
                {
                    sw.WriteLine(Serialize());
                }
            }
        }

        /// <summary>
        /// This never throws: on failure obj stays null and the exception is returned.
        /// </summary>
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
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out TaskSchedules obj)
        {
            Exception exception = null;
            // The exception from the three-argument overload is discarded.
            return LoadFromFile(fileName, out obj, out exception);
        }

        public static TaskSchedules LoadFromFile(string fileName)
        {
            // The whole file is read into memory and passed to Deserialize(string), so loading
            // also starts an executioner for each schedule.
            return Deserialize(File.ReadAllText(fileName));
        }

        #endregion Serialization
    }

    #endregion Public Types
}
