/*
 * Colours and drawing of the menus, toolbar and status bar in the light, dark and dyslexia-friendly
 * themes. WritepadColorTable gives the menu bar, drop-downs, selection, borders and buttons the
 * same chrome colours as the window (dark wins over dyslexia, as in the window's theme), plus the
 * frame and checked colours of the toolbar. WritepadToolStripRenderer draws that frame around each
 * toolbar button and status label and fills checked buttons, so the toggles show their state
 * without relying on the faint system gradients.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Gives menus, the toolbar and the status bar fixed theme colours. Each override below returns
    /// one of six colours, and those six are chosen once in the constructor.
    /// </summary>
    internal class WritepadColorTable : ProfessionalColorTable
    {
        private readonly Color chrome, surface, selected, pressed, border, separator;

        public WritepadColorTable(bool darkMode, bool dyslexiaMode)
        {
            // With this off, the colours this table does not override stop following the system
            // colour scheme.
            UseSystemColors = false;
            // Dark mode is tested before dyslexia mode, so turning on both gives the dark colours.
            // The same order holds for every colour below.
            chrome = darkMode ? Color.FromArgb(24, 24, 24) : dyslexiaMode ? Color.FromArgb(255, 253, 235) : Color.FromArgb(242, 246, 250);
            surface = darkMode ? Color.FromArgb(32, 32, 32) : dyslexiaMode ? Color.FromArgb(255, 254, 244) : Color.White;
            selected = darkMode ? Color.FromArgb(0, 90, 158) : dyslexiaMode ? Color.FromArgb(255, 236, 179) : Color.FromArgb(218, 234, 247);
            pressed = darkMode ? Color.FromArgb(0, 70, 125) : dyslexiaMode ? Color.FromArgb(255, 224, 140) : Color.FromArgb(190, 218, 242);
            // The border has only two choices, so dyslexia mode uses the same dark-blue border as
            // the light theme.
            border = darkMode ? Color.FromArgb(135, 206, 235) : Color.FromArgb(45, 86, 120);
            separator = darkMode ? Color.FromArgb(96, 96, 96) : dyslexiaMode ? Color.FromArgb(200, 190, 150) : Color.FromArgb(160, 172, 184);
            // These two properties pass the border and pressed colours on to the renderer, which
            // receives them as separate constructor arguments.
            FrameColor = border;
            CheckedColor = pressed;
        }

        /// <summary>The frame drawn around toolbar buttons and status labels.</summary>
        internal Color FrameColor { get; }
        /// <summary>The fill of a checked toolbar button.</summary>
        internal Color CheckedColor { get; }

        public override Color MenuStripGradientBegin => chrome;
        public override Color MenuStripGradientEnd => chrome;
        public override Color ToolStripGradientBegin => chrome;
        public override Color ToolStripGradientMiddle => chrome;
        public override Color ToolStripGradientEnd => chrome;
        public override Color StatusStripGradientBegin => chrome;
        public override Color StatusStripGradientEnd => chrome;
        public override Color ToolStripDropDownBackground => surface;
        public override Color ImageMarginGradientBegin => surface;
        public override Color ImageMarginGradientMiddle => surface;
        public override Color ImageMarginGradientEnd => surface;
        public override Color MenuItemSelected => selected;
        public override Color MenuItemSelectedGradientBegin => selected;
        public override Color MenuItemSelectedGradientEnd => selected;
        public override Color MenuItemPressedGradientBegin => pressed;
        public override Color MenuItemPressedGradientMiddle => pressed;
        public override Color MenuItemPressedGradientEnd => pressed;
        public override Color ButtonSelectedHighlight => selected;
        public override Color ButtonSelectedGradientBegin => selected;
        public override Color ButtonSelectedGradientMiddle => selected;
        public override Color ButtonSelectedGradientEnd => selected;
        public override Color ButtonPressedGradientBegin => pressed;
        public override Color ButtonPressedGradientMiddle => pressed;
        public override Color ButtonPressedGradientEnd => pressed;
        public override Color ButtonCheckedGradientBegin => pressed;
        public override Color ButtonCheckedGradientMiddle => pressed;
        public override Color ButtonCheckedGradientEnd => pressed;
        public override Color CheckBackground => pressed;
        public override Color CheckSelectedBackground => pressed;
        public override Color CheckPressedBackground => pressed;
        public override Color MenuItemBorder => border;
        public override Color MenuBorder => border;
        public override Color ButtonSelectedBorder => border;
        public override Color ButtonPressedBorder => border;
        /// <summary>
        /// The outer toolbar border uses the separator colour instead of the stronger border
        /// colour. SeparatorLight below uses the surface colour, so the light half of each
        /// separator blends into the drop-down background.
        /// </summary>
        public override Color ToolStripBorder => separator;
        public override Color SeparatorDark => separator;
        public override Color SeparatorLight => surface;
    }

    internal class WritepadToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color frame, checkedBack;

        /// <summary>
        /// The frame and checked colours are stored apart from the table. Passing the table's
        /// FrameColor and CheckedColor keeps them in step with the theme.
        /// </summary>
        public WritepadToolStripRenderer(ProfessionalColorTable colors, Color frame, Color checkedBack) : base(colors)
        {
            this.frame = frame;
            this.checkedBack = checkedBack;
            // Square corners make the rectangular frames drawn by DrawFrame line up with the
            // strip's edges.
            RoundedEdges = false;
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var button = e.Item as ToolStripButton;
            // The cast gives null for any item that is not a ToolStripButton, so those items take
            // the base background. The fill starts at 0,0 because the Graphics object here uses
            // the item's own coordinates.
            if (button != null && button.Checked)
                using (var fill = new SolidBrush(checkedBack)) e.Graphics.FillRectangle(fill, 0, 0, e.Item.Width, e.Item.Height);
            else base.OnRenderButtonBackground(e);
            // The frame is drawn after the background, on checked and unchecked buttons alike, so
            // the fill never covers it.
            DrawFrame(e);
        }

        protected override void OnRenderToolStripStatusLabelBackground(ToolStripItemRenderEventArgs e)
        {
            // The base background is drawn first and the frame on top, the same order as for
            // buttons.
            base.OnRenderToolStripStatusLabelBackground(e);
            DrawFrame(e);
        }

        private void DrawFrame(ToolStripItemRenderEventArgs e)
        {
            // Width and height are reduced by one because a one-pixel outline covers one pixel
            // more than the given size. On a 24 by 20 item the outline spans pixels 0 to 23 and 0
            // to 19; without the reduction the right and bottom edges would fall outside the item.
            using (var pen = new Pen(frame)) e.Graphics.DrawRectangle(pen, 0, 0, e.Item.Width - 1, e.Item.Height - 1);
        }
    }
}
