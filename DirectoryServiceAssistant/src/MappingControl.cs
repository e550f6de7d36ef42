/*
 * A dockable panel that shows a grid bound to a MappedData list through a BindingSource, with
 * columns for Field, FieldMapping (drawn as tags) and ExtractedData. Drag payloads of type
 * KeyValuePair<string, string> can be dropped onto tag cells: DragOver draws a reversible
 * insertion mark in screen coordinates, and DragDrop adds the pair's Key as a tag at the point
 * under the cursor. Row selection and double-clicks are re-raised as events that carry the bound
 * MappedDataEntry. A FieldMapping change on the selected entry re-raises the selection event so
 * listeners can refresh. MaySaveSettings blocks saving while any mapping reports an error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;
using WeifenLuo.WinFormsUI.Docking;


namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
	public partial class MappingControl : DockContent
    {
        /// <summary>
        /// Raised with the row's bound entry when a data cell is double-clicked. Header clicks and
        /// the case with no subscribers are ignored.
        /// </summary>
        public EventHandler<MappedDataEntrySelectedEventArgs> MappedDataEntryDoubleClicked;
        public EventHandler<MappedDataEntrySelectedEventArgs> MappedDataEntrySelectionChanged;

        /// <summary>
        /// Only drag payloads of exactly this type are accepted. On drop, the Key becomes the new
        /// tag; the Value is not read here.
        /// </summary>
        private static readonly Type dropDataType = typeof(KeyValuePair<string, string>);

        private readonly BindingSource bindingSource = new BindingSource();
        private readonly MappedData mappedData = new MappedData();

        /// <summary>
        /// The screen rectangle of the insertion mark that DragOver has drawn, or Rectangle.Empty
        /// when none is drawn. A reversible frame is erased by drawing the same rectangle again, so
        /// this field must match what is on screen.
        /// </summary>
        private Rectangle lastInsertionMark;

		public MappingControl()
		{
			InitializeComponent();
           
            ColumnExtractedData.DefaultCellStyle.Font = new Font(dataGridViewMappedData.Font, FontStyle.Bold);

            // The grid binds to the BindingSource rather than to the list itself. The columns'
            // DataPropertyName values pick the entry properties to show.
            bindingSource.DataSource = mappedData;
            dataGridViewMappedData.DataSource = bindingSource;

            // Without this subscription, edits to the selected entry's mapping would not reach the
            // selection-changed listeners.
            mappedData.ListChanged += MappedDataListChanged;
        }

        public void UpdateSettings(AdSettings adSettings)
        {
            mappedData.UpdateSettings(adSettings);
        }

        /// <summary>
        /// Set only when the grid's selection moves to a different bound entry. It stays null until
        /// the first selection.
        /// </summary>
        public MappedDataEntry SelectedDataEntry { get; private set; }

        public bool MaySaveSettings()
        {
            // Collects the Field name of every entry whose mapping has an error. An empty result
            // lets the save go ahead.
            string[] fieldsWithErrors = mappedData.Where(x => x.FieldMapping.HasError).Select(x => x.Field).ToArray();
            if (fieldsWithErrors.Length != 0)
            {
                string fieldsWithErrorsString = string.Join(", ", fieldsWithErrors);
                string message = string.Format("There are erros in field mapping: {0}", fieldsWithErrorsString);
                MessageBox.Show(this, message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        private void MappedDataListChanged(object sender, ListChangedEventArgs e)
        {
            // The && checks run in order, so the property name is read only for ItemChanged
            // events. The event is re-raised only when the changed item is the selected entry.
            if ((e.ListChangedType == ListChangedType.ItemChanged) &&
                (e.PropertyDescriptor.Name == "FieldMapping") &&
                (mappedData[e.NewIndex] == SelectedDataEntry))
            {
                FireSelectionChanged(SelectedDataEntry);
            }
        }

        private void DataGridViewMappedDataCellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
            // The delegate is copied to a local, so the null check and the call use the same
            // handler list.
            EventHandler<MappedDataEntrySelectedEventArgs> mappedDataEntryDoubleClicked = MappedDataEntryDoubleClicked;
            
            // A RowIndex of -1 is the column header row.
            if (e.RowIndex >= 0 && mappedDataEntryDoubleClicked != null)
			{
			    var mappedDataEntry = dataGridViewMappedData.Rows[e.RowIndex].DataBoundItem as MappedDataEntry;
                mappedDataEntryDoubleClicked(this, new MappedDataEntrySelectedEventArgs { MappedDataEntry = mappedDataEntry });
			}
		}

		private void DataGridViewMappedDataSelectionChanged(object sender, EventArgs e)
		{
            // The selection can become empty, for example while the grid rebinds. In that case the
            // previous SelectedDataEntry is kept.
            if (dataGridViewMappedData.SelectedCells.Count == 0)
            {
                return;
            }

		    // MultiSelect is off, so the first selected cell is the only one. Moving between cells
		    // of the same row finds the same entry and fires nothing.
		    var mappedDataEntry = dataGridViewMappedData.SelectedCells[0].OwningRow.DataBoundItem as MappedDataEntry;
            if (mappedDataEntry != null && mappedDataEntry != SelectedDataEntry)
            {
                SelectedDataEntry = mappedDataEntry;
                FireSelectionChanged(mappedDataEntry);
            }
		}

		private void DataGridViewMappedDataDragEnterLeave(object sender, EventArgs e)
		{
			// Clears the remembered mark and repaints the grid so a leftover frame disappears when
			// a drag enters or leaves.
			if (lastInsertionMark != Rectangle.Empty)
			{
				lastInsertionMark = Rectangle.Empty;
				dataGridViewMappedData.Invalidate();
			}
		}

		private void DataGridViewMappedDataDragOver(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(dropDataType))
			{
				Point tgtCellPoint;
				DataGridViewTagsCell tgtCell = HitTest(e.X, e.Y, out tgtCellPoint);

				// Copy is shown over a tag cell. Link is shown anywhere else, and a drop there
				// does nothing.
				e.Effect = DragDropEffects.Copy;

				Rectangle insertMark = Rectangle.Empty;

				if (tgtCell == null)
				{
					e.Effect = DragDropEffects.Link;
				}
				else
				{
					Rectangle tgtCellRect = dataGridViewMappedData.GetCellDisplayRectangle(tgtCell.ColumnIndex, tgtCell.RowIndex, true);
					// An offset inside the cell. A negative value or one past the cell width means
					// no mark is drawn. Example: a cell at X=200 with width 140 and insertPos 35
					// gives a 1-pixel-wide mark at client x 235. That point is converted to screen
					// coordinates because DrawReversibleFrame works on the screen.
					int insertPos = tgtCell.GetInsertionPosition(tgtCellPoint);
					if (insertPos >= 0 && insertPos < tgtCellRect.Width)
					{
						var insertLocation = dataGridViewMappedData.PointToScreen(new Point(tgtCellRect.X + insertPos, tgtCellRect.Top + 1));
						insertMark = new Rectangle(insertLocation, new Size(1, tgtCellRect.Height - 2));
					}
				}

				// Redrawing happens only when the mark moves. The old frame is erased by drawing
				// it again, then the new one is drawn; drawing an unchanged mark twice would erase
				// it.
				if (insertMark != lastInsertionMark)
				{
				    ControlPaint.DrawReversibleFrame(lastInsertionMark, Color.White, FrameStyle.Thick);

				    lastInsertionMark = insertMark;

				    ControlPaint.DrawReversibleFrame(lastInsertionMark, Color.White, FrameStyle.Thick);
				}
			}
		}

		private void DataGridViewMappedDataDragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(dropDataType))
			{
				lastInsertionMark = Rectangle.Empty;

				Point tgtCellPoint;
				DataGridViewTagsCell tgtCell = HitTest(e.X, e.Y, out tgtCellPoint);

				if (tgtCell != null)
				{
					// The cast matches the type checked by GetDataPresent above.
					var data = (KeyValuePair<string, string>) e.Data.GetData(dropDataType);
                    tgtCell.DropAddTag(tgtCellPoint, data.Key);	
				}
			}
		}

		/// <summary>
		/// Converts the screen coordinates of a drag event to grid client coordinates. Returns the
		/// tag cell under the point, with pointInCell as the offset from that cell's top-left
		/// corner. Returns null with Point.Empty for headers, empty areas and cells of non-tag
		/// columns, since the 'as' cast yields null for those.
		/// </summary>
		private DataGridViewTagsCell HitTest(int screenX, int screenY, out Point pointInCell)
		{
			pointInCell = Point.Empty;

            Point clientPoint = dataGridViewMappedData.PointToClient(new Point(screenX, screenY));
			DataGridView.HitTestInfo hti = dataGridViewMappedData.HitTest(clientPoint.X, clientPoint.Y);
			if (hti.Type == DataGridViewHitTestType.Cell && hti.RowIndex >= 0)
			{
				// Example: client point (250,60), ColumnX 200 and RowY 44 give (50,16) inside the
				// cell.
				pointInCell = new Point(clientPoint.X - hti.ColumnX, clientPoint.Y - hti.RowY);
				return dataGridViewMappedData.Rows[hti.RowIndex].Cells[hti.ColumnIndex] as DataGridViewTagsCell;
			}
			return null;
		}
        
        private void FireSelectionChanged(MappedDataEntry dataEntry)
        {
			var mappedEventHandler = MappedDataEntrySelectionChanged;
			if (mappedEventHandler != null)
            {
				mappedEventHandler(this, new MappedDataEntrySelectedEventArgs { MappedDataEntry = dataEntry });
			}
		}
	}
}
