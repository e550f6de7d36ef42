/*
 * Holds one cost figure paired with the finishing option it applies to, as a data contract stamped
 * version 1.0. The two-argument constructor chains to the parameterless one, so the version is set
 * before the two values are assigned.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class CostInformation : BasePropertyStorageDataContract
    {
        #region Constructors
        public CostInformation() : base()
        {
            ContractVersion = new Version(1, 0);
        }

        public CostInformation(double costResult, JobFinishingOptions finishingOption)
            : this()
        {
            CostResult = costResult;
            FinishingOption = finishingOption;
        }
        #endregion

        #region Properties
        [DataMember(IsRequired = true)]
        public double CostResult { get; set; }
        [DataMember(IsRequired = true)]
        public JobFinishingOptions FinishingOption { get; set; }
        #endregion
    }
}
