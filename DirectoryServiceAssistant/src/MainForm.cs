/*
 * Builds the main window: a docked layout of the mapping grid, the mapping explanation pane, the
 * search range editor and the directory browser, under a File menu. Settings come in through
 * LoadSettings, which hands the same AdSettings object to the mapping grid, the search range
 * editor and the browser; SaveSettings checks both editors before anything is written. Selections
 * travel through events: choosing a row in the mapping grid updates the explanation pane, and
 * choosing a user in the browser replaces the shared sample data.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;
using WeifenLuo.WinFormsUI.Docking;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// Main window: a DockPanel holding the field mapping, the
    /// mapping explanation, the search range editor and the directory browser, with File
    /// Open/Save/Save As of ActiveDirectorySettings.xml.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The plain theme supplies the captions, tabs and splitters that the panel draws.
        /// </summary>
        private readonly DockPanel dockPanel = new DockPanel { Dock = DockStyle.Fill, DocumentStyle = DocumentStyle.DockingWindow, Theme = new PlainDockTheme() };
        private readonly MappingControl mappingControl = new MappingControl { Text = "Mapping of User Fields" };
        private readonly MappingGuidControl mappingGuidControl = new MappingGuidControl { Text = "Mapping" };
        /// <summary>
        /// A plain control, so it is hosted inside the searchRangeContent dock content below.
        /// </summary>
        private readonly AdvancedSettingsControl advancedSettingsControl = new AdvancedSettingsControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Without a close button the search range tab cannot be closed.
        /// </summary>
        private readonly DockContent searchRangeContent = new DockContent { Text = "Search Range", CloseButton = false, CloseButtonVisible = false };
        private readonly BrowserControl browserControl = new BrowserControl();

        public MainForm()
        {
            Text = Resources.AppName;
            Width = 1200;
            Height = 760;

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => OpenSettings());
            // A null path saves to the file the settings were loaded from.
            file.DropDownItems.Add("&Save", null, (s, e) => SaveSettings(null));
            file.DropDownItems.Add("Save &As...", null, (s, e) => SaveSettingsAs());
            // Browses with the current AdSettings, which is null until settings are loaded.
            file.DropDownItems.Add("&Browse Directory", null, (s, e) => browserControl.Browse(AdSettings));
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.Add(file);

            searchRangeContent.Controls.Add(advancedSettingsControl);
            // The menu is added after the fill panel, so it claims the top edge first and the
            // panel fills what remains.
            Controls.Add(dockPanel);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // The explanation pane follows the field mapping of the selected grid row.
            mappingControl.MappedDataEntrySelectionChanged += (s, e) => mappingGuidControl.SetSelectedField(e.MappedDataEntry.FieldMapping);
            browserControl.PathNodeSelected += OnPathNodeSelected;

            // Show order sets the document tab order, mapping before search range; Activate brings
            // the mapping tab to the front.
            browserControl.Show(dockPanel, DockState.DockLeft);
            mappingControl.Show(dockPanel, DockState.Document);
            searchRangeContent.Show(dockPanel, DockState.Document);
            mappingGuidControl.Show(dockPanel, DockState.DockRight);
            mappingControl.Activate();
        }

        /// <summary>
        /// The settings are loaded once the window is up: the browser's searches post to its tree.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Calls the static loader of the AdSettings type, which shares its name with the
            // property.
            LoadSettings(AdSettings.LoadSettings());
        }

        public AdSettings AdSettings { get; private set; }

        public void LoadSettings(AdSettings adSettings)
        {
            // Assigned before the null check, so loading null clears the current settings and
            // later saves return false.
            AdSettings = adSettings;
            if (adSettings == null)
            {
                return;
            }
            mappingControl.UpdateSettings(adSettings);
            advancedSettingsControl.AdSettings = adSettings;
            browserControl.Browse(adSettings);
        }

        /// <summary>
        /// Saves to filePath, or to the file the settings came from; refused while the mapping or
        /// the search range has errors.
        /// </summary>
        public bool SaveSettings(string filePath)
        {
            // Any one of these refuses the save, and the caller only sees false.
            if (AdSettings == null || advancedSettingsControl.HasValidationError() || !mappingControl.MaySaveSettings())
            {
                return false;
            }
            if (filePath == null)
            {
                AdSettings.SaveSettings();
            }
            else
            {
                AdSettings.SaveSettingsToFile(filePath);
            }
            return true;
        }

        private void OpenSettings()
        {
            using (var dialog = new OpenFileDialog { Filter = "ActiveDirectorySettings.xml|*.xml" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The loaded settings replace the current ones in every control through
                    // LoadSettings.
                    LoadSettings(AdSettings.LoadSettingsFromFile(dialog.FileName));
                }
            }
        }

        private void SaveSettingsAs()
        {
            using (var dialog = new SaveFileDialog { Filter = "ActiveDirectorySettings.xml|*.xml", FileName = "ActiveDirectorySettings.xml" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The result is not checked, so a refused save leaves the dialog closed with
                    // no message.
                    SaveSettings(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// A selected user's attributes become the sample data of the mapping preview.
        /// </summary>
        private void OnPathNodeSelected(object sender, PathNodeSelectedEventArgs e)
        {
            if (e.PathNode.IsUser)
            {
                // Keys are lower-cased, and the whole sample set is replaced; selecting a node
                // that is not a user leaves the sample data as it was.
                SampleDataManager.Default.SampleData = e.PathNode.Properties.ToDictionary(p => p.Key.ToLower(), p => p.Value);
            }
        }
    }
}
