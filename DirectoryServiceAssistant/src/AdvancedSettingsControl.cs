/*
 * A WinForms user control that edits an AdSettings object through a BindingSource. Four radio
 * buttons are bound to the search-range mode properties. Text boxes are bound to SearchDomains,
 * SearchPaths and UserFilterString. UpdateVisibleRows shows the domains box or the paths box only
 * while its radio button is checked, and collapses that table row otherwise. The Validating
 * handlers record messages on the error provider, the Leave handler strips blank lines, and
 * HasValidationError reads the error provider back.
 */
using System;
using System.Linq;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;
    
namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
	public class AdvancedSettingsControl : System.Windows.Forms.UserControl
	{
        public AdvancedSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Write-only. The data source is swapped before UpdateVisibleRows runs, so the row heights
        /// follow the newly bound radio-button state.
        /// </summary>
        public AdSettings AdSettings { set {adSettingsBindingSource.DataSource = value; UpdateVisibleRows();}}
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.BindingSource adSettingsBindingSource;
		private System.Windows.Forms.RadioButton currentDomainRadioButton;
		private System.Windows.Forms.Label radioButtonLabel;
		private System.Windows.Forms.TextBox textBoxUserFilter;
        private System.Windows.Forms.RadioButton specifyDomainRadioButton;
        private System.Windows.Forms.RadioButton discoverRadioButton;
        private System.Windows.Forms.RadioButton specifyPathRadioButton;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.TextBox searchPathsTextBox;
        private System.Windows.Forms.TextBox searchDomainsTextBox;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.Label userFilterLabel;
        private System.Windows.Forms.ToolTip toolTip;

        /// <summary>
        /// Moving focus into the visible text box and then away to the label makes WinForms raise
        /// that box's Validating event, so its error text is current before it is read. Errors on
        /// the box whose mode is unchecked are ignored in the result.
        /// </summary>
        public bool HasValidationError()
        {
            // Hack to focus lost events.
            if (specifyPathRadioButton.Checked)
                searchPathsTextBox.Focus();
            if (specifyDomainRadioButton.Checked)
                searchDomainsTextBox.Focus();
            radioButtonLabel.Focus();

                return (specifyPathRadioButton.Checked && errorProvider.GetError(searchPathsTextBox) != "") ||
                    (specifyDomainRadioButton.Checked && errorProvider.GetError(searchDomainsTextBox) != "");
        }

        private void UpdateVisibleRows()
        {
            // The row is looked up with GetRow rather than a fixed index. A checked mode gives the
            // row 80 pixels, and an unchecked one gives 0 pixels so the row takes no space.
            tableLayoutPanel2.RowStyles[tableLayoutPanel2.GetRow(searchPathsTextBox)] = specifyPathRadioButton.Checked ? new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 80) : new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0);
            searchPathsTextBox.Visible = specifyPathRadioButton.Checked;

            tableLayoutPanel2.RowStyles[tableLayoutPanel2.GetRow(searchDomainsTextBox)] = specifyDomainRadioButton.Checked ? new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 80) : new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0);
            searchDomainsTextBox.Visible = specifyDomainRadioButton.Checked;
        }

        /// <summary>
        /// Any radio change can uncheck a specify mode, so all four handlers refresh both rows.
        /// </summary>
        private void OnSpecifyPathRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            UpdateVisibleRows();
        }

        private void OnSpecifyDomainRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            UpdateVisibleRows();
        }

        private void OnCurrentDomainRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            UpdateVisibleRows();
        }

        private void OnDiscoverRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            UpdateVisibleRows();
        }

        private void OnSearchDomainsTextBoxValidating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var ctl = sender as System.Windows.Forms.TextBox;
            if (ctl == null)
                return;
            
            // Whitespace-only text counts as empty. An empty message clears the error icon.
            errorProvider.SetError(ctl, ctl.Text.Trim() == "" ? "At least one domain name must be specified" : "");
        }

        private void OnSearchPathsTextBoxValidating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var ctl = sender as System.Windows.Forms.TextBox;
            if (ctl == null)
                return;
            errorProvider.SetError(ctl, "");
            bool found = false;
            foreach (var line in ctl.Lines)
            {
                var trimmedline = line.Trim();
                if (trimmedline.Length > 0)
                {
                    if (!trimmedline.StartsWith("LDAP://", StringComparison.CurrentCultureIgnoreCase))
                    {
                        errorProvider.SetError(ctl, "Paths must start with 'LDAP://'");
                    }
                    found = true;
                }
            }

            if (!found)
            {
                errorProvider.SetError(ctl, "At least one path must be specified");
            }
        }

        private void OnTextBoxLeave(object sender, EventArgs e)
        {
            var ctl = sender as System.Windows.Forms.TextBox;
            if (ctl == null)
                return;
            // Each line is trimmed and empty lines are dropped, so "  x ", "", "y" becomes "x",
            // "y". Leave is raised before Validating, so validation sees the cleaned lines.
            ctl.Lines = ctl.Lines.Select(line => line.Trim()).Where(trimmedline => trimmedline.Length > 0).ToArray();
        }

		protected override void Dispose(bool disposing)
		{
			// components owns the binding source, the error provider and the tooltip.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.currentDomainRadioButton = new System.Windows.Forms.RadioButton();
            this.adSettingsBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.radioButtonLabel = new System.Windows.Forms.Label();
            this.specifyDomainRadioButton = new System.Windows.Forms.RadioButton();
            this.discoverRadioButton = new System.Windows.Forms.RadioButton();
            this.specifyPathRadioButton = new System.Windows.Forms.RadioButton();
            this.textBoxUserFilter = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.searchDomainsTextBox = new System.Windows.Forms.TextBox();
            this.searchPathsTextBox = new System.Windows.Forms.TextBox();
            this.userFilterLabel = new System.Windows.Forms.Label();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.adSettingsBindingSource)).BeginInit();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // currentDomainRadioButton
            // 
            this.currentDomainRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.currentDomainRadioButton.AutoSize = true;
            this.currentDomainRadioButton.Checked = true;
            this.tableLayoutPanel2.SetColumnSpan(this.currentDomainRadioButton, 2);
            this.currentDomainRadioButton.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.adSettingsBindingSource, "IsSearchRangeCurrentDomainMode", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.currentDomainRadioButton.Location = new System.Drawing.Point(19, 78);
            this.currentDomainRadioButton.Margin = new System.Windows.Forms.Padding(19, 3, 3, 3);
            this.currentDomainRadioButton.Name = "currentDomainRadioButton";
            this.currentDomainRadioButton.Size = new System.Drawing.Size(441, 19);
            this.currentDomainRadioButton.TabIndex = 2;
            this.currentDomainRadioButton.TabStop = true;
            this.currentDomainRadioButton.Text = "Current User/Machines domain only";
            this.currentDomainRadioButton.UseVisualStyleBackColor = true;
            this.currentDomainRadioButton.CheckedChanged += new System.EventHandler(this.OnCurrentDomainRadioButtonCheckedChanged);
            // 
            // adSettingsBindingSource
            // 
            this.adSettingsBindingSource.DataSource = typeof(ElteLix.PrintAgent.DirectoryServiceAssistant.Models.AdSettings);
            // 
            // radioButtonLabel
            // 
            this.radioButtonLabel.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.radioButtonLabel, 2);
            this.radioButtonLabel.Location = new System.Drawing.Point(3, 28);
            this.radioButtonLabel.Margin = new System.Windows.Forms.Padding(3);
            this.radioButtonLabel.Name = "radioButtonLabel";
            this.radioButtonLabel.Size = new System.Drawing.Size(115, 13);
            this.radioButtonLabel.TabIndex = 0;
            this.radioButtonLabel.Text = "Limit domain search to:";
            this.radioButtonLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // specifyDomainRadioButton
            // 
            this.specifyDomainRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.specifyDomainRadioButton.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.specifyDomainRadioButton, 2);
            this.specifyDomainRadioButton.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.adSettingsBindingSource, "IsSearchRangeSpecifyDomainMode", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.specifyDomainRadioButton.Location = new System.Drawing.Point(19, 103);
            this.specifyDomainRadioButton.Margin = new System.Windows.Forms.Padding(19, 3, 3, 3);
            this.specifyDomainRadioButton.Name = "specifyDomainRadioButton";
            this.specifyDomainRadioButton.Size = new System.Drawing.Size(441, 19);
            this.specifyDomainRadioButton.TabIndex = 3;
            this.specifyDomainRadioButton.Text = "Specify Domains";
            this.specifyDomainRadioButton.UseVisualStyleBackColor = true;
            this.specifyDomainRadioButton.CheckedChanged += new System.EventHandler(this.OnSpecifyDomainRadioButtonCheckedChanged);
            // 
            // discoverRadioButton
            // 
            this.discoverRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.discoverRadioButton.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.discoverRadioButton, 2);
            this.discoverRadioButton.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.adSettingsBindingSource, "IsSearchRangeDiscoverMode", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.discoverRadioButton.Location = new System.Drawing.Point(19, 53);
            this.discoverRadioButton.Margin = new System.Windows.Forms.Padding(19, 3, 3, 3);
            this.discoverRadioButton.Name = "discoverRadioButton";
            this.discoverRadioButton.Size = new System.Drawing.Size(441, 19);
            this.discoverRadioButton.TabIndex = 1;
            this.discoverRadioButton.Text = "Discover all domains";
            this.discoverRadioButton.UseVisualStyleBackColor = true;
            this.discoverRadioButton.CheckedChanged += new System.EventHandler(this.OnDiscoverRadioButtonCheckedChanged);
            // 
            // specifyPathRadioButton
            // 
            this.specifyPathRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.specifyPathRadioButton.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.specifyPathRadioButton, 2);
            this.specifyPathRadioButton.DataBindings.Add(new System.Windows.Forms.Binding("Checked", this.adSettingsBindingSource, "IsSearchRangeSpecifyPathMode", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.specifyPathRadioButton.Location = new System.Drawing.Point(19, 153);
            this.specifyPathRadioButton.Margin = new System.Windows.Forms.Padding(19, 3, 3, 3);
            this.specifyPathRadioButton.Name = "specifyPathRadioButton";
            this.specifyPathRadioButton.Size = new System.Drawing.Size(441, 19);
            this.specifyPathRadioButton.TabIndex = 5;
            this.specifyPathRadioButton.Text = "Specify AD connections and paths";
            this.specifyPathRadioButton.UseVisualStyleBackColor = true;
            this.specifyPathRadioButton.CheckedChanged += new System.EventHandler(this.OnSpecifyPathRadioButtonCheckedChanged);
            // 
            // textBoxUserFilter
            // 
            this.textBoxUserFilter.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.adSettingsBindingSource, "UserFilterString", true));
            this.textBoxUserFilter.Location = new System.Drawing.Point(76, 228);
            this.textBoxUserFilter.Name = "textBoxUserFilter";
            this.textBoxUserFilter.Size = new System.Drawing.Size(353, 20);
            this.textBoxUserFilter.TabIndex = 8;
            this.toolTip.SetToolTip(this.textBoxUserFilter, "Specify the Directory Services filter which identifies User objects.\r\neg \"(&"
                        + "(objectclass=user)(objectcategory=person))\"");
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 73F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 27F));
            this.tableLayoutPanel2.Controls.Add(this.radioButtonLabel, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.discoverRadioButton, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.currentDomainRadioButton, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.specifyDomainRadioButton, 0, 4);
            this.tableLayoutPanel2.Controls.Add(this.searchDomainsTextBox, 1, 5);
            this.tableLayoutPanel2.Controls.Add(this.specifyPathRadioButton, 0, 6);
            this.tableLayoutPanel2.Controls.Add(this.searchPathsTextBox, 1, 7);
            this.tableLayoutPanel2.Controls.Add(this.textBoxUserFilter, 1, 9);
            this.tableLayoutPanel2.Controls.Add(this.userFilterLabel, 0, 9);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 13;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.Size = new System.Drawing.Size(490, 355);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // searchDomainsTextBox
            // 
            this.searchDomainsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchDomainsTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Lines", this.adSettingsBindingSource, "SearchDomains", true));
            this.searchDomainsTextBox.Location = new System.Drawing.Point(76, 128);
            this.searchDomainsTextBox.Multiline = true;
            this.searchDomainsTextBox.Name = "searchDomainsTextBox";
            this.searchDomainsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.searchDomainsTextBox.Size = new System.Drawing.Size(384, 19);
            this.searchDomainsTextBox.TabIndex = 4;
            this.searchDomainsTextBox.Leave += new System.EventHandler(this.OnTextBoxLeave);
            this.searchDomainsTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.OnSearchDomainsTextBoxValidating);
            // 
            // searchPathsTextBox
            // 
            this.searchPathsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchPathsTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Lines", this.adSettingsBindingSource, "SearchPaths", true));
            this.searchPathsTextBox.Location = new System.Drawing.Point(76, 178);
            this.searchPathsTextBox.Multiline = true;
            this.searchPathsTextBox.Name = "searchPathsTextBox";
            this.searchPathsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.searchPathsTextBox.Size = new System.Drawing.Size(384, 19);
            this.searchPathsTextBox.TabIndex = 6;
            this.searchPathsTextBox.Leave += new System.EventHandler(this.OnTextBoxLeave);
            this.searchPathsTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.OnSearchPathsTextBoxValidating);
            // 
            // userFilterLabel
            // 
            this.userFilterLabel.AutoSize = true;
            this.userFilterLabel.Location = new System.Drawing.Point(3, 230);
            this.userFilterLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.userFilterLabel.Name = "userFilterLabel";
            this.userFilterLabel.Size = new System.Drawing.Size(57, 13);
            this.userFilterLabel.TabIndex = 9;
            this.userFilterLabel.Text = "User Filter:";
            this.userFilterLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // AdvancedSettingsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel2);
            this.Name = "AdvancedSettingsControl";
            this.Size = new System.Drawing.Size(490, 355);
            ((System.ComponentModel.ISupportInitialize)(this.adSettingsBindingSource)).EndInit();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
		}
        }
}
