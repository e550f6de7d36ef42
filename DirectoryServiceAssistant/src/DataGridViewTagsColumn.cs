using System.Windows.Forms;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// Grid column whose cells show a field mapping's directory attributes as tags (the
    /// column that MappingControl.Designer.cs creates).
    /// </summary>
    public class DataGridViewTagsColumn : DataGridViewColumn
    {
        public DataGridViewTagsColumn() : base(new DataGridViewTagsCell())
        {
        }
    }
}
