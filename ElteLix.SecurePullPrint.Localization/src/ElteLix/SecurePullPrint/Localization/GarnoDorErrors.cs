namespace ElteLix.SecurePullPrint.Localization
{
    /// <summary>
    /// Each key is "GarnoDorErrors." plus the field name and must match a key in the resource
    /// set, or the key itself is shown. Most messages come as a user text and an "_Admin" text for
    /// administrators; JobReadyToDirectRelease has no admin form. Renaming a field doesn't change
    /// its key, but changing a key string breaks the lookup, and saved overrides use these keys
    /// too.
    /// </summary>
    public class GarnoDorErrors
    {
		public static readonly MessageEntry FailedNotifyJobToServer = new MessageEntry("GarnoDorErrors.FailedNotifyJobToServer");
		public static readonly MessageEntry FailedNotifyJobToServer_Admin = new MessageEntry("GarnoDorErrors.FailedNotifyJobToServer_Admin");
		public static readonly MessageEntry JobNotPrintedPreviousError = new MessageEntry("GarnoDorErrors.JobNotPrintedPreviousError");
		public static readonly MessageEntry JobNotPrintedPreviousError_Admin = new MessageEntry("GarnoDorErrors.JobNotPrintedPreviousError_Admin");
		public static readonly MessageEntry JobPendingRelease = new MessageEntry("GarnoDorErrors.JobPendingRelease");
		public static readonly MessageEntry JobPendingRelease_Admin = new MessageEntry("GarnoDorErrors.JobPendingRelease_Admin");
		public static readonly MessageEntry JobReadyToDirectRelease = new MessageEntry("GarnoDorErrors.JobReadyToDirectRelease");
		public static readonly MessageEntry JobReadyToRelease = new MessageEntry("GarnoDorErrors.JobReadyToRelease");
		public static readonly MessageEntry JobReadyToRelease_Admin = new MessageEntry("GarnoDorErrors.JobReadyToRelease_Admin");
		public static readonly MessageEntry JobReleased = new MessageEntry("GarnoDorErrors.JobReleased");
		public static readonly MessageEntry JobReleased_Admin = new MessageEntry("GarnoDorErrors.JobReleased_Admin");
		public static readonly MessageEntry JobUploadFailed = new MessageEntry("GarnoDorErrors.JobUploadFailed");
		public static readonly MessageEntry JobUploadFailed_Admin = new MessageEntry("GarnoDorErrors.JobUploadFailed_Admin");
		public static readonly MessageEntry JobUploading = new MessageEntry("GarnoDorErrors.JobUploading");
		public static readonly MessageEntry JobUploading_Admin = new MessageEntry("GarnoDorErrors.JobUploading_Admin");
		public static readonly MessageEntry FailedConnectToCloudServers = new MessageEntry("GarnoDorErrors.FailedConnectToCloudServers");
		public static readonly MessageEntry FailedConnectToCloudServers_Admin = new MessageEntry("GarnoDorErrors.FailedConnectToCloudServers_Admin");
		public static readonly MessageEntry ReleaseJobExceptionThrown = new MessageEntry("GarnoDorErrors.ReleaseJobExceptionThrown");
		public static readonly MessageEntry ReleaseJobExceptionThrown_Admin = new MessageEntry("GarnoDorErrors.ReleaseJobExceptionThrown_Admin");
		public static readonly MessageEntry ReleaseJobNotFound = new MessageEntry("GarnoDorErrors.ReleaseJobNotFound");
		public static readonly MessageEntry ReleaseJobNotFound_Admin = new MessageEntry("GarnoDorErrors.ReleaseJobNotFound_Admin");
		public static readonly MessageEntry ReleaseJobPrinterCheckFailed = new MessageEntry("GarnoDorErrors.ReleaseJobPrinterCheckFailed");
		public static readonly MessageEntry ReleaseJobPrinterCheckFailed_Admin = new MessageEntry("GarnoDorErrors.ReleaseJobPrinterCheckFailed_Admin");
    }
}
