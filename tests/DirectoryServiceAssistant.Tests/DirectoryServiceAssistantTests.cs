/*
 * Tests the directory service assistant's settings model and WinForms editors against the LDAP
 * server that SlapdFixture provides. Each test instance writes its own settings XML to a temp file
 * and clears the shared sample data. That XML uses an inetOrgPerson filter, has the fixture's LDAP
 * path as its only search path and maps two fields. The tests load the file through AdSettings and
 * check several things: the save round trip and the fields added on load, and the mapping grid's
 * tag drops and validation. They also check the search path editor, reading a user from the
 * directory, and the preview of extracted values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElteLix.PrintAgent.DirectoryService;
using ElteLix.PrintAgent.DirectoryServiceAssistant;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;
using ElteLix.PrintAgent.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectoryServiceAssistant.Tests
{
    /// <summary>
    /// One SlapdFixture instance is shared by every test in this class.
    /// </summary>
    public class DirectoryServiceAssistantTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// The directory entry the browser test selects, under the Sales and Users units.
        /// </summary>
        private const string AnnDn = "cn=Ann Lee,ou=Sales,ou=Users," + SlapdFixture.Suffix;
        private readonly SlapdFixture slapd;
        /// <summary>
        /// xUnit creates a new class instance per test, so every test gets its own file name.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "dsa-" + Guid.NewGuid().ToString("N") + ".xml");

        public DirectoryServiceAssistantTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
            File.WriteAllText(file,
@"<?xml version=""1.0"" encoding=""utf-8""?>
<ActiveDirectorySettings Version=""1.0"" xmlns=""http://www.vendor.example/Beacon"">
  <LdapConfiguration>
    <ListUsersFilter>(objectClass=inetOrgPerson)</ListUsersFilter>
    <SearchPaths><Path>" + slapd.LdapPath() + @"</Path></SearchPaths>
  </LdapConfiguration>
  <Fields>
    <Field Name=""Email"" ProtectionType=""Hashed""><Mapping Property=""mail"" /></Field>
    <Field Name=""Department""><Mapping Property=""departmentNumber"" /></Field>
  </Fields>
</ActiveDirectorySettings>");
            // SampleDataManager.Default holds the sample data for the whole process, so each test
            // starts without any.
            SampleDataManager.Default.SampleData = null;
        }

        private static DataGridView Grid(Control control)
        {
            // Searches all nested controls. Indexing [0] throws if the grid is not found.
            return (DataGridView)control.Controls.Find("dataGridViewMappedData", true)[0];
        }

        [Fact]
        public void MainWindowDocksTheEditorsAndLoadsAndSavesTheSettingsBesideTheExe()
        {
            // MainForm loads ActiveDirectorySettings.xml from beside the exe, so the test file is
            // copied there, overwriting any existing copy.
            string beside = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "ActiveDirectorySettings.xml");
            File.Copy(file, beside, true);
            using (var form = new MainForm())
            {
                form.Show();
                // Pumps messages for about a second so that the form's loading work finishes
                // before the checks.
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                Assert.NotNull(form.AdSettings);
                Assert.Equal(4, Grid(form).Rows.Count);    // Email, Department + Username, EmployeeId
                string saved = file + ".main.xml";
                // SaveSettings returns true on success, and the saved file must keep the
                // departmentNumber mapping.
                Assert.True(form.SaveSettings(saved));
                Assert.Contains("departmentNumber", File.ReadAllText(saved));
                form.Close();
            }
            // The copy beside the exe is removed so that it cannot affect other tests.
            File.Delete(beside);
        }

        [Fact]
        public void SettingsLoadEditAndSaveRoundTrip()
        {
            AdSettings settings = AdSettings.LoadSettingsFromFile(file);
            // Although the file marks Email as Hashed, every field comes back with ProtectionType
            // None after loading.
            Assert.All(settings.Settings.Fields, f => Assert.Equal(ElteLix.PrintAgent.Contracts.AgentSettings.ProtectionType.None, f.ProtectionType));
            settings.UserFilterString = "(uid=*)";
            settings.IsSearchRangeSpecifyDomainMode = true;
            settings.SearchDomains = new[] { "corp.example" };
            string saved = file + ".saved.xml";
            settings.SaveSettingsToFile(saved);

            AdSettings reloaded = AdSettings.LoadSettingsFromFile(saved);
            Assert.Equal("(uid=*)", reloaded.UserFilterString);
            Assert.True(reloaded.IsSearchRangeSpecifyDomainMode);
            // With domain mode on, the search path from the original file does not come back after
            // the save and reload.
            Assert.Empty(reloaded.SearchPaths);
            Assert.Equal(new[] { "corp.example" }, reloaded.SearchDomains);
            // A missing file yields null rather than an exception.
            Assert.Null(AdSettings.LoadSettingsFromFile(file + ".missing"));
        }

        [Fact]
        public void SavedSettingsReloadWithTheAddedFieldsOnce()
        {
            string saved = file + ".twice.xml";
            AdSettings.LoadSettingsFromFile(file).SaveSettingsToFile(saved);
            // Loading and saving a second time checks that the added Username and EmployeeId
            // fields are not added again.
            AdSettings.LoadSettingsFromFile(saved).SaveSettingsToFile(saved);

            AdSettings reloaded = AdSettings.LoadSettingsFromFile(saved);
            Assert.Equal(new[] { "Email", "Department", "Username", "EmployeeId" }, reloaded.Settings.Fields.Select(f => f.Name));
            // EmployeeId comes first in the output order, ahead of the fields from the file.
            Assert.Equal(new[] { "EmployeeId", "Email", "Department" }, reloaded.Settings.OutputFields);
        }

        [Fact]
        public void DroppedAttributeTagMapsTheFieldAndErrorsBlockTheSave()
        {
            AdSettings settings = AdSettings.LoadSettingsFromFile(file);
            using (var control = new MappingControl())
            {
                // Creating the control's handle first lets UpdateSettings fill the grid.
                control.CreateControl();
                control.UpdateSettings(settings);
                DataGridView grid = Grid(control);
                int row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Email").Index;
                var cell = (DataGridViewTagsCell)grid.Rows[row].Cells[1];

                // The drop position picks the insertion point: x 1000 lies past "mail", so "uid"
                // goes last, and x 0 puts "cn" first, giving cn, mail, uid.
                cell.DropAddTag(new Point(1000, 5), "uid");       // after "mail"
                cell.DropAddTag(new Point(0, 5), "cn");           // before "mail"
                Assert.Equal(new[] { "cn", "mail", "uid" }, settings.Settings.Fields.First(f => f.Name == "Email").Mappings.Select(m => m.Property));
                Assert.True(settings.IsDirty);
                Assert.True(control.MaySaveSettings());

                ((FieldMapping)cell.Value).ExtractFields[0].Value = "(";   // an invalid regex
                // MaySaveSettings may open forms while it reports errors. Every 200 ms this timer
                // closes each open form so that the call can return.
                var closer = new Timer { Interval = 200 };
                closer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); };
                closer.Start();
                Assert.False(control.MaySaveSettings());
                closer.Stop();
            }
        }

        [Fact]
        public void SearchRangeEditorAcceptsOnlyLdapPaths()
        {
            AdSettings settings = AdSettings.LoadSettingsFromFile(file);
            using (var form = new Form())
            {
                var editor = new AdvancedSettingsControl { Dock = DockStyle.Fill };
                form.Controls.Add(editor);
                form.Show();
                editor.AdSettings = settings;
                var paths = (TextBox)editor.Controls.Find("searchPathsTextBox", true)[0];

                // The second line has no LDAP scheme, so it raises an error; a single valid path
                // clears the error, and whitespace alone is an error again.
                paths.Text = slapd.LdapPath() + Environment.NewLine + "127.0.0.1/" + SlapdFixture.Suffix;
                Assert.True(editor.HasValidationError());
                paths.Text = slapd.LdapPath();
                Assert.False(editor.HasValidationError());
                paths.Text = "  ";
                Assert.True(editor.HasValidationError());
            }
        }

        [Fact]
        public void SelectedUserIsReadFromTheDirectoryAndBecomesTheSampleData()
        {
            AdSettings settings = AdSettings.LoadSettingsFromFile(file);
            using (var browser = new BrowserControl())
            {
                // Reading Handle forces the tree view's window to be created before nodes are
                // added.
                Assert.NotEqual(IntPtr.Zero, browser.TreeView.Handle);
                settings.SearchPaths = new string[0];   // no background tree search (see README: Sort under Mono)
                browser.Browse(settings);
                PathNode selected = null;
                browser.PathNodeSelected += (s, e) => selected = e.PathNode;
                // Selecting a node whose Tag is a PathNode raises PathNodeSelected, and its
                // properties come from reading that entry in the directory.
                var node = new TreeNode("Ann") { Tag = new PathNode(new DN(AnnDn), slapd.LdapPath(AnnDn), settings, true, false) };
                browser.TreeView.Nodes.Add(node);
                browser.TreeView.SelectedNode = node;

                Assert.NotNull(selected);
                Assert.Equal("cn=Ann Lee", selected.Name);
                Assert.Equal("ann.lee@corp.example", selected.Properties["mail"]);
                // Property keys are lower-case. "samaccountname" is present even though the entry
                // has no such attribute.
                Assert.True(selected.Properties.ContainsKey("departmentnumber"));
                Assert.True(selected.Properties.ContainsKey("samaccountname"));   // placeholder for a mapped field
                // The DN here differs in case and spacing, yet its parent must equal the selected
                // entry's ParentDn.
                Assert.Equal(new DN("CN=Ann Lee, OU=Sales,ou=Users,dc=corp,dc=example").Parent, selected.ParentDn);
            }
        }

        [Fact]
        public void MappingPreviewExtractsReplacesAndTrimsTheSampleData()
        {
            AdSettings settings = AdSettings.LoadSettingsFromFile(file);
            var data = new MappedData();
            data.UpdateSettings(settings);
            SampleDataManager.Default.SampleData = new Dictionary<string, string> { { "mail", "ann.lee@corp.example\u0007" }, { "departmentnumber", "42" } };
            MappedDataEntry email = data.First(e => e.Field == "Email");
            Assert.Equal("ann.lee@corp.example\u0007", email.ExtractedData);

            var regex = new RegexExtract { Name = "mail", Value = "([a-z.]+)@" };
            // The result is the first capture group: "ann.lee".
            Assert.Equal("ann.lee", regex.RegexResult);
            Assert.Equal("extract sub string by custom Regex", regex.GetRegexExplanation());
            var broken = new RegexExtract { Name = "mail", Value = "([a-z" };
            // An invalid pattern sets Error and gives a null result instead of throwing.
            Assert.False(string.IsNullOrEmpty(broken.Error));
            Assert.Null(broken.RegexResult);

            email.FieldMapping.ReplaceCharacters.Add(new ValueReplace { Name = ".", Value = "_" });
            email.FieldMapping.TrimWhiteSpace = true;
            Assert.Equal("ann_lee@corp_example", email.ExtractedData);
            data.First(e => e.Field == "Department").FieldMapping.ReplaceValues.Add(new ValueReplace { Name = "42", Value = "Sales" });
            // ReplaceValues matches the whole value, so "42" becomes "Sales".
            Assert.Equal("Sales", data.First(e => e.Field == "Department").ExtractedData);
        }
    }
}
