using System;
using System.Runtime.Serialization;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// Version information a server reports about itself.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ServerVersionData : BaseDataContract
    {
        public ServerVersionData()
        {
        }
    }
}
