namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Marks a type that carries out the job operations of the Secure Release system.
    /// </summary>
    public interface ISecureReleaseJobOperations
    {
    }
}
