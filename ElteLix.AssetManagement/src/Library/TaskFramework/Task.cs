/*
 * Holds an identifier, name, schedule, execution policy and list of actions as a data contract
 * whose property changes go through the base class's SetProperty and change events. _locker guards
 * the action list: Add, Remove and Clear change it and hook or unhook each action's property
 * events under the lock. Enumeration hands out a copy, so callers may change the task while
 * iterating. Equality and hashing use the identifier alone. Update merges another task into this
 * one with events suspended, and the deserialization callbacks supply a missing identifier, lock
 * object or schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// This type decribes an action that will be scheduled as a task for execution.  Every task has an identifier, name, schedule, execution policy
    /// and a list of actions to perform when it is triggered according to that schedule.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.evritro.example/ElteLix/TaskFramework")]
    public class Task : BaseDataContract, IEquatable<Task>, IEnumerable<TaskAction>                 // NU0001
    {
        #region Private Fields
        /// <summary>
        /// Data-contract deserialization does not run field initializers, so OnDeserialized
        /// recreates this lock.
        /// </summary>
        private Object _locker = new Object();
        private String _identifier;
        private String _name;
        private Schedule _schedule;
        private TaskExecutionPolicy _executionPolicy;
        private List<TaskAction> _actions;
        private DateTime _lastModifiedTimeUtc;
        #endregion Private Fields

        #region Overrides
        public override bool Equals(object other)
        {
            return Equals(other.As<Task>());
        }

        public override int GetHashCode()
        {
            // A null identifier hashes like an empty one, which keeps the hash consistent with the
            // ordinal identifier comparison in Equals.
            return (this.Identifier ?? string.Empty).GetHashCode();
        }

        #region IEquatable<Task> Members
        public Boolean Equals(Task other)
        {
            if (other == null)
                return false;

            // The comparison is ordinal and case-sensitive; two tasks with null identifiers
            // compare equal.
            return String.CompareOrdinal(Identifier, other.Identifier) == 0;
        }
        #endregion IEquatable<Task> Members
        #endregion Overrides

        #region Public Properties
        [DataMember(IsRequired = false)]
        public String Identifier 
        {
            get { return _identifier; }
            set { SetProperty("Identifier", ref _identifier, value); }
        }
        [DataMember(IsRequired = false)]
        public String Name
        {
            get { return _name; }
            set { SetProperty("Name", ref _name, value); }
        }
        [DataMember(IsRequired = false)]
        public Schedule Schedule
        {
            get { return _schedule; }
            set { SetProperty("Schedule", ref _schedule, value); }
        }
        public TaskExecutionPolicy ExecutionPolicy
        {
            get { return _executionPolicy; }
            set { SetProperty("ExecutionPolicy", ref _executionPolicy, value); }
        }
        /// <summary>
        /// The policy is serialized under the name "ExecutionPolicy" as its enum name and parsed
        /// back case-insensitively; an unknown name makes Enum.Parse throw. This setter writes the
        /// field directly, so it raises no change notification.
        /// </summary>
        [DataMember(IsRequired = true, Name = "ExecutionPolicy")]
        private String TaskExecutionPolicy
        {
            get { return _executionPolicy.ToString(); }
            set { _executionPolicy = (TaskExecutionPolicy)Enum.Parse(typeof(TaskExecutionPolicy), value, ignoreCase: true); }
        }
        [DataMember(IsRequired = false)]
        private List<TaskAction> Actions
        {
            get
            {
                // Double-checked creation makes only one list even if two threads read the
                // property first at the same moment.
                if (_actions == null)
                {
                    lock(_locker)
                    {
                        _actions = _actions ?? new List<TaskAction>();
                    }
                }

                return _actions;
            }
            set
            {
                // The old list is captured before SetProperty replaces it, so its actions can be
                // unhooked and the new list's actions hooked.
                var oldActions =_actions;

                SetProperty("Actions", ref _actions, value);

                oldActions.IfNotNull(actions =>
                {
                    foreach (TaskAction item in actions)
                        RemovePropertyEventHandlers(item);
                });

                _actions.IfNotNull(actions =>
                {
                    foreach (TaskAction item in actions)
                        AddPropertyEventHandlers(item);
                });
            }
        }
        [DataMember(IsRequired = false)]
        public DateTime LastModifiedTimeUtc 
        {
            get { return _lastModifiedTimeUtc; }
            // The value passes through ArgumentValidator.ValidateDateTimeIsUtc before it is
            // stored.
            set { SetProperty("LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc(value).Value); }
        } 
        #endregion Public Properties

        #region Public Methods
        public Task()
            : base()
        { }

        public TaskAction Add(TaskAction taskAction)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskAction", taskAction);

            // A blank identifier gets an uppercase GUID, so every added action can be found by
            // TaskAction and matched by Update.
            if (taskAction.Identifier.IsNullOrWhiteSpace())
                taskAction.Identifier = Guid.NewGuid().ToString().ToUpper();

            // Adding the action, hooking its events and raising the notification share one lock
            // with Remove, Clear and enumeration.
            lock (_locker)
            {
                Actions.Add(taskAction);
                AddPropertyEventHandlers(taskAction);
                OnPropertyChanged("Actions");
            }

            return taskAction;
        }

        public void Remove(TaskAction taskAction)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskAction", taskAction);

            lock (_locker)
            {
                Actions.Remove(taskAction);
                RemovePropertyEventHandlers(taskAction);
                OnPropertyChanged("Actions");
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                // Handlers are removed from every action before the list is emptied, since
                // afterwards nothing is left to unhook.
                foreach (var item in Actions)
                    RemovePropertyEventHandlers(item);

                Actions.Clear();
                OnPropertyChanged("Actions");
            }
        }

        public TaskAction TaskAction(String taskActionIdentifier)
        {
            // Searches a copy of the actions and returns null when no identifier matches.
            return this.FirstOrDefault(task => task.Identifier.Equals(taskActionIdentifier));
        }

        public Boolean TimeForAction(DateTime utcDateTime)
        {
            // A disabled schedule is never due.
            return Schedule.Enabled && Schedule.TimeForAction(utcDateTime);
        }

        public DateTime NextUtcTimeForAction(DateTime utcDateTime)
        {
            if (Schedule.Enabled)
                return Schedule.NextUtcTimeForAction(utcDateTime);

            // A disabled schedule yields DateTime.MinValue, whereas an enabled schedule with no
            // future run returns DateTime.MaxValue.
            return DateTime.MinValue;
        }

        public void Update(Task source)
        {
            // Events are held back so the changes below count as a single modification.
            SuspendPropertyEvents();

            // An empty name or a null schedule in the source leaves the current value.
            if (!String.IsNullOrEmpty(source.Name))
                Name = source.Name;

            source.Schedule.IfNotNull(schedule => this.Schedule = schedule);

            source.Actions.IfNotNull(actions =>
            {
                // Actions present in both lists, matched by identifier, are updated in place.
                foreach (var item in this.Join(actions,
                    outer => outer.Identifier,
                    inner => inner.Identifier,
                    (outer, inner) => new { Current = outer, Merge = inner }))
                {
                    item.Current.Update(item.Merge);
                }

                // Both differences use the actions' own equality; because this task enumerates a
                // copy, Remove and Add can run while these lazy sequences are being walked.
                IEnumerable<TaskAction> toRemove = this.Except(actions);
                IEnumerable<TaskAction> toAdd = actions.Except(this);

                foreach (TaskAction item in toRemove)
                    Remove(item);

                foreach (TaskAction item in toAdd)
                    Add(item);
            });

            // This will update the last modified time - just once - after all properties are changed
            if (ResumePropertyEvents())
                LastModifiedTimeUtc = DateTime.UtcNow;
        }
        #endregion Public Methods

        #region IEnumerable methods
        public IEnumerator<TaskAction> GetEnumerator()
        {
            lock (_locker)
            {
                // The copy is taken under the lock, so later Add, Remove or Clear calls do not
                // affect the returned enumerator.
                return new List<TaskAction>(Actions).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion IEnumerable methods

        #region Private Methods
        [OnDeserializing]
        private void OnDeserializing(StreamingContext streamingContext)
        {
            // Runs before members are read, so a task with no serialized LastModifiedTimeUtc keeps
            // the deserialization time; a serialized value overwrites it.
            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // Applies the same uppercase GUID rule as Add.
            if (Identifier.IsNullOrWhiteSpace())
                Identifier = Guid.NewGuid().ToString().ToUpper();

            if (_locker == null)
            {
                _locker = new Object();
            }

            if (Schedule == null)
            {
                // With all five fields "*", every list is empty, so this default schedule is due
                // every minute.
                Schedule = new CronSchedule("* * * * *");
            }
        }
        #endregion Private Methods
   }
}
