/*
 * Returns cost results as a list of CostInformation entries, each pairing a cost with a finishing
 * option.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class CostJobResponse : BaseOperationResponseDataContract
    {
        #region Constructors
        /// <summary>
        /// Starts with an empty list, so CostResults is non-null after default construction and
        /// entries can be added directly. The other constructor stores whatever list it gets,
        /// including null.
        /// </summary>
        public CostJobResponse() : this(new List<CostInformation>())
        {
        }

        public CostJobResponse(IList<CostInformation> costResults)
        {
            CostResults = costResults;
        }
        #endregion

        #region Properties
        [DataMember(IsRequired = true)]
        public IList<CostInformation> CostResults { get; set; }
        #endregion
    }
}
