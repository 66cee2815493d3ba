/*
 * Lays out printed and previewed pages on A4 paper measured in pixels at 100 DPI. Margins from
 * DocumentMeta are turned into a content rectangle, then into twips at 14.4 twips per pixel, and
 * passed to RichTextPrinter.FormatRangeTwips one page at a time. Next gives the character index
 * where the following page starts, and a form feed in the text forces a page break.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class PageLayout
    {
        // A4 at 100 DPI: 210 × 297 mm.
        internal static Rectangle Paper { get { return new Rectangle(0, 0, 827, 1169); } }

        /// <summary>
        /// The caller owns both results and must dispose the Graphics and, when not null, the 1×1
        /// bitmap used if a screen Graphics cannot be made.
        /// </summary>
        internal static System.Drawing.Graphics CreateLayoutGraphics(out System.Drawing.Bitmap image)
        {
            image = null;
            try { return System.Drawing.Graphics.FromHwnd(IntPtr.Zero); }
            catch { image = new System.Drawing.Bitmap(1, 1); return System.Drawing.Graphics.FromImage(image); }
        }

        /// <summary>
        /// Converts margins from centimetres to pixels. For example, a left margin of 2.5 gives 2.5
        /// / 2.54 × 100 = 98.4, truncated to 98.
        /// </summary>
        internal static Rectangle Content(DocumentMeta meta)
        {
            return Rectangle.FromLTRB((int)(meta.marginLeft / 2.54 * 100), (int)(meta.marginTop / 2.54 * 100), Paper.Width - (int)(meta.marginRight / 2.54 * 100), Paper.Height - (int)(meta.marginBottom / 2.54 * 100));
        }

        internal static int LineWidthTwips(DocumentMeta meta)
        {
            Rectangle r = Content(meta);
            // Each edge is converted and truncated on its own, matching how Next converts the left
            // edge. With 98-pixel side margins: 729 × 14.4 → 10497 and 98 × 14.4 → 1411, so the
            // width is 9086.
            return (int)(r.Right * 14.4f) - (int)(r.Left * 14.4f);
        }

        internal static int LineWidthTwips(DocumentMeta meta, float textScale)
        {
            // Scale values of zero or less, or within 0.0001 of 1, give the unscaled width.
            // Otherwise it divides and rounds: 9086 / 1.25 = 7268.8 → 7269.
            if (textScale > 0f && Math.Abs(textScale - 1f) >= .0001f) return (int)Math.Round(LineWidthTwips(meta) / textScale);
            return LineWidthTwips(meta);
        }

        internal static int Next(RichTextBox box, DocumentMeta meta, System.Drawing.Graphics graphics, int start, bool measure)
        {
            return Next(box, meta, graphics, start, measure, 1f, 1f);
        }

        internal static int Next(RichTextBox box, DocumentMeta meta, System.Drawing.Graphics graphics, int start, bool measure, float scale)
        {
            return Next(box, meta, graphics, start, measure, scale, 1f);
        }

        internal static int Next(RichTextBox box, DocumentMeta meta, System.Drawing.Graphics graphics, int start, bool measure, float scale, float textScale)
        {
            return Next(box, box.Text, meta, graphics, start, measure, scale, textScale);
        }

        /// <summary>
        /// boxText must be the box's current text, because its form-feed positions are used as
        /// character indexes into the box.
        /// </summary>
        internal static int Next(RichTextBox box, string boxText, DocumentMeta meta, System.Drawing.Graphics graphics, int start, bool measure, float scale, float textScale)
        {
            // A page's range ends at the next form feed, or at the end of the text when none
            // follows start.
            int formFeed = boxText.IndexOf('\f', start), end = formFeed < 0 ? box.TextLength : formFeed;
            // Start sits on a form feed, so this page is empty and the next one begins just after
            // it.
            if (end == start) return start + 1;
            if (textScale <= 0f) textScale = 1f;
            Rectangle content = Content(meta), paper = Paper;
            // Twip coordinates are divided by textScale, and the same factor is multiplied into
            // the scale passed on.
            int l = (int)(content.Left * 14.4f / textScale), t = (int)(content.Top * 14.4f / textScale);
            Rectangle targetContent = new Rectangle(l, t, LineWidthTwips(meta, textScale), (int)(content.Bottom * 14.4f / textScale) - t);
            Rectangle targetPaper = new Rectangle(0, 0, (int)(paper.Width * 14.4f / textScale), (int)(paper.Height * 14.4f / textScale));
            int next = RichTextPrinter.FormatRangeTwips(box, measure, graphics, targetContent, targetPaper, start, end, scale * textScale);
            // Throws rather than returning an index that would not advance, which would make a
            // caller's page loop repeat forever.
            if (next <= start) throw new InvalidOperationException("Unable to lay out this page.");
            // If the page consumed everything up to the form feed, the next page starts after that
            // character. Otherwise the result is capped at the range end.
            return formFeed < 0 || next < end ? Math.Min(next, end) : formFeed + 1;
        }
    }
}
