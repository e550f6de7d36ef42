/*
 * IppClient talks to one printer by posting encoded IPP messages over HTTP and parsing the
 * replies, and it runs a print workflow on top of that. CheckPrinter probes the printer with
 * get-printer-attributes, trying IPP 2.0 and then 1.1, and records the protocol version and
 * capabilities; it can also replace PrinterUri and set SecuredPrinterUri from the printer's
 * advertised URIs. The instance Send runs CheckPrinter first if that has not happened yet, chooses
 * the plain or TLS URI, and raises RequestSending and ResponseReceived around the static Send.
 * ReleaseJob chains validate-job, an optional accepting-jobs check and print-job, and can then
 * poll get-job-attributes until the job completes. Job requests are built from base attributes,
 * then filled with attributes from a captured request, then given a corrected document-format and
 * job-name.
 */
using ElteLix.IppCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ElteLix.IppCore.Client
{
  public class IppClient
  {
    /// <summary>
    /// The constructor throws on a null URI. CheckPrinter may later overwrite PrinterUri with the
    /// printer's own non-secured URI.
    /// </summary>
    public IppClient(Uri printerUri)
    {
      if (printerUri == null)
        throw new ArgumentNullException("printerUri");
      PrinterUri = printerUri;
    }

    public event EventHandler<IppClientMessageEventArgs> RequestSending;
    public event EventHandler<IppClientMessageEventArgs> ResponseReceived;
    /// <summary>
    /// This property is static, so every IppClient instance sends its Log output here, in addition
    /// to the trace output.
    /// </summary>
    public static Action<string> LogRedirect { private get; set; }
    public Uri PrinterUri { get; private set; }
    /// <summary>
    /// This becomes true as soon as CheckPrinter finds a version that the printer does not reject
    /// with version-not-supported. It stays true even when the attribute query behind it returned
    /// an error status.
    /// </summary>
    public bool PrinterChecked => ProtocolVersion != null;
    public Version ProtocolVersion { get; protected set; }
    /// <summary>
    /// This stays null until CheckPrinter finds a "tls" entry in uri-security-supported that has a
    /// matching URI.
    /// </summary>
    public Uri SecuredPrinterUri { get; protected set; }

    /// <summary>
    /// Supported document-format as reported by the target device
    /// </summary>
    public string[] DocumentFormatSupported { get; protected set; }

    /// <summary>
    /// Colour modes as reported by the target device
    /// </summary>
    public string[] UrfSupported { get; protected set; }

    /// <summary>
    /// When IppsOnly is set, the instance Send throws ServerIppsNotSupported if no secured URI is
    /// known. IppsPreferred uses the secured URI only when one is known and otherwise falls back to
    /// PrinterUri.
    /// </summary>
    public bool IppsOnly { get; set; }
    public bool IppsPreferred { get; set; }
    /// <summary>
    /// Both timeouts are in milliseconds. They default to 0, and any value of 0 or less makes the
    /// static Send pick 15 s for queries or 10 minutes for print jobs.
    /// </summary>
    public int IppQueryTimeout { get; set; }
    public int IppPrintJobTimeout { get; set; }
    public IWebProxy WebProxy { get; set; }

    /// <summary>
    /// The request body is the encoded IPP message followed by any job data, taken from the
    /// callback or else from message.JobDataStorage. The reply stream is parsed into a new
    /// IppMessage. Errors from GetRequestStream or GetResponse are not caught here.
    /// </summary>
    public static IppMessage Send(string url, IppMessage message, Action<Stream, IppMessage> jobDataWriter, IWebProxy webProxy = null, int timeoutInMilliseconds = 0)
    {
      if (string.IsNullOrEmpty(url))
        throw new ArgumentNullException("url");
      if (message == null)
        throw new ArgumentNullException("message");

      // Create http request
      var request = (HttpWebRequest)WebRequest.Create(IppUtilities.NormalizeIppUri(url));
      request.Method = "POST";
      request.ContentType = "application/ipp";
      if (webProxy != null)
        request.Proxy = webProxy;
      // Chunked transfer lets the callback stream data of any size without a Content-Length being
      // set first.
      if (jobDataWriter != null)
        request.SendChunked = true;
      // For example, a print job with a timeout of 0 gets 600000 ms, while a query with a timeout
      // of 5000 gets 5000 ms.
      if (timeoutInMilliseconds > 0)
        request.Timeout = timeoutInMilliseconds;
      else
        request.Timeout = jobDataWriter == null ? 15 * 1000 : 10 * 60 * 1000; // Default: 15s for queries, 10 minutes for print jobs

      // Write out IPP message to stream request
      var messageBytes = message.GetBytes(false);
      using(var stream = request.GetRequestStream())
      {
        // The IPP header and attributes must come before the document data in the body, so they
        // are written and flushed before the data.
        stream.Write(messageBytes, 0, messageBytes.Length);
        stream.Flush();

        // Write out job data if print job
        if (jobDataWriter != null)
          jobDataWriter(stream, message);
        else if (message.JobDataStorage != null)
        {
          using(var jobDataStream = message.JobDataStorage.OpenRead())
            jobDataStream.CopyTo(stream);
        }
      }

      // Parse IPP response
      using(var response = request.GetResponse())
      using(var stream = response.GetResponseStream())
        return new IppMessage(stream);
    }

    public IppMessage Send(IppMessage request, Action<Stream, IppMessage> jobDataWriter = null)
    {
      // CheckPrinter itself calls the static Send, so this lazy check cannot recurse.
      if (!PrinterChecked)
        CheckPrinter();

      if (IppsOnly && SecuredPrinterUri == null)
        throw new IppClientException("IppsOnly is set but printer does not support it.") { ErrorCode = IppClientErrorCode.ServerIppsNotSupported };

      // The URI is chosen as follows: IppsOnly uses the secured URI, which is guaranteed by the
      // check above; otherwise PrinterUri is used, unless IppsPreferred is set and a secured URI
      // exists.
      Uri printerUri = IppsOnly ? SecuredPrinterUri : PrinterUri;
      if (IppsPreferred && SecuredPrinterUri != null)
        printerUri = SecuredPrinterUri;
      // Passing a job-data callback marks the request as a print job, so it gets
      // IppPrintJobTimeout instead of IppQueryTimeout.
      var timeout = jobDataWriter == null ? IppQueryTimeout : IppPrintJobTimeout;

      RequestSending?.Invoke(this, new IppClientMessageEventArgs { Message = request });
      var response = Send(printerUri.ToString(), request, jobDataWriter, WebProxy, timeout);

      ResponseReceived?.Invoke(this, new IppClientMessageEventArgs { Message = response });
      return response;
    }

    /// <summary>
    /// Request capabilities from the printer
    /// </summary>
    public virtual void CheckPrinter()
    {
      // These four attributes supply the capabilities and the parallel security/URI lists that are
      // read below.
      var requestedAttributes = new string[] { "uri-security-supported", "printer-uri-supported", "document-format-supported", "urf-supported" };

      IppMessage response = null;
      // IPP 2.0 is tried first. The client falls back to 1.1 only when the status is
      // ServerErrorVersionNotSupported; any other status, even an error, fixes the version used
      // for all later job requests.
      foreach(var version in new[] { new Version(2, 0), new Version(1, 1) })
      {
        var request = new IppMessage(IppOperation.GetPrinterAttributes) { Version = version };
        request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", PrinterUri));
        request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", requestedAttributes));

        RequestSending?.Invoke(this, new IppClientMessageEventArgs { Message = request });
        response = Send(PrinterUri.ToString(), request, null, WebProxy, IppQueryTimeout);
        ResponseReceived?.Invoke(this, new IppClientMessageEventArgs { Message = response });

        if (response.StatusCode != IppStatusCode.ServerErrorVersionNotSupported)
        {
          ProtocolVersion = version;
          break;
        }
      }

      // This is reached when both versions were rejected, because ProtocolVersion is then still
      // null.
      if (ProtocolVersion == null || response == null)
        throw new System.InvalidOperationException("Target printer does not support ipp2.0 or ipp1.1");

      // Status codes are compared as shorts against 0x0400, so any 0x04xx or 0x05xx fails. For
      // example, 0x0406 logs and returns with ProtocolVersion set but with no formats or URIs
      // updated.
      if ((short)response.StatusCode >= IppStatusCodeCategory.ErrorClient)
      {
        Log($"[IppClient.CheckPrinter] Failed to query printer attributes, statusCode:{response.StatusCode}.");
        return;
      }

      // A missing attribute leaves the property null instead of throwing.
      DocumentFormatSupported = response.GetPrinterAttr("document-format-supported")?.GetValue<string[]>();
      UrfSupported = response.GetPrinterAttr("urf-supported")?.GetValue<string[]>();

      if (DocumentFormatSupported == null)
        Log("[IppClient.CheckPrinter] Target printer did not respond to 'document-format-supported'");
      else
        Log("[IppClient.CheckPrinter] Target printer supports " + string.Join(",", DocumentFormatSupported));

      var securities = response.GetPrinterAttr("uri-security-supported")?.GetValue<UriSecuritySupportedKeyword[]>();
      var uris = response.GetPrinterAttr("printer-uri-supported")?.GetValue<Uri[]>();
      if (securities == null || uris == null)
      {
        Log("[IppClient.CheckPrinter] Target printer did not return proper uri-security-supported and printer-uri-supported");
        return;
      }

      var noneIndex = Array.IndexOf(securities, UriSecuritySupportedKeyword.None);
      if (noneIndex >= 0 && noneIndex < uris.Length)
      {
        // Replacing PrinterUri changes the target and the printer-uri attribute of every later
        // request.
        PrinterUri = uris[noneIndex];
        Log($"[IppClient.CheckPrinter] uriSecuritySupported None at uri: {PrinterUri}");
      }

      var tlsIndex = Array.IndexOf(securities, UriSecuritySupportedKeyword.Tls);
      if (tlsIndex >= 0 && tlsIndex < uris.Length)
      {
        SecuredPrinterUri = uris[tlsIndex];
        Log($"[IppClient.CheckPrinter] Ipps supported at uri: {SecuredPrinterUri}");
      }
    }

    /// <summary>
    /// Release a job for printing and optionally wait for completion.
    /// This means sending validate-job and print-job, and optionally
    /// waiting for the job to be complete 
    /// </summary>
    /// <param name="job">Job to print</param>
    /// <param name="waitForCompletion">Wait for job completion</param>
    /// <param name="waitTimeout">Maximum amount of time allowed for waiting</param>
    /// <param name="skipPrinterIdleCheck">True if client should skip checking for printer idle before printing
    /// This should normally not be set except for testing purposes</param>
    public virtual void ReleaseJob(IppClientPrintJob job, bool waitForCompletion, TimeSpan waitTimeout = default(TimeSpan), bool skipPrinterIdleCheck = false)
    {
      if (job == null)
        throw new ArgumentException("job");
      if (string.IsNullOrEmpty(job.RequestingUserName))
        throw new ArgumentException("job.RequestingUserName must be set");
      if (job.JobDataWriter == null)
        throw new ArgumentException("job.JobDataWriter not specified.");
      // When waiting for completion without a given timeout, the wait is limited to one minute.
      if (waitForCompletion)
      {
        if (waitTimeout == default(TimeSpan)) waitTimeout = TimeSpan.FromMinutes(1);
      }

      // IppClientException passes through unchanged. Any other exception is wrapped with ErrorCode
      // Unknown, except CheckPrinter failures, which get PrinterCheckFailed.
      try
      {
        if (!PrinterChecked)
        {
          try { CheckPrinter(); }
          catch(Exception ex) { throw new IppClientException("CheckPrinter failed", ex) { ErrorCode = IppClientErrorCode.PrinterCheckFailed }; }
        }
        // Validation runs first, so a rejected job throws before any document data is sent by
        // PrintJob.
        ValidateJob(job);

        if (!skipPrinterIdleCheck)
          CheckForPrinterIdle(job);

        var printJobResponse = PrintJob(job);

        if (waitForCompletion)
          WaitForJobCompletion(job, printJobResponse, waitTimeout);
      }
      catch(IppClientException) { throw; }
      catch(Exception ex) { throw new IppClientException("Error in ReleaseJob: " + ex.Message, ex) { ErrorCode = IppClientErrorCode.Unknown }; }
    }

    protected virtual void ValidateJob(IppClientPrintJob job)
    {
      Log("[IppClient.ValidateJob] Validating job...");

      // validate-job
      var vjRequest = CreateIppJobRequest(IppOperation.ValidateJob, job.RequestingUserName);
      // Replay runs after the base attributes are added and skips names already present. The fresh
      // printer-uri and requesting-user-name therefore win over the captured ones.
      ReplayCapturedRequest(vjRequest, job.CapturedRequest);
      // Correction runs after replay, so job.DocumentFormat overrides any captured
      // document-format.
      CorrectJobRequest(vjRequest, job);

      var vjResponse = this.Send(vjRequest);
      CheckIppResponse(vjResponse, IppClientErrorCode.ValidateJobFailed);
    }

    /// <summary>
    /// Only printer-is-accepting-jobs being false stops the release; printer-state only chooses
    /// between the ServerStopped and ServerBusy codes. A printer that is busy processing but still
    /// accepting jobs passes this check.
    /// </summary>
    protected virtual void CheckForPrinterIdle(IppClientPrintJob job)
    {
      Log("[IppClient.CheckForPrinterIdle] Checking printer is idle...");

      var request = CreateIppJobRequest(IppOperation.GetPrinterAttributes, job.RequestingUserName);
      request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] { "printer-is-accepting-jobs", "printer-state", "printer-state-reasons" }));

      var response = this.Send(request);
      CheckIppResponse(response, IppClientErrorCode.Unknown);

      // When the printer omits this attribute, the printer is treated as accepting jobs.
      var isAcceptingJobs = response.GetPrinterAttr("printer-is-accepting-jobs")?.GetValue<bool>() ?? true;
      var state = response.GetPrinterAttr("printer-state")?.GetValue<PrinterState>();
      var reason = response.GetPrinterAttr("printer-state-reasons")?.GetValue<string>();

      // Check IsAcceptingJobs
      if (!isAcceptingJobs)
      {
        if (state == PrinterState.Stopped)
        {
          Log($"[IppClient.CheckForPrinterIdle] Printer is stopped. Accepting jobs:false state:{state} reason:{reason}");
          throw new IppClientException("Printer is stopped") { ErrorCode = IppClientErrorCode.ServerStopped };
        }
        Log($"[IppClient.CheckForPrinterIdle] Printer is not ready. Accepting jobs:false state:{state} reason:{reason}");
        throw new IppClientException("Printer is not ready") { ErrorCode = IppClientErrorCode.ServerBusy };
      }
    }

    protected virtual IppMessage PrintJob(IppClientPrintJob job)
    {
      Log("[IppClient.PrintJob] Sending job...");

      // print-job
      var pjRequest = CreateIppJobRequest(IppOperation.PrintJob, job.RequestingUserName);
      ReplayCapturedRequest(pjRequest, job.CapturedRequest);
      CorrectJobRequest(pjRequest, job);

      // Passing the job's writer makes Send use chunked upload and IppPrintJobTimeout.
      var pjResponse = this.Send(pjRequest, job.JobDataWriter);
      CheckIppResponse(pjResponse, IppClientErrorCode.PrintJobFailed);


      return pjResponse;
    }

    protected virtual void WaitForJobCompletion(IppClientPrintJob job, IppMessage printJobResponse, TimeSpan waitTimeout)
    {
      var jobId = printJobResponse.GetJobAttr("job-id");
      var jobUri = printJobResponse.GetJobAttr("job-uri");
      // A get-job-attributes request needs either a job-uri or a job-id to address the job, so the
      // method gives up if the response has neither.
      if (jobId == null && jobUri == null)
        throw new IppClientException("PrintJob did not return job-id or job-uri") { ErrorCode = IppClientErrorCode.PrintJobFailed };

      Log("[IppClient.ReleaseJob] Waiting for job to complete...");
      var startDate = DateTime.Now;
      string lastError = null;
      // The elapsed time is checked before each poll. With the one-minute default and fast
      // replies, this allows about 24 polls spaced 2.5 s apart. Only JobState.Completed ends the
      // loop early.
      while (DateTime.Now - startDate < waitTimeout)
      {
        var getJobRequest = CreateIppGetJobRequest(IppOperation.GetJobAttributes, job.RequestingUserName, jobUri, jobId);
        getJobRequest.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] { "job-impressions-completed", "job-state", "job-state-reasons" }));

        var getJobResponse = this.Send(getJobRequest);
        CheckIppResponse(getJobResponse, IppClientErrorCode.Unknown);
        var pagesCompleted = getJobResponse.GetJobAttr("job-impressions-completed")?.GetValue<int>();
        var jobState = getJobResponse.GetJobAttr("job-state")?.GetValue<JobState>();
        // The last job-state-reasons value is kept so the timeout exception can report it.
        lastError = getJobResponse.GetJobAttr("job-state-reasons")?.GetValue<string>();
        Log($"[IppClient.ReleaseJob] Pages Completed:{pagesCompleted}, State:{jobState}, StateReason:{lastError}");
        if (jobState == JobState.Completed)
        {
          Log("[IppClient.ReleaseJob] Job printed.");
          return;
        }
        Thread.Sleep(2500);
      }

      throw new IppClientException("Timed out waiting for job completion. Last JobStateReason:" + lastError) { ErrorCode = IppClientErrorCode.TimedOutWaitForJobCompletion };
    }

    /// <summary>
    /// Replays attributes from a captured IPP Request message
    /// This adds attributes from value print request to the new IPP request.
    /// If the new request already has this same attributes, this does nothing
    /// </summary>
    private void ReplayCapturedRequest(IppMessage newRequest, IppMessage capturedRequest)
    {
      // Each attribute is added by name only if the new request lacks it, so existing attributes
      // are never replaced. A null captured request adds nothing.
      if (capturedRequest != null)
      {
        // Replay Job-Creation Parameters operation attributes
        foreach (var r in capturedRequest.OperationAttributes)
        {
          if (newRequest.GetOperationAttr(r.Name) == null)
            newRequest.OperationAttributes.Add(r);
        }
        foreach (var r in capturedRequest.JobAttributes)
        {
          if (newRequest.GetJobAttr(r.Name) == null)
            newRequest.JobAttributes.Add(r);
        }
      }
    }

    private void CorrectJobRequest(IppMessage request, IppClientPrintJob job)
    {
      // Add or correct document-format
      if (!string.IsNullOrEmpty(job.DocumentFormat))
      {
        var docFormatAttribute = new IppAttribute(IppAttributeTag.MimeMediaType, "document-format", job.DocumentFormat);
        // An existing document-format is replaced in place only when its value differs, and is
        // added at the end when it is missing.
        var docFormatAttrIndex = request.OperationAttributes.FindIndex(x => x.Name == "document-format");
        if (docFormatAttrIndex < 0)
        {
          request.OperationAttributes.Add(docFormatAttribute);
          Log("[IppClient.CorrectJobRequest] Add document-format Operational attribute: " + job.DocumentFormat);
        }
        // Only correct document-format if set
        else
        {
          var origDocFormat = request.OperationAttributes[docFormatAttrIndex].GetValue<string>();
          if (origDocFormat != job.DocumentFormat)
          {
            request.OperationAttributes[docFormatAttrIndex] = docFormatAttribute;
            Log("[IppClient.CorrectJobRequest] Replace document-format attribute from '" + origDocFormat + "' to '" + job.DocumentFormat + "'");
          }
        }
      }

      // Add a default job name if not provided
      if (request.GetOperationAttr("job-name") == null)
      {
        // job-name is added only when neither the captured request nor the base attributes
        // supplied one.
        request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "job-name", job.JobName));
        Log("[IppClient.CorrectJobRequest] Add job-name attribute");
      }
    }
    /// <summary>
    /// ServerErrorBusy (0x0507) always maps to ServerBusy, whatever the caller passes. Any other
    /// status of 0x0400 or above gets codeForUnclassifiedError, for example 0x040A. Success,
    /// informational and redirection statuses return normally.
    /// </summary>
    private void CheckIppResponse(IppMessage response, IppClientErrorCode codeForUnclassifiedError)
    {
      string msg = "Ipp response gives error: " + response.StatusCode.ToString();
      if (response.StatusCode == IppStatusCode.ServerErrorBusy)
        throw new IppClientException(msg) { ErrorCode = IppClientErrorCode.ServerBusy };
      if ((short)response.StatusCode >= IppStatusCodeCategory.ErrorClient)
        throw new IppClientException(msg) { ErrorCode = codeForUnclassifiedError };
    }

    private IppMessage CreateIppJobRequest(IppOperation op, string requestingUsername)
    {
      // The version comes from CheckPrinter, which ReleaseJob runs before building any job
      // request.
      var request = new IppMessage(op) { Version = ProtocolVersion };
      request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", PrinterUri));
      request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", requestingUsername));
      return request;
    }

    /// <summary>
    /// The job is addressed either by its job-uri alone or by printer-uri plus job-id. If both are
    /// null, only requesting-user-name is added, a case that WaitForJobCompletion rules out
    /// beforehand.
    /// </summary>
    private IppMessage CreateIppGetJobRequest(IppOperation op, string requestingUsername, IppAttribute jobUri, IppAttribute jobId)
    {
      var request = new IppMessage(op) { Version = ProtocolVersion };
      if (jobUri != null)
        request.OperationAttributes.Add(jobUri);
      // If no job-uri use printer-uri plus job-id
      else if (jobId != null)
      {
        request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", PrinterUri));
        request.OperationAttributes.Add(jobId);
      }

      request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", requestingUsername));
      return request;
    }

    /// <summary>
    /// The switch defaults to "0", meaning disabled, so trace output appears only when
    /// "ippcore.client" is enabled in configuration. LogRedirect is called in either case.
    /// </summary>
    private static readonly BooleanSwitch Switch = new BooleanSwitch("ippcore.client", "", "0");
    private static void Log(string msg)
    {
      LogRedirect?.Invoke(msg);
      Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.client");
    }
  }

  public class IppClientMessageEventArgs : EventArgs
  {
    public IppMessage Message { get; set; }
  }
}
