/*
 * Supplies the settings object through a single GetSettings call.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    public interface ISettingsProvider
    {
        Settings GetSettings();
    }
}
