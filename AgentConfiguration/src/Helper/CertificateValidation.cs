using System.Net;
using System.Net.Security;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration
{
    /// <summary>
    /// Turns the process-wide server certificate check on or off for the web requests that follow.
    /// </summary>
    internal static class CertificateValidation
    {
        private static readonly RemoteCertificateValidationCallback AcceptAny = (sender, certificate, chain, errors) => true;

        public static void Setup(bool enforceCertificateValidation)
        {
            ServicePointManager.ServerCertificateValidationCallback = enforceCertificateValidation ? null : AcceptAny;
        }
    }
}
