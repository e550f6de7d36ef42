// Plain stand-in dock theme: DockPanelSuite 3.1.1 holds no usable theme (its DefaultTheme is a refused placeholder) and its theme packages are not served.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// The smallest theme that lets the DockPanel show its contents: flat captions, flat tabs,
    /// plain splitters and windows. Auto-hide tabs and drag indicators are not drawn.
    /// </summary>
    internal sealed class PlainDockTheme : ThemeBase
    {
        /// <summary>
        /// Each extender slot gets its own Factory; one Factory implements every factory interface,
        /// so the same class fills all eleven slots.
        /// </summary>
        public PlainDockTheme()
        {
            Extender.DockPaneCaptionFactory = new Factory();
            Extender.DockPaneStripFactory = new Factory();
            Extender.AutoHideStripFactory = new Factory();
            Extender.AutoHideWindowFactory = new Factory();
            Extender.DockWindowFactory = new Factory();
            Extender.WindowSplitterControlFactory = new Factory();
            Extender.DockPaneSplitterControlFactory = new Factory();
            Extender.DockOutlineFactory = new Factory();
            Extender.PaneIndicatorFactory = new Factory();
            Extender.PanelIndicatorFactory = new Factory();
            Extender.DockIndicatorFactory = new Factory();
        }

        /// <summary>
        /// Holds no state and returns a new object on every call.
        /// </summary>
        private sealed class Factory : DockPanelExtender.IDockPaneCaptionFactory, DockPanelExtender.IDockPaneStripFactory,
            DockPanelExtender.IAutoHideStripFactory, DockPanelExtender.IAutoHideWindowFactory, DockPanelExtender.IDockWindowFactory,
            DockPanelExtender.IWindowSplitterControlFactory, DockPanelExtender.IDockPaneSplitterControlFactory, DockPanelExtender.IDockOutlineFactory,
            DockPanelExtender.IPaneIndicatorFactory, DockPanelExtender.IPanelIndicatorFactory, DockPanelExtender.IDockIndicatorFactory
        {
            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) { return new Caption(pane); }
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) { return new Strip(pane); }
            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) { return new AutoHideStrip(panel); }
            /// <summary>
            /// The auto-hide window and the dock indicator come from the library as is; only the
            /// parts below are drawn here.
            /// </summary>
            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) { return new DockPanel.AutoHideWindowControl(panel); }
            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) { return new Window(dockPanel, dockState); }
            /// <summary>
            /// Both splitter kinds are the library base classes, without any drawing of their own.
            /// </summary>
            public SplitterBase CreateSplitterControl(ISplitterHost host) { return new SplitterBase(); }
            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) { return new DockPane.SplitterControlBase(pane); }
            public DockOutlineBase CreateDockOutline() { return new Outline(); }
            /// <summary>
            /// Pane and panel indicators are the same Indicator, so dragging never finds a drop
            /// target.
            /// </summary>
            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) { return new Indicator(); }
            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) { return new Indicator(); }
            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler) { return new DockPanel.DockDragHandler.DockIndicator(dockDragHandler); }
        }

        /// <summary>
        /// An indicator that is never hit: dragging a pane does not offer drop targets.
        /// </summary>
        private sealed class Indicator : Panel, DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
        {
            public DockStyle Status { get; set; }
            /// <summary>
            /// Answers None for every point.
            /// </summary>
            public DockStyle HitTest(Point pt) { return DockStyle.None; }
            /// <summary>
            /// A new, empty path on each read, so nothing is outlined.
            /// </summary>
            public GraphicsPath DisplayingGraphicsPath { get { return new GraphicsPath(); } }
        }

        /// <summary>
        /// Adds nothing to DockWindow.
        /// </summary>
        private sealed class Window : DockWindow
        {
            public Window(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState) { }
        }

        private sealed class Outline : DockOutlineBase
        {
            /// <summary>
            /// Empty show and close, so no outline appears while dragging.
            /// </summary>
            protected override void OnShow() { }
            protected override void OnClose() { }
        }

        private sealed class Caption : DockPaneCaptionBase
        {
            public Caption(DockPane pane) : base(pane) { }

            /// <summary>
            /// Fixed caption height of 20 px.
            /// </summary>
            protected override int MeasureHeight() { return 20; }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The activated pane uses the system active caption colours; all other panes use
                // the dark control colour.
                e.Graphics.FillRectangle(DockPane.IsActivated ? SystemBrushes.ActiveCaption : SystemBrushes.ControlDark, ClientRectangle);
                TextRenderer.DrawText(e.Graphics, DockPane.CaptionText, Font, ClientRectangle,
                    DockPane.IsActivated ? SystemColors.ActiveCaptionText : SystemColors.ControlText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        private sealed class Strip : DockPaneStripBase
        {
            public Strip(DockPane pane) : base(pane) { }

            /// <summary>
            /// Fixed tab strip height of 22 px.
            /// </summary>
            protected override int MeasureHeight() { return 22; }

            /// <summary>
            /// Does nothing; tabs do not scroll, so tabs laid out past the right edge stay out of
            /// view.
            /// </summary>
            protected override void EnsureTabVisible(IDockContent content) { }

            /// <summary>
            /// Tabs run left to right from x 2, each as wide as its text plus 16, with 2 px between
            /// them. Example: texts 60 and 80 px wide give tabs at x 2 (76 wide) and x 80 (96
            /// wide). An index out of range, including -1, gives Rectangle.Empty.
            /// </summary>
            private Rectangle TabRectangle(int index)
            {
                int x = 2;
                for (int i = 0; i < Tabs.Count; i++)
                {
                    int width = TextRenderer.MeasureText(Tabs[i].Content.DockHandler.TabText ?? "", Font).Width + 16;
                    if (i == index)
                    {
                        // Starts 2 px down and is 2 px shorter than the strip.
                        return new Rectangle(x, 2, width, Height - 2);
                    }
                    x += width + 2;
                }
                return Rectangle.Empty;
            }

            /// <summary>
            /// Returns the first tab containing the point, or -1 when none does.
            /// </summary>
            protected override int HitTest(Point point)
            {
                for (int i = 0; i < Tabs.Count; i++)
                {
                    if (TabRectangle(i).Contains(point))
                    {
                        return i;
                    }
                }
                return -1;
            }

            public override GraphicsPath GetOutline(int index)
            {
                var path = new GraphicsPath();
                // The outline is in screen coordinates.
                path.AddRectangle(RectangleToScreen(TabRectangle(index)));
                return path;
            }

            protected override Rectangle GetTabBounds(Tab tab)
            {
                // The index is looked up by content; a content that is not found gives -1 and so
                // an empty rectangle.
                return TabRectangle(Tabs.IndexOf(tab.Content));
            }

            protected override void OnRefreshChanges()
            {
                // Any change repaints the whole strip.
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.FillRectangle(SystemBrushes.Control, ClientRectangle);
                for (int i = 0; i < Tabs.Count; i++)
                {
                    Rectangle tab = TabRectangle(i);
                    // The active tab gets the window colour and the others the light control
                    // colour.
                    bool active = DockPane.ActiveContent == Tabs[i].Content;
                    e.Graphics.FillRectangle(active ? SystemBrushes.Window : SystemBrushes.ControlLight, tab);
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, tab);
                    TextRenderer.DrawText(e.Graphics, Tabs[i].Content.DockHandler.TabText, Font, tab, SystemColors.ControlText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        private sealed class AutoHideStrip : AutoHideStripBase
        {
            public AutoHideStrip(DockPanel panel) : base(panel) { }

            protected override int MeasureHeight() { return 22; }

            /// <summary>
            /// Never hit and no bounds, so no auto-hide tabs are shown or clickable.
            /// </summary>
            protected override IDockContent HitTest(Point point) { return null; }

            protected override Rectangle GetTabBounds(Tab tab) { return Rectangle.Empty; }

            /// <summary>
            /// Kept behind the docked windows: the strip spans the whole panel and Mono does not
            /// clip it to its region.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                // The last index in the parent's controls is the back of the z-order; the call is
                // skipped when the strip is already there.
                if (Parent != null && Parent.Controls.GetChildIndex(this) != Parent.Controls.Count - 1)
                {
                    SendToBack();
                }
            }
        }
    }
}
