/*
 * Checks how HpePrintCommands reads PJL header commands from a print spool stream. Spool wraps a
 * header between an escape prefix and an ENTER LANGUAGE line that is followed by a PCL body. The
 * tests show that the user name is taken first from ePrintNTAccount with its domain removed, then
 * from ePrintUsername, then from ePrintEmail. A stream with no PJL gives no commands and an empty
 * name, and a command value can be looked up by name in any letter case, with an optional
 * transform.
 */
using System.IO;
using System.Text;
using ElteLix.Shared.PrintTracker.Library;
using Xunit;

namespace ElteLix.Shared.PrintTracker.Library.Tests
{
    public class HpePrintCommandsTests
    {
        /// <summary>
        /// The header goes after the escape prefix and before the ENTER LANGUAGE line, so each test
        /// controls only the SET lines.
        /// </summary>
        static Stream Spool(string header)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes("\x1b%-12345X" + header + "@PJL ENTER LANGUAGE=PCL\r\n\x1b*r1A body"));
        }

        [Fact]
        public void UserNameDropsTheDomainOfTheAccount()
        {
            // ePrintUsername is present as well, but the account wins: "CORP\jsmith" gives
            // "jsmith".
            var pjl = new HpePrintCommands(Spool("@PJL\r\n@PJL SET ePrintNTAccount=\"CORP\\jsmith\"\r\n@PJL SET ePrintUsername=\"other\"\r\n"));
            Assert.Equal("jsmith", pjl.UserName);
        }

        [Fact]
        public void UserNameFallsBackToUsernameThenEmail()
        {
            Assert.Equal("bob", new HpePrintCommands(Spool("@PJL\r\n@PJL SET ePrintUsername=\"bob\"\r\n")).UserName);
            Assert.Equal("a@b.c", new HpePrintCommands(Spool("@PJL\r\n@PJL SET ePrintEmail=\"a@b.c\"\r\n")).UserName);
        }

        [Fact]
        public void NoPjlHeaderGivesNoCommands()
        {
            var pjl = new HpePrintCommands(new MemoryStream(Encoding.UTF8.GetBytes("%!PS-Adobe-3.0 plain postscript without pjl")));
            Assert.Empty(pjl.CommandValues);
            Assert.Equal(string.Empty, pjl.UserName);
        }

        [Fact]
        public void ExtractCommandValueReadsTheQuotedValue()
        {
            var pjl = new HpePrintCommands(Spool("@PJL\r\n@PJL SET JOBNAME=\"report.pdf\"\r\n"));
            Assert.Equal("report.pdf", pjl.ExtractCommandValue("@PJL SET JOBNAME"));
            // A lower-case command name still matches, and the transform is applied to the
            // unquoted value, so "report.pdf" becomes "REPORT.PDF".
            Assert.Equal("REPORT.PDF", pjl.ExtractCommandValue("@pjl set jobname", v => v.ToUpperInvariant()));
        }
    }
}
