namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This refresh settings operation performs a final check that the post operation hasn't missed the refresh broadcast
    /// for the settings property storage or if the broadcast was missed the refresh command is going to request the new settings
    /// explicitly.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class RefreshSettingsRequest : BaseOperationRequestDataContract
    {
    }
}
