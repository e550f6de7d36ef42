namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    partial class MappingControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.dataGridViewMappedData = new System.Windows.Forms.DataGridView();
            this.ColumnFiled = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnAdFields = new ElteLix.PrintAgent.DirectoryServiceAssistant.DataGridViewTagsColumn();
            this.ColumnExtractedData = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTagsColumn1 = new ElteLix.PrintAgent.DirectoryServiceAssistant.DataGridViewTagsColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewMappedData)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridViewMappedData
            // 
            this.dataGridViewMappedData.AllowDrop = true;
            this.dataGridViewMappedData.AllowUserToAddRows = false;
            this.dataGridViewMappedData.AllowUserToDeleteRows = false;
            this.dataGridViewMappedData.AllowUserToResizeRows = false;
            this.dataGridViewMappedData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridViewMappedData.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewMappedData.BackgroundColor = System.Drawing.SystemColors.Control;
            this.dataGridViewMappedData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewMappedData.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColumnFiled,
            this.ColumnAdFields,
            this.ColumnExtractedData});
            this.dataGridViewMappedData.Location = new System.Drawing.Point(3, 0);
            this.dataGridViewMappedData.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.dataGridViewMappedData.MultiSelect = false;
            this.dataGridViewMappedData.Name = "dataGridViewMappedData";
            this.dataGridViewMappedData.ReadOnly = true;
            this.dataGridViewMappedData.RowHeadersVisible = false;
            this.dataGridViewMappedData.Size = new System.Drawing.Size(527, 309);
            this.dataGridViewMappedData.TabIndex = 0;
            this.dataGridViewMappedData.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DataGridViewMappedDataCellDoubleClick);
            this.dataGridViewMappedData.SelectionChanged += new System.EventHandler(this.DataGridViewMappedDataSelectionChanged);
            this.dataGridViewMappedData.DragDrop += new System.Windows.Forms.DragEventHandler(this.DataGridViewMappedDataDragDrop);
            this.dataGridViewMappedData.DragEnter += new System.Windows.Forms.DragEventHandler(this.DataGridViewMappedDataDragEnterLeave);
            this.dataGridViewMappedData.DragOver += new System.Windows.Forms.DragEventHandler(this.DataGridViewMappedDataDragOver);
            this.dataGridViewMappedData.DragLeave += new System.EventHandler(this.DataGridViewMappedDataDragEnterLeave);
            // 
            // ColumnFiled
            // 
            this.ColumnFiled.DataPropertyName = "Field";
            this.ColumnFiled.HeaderText = "User Field";
            this.ColumnFiled.Name = "ColumnFiled";
            this.ColumnFiled.ReadOnly = true;
            // 
            // ColumnAdFields
            // 
            this.ColumnAdFields.DataPropertyName = "FieldMapping";
            this.ColumnAdFields.HeaderText = "Directory Entry Fields";
            this.ColumnAdFields.Name = "ColumnAdFields";
            this.ColumnAdFields.ReadOnly = true;
            // 
            // ColumnExtractedData
            // 
            this.ColumnExtractedData.DataPropertyName = "ExtractedData";
            this.ColumnExtractedData.HeaderText = "Users Extracted Data";
            this.ColumnExtractedData.Name = "ColumnExtractedData";
            this.ColumnExtractedData.ReadOnly = true;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.dataGridViewMappedData, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(533, 312);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.DataPropertyName = "Field";
            this.dataGridViewTextBoxColumn1.HeaderText = "Field";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.Width = 140;
            // 
            // dataGridViewTagsColumn1
            // 
            this.dataGridViewTagsColumn1.DataPropertyName = "FieldMapping";
            this.dataGridViewTagsColumn1.HeaderText = "AD Fields";
            this.dataGridViewTagsColumn1.Name = "dataGridViewTagsColumn1";
            this.dataGridViewTagsColumn1.Width = 140;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.DataPropertyName = "ExtractedData";
            this.dataGridViewTextBoxColumn2.HeaderText = "Users Extracted Data";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.Width = 140;
            // 
            // MappingControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(533, 312);
            this.CloseButton = false;
            this.CloseButtonVisible = false;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "MappingControl";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewMappedData)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView dataGridViewMappedData;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnFiled;
        private DataGridViewTagsColumn ColumnAdFields;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnExtractedData;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTagsColumn dataGridViewTagsColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
    }
}
