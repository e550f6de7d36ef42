/*
 * Subscribers choose their events by matching the event URI against a UriTemplate built from their
 * path, optionally narrowed by a correlation identifier, and then process accepted events on their
 * own EventReceiver queue. CreateEventUri builds URIs in the base/path/name/correlation shape that
 * the template expects. OperationEventSubscriber maps the name segment to one of five typed events
 * and casts the event's EventArgs to the matching type. Disposing raises Disposed, which
 * EventManager.Add hooks to drop the subscriber, and afterwards Accepted and Process throw
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public abstract class EventSubscriber : EventReceiver, IEventAcceptor, IDisposable
    {
        private const string EventUriBase = "http://schemas.evritro.example/ElteLix/Eventing";

        /// <summary>
        /// Sentinel template text for a subscriber with no path: it accepts every event, narrowed
        /// only by its correlation identifier, which is then the last segment of the address.
        /// </summary>
        private const string EventUriMatchAnything = "*";

        /// <summary>
        /// Volatile so that a Dispose on one thread is seen by the thread-pool worker that checks
        /// it in Accepted and Process.
        /// </summary>
        private volatile bool _disposed;

        protected EventSubscriber(string correlationIdentifier)
            : this(null, correlationIdentifier)
        {
        }

        /// <summary>
        /// With a path, the template is "{path}/{EventName}/{CorrelationIdentifier}". Path "Jobs"
        /// therefore binds EventName "OperationStarted" and CorrelationIdentifier "42" from
        /// base/Jobs/OperationStarted/42. A null or blank path accepts every path.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "call stack reviewed")]
        protected EventSubscriber(string eventPath, string correlationIdentifier)
        {
            this.CorrelationIdentifier = correlationIdentifier;

            this.EventPath = eventPath;

            if (!eventPath.IsNullOrWhiteSpace())
            {
                // The doubled braces come out of string.Format as single braces, so {EventName}
                // and {CorrelationIdentifier} stay template variables while the path is inserted
                // literally.
                this.EventUriTemplate =
                    new UriTemplate(string.Format("{0}/{{EventName}}/{{CorrelationIdentifier}}",
                        eventPath));
            }
            else
            {
                this.EventUriTemplate =
                    new UriTemplate(EventUriMatchAnything);
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called; Dispose(false) skips everything guarded by
        /// disposing, so Disposed is never raised from the finalizer.
        /// </summary>
        ~EventSubscriber()
        {
            this.Dispose(false);
        }

        public override bool Accepted(IEvent e)
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException("EventSubscriber");

            // The wildcard skips template matching. The last segment is unescaped before an exact,
            // case-sensitive comparison, so ".../Jobs/OperationStarted/42" passes for identifier
            // "42" but not for "042".
            if (this.EventUriTemplate.ToString() == EventUriMatchAnything)
                return this.CorrelationIdentifier.IsNullOrWhiteSpace() ||
                       Uri.UnescapeDataString(e.EventUri.Segments[e.EventUri.Segments.Length - 1]) == this.CorrelationIdentifier;

            // Match returns null when the path after the base does not fit the template, for
            // example a different path or a different number of segments.
            var results = this.EventUriTemplate.Match(new Uri(EventUriBase), e.EventUri);

            // A matching URI still fails when a correlation identifier is set and the bound value
            // differs; identifier "42" rejects ".../Jobs/OperationStarted/7".
            if (results != null && !this.CorrelationIdentifier.IsNullOrWhiteSpace())
            {
                return BoundVariable("CorrelationIdentifier", results) ==
                       this.CorrelationIdentifier;
            }

            return results != null;
        }

        public virtual string EventPath { get; protected set; }

        private UriTemplate EventUriTemplate { get; set; }
        public string CorrelationIdentifier { get; private set; }

        /// <summary>
        /// Returns null when there is no match, and it swallows any exception from the lookup, so
        /// callers get null in both cases.
        /// </summary>
        private static string BoundVariable(string variableName, UriTemplateMatch results)
        {
            if (results != null)
            {
                try
                {
                    return results.BoundVariables[variableName];
                }
                    // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the event again on every call, and a wildcard template binds no named variables.
        /// </summary>
        public string BoundVariable(string variableName, IEvent e)
        {
            return BoundVariable(variableName, this.EventUriTemplate.Match(new Uri(EventUriBase), e.EventUri));
        }

        /// <summary>
        /// For ".../Jobs/OperationStarted/42" with identifier "42", the wildcard branch reads the
        /// second-to-last segment "OperationStarted/" and trims it to "OperationStarted". A
        /// templated subscriber gets the same name from its EventName variable.
        /// </summary>
        public string EventName(IEvent e)
        {
            // The wildcard binds nothing: the name is the segment before the correlation
            // identifier, or the last segment for a subscriber without one.
            if (this.EventUriTemplate.ToString() == EventUriMatchAnything)
                return Uri.UnescapeDataString(e.EventUri.Segments[e.EventUri.Segments.Length - (this.CorrelationIdentifier.IsNullOrWhiteSpace() ? 1 : 2)]).TrimEnd('/');

            return this.BoundVariable("EventName", e);
        }

        /// <summary>
        /// Path "Jobs" and name "OperationStarted" give base/Jobs/OperationStarted. The arguments
        /// are inserted as given, so a path that holds slashes adds segments.
        /// </summary>
        public static Uri CreateEventUri(string path, string eventName)
        {
            return new Uri(string.Format("{0}/{1}/{2}", EventUriBase, path, eventName));
        }

        /// <summary>
        /// The correlation identifier becomes the last segment, which is where both branches of
        /// Accepted look for it.
        /// </summary>
        public static Uri CreateEventUri(string path, string eventName, string correlationIdentifier)
        {
            return new Uri(string.Format("{0}/{1}/{2}/{3}", EventUriBase, path, eventName, correlationIdentifier));
        }

        /// <summary>
        /// The base version only checks disposal; subclasses such as OperationEventSubscriber
        /// override it to act on the event.
        /// </summary>
        public override void Process(IEvent e)
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException("EventSubscriber");
        }

        /// <summary>
        /// Disposed is raised at most once, before IsDisposed is set, so its handlers, such as
        /// EventManager's removal, still see a live subscriber. The handler list is then cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!this.IsDisposed)
                {
                    if (this.Disposed != null)
                        this.Disposed(this, EventArgs.Empty);

                    this.IsDisposed = true;
                }
                this.Disposed = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Dispose has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get { return this._disposed; } set { this._disposed = value; } }

        public event EventHandler Disposed;
    }

    /// <summary>
    /// Turns each accepted event into a typed .NET event, chosen by the event name bound from the
    /// URI.
    /// </summary>
    public abstract class OperationEventSubscriber : EventSubscriber, IOperationEvents, IOperationStartedEvent, IOperationErrorEvent, IOperationCompletedEvent, IOperationProgressEvent, IOperationCancelledEvent
    {
        protected OperationEventSubscriber(string correlationIdentifier)
            : base(correlationIdentifier)
        {
        }

        protected OperationEventSubscriber(string eventPath, string correlationIdentifier)
            : base(eventPath, correlationIdentifier)
        {
        }

        public event EventHandler<OperationStartedEventArgs> OperationStarted;

        public event EventHandler<OperationErrorEventArgs> OperationError;

        public event EventHandler<OperationCompletedEventArgs> OperationCompleted;

        public event EventHandler<OperationProgressEventArgs> OperationProgress;

        public event EventHandler<OperationCancelledEventArgs> OperationCancelled;

        /// <summary>
        /// The operation handlers are dropped before base.Dispose raises Disposed, so they are
        /// already detached when Disposed handlers run.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!this.IsDisposed)
                {
                    this.OperationStarted = null;
                    this.OperationError = null;
                    this.OperationCompleted = null;
                    this.OperationProgress = null;
                    this.OperationCancelled = null;
                }
            }

            base.Dispose(disposing);
        }

        public override void Process(IEvent e)
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException("EventSubscriber");

            // Names outside the five cases are ignored. TryInvoke does nothing when no handler is
            // attached, or when EventArgs is not of the expected type, because As then yields
            // null.
            switch (this.EventName(e))
            {
                case "OperationStarted":
                    this.OperationStarted.TryInvoke(this, e.EventArgs.As<OperationStartedEventArgs>());
                    break;

                case "OperationError":
                    this.OperationError.TryInvoke(this, e.EventArgs.As<OperationErrorEventArgs>());
                    break;

                case "OperationCompleted":
                    this.OperationCompleted.TryInvoke(this, e.EventArgs.As<OperationCompletedEventArgs>());
                    break;

                case "OperationCancelled":
                    this.OperationCancelled.TryInvoke(this, e.EventArgs.As<OperationCancelledEventArgs>());
                    break;

                case "OperationProgress":
                    this.OperationProgress.TryInvoke(this, e.EventArgs.As<OperationProgressEventArgs>());
                    break;
            }
        }
    }
}
