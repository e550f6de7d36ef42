/*
 * Shows a directory tree and the attributes of the selected entry in a dockable window. Browse
 * throws away the previous searches and starts one DirectorySearchHandler per non-blank search
 * path; those handlers fill the tree. Expanding a node that was never searched starts a one-level
 * search for it, and selecting a node reads its full record and lists its attributes sorted by
 * name. Handlers from Browse and from expansion are kept in one list until the next Browse
 * disposes them, and the settings passed to Browse are reused by every later handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElteLix.PrintAgent.DirectoryServiceAssistant.Models;
using WeifenLuo.WinFormsUI.Docking;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// The directory browser that DirectorySearchHandler names:
    /// a tree of the configured LDAP paths, searched page by page in the background, and the
    /// 'Directory Entry' table of the selected entry, whose attributes are dragged onto the
    /// field mapping.
    /// </summary>
    public class BrowserControl : DockContent
    {
        /// <summary>
        /// Name and text of the child that gives a not yet searched node its expand marker.
        /// </summary>
        public const string PlaceHolderNode = "PlaceHolderNode";

        /// <summary>
        /// Every live handler is kept here, including those started by expanding a node, so that
        /// the next Browse can cancel and dispose them all.
        /// </summary>
        private readonly List<DirectorySearchHandler> handlers = new List<DirectorySearchHandler>();
        private readonly TreeView treeView;
        private readonly ListView listViewEntry;
        /// <summary>
        /// Stays null after Browse(null); the tree is empty then, so expansion and selection have
        /// nothing to work on.
        /// </summary>
        private AdSettings adSettings;

        public event EventHandler<PathNodeSelectedEventArgs> PathNodeSelected;

        public BrowserControl()
        {
            Text = "Directory Entry";
            // Both close settings are off, so the panel cannot be closed from its tab.
            CloseButton = false;
            CloseButtonVisible = false;

            var imageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
            // One image per enum value, added in the order Enum.GetValues returns them, so the
            // image index of each type is its position in that order.
            foreach (PathNodeType type in Enum.GetValues(typeof(PathNodeType)))
            {
                imageList.Images.Add(DrawNodeImage(type));
            }

            treeView = new TreeView { Dock = DockStyle.Fill, ImageList = imageList, ShowNodeToolTips = true, HideSelection = false };
            treeView.BeforeExpand += TreeViewBeforeExpand;
            treeView.AfterSelect += TreeViewAfterSelect;

            listViewEntry = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            listViewEntry.Columns.Add("Attribute", 140);
            listViewEntry.Columns.Add("Value", 220);
            listViewEntry.ItemDrag += ListViewEntryItemDrag;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(treeView);
            split.Panel2.Controls.Add(listViewEntry);
            Controls.Add(split);
        }

        public TreeView TreeView
        {
            get { return treeView; }
        }

        /// <summary>
        /// Starts one background search per configured search path.
        /// </summary>
        public void Browse(AdSettings settings)
        {
            // Old searches are cancelled and cleared before disposal, so none of them can keep
            // adding nodes to the tree after it is emptied.
            foreach (var handler in handlers)
            {
                handler.CancelSearch();
                handler.ClearAll();
                handler.Dispose();
            }
            handlers.Clear();
            treeView.Nodes.Clear();
            listViewEntry.Items.Clear();
            adSettings = settings;
            if (settings == null)
            {
                return;
            }

            // The searches post their nodes to the tree, which needs its window handle for that.
            IntPtr treeHandle = treeView.Handle;
            // Blank paths are skipped and the rest are trimmed, e.g. " dc=x " becomes "dc=x".
            foreach (string path in settings.SearchPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var handler = new DirectorySearchHandler(settings, path.Trim(), treeView);
                handlers.Add(handler);
                handler.StartSearchingMore();
            }
        }

        private void TreeViewBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (!e.Node.Nodes.ContainsKey(PlaceHolderNode))
            {
                return;
            }
            // If the placeholder is the only child, the node has never been searched; if it has
            // other children too, the placeholder is just removed and no search starts.
            bool notSearched = e.Node.Nodes.Count == 1;
            e.Node.Nodes.RemoveByKey(PlaceHolderNode);
            if (notSearched && e.Node.Tag is PathNode)
            {
                var handler = new DirectorySearchHandler(adSettings, e.Node, treeView);
                handlers.Add(handler);
                handler.SearchSingleLevel();
            }
        }

        private void TreeViewAfterSelect(object sender, TreeViewEventArgs e)
        {
            var pathNode = e.Node.Tag as PathNode;
            if (pathNode == null)
            {
                return;
            }
            // The record is read on the UI thread by a handler used only for this call, so the
            // wait cursor shows while it blocks.
            Cursor = Cursors.WaitCursor;
            PathNode record;
            using (var handler = new DirectorySearchHandler(adSettings, e.Node, treeView))
            {
                record = handler.ReadFullRecord(pathNode);
            }
            Cursor = Cursors.Default;

            listViewEntry.Items.Clear();
            // A null record leaves the table empty and raises no PathNodeSelected event.
            if (record == null)
            {
                return;
            }
            foreach (var property in record.Properties.OrderBy(p => p.Key))
            {
                listViewEntry.Items.Add(new ListViewItem(new[] { property.Key, property.Value }) { Tag = property });
            }

            // The delegate is copied before the null check, so a subscriber that leaves between
            // the check and the call cannot cause a null call.
            var handlerPathNodeSelected = PathNodeSelected;
            if (handlerPathNodeSelected != null)
            {
                handlerPathNodeSelected(this, new PathNodeSelectedEventArgs(record));
            }
        }

        private void ListViewEntryItemDrag(object sender, ItemDragEventArgs e)
        {
            var item = e.Item as ListViewItem;
            // Only rows tagged with a string pair can be dragged; the pair itself is the drag
            // data.
            if (item != null && item.Tag is KeyValuePair<string, string>)
            {
                listViewEntry.DoDragDrop(item.Tag, DragDropEffects.Copy | DragDropEffects.Link);
            }
        }

        /// <summary>
        /// A plain icon per node type (image index = PathNodeType value, as DirectorySearchHandler sets it).
        /// </summary>
        private static Image DrawNodeImage(PathNodeType type)
        {
            // Twelve colours; the enum value is taken modulo the count, so value 13 uses
            // colors[1], SteelBlue.
            Color[] colors = { Color.DarkGreen, Color.SteelBlue, Color.Goldenrod, Color.Gold, Color.SteelBlue, Color.Gray,
                               Color.MediumSeaGreen, Color.Gray, Color.MediumSeaGreen, Color.SeaGreen, Color.Red, Color.Silver };
            var bitmap = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(colors[(int)type % colors.Length]))
            {
                g.Clear(Color.Transparent);
                g.FillRectangle(brush, 1, 2, 14, 12);
                g.DrawRectangle(Pens.DimGray, 1, 2, 14, 12);
                // The icon shows the first letter of the type name in white, centred on the
                // coloured box.
                TextRenderer.DrawText(g, type.ToString().Substring(0, 1), SystemFonts.DefaultFont, new Rectangle(1, 2, 14, 12),
                    Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return bitmap;
        }
    }
}
