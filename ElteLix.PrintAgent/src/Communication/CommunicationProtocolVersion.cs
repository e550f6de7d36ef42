/*
 * Versions are numbered 1 and 2, so zero matches no member.
 */
namespace ElteLix.PrintAgent.Communication
{
    public enum CommunicationProtocolVersion
    {
        V1   = 1,
        V2   = 2
    }
}
