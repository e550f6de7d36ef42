using System;
using System.ServiceModel;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// A service that reports the version of the interface it implements.
    /// </summary>
    [ServiceContract(Namespace = Constants.Namespace)]
    public interface IServiceVersionInformation
    {
        Version InterfaceVersion { [OperationContract] get; }
    }
}
