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
    /// Task scheduling is a single schedule containing many tasks 
    /// </summary>
    [DataContract( Namespace = "http://schemas.vendor.example/ElteLix/TaskFramework" )]
    public class TaskSchedule : BaseDataContract, IEquatable<TaskSchedule>, IEnumerable<Task>
    {
        #region Fields

        private string _identifier;
        private string _name;
        private List<Task> _tasks;
        private DateTime _lastModifiedTimeUtc;
        private object _locker = new object();

        #endregion

        #region Object Comparison

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="T:System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        /// <param name="other">The <see cref="T:System.Object"/> to compare with the current object. </param>
        public override bool Equals( object other )
        {
            return Equals( other.As<TaskSchedule>() );
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Identifier == null ? 0 : Identifier.GetHashCode();
        }

        /// <summary>
        /// Determines whether this instance and the specified other instance are equal. 
        /// </summary>
        /// <param name="other">Other instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified other instance is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals( TaskSchedule other )
        {
            if( other == null )
            {
                return false;
            }

            return ( String.CompareOrdinal( Identifier, other.Identifier ) == 0 );
        }

        #endregion

        #region Public interface

        #region Properties

        /// <summary>
        /// Identifier for this schedule of tasks
        /// </summary>
        [DataMember( IsRequired = false )]
        public string Identifier
        {
            get { return _identifier; }
            set { SetProperty( "Identifier", ref _identifier, value ); }
        }

        /// <summary>
        /// Name of this schedule of tasks
        /// </summary>
        [DataMember( IsRequired = false )]
        public string Name
        {
            get { return _name; }
            set { SetProperty( "Name", ref _name, value ); }
        }

        /// <summary>
        /// Tasks in this schedule
        /// </summary>
        [DataMember( IsRequired = false )]
        private List<Task> Tasks 
        {
            get
            {
                if( _tasks == null )
                {
                    lock( _locker )
                    {
                        // This is checked a second time inside the lock so two threads that both
                        // found null do not each create a separate list.
                        _tasks = _tasks ?? new List<Task>();
                    }
                }

                return _tasks;
            }
            set
            {
                // The old list is kept so its tasks can be unhooked; without that they would keep
                // raising events into this schedule.
                var prev = _tasks;

                SetProperty( "Tasks", ref _tasks, value );

                prev.IfNotNull( tasks => 
                {
                    foreach( var removedTask in tasks )
                    {
                        RemovePropertyEventHandlers( removedTask );
                    }
                } );

                _tasks.IfNotNull( tasks =>
                {
                    foreach( var addedTask in tasks )
                    {
                        // Every task in a newly assigned list, including one set by the
                        // deserializer, is hooked so its changes reach this schedule.
                        AddPropertyEventHandlers( addedTask );
                    }
                } );
            }
        }

        /// <summary>
        /// The last modified date and time of the task schedule
        /// </summary>
        [DataMember( IsRequired = false )]
        public DateTime LastModifiedTimeUtc
        {
            get { return _lastModifiedTimeUtc; }
            set { SetProperty( "LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc( (DateTime?)value ).Value ); }
        }

        #endregion
        #region Accessor methods

        /// <summary>
        /// Add a task
        /// </summary>
        public Task Add( Task task )
        {
            ArgumentValidator.ValidateArgumentNotNull( "task", task );

            if( task.Identifier.IsNullOrWhiteSpace() )
            {
                // A task without an identifier is given one before it is stored, because
                // Task(string), Update and equality all look tasks up by identifier.
                task.Identifier = Guid.NewGuid().ToString().ToUpper();
            }

            lock( _locker )
            {
                // Add does not check for duplicates, so adding the same task twice stores it twice
                // and hooks its events twice.
                AddTask( task );

                AddPropertyEventHandlers( task );

                OnPropertyChanged( "Tasks" );
            }

            return task;
        }

        /// <summary>
        /// Actually add the task (but don't fire any events)
        /// </summary>
        /// <param name="task">Task to add</param>
        private void AddTask( Task task )
        {
            Tasks.Add( task );

            task.Schedule.IfNotNull( s => Logger.Log( "[TaskSchedule] (AddTask) Task '{0}' added with schedule: {1}", task.Name, s.GetScheduleDescription() ) );
        }

        /// <summary>
        /// Remove a task
        /// </summary>
        public void Remove( Task task )
        {
            ArgumentValidator.ValidateArgumentNotNull( "task", task );

            lock( _locker )
            {
                // Handlers are removed and an event is raised only when the task was actually
                // present, so removing a missing task does nothing.
                if( Tasks.Remove( task ) )
                {
                    RemovePropertyEventHandlers( task );
                    
                    OnPropertyChanged( "Tasks" );
                }
            }
        }

        /// <summary>
        /// Clear the tasks
        /// </summary>
        public void Clear()
        {
            lock( _locker )
            {
                foreach( var task in Tasks )
                {
                    RemovePropertyEventHandlers( task );
                }

                Tasks.Clear();
                OnPropertyChanged( "Tasks" );
            }
        }

        /// <summary>
        /// Repopulate a task schedule with a new set of tasks
        /// </summary>
        /// <param name="tasks">The new task set</param>
        /// <param name="checkScheduleImmediately">Whether or not to check the schedule immediately</param>
        /// <remarks>
        /// Clears the existing tasks and adds the supplied tasks to the collection
        /// </remarks>
        public void Repopulate( IEnumerable<Task> tasks, bool checkScheduleImmediately = false )
        {
            lock( _locker )
            {
                foreach( var task in Tasks )
                {
                    RemovePropertyEventHandlers( task );
                }

                Tasks.Clear();

                // Unlike Add, this neither checks for null tasks nor assigns missing identifiers.
                foreach( var task in tasks )
                {
                    AddTask( task );
                    AddPropertyEventHandlers( task );
                }

                // Without this flag the tasks are replaced without raising any Tasks change event.
                if( checkScheduleImmediately )
                {
                    OnPropertyChanged( "Tasks" );
                }
            }
        }

        /// <summary>
        /// Task for given identifier
        /// </summary>
        /// <param name="taskIdentifier">Task identifier</param>
        /// <returns>The task</returns>
        public Task Task( string taskIdentifier )
        {
            // A match must be exact in case.
            return this.FirstOrDefault( task => String.Equals( task.Identifier, taskIdentifier ) );
        }

        #endregion
        #region Update task

        /// <summary>
        /// Update this task schedule with another tasks settings 
        /// </summary>
        /// <remarks>
        /// We copy the distinct information from the source to this schedule, this is preferable to copying because we don't have to recreate our instance withing any classes which use it.
        /// </remarks>
        public void Update( TaskSchedule source )
        {
            SuspendPropertyEvents();

            if( !String.IsNullOrEmpty( source.Name ) )
            {
                Name = source.Name;
            }

            source.Tasks.IfNotNull( tasks =>
            {
                // update existing tasks that match identifiers
                foreach( var taskUpdate in from outer in this
                                     join inner in tasks
                                     on outer.Identifier equals inner.Identifier
                                     select new { Current = outer, Merge = inner } )
                {
                    taskUpdate.Current.Update( taskUpdate.Merge );
                }

                // remove tasks that don't exist in the new tasks
                var toRemove = this.Except( tasks );

                // add tasks that exist in the new tasks, but don't yet exist internally
                var toAdd = tasks.Except( this );

                foreach( var task in toRemove )
                {
                    // Remove and Add raise their own Tasks events; these are held back by
                    // SuspendPropertyEvents until the resume below.
                    Remove( task );
                }

                foreach( var task in toAdd )
                {
                    Add( task );
                }
            } );

            // LastModifiedTimeUtc is changed only when the merge changed something, so an update
            // that changes nothing leaves it as it was.
            if( ResumePropertyEvents() )
            {
                LastModifiedTimeUtc = DateTime.UtcNow;
            }
        }

        #endregion
        #region IEnumerable implementation

        /// <summary>
        /// Obtain an enumerator for the tasks
        /// </summary>
        public IEnumerator<Task> GetEnumerator()
        {
            lock( _locker )
            {
                // The enumerator runs over a copy taken under the lock, so callers can enumerate
                // while the schedule is changed, and Update can remove tasks during its own loop.
                return ( new List<Task>( Tasks ) ).GetEnumerator();
            }
        }

        /// <summary>
        /// Obtain an enumerator for the tasks
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        #endregion
        #region Serialization Callbacks

        /// <summary>
        /// When deserializing
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing( StreamingContext streamingContext )
        {
            // Runs before members are read, so a message that omits these members still ends up
            // with an identifier and a UTC modification time.
            Identifier = Guid.NewGuid().ToString().ToUpper();

            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Fix identifier on deserialization
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized( StreamingContext streamingContext )
        {
            if( Identifier.IsNullOrWhiteSpace() )
            {
                Identifier = Guid.NewGuid().ToString().ToUpper();
            }

            // The deserializer does not run field initializers, so without this the lock object
            // would be null after reading.
            if( _locker == null )
            {
                _locker = new object();
            }
        }
        #endregion
    }
}
