using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using ElteLix.Library;
using ElteLix.PrintAgent.PortCorrectionTool;
using Xunit;

// The spooler is Windows-only: RunTool runs here against ports and printers built in the test.
public class RunToolTests
{
    class Spooler : IPrintHelper
    {
        public List<Port> Ports = new List<Port>();
        public List<Printer> Printers = new List<Printer>();
        public List<string> Created = new List<string>(), Deleted = new List<string>(), Updated = new List<string>();

        public IList<Printer> ListPrinters(string server) { return Printers; }
        public IList<Port> ListPorts(string serverName) { return Ports.ToList(); }
        public Port FindPort(string serverName, string portName)
        {
            return Ports.FirstOrDefault(p => p.PortName == portName) ?? new Port(new NativeMethods.PORT_INFO_2(), serverName);
        }
        public void CreateTcpPort(Port port, string server) { Created.Add(port.PortData.sztPortName); }
        public void DeleteTcpPort(string server, string portName) { Deleted.Add(portName); }
        public void UpdatePrinter(Printer printer) { Updated.Add(printer.PrinterName + "=" + printer.PortName); }

        public Spooler Port(string name, string address, uint number = 9100)
        {
            var port = (Port)FormatterServices.GetUninitializedObject(typeof(Port));
            port.PortName = name;
            port.PortData.sztPortName = name;
            port.PortData.sztIPAddress = address;
            foreach (var v in new Dictionary<string, object> { { "MonitorName", "tcpmon.dll" }, { "TcpPort_Address", address }, { "TcpPort_Port", number } })
                typeof(Port).GetProperty(v.Key).SetValue(port, v.Value);
            Ports.Add(port);
            return this;
        }
        public Spooler Printer(string name, string ports)
        {
            Printers.Add(new Printer(new NativeMethods.PRINTER_INFO_2 { pPrinterName = name, pPortName = ports }));
            return this;
        }
    }

    static Spooler Run(Spooler spooler)
    {
        typeof(Program).GetField("printHelper", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, spooler);
        typeof(Program).GetMethod("RunTool", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        return spooler;
    }

    [Fact]
    public void MisnamedPortGetsIpNameItsPrintersMoveAndOldPortIsDeleted()
    {
        var s = Run(new Spooler().Port("Printer1", "127.0.0.5").Port("IP_127.0.0.6", "127.0.0.6")
            .Printer("A", "Printer1").Printer("B", "LPT1:,Printer1").Printer("C", "IP_127.0.0.6"));

        Assert.Equal(new[] { "IP_127.0.0.5" }, s.Created);
        Assert.Equal(new[] { "A=IP_127.0.0.5", "B=LPT1:,IP_127.0.0.5" }, s.Updated);
        Assert.Equal(new[] { "Printer1" }, s.Deleted);
    }

    [Fact]
    public void TakenIpNameWithOtherSettingsGetsNextSequenceNumber()
    {
        // IP_<addr> belongs to other settings; the first port's name holds a stale address and
        // takes IP_<addr>_1, so the second port, with other settings again, gets IP_<addr>_2.
        var s = Run(new Spooler().Port("IP_127.0.0.9", "127.0.0.5").Port("Old2", "127.0.0.5", 9101).Port("IP_127.0.0.5", "127.0.0.5", 515)
            .Printer("A", "IP_127.0.0.9").Printer("B", "Old2"));

        Assert.Equal(new[] { "IP_127.0.0.5_1", "IP_127.0.0.5_2" }, s.Created);
        Assert.Equal(new[] { "A=IP_127.0.0.5_1", "B=IP_127.0.0.5_2" }, s.Updated);
        Assert.Equal(new[] { "IP_127.0.0.9", "Old2" }, s.Deleted);
    }

    [Fact]
    public void TakenNameWithSameSettingsIsReused()
    {
        var s = Run(new Spooler().Port("Old", "127.0.0.5").Port("IP_127.0.0.5", "127.0.0.5").Printer("A", "Old"));

        Assert.Empty(s.Created);
        Assert.Equal(new[] { "A=IP_127.0.0.5" }, s.Updated);
        Assert.Equal(new[] { "Old" }, s.Deleted);
    }

    [Fact]
    public void HostNameAddressKeepsHostNameAndIsLeftWhenTakenByOtherSettings()
    {
        var free = Run(new Spooler().Port("Old", "printsrv.local").Printer("A", "Old"));
        Assert.Equal(new[] { "printsrv.local" }, free.Created);
        Assert.Equal(new[] { "Old" }, free.Deleted);

        var taken = Run(new Spooler().Port("Old", "printsrv.local").Port("printsrv.local", "printsrv.local", 515).Printer("A", "Old"));
        Assert.Empty(taken.Created);
        Assert.Empty(taken.Updated);
        Assert.Empty(taken.Deleted);
    }
}
