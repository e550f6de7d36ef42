/*
 * Tests device capture and MIB formatting against the shared snmpd agent. The first test serves a
 * two-page site from an HttpListener and lets Utils.DeviceWalk write a zip holding the SNMP walk
 * and the crawled pages. It extracts the walk entry to a temp file and reads it back through
 * WalkReaderFactory. It then feeds one read variable to an SnmpContext and parses the encoded
 * response. The second test loads test MIBs into the SmiDirectory singleton and checks value
 * formatting by display hint.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ElteLix.AssetManagement.Library.WebCrawl;
using Ionic.Zip;
using System.Threading;
using ElteLix.AssetManagement.Library.Simulator;
using ElteLix.AssetManagement.Library.Smi;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    [Collection("snmpd")]
    public class WalkAndMibTests
    {
        private readonly SnmpAgentFixture agent;

        public WalkAndMibTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void DeviceWalkIsCapturedIntoAZipReadBackAndAnswered()
        {
            // The file name reuses the agent port, so parallel test runs on one machine write
            // different files.
            var file = Path.Combine(Path.GetTempPath(), "walk-" + agent.Port + ".dat");
            var web = new HttpListener();
            // Derived from the agent port, so the web port also varies with the process id.
            var webPort = agent.Port + 2;
            web.Prefixes.Add("http://127.0.0.1:" + webPort + "/");
            web.Start();
            var serving = System.Threading.Tasks.Task.Run(() =>
            {
                // Answers exactly two requests: the root page, which links to status.html, and
                // then status.html itself. The crawler has to make both requests for the Wait
                // below to succeed.
                for (int i = 0; i < 2; i++)
                {
                    var context = web.GetContext();
                    var page = context.Request.Url.AbsolutePath == "/" ? "<a href=\"status.html\">status</a>" : "Ready";
                    var body = Encoding.UTF8.GetBytes(page);
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var zip = new MemoryStream();
                Utils.DeviceWalk(zip, agent.EndPoint.Address, agent.Port, webPort, "public", 2000, new WebCrawlConfig(), new CancellationTokenSource());
                zip.Position = 0;
                using (var archive = ZipFile.Read(zip))
                {
                    Assert.Contains(archive.Entries, e => e.FileName.EndsWith("status.html"));
                    // The walk entry is named after the device address followed by "_Walk.dat".
                    using (var walk = File.Create(file))
                        archive["127.0.0.1_Walk.dat"].Extract(walk);
                }
                // Fails the test if the crawler did not fetch both pages within five seconds.
                Assert.True(serving.Wait(5000));

                var objects = new List<SnmpDataObject>();
                using (var reader = WalkReaderFactory.Create(file))
                {
                    // The reader signals the end of the walk by returning null.
                    for (var data = reader.Read(); data != null; data = reader.Read())
                        objects.Add(data);
                }
                var sysName = objects.Single(o => o.Variable.Id == new ObjectIdentifier("1.3.6.1.2.1.1.5.0"));
                Assert.Equal("testprinter", sysName.Data.ToString());
                // Checks that the value type survives the round trip through the file, not only
                // its text.
                Assert.Contains(objects, o => o.Variable.Id == new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1.1") && o.Data is Counter32);

                // A simulated agent answers a GET from the walk data.
                var request = new GetRequestMessage(7, VersionCode.V2, new OctetString("public"), new List<Variable> { new Variable(sysName.Variable.Id) });
                // The response is built from walk data alone; the live agent's endpoint only fills
                // in the context.
                var snmpContext = new SnmpContext(request, agent.EndPoint, new UserRegistry(), null, null);
                snmpContext.GenerateResponse(new List<Variable> { sysName.Variable });
                var bytes = snmpContext.Response.ToBytes();
                var response = MessageFactory.ParseMessages(bytes, 0, bytes.Length, new UserRegistry()).Single();
                // The request id 7 must be echoed, which ties the reply to the GET above.
                Assert.Equal(7, response.RequestId());
                Assert.Equal("testprinter", response.Variables().Single().Data.ToString());
            }
            finally
            {
                // Runs even when an assertion fails, so the listener port and temp file are
                // released. File.Delete does not throw for a missing file.
                web.Close();
                File.Delete(file);
            }
        }

        [Fact]
        public void MibDirectoryFormatsByDisplayHint()
        {
            // Loads into process-wide singleton state, so these MIBs remain loaded for any later
            // test.
            SmiDirectory.Instance.Load(System.IO.Path.Combine(SnmpAgentFixture.TestDataDirectory, "Mibs"));

            // An integer shown through a hex display hint: 255 becomes "ff".
            Assert.Equal("ff", new ObjectIdentifier("1.3.6.1.4.1.99999.1.0").TextualConvention().Format(new Integer32(255)));
            // Bytes formatted one at a time as hex, joined by colons.
            Assert.Equal("00:1a:2b", new ObjectIdentifier("1.3.6.1.4.1.99999.2.0").TextualConvention().Format(new OctetString(new byte[] { 0x00, 0x1a, 0x2b })));
            // Objects the directory does not know keep their own text.
            Assert.Equal("255", new ObjectIdentifier("1.3.6.1.4.1.99998.1.0").TextualConvention().Format(new Integer32(255)));
        }
    }
}
