/*
 * Draws a grid cell whose value is a FieldMapping as a row of boxed labels, one per extract field,
 * and turns a drop point into a place in that list. GetTagBounds lays the boxes out from measured
 * text, and painting and drop handling both read that same layout, so a drop lands where the boxes
 * are shown. GetInsertionPosition gives the x offset for a drop marker, and DropAddTag inserts a
 * new RegexExtract at the index worked out from the same point.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// Shows the ExtractFields of the bound FieldMapping as one tag each, left to right; an attribute
    /// dropped on the cell is inserted between the tags nearest the drop point.
    /// </summary>
    public class DataGridViewTagsCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Gap between tags and also the left margin; half of it places the insertion marker in the
        /// middle of a gap.
        /// </summary>
        private const int TagSpacing = 4;
        /// <summary>
        /// Added on each side of the measured text, so a tag is the text width plus 6 px.
        /// </summary>
        private const int TagPadding = 3;

        /// <summary>
        /// Null whenever the cell value is not a FieldMapping; every caller returns early or gets
        /// an empty layout in that case.
        /// </summary>
        private FieldMapping Mapping
        {
            get { return Value as FieldMapping; }
        }

        /// <summary>
        /// X offset from the cell's left edge where a tag dropped at pointInCell would go.
        /// </summary>
        public int GetInsertionPosition(Point pointInCell)
        {
            List<Rectangle> tags = GetTagBounds();
            int index = GetInsertionIndex(pointInCell, tags);
            // An index equal to the tag count means after the last tag, handled below.
            if (index < tags.Count)
            {
                // With a spacing of 4 the marker sits 2 px left of the tag's left edge, midway in
                // the gap before it.
                return tags[index].Left - TagSpacing / 2;
            }
            // With no tags the marker goes to x 2, halfway into the leading margin.
            return tags.Count == 0 ? TagSpacing / 2 : tags[tags.Count - 1].Right + TagSpacing / 2;
        }

        /// <summary>
        /// Inserts the attribute as a new extract field of the mapping at the drop position.
        /// </summary>
        public void DropAddTag(Point pointInCell, string tag)
        {
            FieldMapping mapping = Mapping;
            if (mapping == null)
            {
                return;
            }
            // The layout is measured again at drop time, so the index matches the list as it is
            // now.
            int index = GetInsertionIndex(pointInCell, GetTagBounds());
            mapping.ExtractFields.Insert(index, new RegexExtract { Name = tag });
        }

        private static int GetInsertionIndex(Point pointInCell, List<Rectangle> tags)
        {
            // The index is the number of tags whose centre lies left of the point. Example: tags
            // at x 4 to 30 (centre 17) and 34 to 60 (centre 47); a drop at x 20 passes only the
            // first centre, giving index 1, between them.
            return tags.Count(r => r.Left + r.Width / 2 < pointInCell.X);
        }

        private List<Rectangle> GetTagBounds()
        {
            var bounds = new List<Rectangle>();
            FieldMapping mapping = Mapping;
            // Without a grid or with a row index below zero there is no layout; the empty list
            // makes every insertion index 0.
            if (mapping == null || DataGridView == null || RowIndex < 0)
            {
                return bounds;
            }
            // Falls back to the grid font when the inherited style has none.
            Font font = InheritedStyle.Font ?? DataGridView.Font;
            int height = DataGridView.Rows[RowIndex].Height;
            // Worked layout: the first tag starts at x 4; a name measured 20 px wide gives a tag
            // 26 px wide, and the next tag starts at 4 + 26 + 4 = 34.
            int x = TagSpacing;
            foreach (RegexExtract extract in mapping.ExtractFields)
            {
                Size size = TextRenderer.MeasureText(extract.Name ?? "", font);
                // Bounds are relative to the cell: 2 px from the top and 5 px shorter than the
                // row.
                bounds.Add(new Rectangle(x, 2, size.Width + 2 * TagPadding, height - 5));
                x += size.Width + 2 * TagPadding + TagSpacing;
            }
            return bounds;
        }

        protected override string GetErrorText(int rowIndex)
        {
            FieldMapping mapping = Mapping;
            // A mapping with errors supplies its own error text; otherwise the base error text is
            // used.
            return mapping != null && mapping.HasError ? "The field mapping has errors" : base.GetErrorText(rowIndex);
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // The base draws background, border and selection with no formatted value and without
            // the foreground part, so the default text is not drawn under the tags.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, null, errorText, cellStyle,
                advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);

            FieldMapping mapping = value as FieldMapping;
            // Nothing more to draw when the caller did not ask for the foreground.
            if (mapping == null || (paintParts & DataGridViewPaintParts.ContentForeground) == 0)
            {
                return;
            }
            List<Rectangle> tags = GetTagBounds();
            // Bounded by both counts, so the loop stays inside the list and the layout even if
            // they differ.
            for (int i = 0; i < tags.Count && i < mapping.ExtractFields.Count; i++)
            {
                // Moves the cell-relative tag bounds to grid coordinates.
                var rect = new Rectangle(cellBounds.X + tags[i].X, cellBounds.Y + tags[i].Y, tags[i].Width, tags[i].Height);
                // A field whose IDataErrorInfo.Error is non-empty is drawn with a pink fill and a
                // red border.
                bool hasError = !string.IsNullOrEmpty(((System.ComponentModel.IDataErrorInfo)mapping.ExtractFields[i]).Error);
                using (var brush = new SolidBrush(hasError ? Color.MistyRose : Color.AliceBlue))
                {
                    graphics.FillRectangle(brush, rect);
                }
                graphics.DrawRectangle(hasError ? Pens.Red : Pens.SteelBlue, rect);
                TextRenderer.DrawText(graphics, mapping.ExtractFields[i].Name, cellStyle.Font, rect, Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
