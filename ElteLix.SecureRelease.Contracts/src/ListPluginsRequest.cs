using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// <para>Represents a request to list installed plugins.</para>
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ListPluginsRequest : BasePropertyStorageDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListPluginsRequest"/>.</para>
        /// </summary>
        public ListPluginsRequest()
        {
            // Plugin listing uses contract version 2.0, not the 4.2 stamped on the job listing and
            // release messages.
            ContractVersion = new Version(2, 0);
        }
    }
}
