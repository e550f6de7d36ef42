/*
 * Declares printer and port operations on a named server: listing printers and ports, finding a
 * port by name, and adding or removing TCP ports.
 */
using ElteLix.Library;
using System;
using System.Collections.Generic;

namespace ElteLix.PrintAgent.PortCorrectionTool
{
    interface IPrintHelper
    {
        IList<Printer> ListPrinters(String server);

        IList<Port> ListPorts(String serverName);

        Port FindPort(String serverName, String portName);

        void CreateTcpPort(Port port, String server);

        void DeleteTcpPort(String server, String portName);

        /// <summary>
        /// Unlike the other members, it takes no server name.
        /// </summary>
        void UpdatePrinter(Printer printer);
    }
}
