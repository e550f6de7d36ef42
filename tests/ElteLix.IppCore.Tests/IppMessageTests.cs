/*
 * Unit tests for IppMessage and its helpers, run without a server. Sample builds one Print-Job
 * request covering integer, enum array, keyword, resolution, range, date-time and nested
 * collection values, plus three bytes of job data. The round-trip and Pack/Unpack tests compare
 * byte encodings of it. Further tests feed malformed bytes to the decoder, parse an ipptool-style
 * text with variable substitution, and check IppMessageValidator's required-attribute rules.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ElteLix.IppCore.Tests
{
    /// <summary>
    /// Encode/decode round trip, dump, Pack/Unpack; ipptool files and the validator.
    /// </summary>
    public class IppMessageTests
    {
        static IppMessage Sample()
        {
            // Both the version and request id 42 are checked again after decoding.
            var m = new IppMessage(IppOperation.PrintJob) { Version = new Version(2, 0), RequestId = 42 };
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", new Uri("ipp://127.0.0.1/ipp/print")));
            // The non-ASCII letter checks that names round-trip as UTF-8 text.
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithLanguage, "requesting-user-name", "Zoë"));
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "copies", 3));
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.Enum, "finishings", new[] { Finishings.Staple, Finishings.PunchDualLeft }));
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "sides", SidesKeyword.TwoSidedLongEdge));
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.Resolution, "printer-resolution", new Resolution(600, 300, ResolutionUnit.DotsPerInch)));
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.RangeOfInteger, "page-ranges", new RangeOfIntegers(2, 5)));
            // IPP date-times keep tenths of a second and a UTC offset, so 800 ms (8 tenths) and
            // -05:00 can come back exactly equal.
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.DateTime, "job-hold-until-time", new DateTimeOffset(2021, 3, 4, 5, 6, 7, 800, TimeSpan.FromHours(-5))));
            // Two levels of nesting check that collection members, and a collection inside them,
            // survive encoding.
            m.JobAttributes.Add(new IppAttribute(IppAttributeTag.BegCollection, "media-col", new Collection
            {
                new IppAttribute(IppAttributeTag.Keyword, "media-source", "tray-1"),
                new IppAttribute(IppAttributeTag.BegCollection, "media-size", new Collection
                {
                    new IppAttribute(IppAttributeTag.Integer, "x-dimension", 21000),
                    new IppAttribute(IppAttributeTag.Integer, "y-dimension", 29700),
                }),
            }));
            // Disposing the writer finishes the job data; JobDataLength must be 3 after the round
            // trip.
            using (var w = m.JobDataStorage.OpenWrite()) w.Write(new byte[] { 1, 2, 3 }, 0, 3);
            return m;
        }

        [Fact]
        public void RoundTrip_KeepsEveryValue_AndDumps()
        {
            var bytes = Sample().GetBytes(withData: true);
            var back = new IppMessage(new MemoryStream(bytes));

            // Re-encoding the decoded message must reproduce the original bytes, so decoding lost
            // nothing that was encoded.
            Assert.Equal(bytes, back.GetBytes(withData: true));
            Assert.Equal(new Version(2, 0), back.Version);
            Assert.Equal(IppOperation.PrintJob, back.OperationId);
            Assert.Equal(42, back.RequestId);
            Assert.Equal(3, back.JobDataLength);
            // Index 3 even though Sample added only two operation attributes: the decoded group
            // holds further entries ahead of requesting-user-name.
            Assert.Equal("Zoë", back.OperationAttributes[3].GetValue<string>());
            Func<string, IppAttribute> job = n => back.JobAttributes.Single(a => a.Name == n);
            Assert.Equal(3, job("copies").GetValue<int>());
            Assert.Equal(new[] { Finishings.Staple, Finishings.PunchDualLeft }, job("finishings").GetValue<Finishings[]>());
            Assert.Equal(SidesKeyword.TwoSidedLongEdge, job("sides").GetValue<SidesKeyword>());
            var res = job("printer-resolution").GetValue<Resolution>();
            // The resolution unit is compared as its raw byte, 3 for dots per inch.
            Assert.Equal(new object[] { 600u, 300u, (byte)3 }, new object[] { res.CrossFeedResolution, res.FeedResolution, res.Unit });
            Assert.Equal(5, job("page-ranges").GetValue<RangeOfIntegers>().UpperBound);
            Assert.Equal(new DateTimeOffset(2021, 3, 4, 5, 6, 7, 800, TimeSpan.FromHours(-5)), job("job-hold-until-time").GetValue<DateTimeOffset>());
            var mediaCol = job("media-col").GetValue<Collection>();
            Assert.Equal("tray-1", mediaCol[0].GetValue<string>());
            Assert.Equal(29700, mediaCol[1].GetValue<Collection>().Single(a => a.Name == "y-dimension").GetValue<int>());

            // Dump gives readable text; only fragments are checked, not the exact layout.
            var dump = back.Dump();
            Assert.Contains("Request Id:  42", dump);
            Assert.Contains("[Integer] copies:3", dump);
            Assert.Contains("  Staple", dump);
            Assert.Contains("x-dimension:21000", dump);
        }

        [Fact]
        public void PackUnpack_KeepsAttributes_DropsJobData()
        {
            var m = Sample();
            // Pack and Unpack keep the attributes but not the job data, so the bytes are compared
            // without data and the length is expected to be 0.
            var unpacked = IppMessage.Unpack(IppMessage.Pack(m));
            Assert.Equal(m.GetBytes(), unpacked.GetBytes());
            Assert.Equal(0, unpacked.JobDataLength);
        }

        [Fact]
        public void Decode_RejectsValueWithoutName_AndShortInput()
        {
            // A nameless value must follow a named one.
            var orphan = new byte[] { 2, 0, 0, 0x0B, 0, 0, 0, 1, 1, 0x21, 0, 0, 0, 4, 0, 0, 0, 1, 3 };
            // Malformed attribute order throws InvalidOperationException. Input that ends after
            // six bytes surfaces as an IOException rather than as a partial message.
            Assert.Throws<InvalidOperationException>(() => new IppMessage(new MemoryStream(orphan)));
            Assert.Throws<IOException>(() => new IppMessage(new MemoryStream(new byte[] { 2, 0, 0, 0x0B, 0, 0 })));
        }

        /// <summary>
        /// Only the ATTR and MEMBER lines carry values. $uri, $user and $filetype are replaced
        /// during parsing.
        /// </summary>
        const string IppToolFile = @"# Print a test page
{
	NAME ""Print file""
	OPERATION Print-Job
	GROUP operation-attributes-tag
	ATTR charset attributes-charset utf-8
	ATTR uri printer-uri $uri
	ATTR name requesting-user-name $user
	ATTR mimeMediaType document-format $filetype
	GROUP job-attributes-tag
	ATTR rangeOfInteger page-ranges 1-5
	ATTR keyword sides two-sided-long-edge,one-sided
	ATTR collection media-col {
		MEMBER keyword media-source ""tray-1""
		MEMBER collection media-size { MEMBER integer x-dimension 21000 MEMBER integer y-dimension 29700 }
	}
	STATUS successful-ok
}";

        [Fact]
        public void IppToolFileParser_ReadsAttrLines_WithVariables()
        {
            // Variable names are given with their leading $, matching how they appear in the file.
            var parser = new IppToolFileParser(new System.Collections.Generic.Dictionary<string, string> { { "$uri", "ipp://127.0.0.1/ipp/print" }, { "$user", "erin" } });
            var attrs = parser.Parse(new StringReader(IppToolFile)).ToList();

            // NAME, OPERATION, GROUP and STATUS lines yield no attributes, and MEMBER lines stay
            // inside media-col, so the seven ATTR lines give exactly seven attributes.
            Assert.Equal(new[] { "attributes-charset", "printer-uri", "requesting-user-name", "document-format", "page-ranges", "sides", "media-col" }, attrs.Select(a => a.Name));
            Assert.Equal(IppAttributeTag.Charset, attrs[0].Tag);
            Assert.Equal(new Uri("ipp://127.0.0.1/ipp/print"), attrs[1].GetValue<Uri>());
            Assert.Equal("erin", attrs[2].GetValue<string>());
            // $filetype is not in the dictionary above, yet it resolves to application/pdf, so the
            // parser supplies that value itself.
            Assert.Equal("application/pdf", attrs[3].GetValue<string>());
            Assert.Equal(5, attrs[4].GetValue<RangeOfIntegers>().UpperBound);
            // A comma-separated value list becomes one attribute holding a string array.
            Assert.Equal(new[] { "two-sided-long-edge", "one-sided" }, attrs[5].GetValue<string[]>());
            var size = attrs[6].GetValue<Collection>().Single(a => a.Name == "media-size").GetValue<Collection>();
            Assert.Equal(29700, size.Single(a => a.Name == "y-dimension").GetValue<int>());

            // ToList forces the whole input to be parsed inside the lambda. An unknown tag throws,
            // and so does a collection that is never closed.
            Assert.Throws<InvalidOperationException>(() => parser.Parse(new StringReader("ATTR bogus-tag x 1")).ToList());
            Assert.Throws<InvalidOperationException>(() => parser.Parse(new StringReader("ATTR collection c { MEMBER integer a 1 ")).ToList());
        }

        [Fact]
        public void IppToolFileParser_EmptyQuotedValue_DoesNotShiftTheNextLine()
        {
            // An empty quoted value must end its own line, so the following ATTR line is still
            // parsed as an attribute of its own.
            var attrs = new IppToolFileParser().Parse(new StringReader("ATTR text job-name \"\"\nATTR keyword sides one-sided")).ToList();

            Assert.Equal(new[] { "job-name", "sides" }, attrs.Select(a => a.Name));
            Assert.Equal("", attrs[0].GetValue<string>());
            Assert.Equal("one-sided", attrs[1].GetValue<string>());
        }

        [Fact]
        public void Validator_RejectsRequestMissingRequiredAttribute()
        {
            var ok = new IppMessage(IppOperation.PrintJob);
            ok.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", new Uri("ipp://127.0.0.1/ipp/print")));
            ok.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", "frank"));
            // Validation passes by not throwing; there is no result to check.
            new IppMessageValidator(ok).ValidateAll();
            new IppMessageValidator(ok).ValidatePrintJobRequest();

            var noUser = new IppMessage(IppOperation.PrintJob);
            noUser.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", new Uri("ipp://127.0.0.1/ipp/print")));
            // The exception message names the missing attribute.
            var ex = Assert.Throws<ValidationException>(() => new IppMessageValidator(noUser).ValidatePrintJobRequest());
            Assert.Contains("requesting-user-name", ex.Message);
            // The group counts: job-id in the operation group does not satisfy "Job.job-id".
            var reply = new IppMessage(IppStatusCode.StatusOk, 1, new Version(2, 0));
            reply.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "job-id", 1));
            Assert.Throws<ValidationException>(() => new IppMessageValidator(reply).ValidatePrintJobResponse());
        }
    }
}
