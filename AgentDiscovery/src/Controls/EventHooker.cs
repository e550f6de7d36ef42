/*
 * Builds handlers for events found by reflection. When the event fires, each handler looks up the
 * command attached to ObjectWithAttachedCommand and runs it with the event args.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls
{
    /// <summary>
    /// Makes a handler for any event that runs the SingleEventCommand.TheCommandToRun command of
    /// the element the event was hooked on.
    /// </summary>
    public sealed class EventHooker
    {
        public DependencyObject ObjectWithAttachedCommand { get; set; }

        public Delegate GetNewEventHandlerToRunCommand(EventInfo eventInfo)
        {
            if (eventInfo == null)
            {
                throw new ArgumentNullException(nameof(eventInfo));
            }

            // Binds the private OnEventRaised to this instance under the event's own delegate
            // type, so the result can be added to that event.
            return Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                typeof(EventHooker).GetMethod(nameof(OnEventRaised), BindingFlags.NonPublic | BindingFlags.Instance));
        }

        private void OnEventRaised(object sender, EventArgs e)
        {
            // The command is read when the event fires, not when it is hooked. A null object or
            // command does nothing.
            var command = ObjectWithAttachedCommand == null ? null : SingleEventCommand.GetTheCommandToRun(ObjectWithAttachedCommand);
            if (command != null && command.CanExecute(e))
            {
                command.Execute(e);
            }
        }
    }
}
