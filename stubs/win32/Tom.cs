/*
 * Stand-in for the rich-edit control's text object model (the ITextDocument that EM_GETOLEINTERFACE
 * gives on Windows) under Mono. The program reaches it late-bound by member name, so these plain
 * classes carry just the members it calls: Range, Freeze and Unfreeze; a range's Start, End,
 * Expand, Font and Para; the font's Bold, Italic, Underline, StrikeThrough, Name and Size; the
 * paragraph's LineSpacingRule, LineSpacing, SpaceBefore and SpaceAfter. Values follow TOM: tomTrue
 * is -1, tomUndefined -9999999 for a mixed range, sizes and spacing in points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace StandIn
{
    public sealed class TomDocument
    {
        readonly RichTextBox box;
        readonly BoxState state;
        internal TomDocument(RichTextBox box, BoxState state) { this.box = box; this.state = state; }

        public TomRange Range(int start, int end)
        {
            int length = state.Length;
            start = Math.Max(0, Math.Min(start, length));
            return new TomRange(box, state, start, Math.Max(start, Math.Min(end, length)));
        }

        /// <summary>Layout is not deferred by Mono's control, so freezing has nothing to hold back.</summary>
        public int Freeze() { return 1; }
        public int Unfreeze() { return 0; }
    }

    public sealed class TomRange
    {
        const int CharFormat = 13;
        readonly RichTextBox box;
        readonly BoxState state;
        internal TomRange(RichTextBox box, BoxState state, int start, int end) { this.box = box; this.state = state; Start = start; End = end; }

        public int Start { get; set; }
        public int End { get; set; }

        /// <summary>For tomCharFormat, grows the range over the runs of identical formatting it touches (within its paragraph at the start).</summary>
        public int Expand(int unit)
        {
            if (unit != CharFormat) throw new NotSupportedException();
            int before = End - Start, length = state.Length;
            List<Run> back = MonoText.Runs(box, state.Starts[state.ParagraphAt(Start)], Math.Min(Start + 1, length));
            if (back.Count > 0) Start = back[back.Count - 1].Start;
            List<Run> ahead = MonoText.Runs(box, Math.Max(Start, End - 1), length, true);
            if (ahead.Count > 0) End = Math.Max(End, ahead[0].End);
            return End - Start - before;
        }

        public TomFont Font
        {
            get
            {
                List<Run> runs = MonoText.Runs(box, Start, Math.Max(End, Math.Min(Start + 1, state.Length)));
                return runs.Count == 0 ? new TomFont(box.Font, false, false) : new TomFont(runs[0].Font,
                    runs.Exists(r => r.Font.Name != runs[0].Font.Name), runs.Exists(r => r.Font.SizeInPoints != runs[0].Font.SizeInPoints),
                    runs.ConvertAll(r => r.Font.Style));
            }
        }

        public TomPara Para { get { return new TomPara(state.Paragraph(Start)); } }
    }

    public sealed class TomFont
    {
        const int True = -1, Undefined = -9999999;
        readonly Font font;
        readonly bool mixedName, mixedSize;
        readonly List<FontStyle> styles;

        internal TomFont(Font font, bool mixedName, bool mixedSize, List<FontStyle> styles = null)
        {
            this.font = font;
            this.mixedName = mixedName;
            this.mixedSize = mixedSize;
            this.styles = styles ?? new List<FontStyle> { font.Style };
        }

        int Flag(FontStyle style)
        {
            bool first = (styles[0] & style) != 0;
            return styles.Exists(s => ((s & style) != 0) != first) ? Undefined : first ? True : 0;
        }

        public int Bold { get { return Flag(FontStyle.Bold); } }
        public int Italic { get { return Flag(FontStyle.Italic); } }
        public int Underline { get { return Flag(FontStyle.Underline); } }
        public int StrikeThrough { get { return Flag(FontStyle.Strikeout); } }
        public string Name { get { return mixedName ? "" : font.Name; } }
        public float Size { get { return mixedSize ? Undefined : font.SizeInPoints; } }
    }

    public sealed class TomPara
    {
        readonly Para para;
        internal TomPara(Para para) { this.para = para; }
        public int LineSpacingRule { get { return para.Rule; } }
        public float LineSpacing { get { return para.Line / 20f; } }
        public float SpaceBefore { get { return para.Before / 20f; } }
        public float SpaceAfter { get { return para.After / 20f; } }
    }
}
