using System.Xml.Serialization;

namespace ElteLix.IppCore
{
    /// <summary>
    /// 5.2.6.1   which-jobs (type2 keyword)
    /// 
    /// This Job Description Attribute identifies the subset of Jobs that a Client wishes the Printer to
    /// return in response to a client Get-Jobs operation (see section 3.3.4).
    /// 
    /// 5.2.6.1.1   completed  
    /// includes all Jobs in the 'completed', 'aborted', and
    /// 'canceled' states.
    /// 
    /// 5.2.6.1.2   not-completed  
    /// includes all Jobs not in the 'completed', 'aborted', or
    /// 'canceled' states.
    /// 
    /// 5.2.6.1.3   aborted 
    /// includes all Jobs in the 'aborted' state.
    /// 
    /// 5.2.6.1.4   all 
    /// includes all the Jobs.
    /// 
    /// 5.2.6.1.5   canceled 
    /// includes all Jobs in the 'canceled' state.
    /// 
    /// 5.2.6.1.6   fetchable 
    /// includes all Jobs which could be fetched using the Fetch-
    /// Job operation including all jobs in the 'pending', 'pending-held', and 'processing-
    /// stopped' states.
    /// 
    /// 5.2.6.1.7   pending 
    /// includes all Jobs in the 'pending' state.
    /// 
    /// 5.2.6.1.8   pending-held 
    /// includes all Jobs in the 'pending-held' state.
    /// 
    /// 5.2.6.1.9   processing 
    /// includes all Jobs in the 'processing' state.
    /// 
    /// 5.2.6.1.10   processing-stopped 
    /// includes all Jobs in the 'processing-stopped' state.
    /// 
    /// 5.2.6.1.11   proof-print 
    /// includes all Jobs in the 'pending', 'processing', or ‘proof-
    /// print-state’ 'needed'.
    /// 
    /// 5.2.6.1.12   saved 
    /// includes all Jobs saved at the conclusion of their processing due
    /// to client Job submission request, the value of the Job Template attribute 'job-save-
    /// disposition', and device preferences.
    /// </summary>
    public enum WhichJobsKeyword
    {
        /// <summary>
        /// Several keywords overlap; completed already covers aborted and canceled, so a filter
        /// need not combine them.
        /// </summary>
        [XmlEnum("completed")]
        Completed,
        [XmlEnum("not-completed")]
        NotCompleted,
        [XmlEnum("aborted")]
        Aborted,
        [XmlEnum("all")]
        All,
        [XmlEnum("canceled")]
        Canceled,
        /// <summary>
        /// Fetchable spans pending, pending-held and processing-stopped rather than a single job
        /// state.
        /// </summary>
        [XmlEnum("fetchable")]
        Fetchable,
        [XmlEnum("pending")]
        Pending,
        [XmlEnum("pending-held")]
        PendingHeld,
        [XmlEnum("processing")]
        Processing,
        [XmlEnum("processing-stopped")]
        ProcessingStopped,
        /// <summary>
        /// Proof-print depends on proof-print-state as well as job state, so it cannot be matched
        /// by state alone.
        /// </summary>
        [XmlEnum("proof-print")]
        ProofPrint,
        /// <summary>
        /// Saved depends on job-save-disposition and device preferences, not on the job state. The
        /// trailing comma is allowed and adds no member. Reordering members changes their integer
        /// values, which matters if they are stored or compared as numbers.
        /// </summary>
        [XmlEnum("saved")]
        Saved,
    }
}
