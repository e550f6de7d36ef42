using System;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// Communication Protocol Version
    /// </summary>
    public enum CommunicationProtocolVersion
    {
        V1 = 1,
        V2 = 2
    }
}
