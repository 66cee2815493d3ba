/*
 * Small controls of the writing windows. AccessibleStatusStrip speaks status messages through its
 * accessible name and a UI Automation notification. AccessibleMenuItem reports to screen readers
 * that an item opens a submenu and whether it is checked. PaperCanvas is the scrolling desk that
 * holds the paper page, draws its shadow and frame, and leaves scrolling to the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WriterApp
{
    internal class AccessibleStatusStrip : StatusStrip
    {
        /// <summary>
        /// The message becomes the strip's accessible name, so it is what screen readers find in the
        /// status bar, and it is spoken at once. The editor's speech record is left alone.
        /// </summary>
        internal void Announce(string message)
        {
            AccessibleName = message;
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            try { ScreenReader.Notify(AccessibilityObject, message, false); } catch { }
        }
    }

    internal class AccessibleMenuItem : ToolStripMenuItem
    {
        public AccessibleMenuItem(string text) : base(text) { }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new MenuItemAccessibleObject(this);
        }

        /// <summary>Adds HasPopup for an item with a submenu and Checked for a checked item.</summary>
        private sealed class MenuItemAccessibleObject : ToolStripDropDownItemAccessibleObject
        {
            private readonly AccessibleMenuItem item;

            internal MenuItemAccessibleObject(AccessibleMenuItem item) : base(item) { this.item = item; }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates state = base.State;
                    if (item.HasDropDownItems) state |= AccessibleStates.HasPopup;
                    if (item.Checked) state |= AccessibleStates.Checked;
                    return state;
                }
            }
        }
    }

    internal class PaperCanvas : Panel
    {
        public PaperCanvas()
        {
            DoubleBuffered = true;
        }

        /// <summary>
        /// The paper sheet on the desk, drawn with a shadow and a frame; null while the window
        /// paints the pages of the paged view itself.
        /// </summary>
        internal Control PaperPage { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (PaperPage == null || !PaperPage.Visible || PaperPage.Parent != this) return;
            Rectangle page = PaperPage.Bounds;
            e.Graphics.FillRectangle(SystemBrushes.ControlDark, page.X + 4, page.Y + 4, page.Width, page.Height);
            e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, page.X - 1, page.Y - 1, page.Width + 1, page.Height + 1);
        }

        /// <summary>
        /// Focus moving into the page keeps the scroll position: the window itself scrolls the
        /// page that holds the caret into view.
        /// </summary>
        protected override Point ScrollToControl(Control activeControl)
        {
            return DisplayRectangle.Location;
        }
    }
}
