using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Contains a listing of <see cref="Task"/> objects each ones with their own <see cref="Schedule"/>.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/ElteLix/TaskFramework")]
    public class TaskSchedule : BaseDataContract, IEquatable<TaskSchedule>, IEnumerable<Task>, IEnumerable
    {
        /// <summary>
        /// Field initializers do not run when the serializer creates the object, so OnDeserialized
        /// recreates this lock object if it is missing.
        /// </summary>
        private object _locker = new object();

        #region Private Variables

        /// <summary>
        /// The identifier for this action schedule.
        /// </summary>
        private string _identifier;

        /// <summary>
        /// The name associated with the task schedule.
        /// </summary>
        private string _name;

        /// <summary>
        /// The list of scheduled tasks.
        /// </summary>
        private List<Task> _tasks;

        /// <summary>
        /// The last modified time in UTC of any of the task schedule's properties or data.
        /// </summary>
        private DateTime _lastModifiedTimeUtc;

        #endregion

        /// <inheritdoc/>
        public override bool Equals(object other)
        {
            return Equals(other.As<TaskSchedule>());
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return Identifier == null ? 0 : Identifier.GetHashCode();
        }

        /// <inheritdoc/>
        public bool Equals(TaskSchedule other)
        {
            if (other == null)
                return false;

            // Ordinal, case-sensitive comparison, under which two schedules with null identifiers
            // compare equal.
            return string.CompareOrdinal(Identifier, other.Identifier) == 0;
        }

        /// <summary>
        /// Gets or sets the task schedule identifier.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Identifier
        {
            get { return _identifier; }
            set { SetProperty("Identifier", ref _identifier, value); }
        }

        /// <summary>
        /// Gets or sets the task schedule name.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Name
        {
            get { return _name; }
            set { SetProperty("Name", ref _name, value); }
        }

        /// <summary>
        /// Gets or sets the list of tasks with their own action schedules.
        /// </summary>
        [DataMember(IsRequired = false)]
        private List<Task> Tasks
        {
            get
            {
                // Once the list exists, the lock is skipped; the second null check stops two
                // threads from each creating a list.
                if (_tasks == null)
                    lock (_locker)
                        _tasks = _tasks ?? new List<Task>();

                return _tasks;
            }
            set
            {
                // The old list is kept so its handlers can be detached after the swap; the swap
                // itself is not locked.
                var previousTasks = _tasks;

                SetProperty("Tasks", ref _tasks, value);

                // Dereference the tasks.
                previousTasks.IfNotNull(tasks => { foreach (var task in tasks) { RemovePropertyEventHandlers(task); } });

                // Reference the tasks.
                _tasks.IfNotNull(tasks => { foreach (var task in tasks) { AddPropertyEventHandlers(task); } });
            }
        }

        /// <summary>
        /// Gets or sets the last time in UTC that any property or data in the task schedule was modified.
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime LastModifiedTimeUtc
        {
            get { return _lastModifiedTimeUtc; }
            set { SetProperty("LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc(value).Value); }
        }

        /// <summary>
        /// Adds a <see cref="Task"/> to the <see cref="TaskSchedule.Tasks"/> listing.
        /// </summary>
        /// <param name="task">The task to add.</param>
        /// <returns>The task that was added.</returns>
        public Task Add(Task task)
        {
            ArgumentValidator.ValidateArgumentNotNull("task", task);

            // Sets the tasks identity if need be.
            if (task.Identifier.IsNullOrWhiteSpace())
                task.Identifier = Guid.NewGuid().ToString().ToUpper();

            // Holding the lock keeps the list change, handler wiring and notification together
            // relative to Remove, Clear and Repopulate.
            lock (_locker) // Add/Remove tasks in a single operation.
            {
                // There is no duplicate check, so adding a task that is already present lists it
                // twice.
                AddTask(task);

                // Receive notifications when this action schedule has been modified.
                AddPropertyEventHandlers(task);

                OnPropertyChanged("Tasks");
            }

            return task;
        }

        /// <summary>
        /// Adds the specified task to the list of tasks, but does not notify that a change in data occurs.
        /// </summary>
        /// <param name="task">The task to add.</param>
        private void AddTask(Task task)
        {
            // Add the task to the schedule.
            Tasks.Add(task);

            // Only tasks that have a schedule are logged.
            task.Schedule.IfNotNull(s => Logger.Log("[TaskSchedule] (AddTask) Task '{0}' added with schedule: {1}", task.Name, s.GetScheduleDescription()));
        }

        /// <summary>
        /// Removes a <see cref="Task"/> from the <see cref="Tasks"/> listing.
        /// </summary>
        /// <param name="task">The task to remove.</param>
        public void Remove(Task task)
        {
            ArgumentValidator.ValidateArgumentNotNull("task", task);

            lock (_locker) // Add/Remove tasks in a single operation.
            {
                // Stop receiving notifications when the action schedule is modified.
                // Remove the action schedule.
                if (Tasks.Remove(task))
                {
                    // Handlers are detached and a change is raised only when a matching task was
                    // actually removed.
                    RemovePropertyEventHandlers(task);

                    OnPropertyChanged("Tasks");
                }
            }
        }

        /// <summary>
        /// Clears the task schedule.
        /// </summary>
        public void Clear()
        {
            lock (_locker)
            {
                // Dereference the tasks.
                foreach (var task in Tasks) { RemovePropertyEventHandlers(task); };

                Tasks.Clear();
                OnPropertyChanged("Tasks");
            }
        }

        /// <summary>
        /// Clears the existing tasks and repopulates the collection with the specified set of tasks.
        /// </summary>
        /// <param name="tasks">The list of new tasks to populate the collection with.</param>
        /// <param name="checkScheduleImmediately">Whether to raise a change notification once repopulated.</param>
        public void Repopulate(IEnumerable<Task> tasks, bool checkScheduleImmediately = false)
        {
            lock (_locker)
            {
                // Dereference the tasks.
                foreach (var task in Tasks) { RemovePropertyEventHandlers(task); };
                Tasks.Clear();
                // The existing tasks are already cleared before the new sequence is read, so a
                // null sequence throws with the schedule left empty. Unlike Add, identifiers are
                // not assigned here.
                foreach (var task in tasks)
                {
                    AddTask(task);
                    AddPropertyEventHandlers(task);
                };
                // Without the flag the replacement is silent, and no "Tasks" change is raised.
                if (checkScheduleImmediately) OnPropertyChanged("Tasks");
            }
        }

        /// <summary>
        /// Retrieves the <see cref="Task"/> object with the specified identifier.
        /// </summary>
        /// <param name="taskIdentifier">The task identifier being searched for.</param>
        /// <returns>The matching task, or null if none is found.</returns>
        public Task Task(string taskIdentifier)
        {
            // Searches a snapshot.
            return this.FirstOrDefault(task => string.Equals(task.Identifier, taskIdentifier));
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<Task> GetEnumerator()
        {
            // Returns an enumerator over a copy taken under the lock. Callers, including Update,
            // can add or remove tasks while iterating without an exception, but they will not see
            // changes made after the copy.
            lock (_locker)
                return new List<Task>(Tasks).GetEnumerator();
        }

        /// <summary>
        /// Updates this task schedule with the configuration of another, potentially modified, configuration.
        /// </summary>
        /// <param name="source">The source TaskSchedule to create from.</param>
        public void Update(TaskSchedule source)
        {
            // Adds and removes below raise their notifications while events are suspended. The
            // timestamp moves only if ResumePropertyEvents reports a change.
            SuspendPropertyEvents();

            // Update the TaskSchedule name, if need be.
            if (!string.IsNullOrEmpty(source.Name)) Name = source.Name;

            // source.Tasks creates an empty list when none exists, so this always runs. A source
            // with no tasks removes every task from this schedule.
            source.Tasks.IfNotNull(tasks =>
            {
                // Update tasks that have changed.
                var commonJoinTasks = from outer in this
                                      join inner in tasks
                                          on outer.Identifier equals inner.Identifier
                                          select new { Current = outer, Merge = inner };

                // Update those tasks that have changed.
                foreach (var join in commonJoinTasks)
                    join.Current.Update(join.Merge);

                // Remove all tasks that no longer exist.
                var removeTasks = this.Except(tasks);

                // Add the new tasks.
                var addTasks = tasks.Except(this);

                // Both queries are lazy. Removals run first, and addTasks then compares against a
                // fresh copy of the schedule taken after those removals. Except matches by Task
                // equality, whereas the join above matches by identifier.
                foreach (var task in removeTasks)
                    Remove(task);

                // The source's own Task instances are added; they are not copied.
                foreach (var task in addTasks)
                    Add(task);
            });

            // Save the action schedule if it has changed.
            if (ResumePropertyEvents()) LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext streamingContext)
        {
            // Initialize to defaults.
            Identifier = Guid.NewGuid().ToString().ToUpper();
            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // Replaces the Identifier with a GUID if need be.
            if (Identifier.IsNullOrWhiteSpace())
                Identifier = Guid.NewGuid().ToString().ToUpper();

            // Initialize the locker object if need be.
            if (_locker == null)
                _locker = new object();
        }
    }
}
