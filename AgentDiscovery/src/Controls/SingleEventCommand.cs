/*
 * Lets XAML tie a command to any public instance event of an element by naming that event.
 * Changing RoutedEventName looks the event up by reflection on the element's runtime type and gets
 * a handler delegate from an EventHooker that holds the element. It subscribes that delegate and
 * records the event and delegate in a private attached property. The next name change first
 * unsubscribes that recorded pair, so one element holds at most one hook from this class.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls
{
    /// <summary>
    /// Attached properties that hook the public instance event named by RoutedEventName through an
    /// EventHooker, with TheCommandToRun as the command.
    /// </summary>
    public static class SingleEventCommand
    {
        /// <summary>
        /// There is no change callback here, so setting only the command subscribes nothing; a hook
        /// exists only once RoutedEventName is set.
        /// </summary>
        public static readonly DependencyProperty TheCommandToRunProperty =
            DependencyProperty.RegisterAttached(
            "TheCommandToRun", typeof(ICommand), typeof(SingleEventCommand),
            new FrameworkPropertyMetadata((ICommand)(null)));

        public static ICommand GetTheCommandToRun(DependencyObject d)
        {
            return (ICommand)d.GetValue(TheCommandToRunProperty);
        }

        public static void SetTheCommandToRun(DependencyObject d, ICommand value)
        {
            d.SetValue(TheCommandToRunProperty, value);
        }
        public static readonly DependencyProperty RoutedEventNameProperty =
            DependencyProperty.RegisterAttached(
            "RoutedEventName",
            typeof(string),
            typeof(SingleEventCommand),
            new FrameworkPropertyMetadata(string.Empty, OnRoutedEventNameChanged));

        /// <summary>
        /// This is private, so only OnRoutedEventNameChanged writes it; it keeps the exact delegate
        /// that RemoveEventHandler needs.
        /// </summary>
        private static readonly DependencyProperty HookedEventProperty =
            DependencyProperty.RegisterAttached(
            "HookedEvent", typeof(Tuple<EventInfo, Delegate>), typeof(SingleEventCommand));

        public static string GetRoutedEventName(DependencyObject d)
        {
            return (string)d.GetValue(RoutedEventNameProperty);
        }

        public static void SetRoutedEventName(DependencyObject d, string value)
        {
            d.SetValue(RoutedEventNameProperty, value);
        }

        private static void OnRoutedEventNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var eventName = e.NewValue as string;
            // A null or empty name hooks nothing and leaves any earlier hook attached.
            if (d == null || string.IsNullOrEmpty(eventName))
            {
                return;
            }

            var eventHooker = new EventHooker() { ObjectWithAttachedCommand = d };

            // Only public instance events of the element's runtime type are found; an unknown name
            // is ignored without error.
            var eventInfo = d.GetType().GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance);
            if (eventInfo != null)
            {
                // Unhooking happens only after the new name resolves, so switching from Click to
                // an unknown name keeps Click hooked; without it, switching to a valid name would
                // leave both events firing.
                var previous = d.GetValue(HookedEventProperty) as Tuple<EventInfo, Delegate>;
                if (previous != null)
                {
                    previous.Item1.RemoveEventHandler(d, previous.Item2);
                }
                Delegate handler = eventHooker.GetNewEventHandlerToRunCommand(eventInfo);
                eventInfo.AddEventHandler(d, handler);
                d.SetValue(HookedEventProperty, new Tuple<EventInfo, Delegate>(eventInfo, handler));
            }
        }
    }
}
