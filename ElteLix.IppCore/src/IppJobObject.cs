/*
 * Models one print job as IPP job-description attributes held behind typed properties, and carries
 * out job-level IPP operations on it. The public constructor fills the required attributes from
 * the owning printer and the submitted job info, and takes a process-wide running id.
 * HandleRequest first checks the current job state and then may change the state, the document
 * count and JobInfo, or hand the job back to the printer through ReleaseJob. After a successful
 * operation it makes sure the response carries job-id, job-uri, job-state and job-state-reasons.
 * All jobs share one static cache of reflected attribute metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using static ElteLix.IppCore.IppPrinterObject;

namespace ElteLix.IppCore
{
    public class IppJobObject : IppObject
    {
        // Per instance
        private readonly IppPrinterObject _printer;

        // Global
        private static int _runningNumber;

        /// <summary>
        /// Keeps only the printer reference; unlike the public constructor it assigns no id, URI,
        /// state, timestamps or JobInfo.
        /// </summary>
        internal IppJobObject(IppPrinterObject printer)
        {
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));
        }

        public IppJobObject(IppPrinterObject printer, JobInfo jobInfo)
        {
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));
            JobInfo = jobInfo ?? throw new ArgumentNullException(nameof(jobInfo));

            // First() throws if the printer lists no supported URI; the first one is both
            // job-printer-uri and the base of job-uri.
            var printerUri = printer.PrinterUriSupported.First();

            JobId = GetNextRunningId();
            JobUri = new Uri(printerUri, "?jobId=" + JobId.ToString());
            JobPrinterUri = printerUri;
            JobName = jobInfo.JobName ?? "(no jobname)";
            JobOriginatingUserName = jobInfo.OriginatingUsername ?? "(no username)";
            // The job starts out as Processing while TimeAtProcessing stays null; HandleRequest or
            // MarkJobAsProcessing fills in that time later.
            JobState = JobState.Processing;
            // Holds one element with the enum's default value, not an empty array.
            JobStateReasons = new JobStateReasonsKeyword[1];

            TimeAtCreation = GetSecondsElapsed();
            TimeAtProcessing = null;
            TimeAtCompleted = null;

            JobPrinterUpTime = printer.PrinterUpTime;
            DateTimeAtCreation = DateTimeOffset.Now;

            AttributeCharset = "utf-8";
            AttributeNaturalLanguage = "en";

            JobUuid = new Uri($"urn:uuid:{Guid.NewGuid()}");
            // -1 means no job data storage came with the job info.
            JobSize = jobInfo.JobDataStorage?.JobDataLength ?? -1;
            DateTimeAtCreation = DateTimeOffset.Now;
            DateTimeAtProcessing = DateTimeOffset.Now;
        }

        /// <summary>
        /// Atomically increments the counter shared by all jobs, so concurrent creations get
        /// distinct ids; when the counter wraps, ids start again at 1 and can repeat. Example:
        /// counter at int.MaxValue, Increment yields int.MinValue, the loop resets it to 0, and the
        /// next Increment returns 1, which keeps JobId inside its declared range of 1 to
        /// int.MaxValue.
        /// </summary>
        private static int GetNextRunningId()
        {
            var newRunningNumber = Interlocked.Increment(ref _runningNumber);
            while (newRunningNumber < 0)
            {
                // Resets to 0 only if no other thread has moved the counter since this thread read
                // the negative value; otherwise the loop simply increments again and re-checks the
                // sign.
                Interlocked.CompareExchange(ref _runningNumber, 0, newRunningNumber);
                newRunningNumber = Interlocked.Increment(ref _runningNumber);
            }
            return newRunningNumber;
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Uri)]
        public Uri JobUri
        {
            get => GetValue<Uri>(nameof(JobUri));
            set => SetValue(nameof(JobUri), value);
        }

        /// <summary>
        /// The range matches what GetNextRunningId hands out.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        [Range(1, Int32.MaxValue)]
        public int JobId
        {
            get => GetValue<int>(nameof(JobId));
            set => SetValue(nameof(JobId), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Uri)]
        public Uri JobPrinterUri
        {
            get => GetValue<Uri>(nameof(JobPrinterUri));
            set => SetValue(nameof(JobPrinterUri), value);
        }

        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri JobMoreInfo
        {
            get => GetValue<Uri>(nameof(JobMoreInfo));
            set => SetValue(nameof(JobMoreInfo), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage)]
        public string JobName
        {
            get => GetValue<string>(nameof(JobName));
            set => SetValue(nameof(JobName), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage)]
        public string JobOriginatingUserName
        {
            get => GetValue<string>(nameof(JobOriginatingUserName));
            set => SetValue(nameof(JobOriginatingUserName), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Enum, EnumType = typeof(JobState))]
        public JobState JobState
        {
            get => GetValue<JobState>(nameof(JobState));
            set => SetValue(nameof(JobState), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, IsOneSetOf = true, EnumType = typeof(JobStateReasonsKeyword))]
        public JobStateReasonsKeyword[] JobStateReasons
        {
            get => GetValue<JobStateReasonsKeyword[]>(nameof(JobStateReasons));
            set => SetValue(nameof(JobStateReasons), value);
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        public string JobStateMessage
        {
            get => GetValue<string>(nameof(JobStateMessage));
            set => SetValue(nameof(JobStateMessage), value);
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage, IsOneSetOf = true)]
        public string[] JobDetailedStatusMessages
        {
            get => GetValue<string[]>(nameof(JobDetailedStatusMessages));
            set => SetValue(nameof(JobDetailedStatusMessages), value);
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage, IsOneSetOf = true)]
        public string[] JobDocumentAccessErrors
        {
            get => GetValue<string[]>(nameof(JobDocumentAccessErrors));
            set => SetValue(nameof(JobDocumentAccessErrors), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int NumberOfDocuments
        {
            get => GetValue<int>(nameof(NumberOfDocuments));
            set => SetValue(nameof(NumberOfDocuments), value);
        }

        [IppAttribute(Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage)]
        [StringLength(127)]
        public string OutputDeviceAssigned
        {
            get => GetValue<string>(nameof(OutputDeviceAssigned));
            set => SetValue(nameof(OutputDeviceAssigned), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        public int TimeAtCreation
        {
            get => GetValue<int>(nameof(TimeAtCreation));
            set => SetValue(nameof(TimeAtCreation), value);
        }

        /// <summary>
        /// Null until the first HandleRequest call or MarkJobAsProcessing; HandleRequest uses null
        /// to mean processing has not been timed yet.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        public int? TimeAtProcessing
        {
            get => GetValue<int?>(nameof(TimeAtProcessing));
            set => SetValue(nameof(TimeAtProcessing), value);
        }

        /// <summary>
        /// Null until MarkJobAsReleased records the completion time.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        [Range(1, int.MaxValue)]
        public int? TimeAtCompleted
        {
            get => GetValue<int?>(nameof(TimeAtCompleted));
            set => SetValue(nameof(TimeAtCompleted), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        public int JobPrinterUpTime
        {
            get => GetValue<int>(nameof(JobPrinterUpTime));
            set => SetValue(nameof(JobPrinterUpTime), value);
        }


        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtCreation
        {
            get => GetValue<DateTimeOffset>(nameof(DateTimeAtCreation));
            set => SetValue(nameof(DateTimeAtCreation), value);
        }

        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtProcessing
        {
            get => GetValue<DateTimeOffset>(nameof(DateTimeAtProcessing));
            set => SetValue(nameof(DateTimeAtProcessing), value);
        }

        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtCompleted
        {
            get => GetValue<DateTimeOffset>(nameof(DateTimeAtCompleted));
            set => SetValue(nameof(DateTimeAtCompleted), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        public int NumberOfInterveningJobs
        {
            get => GetValue<int>(nameof(NumberOfInterveningJobs));
            set => SetValue(nameof(NumberOfInterveningJobs), value);
        }

        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage)]
        [StringLength(127)]
        public string JobMessageFromOperator
        {
            get => GetValue<string>(nameof(JobMessageFromOperator));
            set => SetValue(nameof(JobMessageFromOperator), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobKOctets
        {
            get => GetValue<int>(nameof(JobKOctets));
            set => SetValue(nameof(JobKOctets), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobImpressions
        {
            get => GetValue<int>(nameof(JobImpressions));
            set => SetValue(nameof(JobImpressions), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobMediaSheets
        {
            get => GetValue<int>(nameof(JobMediaSheets));
            set => SetValue(nameof(JobMediaSheets), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobKOctetsProcessed
        {
            get => GetValue<int>(nameof(JobKOctetsProcessed));
            set => SetValue(nameof(JobKOctetsProcessed), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobImpressionsCompleted
        {
            get => GetValue<int>(nameof(JobImpressionsCompleted));
            set => SetValue(nameof(JobImpressionsCompleted), value);
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, Int32.MaxValue)]
        public int JobMediaSheetsCompleted
        {
            get => GetValue<int>(nameof(JobMediaSheetsCompleted));
            set => SetValue(nameof(JobMediaSheetsCompleted), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Charset)]
        public string AttributeCharset
        {
            get => GetValue<string>(nameof(AttributeCharset));
            set => SetValue(nameof(AttributeCharset), value);
        }

        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NaturalLanguage)]
        public string AttributeNaturalLanguage
        {
            get => GetValue<string>(nameof(AttributeNaturalLanguage));
            set => SetValue(nameof(AttributeNaturalLanguage), value);
        }

        // AirPrint
        [Category("AirPrint")]
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Uri)]
        public Uri JobUuid
        {
            get => GetValue<Uri>(nameof(JobUuid));
            set => SetValue(nameof(JobUuid), value);
        }

        // Extra
        [Category("Evritro")]
        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage)]
        public string JobMetaData
        {
            get => GetValue<string>(nameof(JobMetaData));
            set => SetValue(nameof(JobMetaData), value);
        }

        /// <summary>
        /// Returns the job name, which the public constructor replaces with a placeholder when none
        /// was given.
        /// </summary>
        public override string ToString()
        {
            return JobName;
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Built on first use and then cached in a static field shared by every job; two threads
        /// hitting it at once may each build the dictionary, and the last assignment is kept.
        /// </summary>
        protected override Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes
        {
            get
            {
                _reflectedAttributes = _reflectedAttributes ?? GetReflectedIppAttributes();
                return _reflectedAttributes;
            }
        }

        /// <summary>
        /// Read-only size copied from the job data at construction; it has no IPP attribute and is
        /// hidden from property grids.
        /// </summary>
        [Browsable(false)]
        public int JobSize { get; }

        /// <summary>
        /// Caller-owned slot with no IPP attribute behind it.
        /// </summary>
        [Bindable(false)]
        public object Tag { get; set; }

        /// <summary>
        /// The reference is fixed at construction, but Send-Document replaces its data storage and
        /// may fill its document name and format.
        /// </summary>
        [Category("Evritro")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public JobInfo JobInfo { get; }

        // Static

        private static Dictionary<string, IppAttributeAttribute> _reflectedAttributes;

        /// <summary>
        /// Overwrites both processing times on every call, whereas HandleRequest sets them only
        /// while TimeAtProcessing is still null.
        /// </summary>
        public void MarkJobAsProcessing()
        {
            JobState = JobState.Processing;
            TimeAtProcessing = GetSecondsElapsed();
            DateTimeAtProcessing = DateTimeOffset.Now;
        }

        /// <summary>
        /// Once Completed, later Send-Document, cancel, hold, release and close requests on this
        /// job get ClientErrorNotPossible.
        /// </summary>
        public void MarkJobAsReleased()
        {
            JobState = JobState.Completed;
            JobStateReasons = new[] { JobStateReasonsKeyword.JobCompletedSuccessfully };
            TimeAtCompleted = GetSecondsElapsed();
            DateTimeAtCompleted = DateTimeOffset.Now;
        }

        internal bool Match(int jobId, Uri jobUri)
        {
            if (JobId == jobId)
            {
                return true;
            }

            return jobId == -1 && jobUri != null &&
                Uri.Compare(JobUri, jobUri, UriComponents.PathAndQuery, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Sets response.StatusCode only on failure and then returns at once, leaving out the basic
        /// job attributes appended at the end; on success the status set by the caller stays as it
        /// is.
        /// </summary>
        internal void HandleRequest(IppMessage request, IppMessage response, CallContext callContext)
        {
            // The first request of any operation, even a read, stamps the processing times once.
            if (TimeAtProcessing == null)
            {
                TimeAtProcessing = GetSecondsElapsed();
                DateTimeAtProcessing = DateTimeOffset.Now;
            }

            // AirPrint support overrides the request version; otherwise version 2.0 or above
            // selects V20 and anything lower V11. Only Get-Job-Attributes uses the result, to
            // decide which attributes count as required.
            RequiredByIpp ippVersionRequirement = _printer.SupportAirPrint 
                ? RequiredByIpp.AirPrint 
                : (request.Version >= new Version(2, 0))
                    ? RequiredByIpp.V20
                    : RequiredByIpp.V11;

            switch (request.OperationId)
            {
                case IppOperation.SendDocument:
                    {
                        // Canceled, aborted and completed jobs accept no further documents.
                        if (JobState == JobState.Canceled ||
                            JobState == JobState.Aborted ||
                            JobState == JobState.Completed)
                        {
                            response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                            return;
                        }

                        // last-document is mandatory; a request without it is a bad request.
                        var lastDocument = request.GetOperationAttr("last-document")?.GetValue<bool>();
                        if (lastDocument == null)
                        {
                            response.StatusCode = IppStatusCode.ClientErrorBadRequest;
                            return;
                        }
                        // A non-final Send-Document must carry data, while a final one may be
                        // empty and only closes the job.
                        if (lastDocument == false &&request.JobDataLength == 0)
                        {
                            response.StatusCode = IppStatusCode.ClientErrorBadRequest;
                            return;
                        }

                        if (request.JobDataLength > 0)
                        {
                            // Rejects a second document before counting it when the printer does
                            // not support multi-document jobs.
                            if (NumberOfDocuments >= 1 && !_printer.MultipleDocumentJobsSupported)
                            {
                                response.StatusCode = IppStatusCode.ServerErrorMultipleDocumentJobsNotSupported;
                                return;
                            }

                            NumberOfDocuments += 1;

                            // Update job info with new document data!
                            JobInfo.JobDataStorage = request.JobDataStorage;
                            JobInfo.DocumentName = JobInfo.DocumentName ?? request.GetOperationAttr("document-name")?.GetValue<string>();
                            JobInfo.DocumentFormat = JobInfo.DocumentFormat ?? request.GetOperationAttr("document-format")?.GetValue<string>();
                        }

                        // Also applies to requests that carry no data, so a job whose count is
                        // above one is refused on every further Send-Document.
                        if (NumberOfDocuments > 1 && !_printer.MultipleDocumentJobsSupported)
                        {
                            response.StatusCode = IppStatusCode.ServerErrorMultipleDocumentJobsNotSupported;
                            return;
                        }

                        // Only the final document hands the job to the printer for release.
                        if (lastDocument.GetValueOrDefault())
                        {
                            _printer.ReleaseJob(this);
                        }
                    }
                    break;

                case IppOperation.CancelJob:    // Section 3.3.3 Cancel-Job Operation (v 2.0)
                case IppOperation.CancelMyJobs: // Section 3.3.6 Cancel-My-Jobs Operation (v 2.0), kind of same job though it is executed on a list of jobs.
                    {
                        // Cancel-My-Jobs is handled here one job at a time, with the same rules as
                        // Cancel-Job.
                        switch (JobState)
                        {
                            case JobState.Aborted:
                            case JobState.Canceled:
                            case JobState.Completed:
                                response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                                return;
                        }

                        // Any non-terminal job can be canceled, held and processing ones included.
                        JobState = JobState.Canceled;
                        JobStateReasons = new[] { JobStateReasonsKeyword.JobCanceledByUser };
                    }
                    break;

                case IppOperation.GetJobAttributes:
                    {
                        // A null list of names becomes an empty one; requestedAll reports whether
                        // every attribute was asked for.
                        var requestedAttributeNames = GetExplictlyRequestedAttributeNames(request, out bool requestedAll) ?? new string[0];

                        // Materialized once so that the two filters below do not evaluate the
                        // query twice.
                        var attributes = GetAttributes(requestedAll, ippVersionRequirement, requestedAttributeNames).ToList();

                        // Attributes tagged Unsupported go to the unsupported group and all others
                        // go to the job group.
                        response.JobAttributes.AddRange(
                            attributes.Where(x => x.Tag != IppAttributeTag.Unsupported));

                        response.UnsupportedAttributes.AddRange(
                            attributes.Where(x => x.Tag == IppAttributeTag.Unsupported));
                    }
                    break;

                case IppOperation.HoldJob: // Section 3.3.5 Hold-Job Operation (v 2.0)
                    {
                        switch (JobState)
                        {
                            case JobState.Canceled:
                            case JobState.Completed:
                            case JobState.Aborted:
                                response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                                return;
                        }

                        // Any non-terminal job can be held, including one that is already held.
                        JobState = JobState.PendingHeld;
                        JobStateReasons = new[] { JobStateReasonsKeyword.JobHoldUntilSpecified };
                    }
                    break;

                case IppOperation.CloseJob:     // Section 3.3.9 Close-Job Operation (v 2.0) - Kind of like Release-Job, but without any-more-documents to come
                case IppOperation.ReleaseJob:   // Setion 3.3.4 Release-Job Operation (v 2.0)
                    {
                        switch (JobState)
                        {
                            case JobState.Canceled:
                            case JobState.Completed:
                            case JobState.Aborted:
                                response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                                return;
                        }

                        // The state is not checked to be held, so a processing or pending job can
                        // also be released here.
                        _printer.ReleaseJob(this);
                    }
                    break;

                case IppOperation.SetJobAttributes:
                    {
                        // The job description attributes are kept by the server; of them a client may set only job-name.
                        var notSettable = request.JobAttributes.Where(x => x.Name != "job-name" && ReflectedIppAttributes.ContainsKey(x.Name)).ToList();
                        // A single non-settable name rejects the whole request and nothing is
                        // applied. Names unknown to the reflected set pass the check. Example:
                        // job-name plus job-state returns job-state as unsupported and leaves
                        // job-name unchanged.
                        if (notSettable.Count > 0)
                        {
                            response.StatusCode = IppStatusCode.ClientErrorAttributesNotSettable;
                            response.UnsupportedAttributes.AddRange(notSettable);
                            return;
                        }

                        foreach (var attr in request.JobAttributes)
                        {
                            // Stores each request attribute under its own name and overwrites any
                            // entry with that name.
                            Attributes[attr.Name] = attr;
                        }
                    }
                    break;

                default:
                    // Operations not listed get a temporary server error and no job attributes.
                    response.StatusCode = IppStatusCode.ServerErrorTemporaryError;
                    return;
            }

            // These four go into every successful response, whatever the operation.
            string[] list = {
                "job-id",
                "job-uri",
                "job-state",
                "job-state-reasons",
            };

            foreach (var key in list)
            {
                // Skips names that Get-Job-Attributes already added, so none is sent twice, and
                // keys absent from Attributes are left out.
                if (response.JobAttributes.FirstOrDefault(x => x.Name == key) == null &&
                    Attributes.TryGetValue(key, out IppAttribute attr))
                {
                    response.JobAttributes.Add(attr);
                }
            }
        }
    }
}
