/*
 * Routes SNMP profile events to typed .NET events. PublishEvent sends an event to EventManager
 * only while the static Enabled flag is set. The event's URI is built from the "SnmpProfile" path,
 * the event name and the correlation identifier. A subscriber built with the same path and
 * identifier receives the event in Process, which picks the handler by event name and, for
 * "SnmpGetStarted", by the type of the arguments.
 */
namespace ElteLix.AssetManagement.Snmp
{
	using Library.Eventing;
	using Library.Logging;
	using System;
	using Library.ExtensionMethods;
	using Asset;

	public class SnmpAssetDataOIDSubscriber : EventSubscriber, IAssetSnmpGetEvents, IAssetSnmpGetValueStartedEvent, IAssetSnmpGetTableStartedEvent, IAssetSnmpOnValueResponseReceived, IAssetSnmpOnTableResponseReceived
	{
		/// <summary>
		/// Shared by all instances and false by default, so PublishEvent drops every event until
		/// some code sets it.
		/// </summary>
		static public bool Enabled;
		public const string _EventPath = "SnmpProfile";
		public const string _CorrelationIdentifier = "SnmpAssetDataOIDSubscriber";
		
		public SnmpAssetDataOIDSubscriber() : base(_EventPath, _CorrelationIdentifier)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !IsDisposed)
			{
				// Clearing the handlers releases the listeners on dispose; any later Process call
				// throws ObjectDisposedException.
				AssetSnmpGetValueStarted = null;
				AssetSnmpGetTableStarted = null;
				AssetSnmpOnValueResponseReceived = null;
				AssetSnmpOnTableResponseReceived = null;
				InstructionProcessed = null;
			}

			base.Dispose(disposing);
		}

		public override void Process(IEvent @event)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("EventSubscriber");
			}

			Logger.Log("[SnmpAssetDataOIDSubscriber] (Process) event:{0}", EventName(@event));
			switch (EventName(@event))
			{
				case "SnmpGetStarted":
					if (@event.EventArgs is AssetSnmpGetEventArgs)
					{
						AssetSnmpGetValueStarted.TryInvoke(this, @event.EventArgs.As<AssetSnmpGetEventArgs>());
						return;
					}

					if (@event.EventArgs is AssetSnmpTableEventArgs)
					{
						AssetSnmpGetTableStarted.TryInvoke(this, @event.EventArgs.As<AssetSnmpTableEventArgs>());
						return;
					}

					// Arguments of any other type under this name are ignored, as are event names
					// not listed in this switch.
					break;

				case "SnmpValueResponseReceived":
					AssetSnmpOnValueResponseReceived.TryInvoke(this, @event.EventArgs.As<SnmpOnValueResponseEventArgs>());
					return;

				case "SnmpTableResponseReceived":
					AssetSnmpOnTableResponseReceived.TryInvoke(this, @event.EventArgs.As<SnmpOnTableResponseEventArgs>());
					return;

				case "InstructionProcessed":
					InstructionProcessed.TryInvoke(this, @event.EventArgs.As<AssetCollectDebugEventArgs>());
					break;
			}
		}

		public event EventHandler<AssetSnmpGetEventArgs> AssetSnmpGetValueStarted;

		public event EventHandler<AssetSnmpTableEventArgs> AssetSnmpGetTableStarted;

		public event EventHandler<SnmpOnValueResponseEventArgs> AssetSnmpOnValueResponseReceived;

		public event EventHandler<SnmpOnTableResponseEventArgs> AssetSnmpOnTableResponseReceived;

		public event EventHandler<AssetCollectDebugEventArgs> InstructionProcessed;

		public static void PublishEvent(string eventName, EventArgs eventArgs)
		{
			if (Enabled)
			{
				EventManager.Publish(new Event
				{
					EventUri = CreateEventUri(_EventPath, eventName, _CorrelationIdentifier),
					EventArgs = eventArgs
				});
			}
		}
	}
}
