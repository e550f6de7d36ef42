/*
 * Lists the platforms a job can come from; default(JobSource) is Unknown.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum JobSource
    {
        Unknown = 0,
        Windows = 1,
        Jalvitor = 2,
        Mac = 3
    }
}
