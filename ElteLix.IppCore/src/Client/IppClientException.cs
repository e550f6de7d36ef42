using System;

namespace ElteLix.IppCore.Client
{
  /// <summary>
  /// Raised by IppClient; ErrorCode tells which step failed.
  /// </summary>
  public class IppClientException : Exception
  {
    public IppClientException(string message)
      : base(message)
    {
    }

    public IppClientException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public IppClientErrorCode ErrorCode { get; set; }
  }
}
