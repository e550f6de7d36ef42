using System;

namespace ElteLix.AssetManagement.Library.Instrumentation
{
    /// <summary>
    /// InstrumentationHandler acts as a proxy for the IPerformanceCounterPublisher that is passed in the
    /// constructor.  It can be used to have a single target of performance counter events while still allowing
    /// tracking of the instance of the event.
    /// </summary>
    public sealed class InstrumentationHandler : IInstrumentation
    {
        /// <summary>
        /// constructor
        /// </summary>
        public InstrumentationHandler(IPerformanceCounterPublisher publisher, string instanceName) 
        {           
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }

            // A null publisher is rejected above, so Report and Summary never need to check it.
            this.Publisher = publisher;
            this.InstanceName = instanceName;
        }

        #region IInstrumentation Members

        /// <summary>
        /// Gets or sets the publisher
        /// </summary>
        public IPerformanceCounterPublisher Publisher { get; private set; }

        /// <summary>
        /// Passed with every report and summary call. Single-instance publishers require it to be
        /// null or empty.
        /// </summary>
        public string InstanceName { get; private set; }

        /// <summary>
        /// Forwards to the publisher, tagged with this handler's instance name.
        /// </summary>
        public void Report(string eventSource, long value, object extraTag)
        {
            Publisher.Report(eventSource, value, InstanceName, extraTag);
        }

        public string Summary
        {
            get { return Publisher.GetSummary(InstanceName); }
        }

        #endregion
    }
}
