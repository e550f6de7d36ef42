/*
 * XML namespace for the ServiceContract attribute on IWorkstationJobService.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    public static class WorkstationJobServiceConstants
    {
        public const string Namespace = "http://schemas.evritro.com/SecureRelease/Contracts/WorkstationJobService";
    }
}
