/*
 * Logging contract taking format strings and arguments, with an error overload that also takes an
 * exception.
 */
namespace ElteLix.SecureRelease.Contracts
{
    using System;

    public interface ISecureReleaseLogger
    {
        void LogInfo(string format, params object[] args);

        void LogError(string format, params object[] args);

        void LogError(Exception exception, string format, params object[] args);
    }
}
