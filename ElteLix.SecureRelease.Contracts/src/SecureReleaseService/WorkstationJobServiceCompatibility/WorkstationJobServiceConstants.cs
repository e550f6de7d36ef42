/*
 * Same-named constants class in the compatibility namespace, holding a different XML namespace.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    public static class WorkstationJobServiceConstants
    {
        public const string Namespace = "http://schemas.evritro.com/Blueprint/Contracts";
    }
}
