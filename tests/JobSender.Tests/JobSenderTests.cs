using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JobSender.Tests
{
    public class JobSenderTests
    {
        static string Data(string name) => Path.Combine(MacHost.Dir, "TestData", name);

        static string PostJob(string documentName)
        {
            var job = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            var id = Guid.NewGuid().ToString();
            // Giving each post a new id and document name keeps tests apart, because Posted
            // matches on the id alone.
            File.WriteAllText(job, File.ReadAllText(Data("PrintJob.xml"))
                .Replace("6f2b3c1e-2a4d-4c5e-9f10-0123456789ab", id).Replace("Quarterly report.docx", documentName));
            var result = MacHost.Run("JobSender.exe", "-jobXmlFile:" + job + " \"-printerXmlFile:" + Data("LogicalPrinter.xml") + "\"");
            Assert.True(result.ExitCode == 0, result.Output);
            return id;
        }

        static bool Posted(string id) => MacHost.Customer.Jobs.Any(j => j.Contains(id));

        [Fact]
        public void UsageAndMissingRegistrationExitCodes()
        {
            // Asking for help exits with 1 and lists the options, -sendSavedJobs among them. An
            // unknown option and a job file without a printer file also exit with 1.
            var help = MacHost.Run("JobSender.exe", "-help");
            Assert.Equal(1, help.ExitCode);
            Assert.Contains("-sendSavedJobs", help.Output);
            Assert.Equal(1, MacHost.Run("JobSender.exe", "-unknownOption").ExitCode);
            Assert.Equal(1, MacHost.Run("JobSender.exe", "-jobXmlFile:x.xml").ExitCode);
            Assert.Equal(2, MacHost.UnregisteredExitCode);
        }

        [Fact]
        public void PostsATrackedJobUnlessTaggedOrDisabled()
        {
            MacHost.PutSettings();
            var id = PostJob("Quarterly report.docx");
            Assert.True(Posted(id));
            Assert.True(File.Exists(MacHost.AppData + "/settings.xml"));

            // A document name ending in " (P)" is not reported, even though JobSender exits with
            // 0.
            Assert.False(Posted(PostJob("Quarterly report.docx (P)")));

            // Each settings change here stays in force for the posts that follow it.
            MacHost.PutSettings(s => s.DesiredAgentState = ElteLix.PrintAgent.Contracts.AgentSettings.DesiredAgentState.Disabled);
            Assert.False(Posted(PostJob("Budget.xlsx")));

            MacHost.PutSettings(s => s.JobTracking.DisableDirectReporting = true);
            Assert.False(Posted(PostJob("Budget.xlsx")));

            // -sendSavedJobs pumps the spooler's JobUpload folder: with direct reporting off a saved job is dropped.
            var saved = MacHost.AppData + "/SpoolerService/JobUpload/1.job";
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.WriteAllText(saved, "saved");
            Assert.Equal(0, MacHost.Run("JobSender.exe", "-sendSavedJobs").ExitCode);
            // The run succeeds, and the saved job file is removed without being posted.
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void FetchSettingsWritesSettingsXml()
        {
            MacHost.PutSettings(s => s.NormalizationRules = "<NormalizationRules><Rule>r1</Rule></NormalizationRules>");
            var xml = File.ReadAllText(MacHost.AppData + "/settings.xml");
            // The file is expected to start with this exact header, using \n line endings.
            Assert.StartsWith("<?xml version=\"1.0\"?>\n<Settings>\n", xml);
            Assert.Contains("<Rule>r1</Rule>", xml);
            Assert.Contains("PolicySettings", xml);
            Assert.EndsWith("</Settings>", xml);

            // The Verbose service logging level turns on verbose logging.
            var log = MacHost.AppData + "/Logs/JobSender.log";
            // The log is deleted first so the check below sees only lines from the next run.
            File.Delete(log);
            MacHost.PutSettings(s => s.RemoteDiagnosticsControl = new ElteLix.PrintAgent.Contracts.AgentSettings.RemoteDiagnosticsControl { ServiceLoggingLevel = ElteLix.PrintAgent.Contracts.AgentSettings.LoggingLevel.Verbose }, "-fetchSettings -sendSavedJobs");
            Assert.Contains(" v JobSender]", File.ReadAllText(log));
        }

        [Fact]
        public void ReportsHealthAndUninstalledStatus()
        {
            // The health report leaves exactly one agent record, with AgentType Mac and no
            // Uninstalled status.
            var health = MacHost.Run("JobSender.exe", "-sendHealthReport");
            Assert.True(health.ExitCode == 0, health.Output);
            var agent = Assert.Single(MacHost.Customer.Agents.Values);
            Assert.DoesNotContain("Uninstalled", agent);
            Assert.Contains("\"AgentType\":\"Mac\"", agent);

            // When both flags are given in one run, the same single record ends up marked
            // Uninstalled, rather than a second record being added.
            Assert.Equal(0, MacHost.Run("JobSender.exe", "-sendUninstalledStatus -sendHealthReport").ExitCode);
            Assert.Contains("\"Uninstalled\"", Assert.Single(MacHost.Customer.Agents.Values));
        }
    }
}
