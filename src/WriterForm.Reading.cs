/*
 * Pieces of the caret reading shared by the speech, braille and menu code of the main window: the
 * unit a caret move covers, the braille codes of newly turned-on styles, the test for deletions
 * anchored at a position, and the callback type of the low-level keyboard hook that opens menus.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WriterApp
{
    /// <summary>
    /// How far a caret move went. Character is the zero value, so a field that was never set
    /// means a character step; the NVDA add-on's unit codes 1 to 4 map to these in order.
    /// </summary>
    internal enum CaretUnit
    {
        Character = 0,
        Word,
        Line,
        Paragraph,
    }

    /// <summary>The WH_KEYBOARD_LL hook callback: hook code, key message and the keyboard data.</summary>
    internal delegate System.IntPtr LowLevelKeyboardProc(int code, System.IntPtr wParam, System.IntPtr lParam);

    internal sealed partial class WriterForm
    {
        /// <summary>
        /// The braille codes of the styles that after has and before had not, in CueStyles order:
        /// "b" bold, "i" italic, "u" underline. A style turned off gives no code, so Bold to
        /// Regular gives nothing and Regular to Bold | Underline gives "b", "u".
        /// </summary>
        private static IEnumerable<string> BrailleStyleCodes(FontStyle before, FontStyle after)
        {
            return CueStyles.Where(style => (after & style) != 0 && (before & style) == 0)
                .Select(style => style == FontStyle.Bold ? "b" : style == FontStyle.Italic ? "i" : "u");
        }

        /// <summary>
        /// True for a deletion anchored at position. Deleted text is kept outside the document, so
        /// its revision has no length there and RangeRevisionCovering never finds it.
        /// </summary>
        private bool RevisionCoversDocumentRange(int position, RevisionInfo revision)
        {
            return revision.kind == "delete" && revision.start == position;
        }
    }
}
