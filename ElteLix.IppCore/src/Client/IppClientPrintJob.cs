using System;
using System.IO;

namespace ElteLix.IppCore.Client
{
  /// <summary>
  /// Represents the job to be printed
  /// </summary>
  public class IppClientPrintJob
  {
    /// <summary>
    /// Used as job-name only when neither the request nor the captured request carries one.
    /// </summary>
    public string JobName { get; set; }
    /// <summary>
    /// Required; ReleaseJob throws if null or empty.
    /// </summary>
    public string RequestingUserName { get; set; }
    /// <summary>
    /// When set, replaces any document-format taken from CapturedRequest.
    /// </summary>
    public string DocumentFormat { get; set; }

    /// <summary>
    /// Original IPP print job request without job-data-parameters.
    /// These parameters will be added to the new IPP Request
    /// </summary>
    public IppMessage CapturedRequest { get; set; }

    /// <summary>
    /// Callback writes actual job data
    /// </summary>
    public Action<Stream, IppMessage> JobDataWriter { get; set; }
  }
}
