/*
 * WCF web contract that answers an HTTP GET for the client access policy file by returning the
 * policy as a raw stream.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    //http://msdn.microsoft.com/en-us/library/cc645032(v=vs.95).aspx
    [ServiceContract]
    public interface IPolicyRetriever
    {
        [OperationContract]
        [WebGet(UriTemplate = @"/clientaccesspolicy.xml")]
        Stream DisplaySilverlightPolicy();
    }
}
