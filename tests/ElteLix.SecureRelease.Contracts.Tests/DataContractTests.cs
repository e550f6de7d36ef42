/*
 * Checks how the data contracts serialize. A job must survive a round trip through XML and through
 * JSON. Payloads with later members stripped must read back with the defaults of those members. An
 * old device's comma-separated print-group property must move into its own member. A refused
 * properties XML must leave a workstation job's properties unchanged. A cloned list request must
 * be a separate object that still shares its owner list. Most tests edit the serialized XML with
 * LINQ to XML and then read it back through BaseContract.FromXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ElteLix.Communications.Contracts;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using Xunit;

namespace ElteLix.SecureRelease.Contracts.Tests
{
    public class DataContractTests
    {
        /// <summary>
        /// Builds a job with constructor arguments, settable members and one boolean in the
        /// property bag, so one round trip covers all three kinds of data.
        /// </summary>
        private static JobInformation NewJob()
        {
            var job = new JobInformation(Guid.NewGuid(), "alice", new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), "Floor2");
            job.Name = "report.pdf";
            job.TotalPages = 7;
            job.SetProperty("Duplex", true);
            return job;
        }

        [Fact]
        public void JobInformation_RoundTripsAsXmlAndJson()
        {
            var job = NewJob();

            // Each copy comes from its own serializer, and the loop below runs the same assertions
            // on both.
            var fromXml = BaseContract.FromXml<JobInformation>(job.ToXml());
            var fromJson = BaseContract.FromJson<JobInformation>(job.ToJson());

            foreach (var copy in new[] { fromXml, fromJson })
            {
                Assert.Equal(job.Identifier, copy.Identifier);
                Assert.Equal("alice", copy.Owner);
                Assert.Equal("report.pdf", copy.Name);
                Assert.Equal(7, copy.TotalPages);
                Assert.Equal("Floor2", copy.PrintGroup);
                // The job's version is never set in this test, yet both copies must carry 3.0.
                Assert.Equal(new Version(3, 0), copy.ContractVersion);
                Assert.Equal(job.SubmissionTimeUtc, copy.SubmissionTimeUtc);
                // The boolean set in NewJob must come back from the property bag of both copies.
                Assert.True(copy.GetProperty<bool>("Duplex"));
            }
        }

        [Fact]
        public void OlderPayload_GetsDefaultsOfIntroducedMembers()
        {
            var request = new ListJobsRequest(new List<string> { "alice" });
            // Every later member is moved off its default here. The asserts below can then pass
            // only if reading fills in the defaults rather than keeping the values that were sent.
            request.IncludeRemoteJobs = false;
            request.IncludeDelegatedJobs = false;
            request.PrintGroups = null;

            // A sender of an older contract version leaves the later members out.
            var xml = XDocument.Parse(request.ToXml());
            // Matching by local name ignores whatever XML namespace the serializer writes.
            xml.Descendants().Where(e => e.Name.LocalName == "IncludeRemoteJobs" || e.Name.LocalName == "IncludeDelegatedJobs" || e.Name.LocalName == "PrintGroups").Remove();

            var read = BaseContract.FromXml<ListJobsRequest>(xml.ToString());

            // Both flags read back true and the list reads back non-null, even though the sender
            // set false and null. A member that was kept, the owner list, still comes through.
            Assert.True(read.IncludeRemoteJobs);
            Assert.True(read.IncludeDelegatedJobs);
            Assert.NotNull(read.PrintGroups);
            Assert.Equal(new[] { "alice" }, read.Owners);
        }

        [Fact]
        public void OlderSettings_GetSnmpSettings()
        {
            // Removing SnmpSettings from a fresh Settings payload leaves a document without that
            // member, and reading it must still give a non-null object.
            var xml = XDocument.Parse(new Settings().ToXml());
            xml.Descendants().Where(e => e.Name.LocalName == "SnmpSettings").Remove();

            var read = BaseContract.FromXml<Settings>(xml.ToString());

            Assert.NotNull(read.SnmpSettings);
        }

        [Fact]
        public void OldDeviceInformation_MovesPrintGroupsOutOfPropertyBag()
        {
            var device = new DeviceInformation(4);
            // Marking the payload as version 1.0 and removing the PrintGroups element leaves the
            // comma-separated property as the only source of the groups.
            device.ContractVersion = new Version(1, 0);
            device.SetProperty("PrintGroups", "Red,\"Black, White\",Blue");
            var xml = XDocument.Parse(device.ToXml());
            xml.Descendants().Where(e => e.Name.LocalName == "PrintGroups").Remove();

            var read = BaseContract.FromXml<DeviceInformation>(xml.ToString());

            // The quoted item keeps its inner comma, so "Red,\"Black, White\",Blue" splits into
            // three names, not four.
            Assert.Equal(new[] { "Red", "Black, White", "Blue" }, read.PrintGroups);
        }

        [Fact]
        public void WorkstationJob_KeepsPropertiesWhenPropertiesXmlIsRefused()
        {
            // The fully qualified type is the workstation compatibility job, not the
            // JobInformation used in the tests above.
            var job = new SecureReleaseService.WorkstationJobServiceCompatibility.JobInformation();
            job.PropertiesXml = "<Properties Version=\"1.0\"><Property Name=\"Copies\" Value=\"2\" TypeCode=\"Int32\" /></Properties>";

            // Two properties with the same name make the setter throw ArgumentException.
            Assert.Throws<ArgumentException>(() => job.PropertiesXml = "<Properties Version=\"1.0\"><Property Name=\"Tray\" Value=\"1\" TypeCode=\"Int32\" /><Property Name=\"Tray\" Value=\"2\" TypeCode=\"Int32\" /></Properties>");

            // After the throw, the bag still holds only the property from the first accepted XML,
            // with its Int32 value 2.
            Assert.Equal(new[] { "Copies" }, job.Properties.Keys);
            Assert.Equal(2, job.Properties["Copies"].Value);
        }

        [Fact]
        public void ListJobsRequestClone_IsASeparateCopy()
        {
            var request = new ListJobsRequest(new List<string> { "alice" });
            // Changing the clone's flag leaves the original's flag at true, yet both objects point
            // at one owner list, so reference members are shared.
            var clone = request.Clone();
            clone.IncludeRemoteJobs = false;

            Assert.NotSame(request, clone);
            Assert.True(request.IncludeRemoteJobs);
            Assert.Same(request.Owners, clone.Owners);
        }
    }
}
