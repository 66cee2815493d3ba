/*
 * Stand-in for the Windows rich-edit control messages (user32 SendMessage to RICHEDIT) under Mono:
 * answers them from Mono's managed RichTextBox. Character runs are read from Mono's own document
 * lines and tags, so a mixed range is never taken for a uniform one. Paragraph formatting that
 * Mono's RichTextBox lacks (line spacing, space before and after, justify) is kept in a side table
 * per control and paragraph; the table follows edits, and a control whose whole text came from
 * another one (an RTF copy, a document loaded in a hidden box) takes over that control's table.
 * EM_GETOLEINTERFACE hands out a small text object model (Tom.cs) over the same data; EM_SETRECT
 * and EM_SETTARGETDEVICE set the text margins and the wrapping width (MonoFixes.cs).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace StandIn
{
    /// <summary>One run of identical character formatting, [Start, End) in control positions.</summary>
    internal struct Run
    {
        public int Start, End;
        public Font Font;
        public Color Color;
    }

    /// <summary>Paragraph formatting in PARAFORMAT2 units: twips, and twentieths of a line for rule 5.</summary>
    internal struct Para
    {
        public short Align;
        public byte Rule;
        public int Line, Before, After;
    }

    /// <summary>Reads Mono's internal document of a TextBoxBase: lines, tags and alignment.</summary>
    internal static class MonoText
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static readonly FieldInfo document = typeof(TextBoxBase).GetField("document", All);
        static readonly Type docType = document.FieldType;
        static readonly Type lineType = docType.Assembly.GetType("System.Windows.Forms.Line");
        static readonly Type tagType = docType.Assembly.GetType("System.Windows.Forms.LineTag");
        static readonly MethodInfo toTag = docType.GetMethod("CharIndexToLineTag", All), getLine = docType.GetMethod("GetLine", All),
            lineIndex = docType.GetMethod("LineTagToCharIndex", All), suspend = docType.GetMethod("SuspendRecalc", All),
            resume = docType.GetMethod("ResumeRecalc", All);
        static readonly PropertyInfo lineCount = docType.GetProperty("Lines", All), tagLength = tagType.GetProperty("Length", All);
        static readonly FieldInfo lineText = lineType.GetField("text", All), lineTags = lineType.GetField("tags", All),
            lineNo = lineType.GetField("line_no", All), lineAlign = lineType.GetField("alignment", All),
            tagFont = tagType.GetField("font", All), tagColor = tagType.GetField("color", All),
            tagStart = tagType.GetField("start", All), tagNext = tagType.GetField("next", All), charCount = docType.GetField("char_count", All);

        static object LineAt(object doc, int index)
        {
            var args = new object[] { index, null, null, 0 };
            toTag.Invoke(doc, args);
            return args[1];
        }

        /// <summary>The formatting runs covering [start, end), adjacent identical runs merged; with first, only the first run.</summary>
        internal static List<Run> Runs(RichTextBox box, int start, int end, bool first = false)
        {
            var runs = new List<Run>();
            if (start >= end) return runs;
            object doc = document.GetValue(box), line = LineAt(doc, start);
            int lines = (int)lineCount.GetValue(doc, null);
            int lineStart = (int)lineIndex.Invoke(doc, new object[] { line, 0 });
            while (line != null && lineStart < end)
            {
                for (object tag = lineTags.GetValue(line); tag != null; tag = tagNext.GetValue(tag))
                {
                    int s = lineStart + (int)tagStart.GetValue(tag) - 1, e = s + (int)tagLength.GetValue(tag, null);
                    s = Math.Max(s, start);
                    e = Math.Min(e, end);
                    if (e <= s) continue;
                    var font = (Font)tagFont.GetValue(tag);
                    var color = (Color)tagColor.GetValue(tag);
                    int last = runs.Count - 1;
                    if (last >= 0 && runs[last].End == s && Same(runs[last].Font, font) && runs[last].Color.ToArgb() == color.ToArgb())
                    {
                        var merged = runs[last];
                        merged.End = e;
                        runs[last] = merged;
                    }
                    else if (first && runs.Count > 0) return runs;
                    else runs.Add(new Run { Start = s, End = e, Font = font, Color = color });
                }
                lineStart += ((StringBuilder)lineText.GetValue(line)).Length;
                int next = (int)lineNo.GetValue(line) + 1;
                line = next <= lines ? getLine.Invoke(doc, new object[] { next }) : null;
            }
            return runs;
        }

        internal static bool Same(Font a, Font b)
        {
            return a == b || (a.Name == b.Name && a.SizeInPoints == b.SizeInPoints && a.Style == b.Style);
        }

        /// <summary>The alignment Mono shows for the line holding index.</summary>
        internal static HorizontalAlignment Alignment(RichTextBox box, int index)
        {
            return (HorizontalAlignment)lineAlign.GetValue(LineAt(document.GetValue(box), index));
        }

        /// <summary>Holds back Mono's relayout while several runs are formatted, then lays out once.</summary>
        internal static void Recalc(RichTextBox box, bool hold)
        {
            if (hold) suspend.Invoke(document.GetValue(box), null);
            else resume.Invoke(document.GetValue(box), new object[] { true });
        }

        /// <summary>Mono's running character count: it moves with every edit, and costs nothing to read.</summary>
        internal static int Count(RichTextBox box)
        {
            return (int)charCount.GetValue(document.GetValue(box));
        }
    }

    /// <summary>
    /// What the stand-in keeps per control: the text and paragraph table as of the last look, the
    /// event mask and the text object model handed out for it.
    /// </summary>
    internal sealed class BoxState
    {
        static readonly ConditionalWeakTable<RichTextBox, BoxState> states = new ConditionalWeakTable<RichTextBox, BoxState>();
        static readonly List<BoxState> recent = new List<BoxState>();
        static int clock;
        readonly WeakReference box;
        bool dirty = true;
        int count = -1;
        internal string Text = "";
        internal List<string> Texts = new List<string>();
        internal List<Para> Formats = new List<Para>();
        internal List<int> Starts = new List<int>();
        internal int EventMask, Stamp;
        internal IntPtr Tom;
        internal static readonly Para Default = new Para { Align = 1 };

        BoxState(RichTextBox control) { box = new WeakReference(control); }

        internal static BoxState Of(RichTextBox control)
        {
            BoxState state;
            if (states.TryGetValue(control, out state)) return state;
            state = new BoxState(control);
            states.Add(control, state);
            control.TextChanged += delegate { state.dirty = true; };
            // A disposed control keeps its last table, so a control given its text later can still
            // take it over.
            control.Disposed += delegate { try { state.Sync(control); } catch { } };
            recent.Add(state);
            if (recent.Count > 24) recent.RemoveAt(0);
            return state;
        }

        RichTextBox Control { get { var c = box.Target as RichTextBox; return c == null || c.IsDisposed ? null : c; } }

        /// <summary>
        /// Brings the paragraph table in line with the control's text: unchanged paragraphs before
        /// and after the edit keep their formats, paragraphs made by the edit take the format of the
        /// paragraph they came from (as Enter does on Windows).
        /// </summary>
        internal void Sync(RichTextBox control = null)
        {
            control = control ?? Control;
            if (control == null || (!dirty && MonoText.Count(control) == count)) return;
            dirty = false;
            count = MonoText.Count(control);
            Text = control.Text;
            string[] now = Text.Split('\n');
            int old = Texts.Count, prefix = 0, suffix = 0;
            while (prefix < old && prefix < now.Length && Texts[prefix] == now[prefix]) prefix++;
            while (suffix < old - prefix && suffix < now.Length - prefix && Texts[old - 1 - suffix] == now[now.Length - 1 - suffix]) suffix++;
            Para inherit = prefix < old ? Formats[prefix] : prefix > 0 ? Formats[prefix - 1] : Default;
            var formats = Formats.GetRange(0, prefix);
            for (int i = prefix; i < now.Length - suffix; i++) formats.Add(inherit);
            formats.AddRange(Formats.GetRange(old - suffix, suffix));
            Texts = now.ToList();
            Formats = formats;
            Starts.Clear();
            for (int i = 0, at = 0; i < now.Length; at += now[i].Length + 1, i++) Starts.Add(at);
            if (now.Length - suffix - prefix > 1 || (prefix == 0 && suffix == 0)) Adopt();
        }

        /// <summary>Takes over the table of the most recently formatted other control with the same text.</summary>
        void Adopt()
        {
            string key = Text.TrimEnd('\n');
            if (key.Length == 0) return;
            BoxState source = null;
            foreach (BoxState other in recent.ToArray())
            {
                if (other == this || other.Stamp == 0 || (source != null && other.Stamp < source.Stamp)) continue;
                other.Sync();
                if (other.Text.TrimEnd('\n') == key) source = other;
            }
            if (source == null) return;
            for (int i = 0; i < Formats.Count && i < source.Formats.Count; i++) Formats[i] = source.Formats[i];
            Stamp = ++clock;
        }

        /// <summary>The control's text length, without Mono's walk over every line.</summary>
        internal int Length { get { Sync(); return Text.Length; } }

        /// <summary>Index of the paragraph holding position.</summary>
        internal int ParagraphAt(int position)
        {
            Sync();
            int index = Starts.BinarySearch(position);
            return index >= 0 ? index : Math.Max(0, ~index - 1);
        }

        /// <summary>The paragraph's format, with Mono's own alignment where it is not left (set directly).</summary>
        internal Para Paragraph(int position)
        {
            int index = ParagraphAt(position);
            Para para = Formats[index];
            RichTextBox control = Control;
            var shown = control == null ? HorizontalAlignment.Left : MonoText.Alignment(control, Starts[index]);
            if (shown != HorizontalAlignment.Left) para.Align = (short)(shown == HorizontalAlignment.Right ? 2 : 3);
            return para;
        }

        internal void SetParagraphs(int start, int end, Func<Para, Para> change)
        {
            int first = ParagraphAt(start), last = ParagraphAt(end > start ? end - 1 : start);
            for (int i = first; i <= last; i++) Formats[i] = change(Formats[i]);
            Stamp = ++clock;
        }
    }

    public static partial class Bridge
    {
        const int EM_SETRECT = 0x00B3, EM_REPLACESEL = 0x00C2, EM_EXSETSEL = 0x0437, EM_GETCHARFORMAT = 0x043A,
            EM_GETOLEINTERFACE = 0x043C, EM_GETPARAFORMAT = 0x043D, EM_FORMATRANGE = 0x0439, EM_SETCHARFORMAT = 0x0444,
            EM_SETEVENTMASK = 0x0445, EM_SETPARAFORMAT = 0x0447, EM_SETTARGETDEVICE = 0x0448, EM_GETTEXTEX = 0x045E;
        const int CFM_BOLD = 1, CFM_ITALIC = 2, CFM_UNDERLINE = 4, CFM_STRIKEOUT = 8, CFM_CHARSET = 0x08000000,
            CFM_FACE = 0x20000000, CFM_COLOR = 0x40000000, CFM_SIZE = unchecked((int)0x80000000), CFE_AUTOCOLOR = 0x40000000;
        const int PFM_SPACEBEFORE = 0x40, PFM_SPACEAFTER = 0x80, PFM_LINESPACING = 0x100, PFM_ALIGNMENT = 8;
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        /// <summary>Answers a message sent to a rich-edit window; unicode tells how lParam strings are encoded.</summary>
        static IntPtr RichEditMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l, bool unicode)
        {
            var box = Control.FromHandle(hwnd) as RichTextBox;
            if (box == null) return IntPtr.Zero;
            BoxState state = BoxState.Of(box);
            switch (msg)
            {
                case EM_EXSETSEL:
                {
                    int min = Marshal.ReadInt32(l), max = Marshal.ReadInt32(l, 4), length = state.Length;
                    if (min < 0) min = max = box.SelectionStart + box.SelectionLength;
                    if (max < 0 || max > length) max = length;
                    min = Math.Min(min, max);
                    box.Select(min, max - min);
                    return new IntPtr(max);
                }
                case EM_SETRECT: MonoFixes.SetRect(box, l); return IntPtr.Zero;
                case EM_SETTARGETDEVICE: MonoFixes.SetLineWidth(box, w, I(l)); return new IntPtr(1);
                case EM_REPLACESEL:
                    box.SelectedText = l == IntPtr.Zero ? "" : unicode ? Marshal.PtrToStringUni(l) : Utf8(l);
                    return IntPtr.Zero;
                case EM_SETEVENTMASK:
                {
                    int old = state.EventMask;
                    state.EventMask = I(l);
                    return new IntPtr(old);
                }
                case EM_GETCHARFORMAT: GetCharFormat(box, I(w), l); return IntPtr.Zero;
                case EM_SETCHARFORMAT: return new IntPtr(SetCharFormat(box, I(w), l) ? 1 : 0);
                case EM_GETPARAFORMAT: GetParaFormat(box, state, l); return IntPtr.Zero;
                case EM_SETPARAFORMAT: return new IntPtr(SetParaFormat(box, state, l) ? 1 : 0);
                case EM_FORMATRANGE: return new IntPtr(Layout.FormatRange(box, state, w != IntPtr.Zero, l));
                case EM_GETOLEINTERFACE:
                    if (state.Tom == IntPtr.Zero) state.Tom = Marshal.GetIUnknownForObject(new TomDocument(box, state));
                    Marshal.AddRef(state.Tom);
                    if (l != IntPtr.Zero) Marshal.WriteIntPtr(l, state.Tom);
                    return new IntPtr(1);
                case EM_GETTEXTEX:
                {
                    // GETTEXTEX.cb is the buffer size in bytes; the text is written as UTF-16.
                    string text = box.Text;
                    int count = Math.Max(0, Math.Min(text.Length, Marshal.ReadInt32(w) / 2 - 1));
                    Marshal.Copy(text.ToCharArray(0, count), 0, l, count);
                    Marshal.WriteInt16(l, count * 2, 0);
                    return new IntPtr(count);
                }
            }
            return IntPtr.Zero;
        }

        internal static string Utf8(IntPtr p)
        {
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }

        internal static Font MakeFont(string face, float size, FontStyle style, GraphicsUnit unit = GraphicsUnit.Point)
        {
            string key = face + "|" + size + "|" + (int)style + "|" + unit;
            Font font;
            if (!fonts.TryGetValue(key, out font)) fonts[key] = font = new Font(face, size, style, unit);
            return font;
        }

        /// <summary>The runs of the selection (SCF_SELECTION) or, for an empty one, the insertion format.</summary>
        static List<Run> SelectionRuns(RichTextBox box, bool selection)
        {
            int start = box.SelectionStart, end = start + box.SelectionLength;
            var runs = selection ? MonoText.Runs(box, start, end) : new List<Run>();
            if (runs.Count == 0)
                runs.Add(selection ? new Run { Font = box.SelectionFont ?? box.Font, Color = box.SelectionColor }
                    : new Run { Font = box.Font, Color = box.ForeColor });
            return runs;
        }

        /// <summary>Fills a CHARFORMAT(2)W; a mask bit is set only where every run agrees.</summary>
        static void GetCharFormat(RichTextBox box, int scope, IntPtr l)
        {
            List<Run> runs = SelectionRuns(box, scope != 0);
            Font font = runs[0].Font;
            Color color = runs[0].Color;
            int mask = CFM_BOLD | CFM_ITALIC | CFM_UNDERLINE | CFM_STRIKEOUT | CFM_SIZE | CFM_COLOR | CFM_FACE | CFM_CHARSET;
            foreach (Run run in runs)
            {
                FontStyle differs = run.Font.Style ^ font.Style;
                if ((differs & FontStyle.Bold) != 0) mask &= ~CFM_BOLD;
                if ((differs & FontStyle.Italic) != 0) mask &= ~CFM_ITALIC;
                if ((differs & FontStyle.Underline) != 0) mask &= ~CFM_UNDERLINE;
                if ((differs & FontStyle.Strikeout) != 0) mask &= ~CFM_STRIKEOUT;
                if (run.Font.SizeInPoints != font.SizeInPoints) mask &= ~CFM_SIZE;
                if (run.Font.Name != font.Name) mask &= ~(CFM_FACE | CFM_CHARSET);
                if (run.Color.ToArgb() != color.ToArgb()) mask &= ~CFM_COLOR;
            }
            int effects = (int)font.Style & 15;
            bool auto = color.IsSystemColor || color.IsEmpty;
            if (auto) effects |= CFE_AUTOCOLOR;
            int size = Marshal.ReadInt32(l);
            Marshal.WriteInt32(l, 4, mask);
            Marshal.WriteInt32(l, 8, effects);
            Marshal.WriteInt32(l, 12, (int)Math.Round(font.SizeInPoints * 20));
            Marshal.WriteInt32(l, 20, auto ? 0 : ColorTranslator.ToWin32(color));
            Marshal.WriteByte(l, 24, font.GdiCharSet);
            string face = font.Name.Length > 31 ? font.Name.Substring(0, 31) : font.Name;
            Marshal.Copy((face + "\0").ToCharArray(), 0, l + 26, face.Length + 1);
            if (size >= 92) Marshal.WriteInt16(l, 90, (short)(font.Bold ? 700 : 400));
        }

        /// <summary>
        /// Applies a CHARFORMAT(2)W run by run: masked attributes take the given value, the others
        /// keep each run's own.
        /// </summary>
        static bool SetCharFormat(RichTextBox box, int scope, IntPtr l)
        {
            int mask = Marshal.ReadInt32(l, 4), effects = Marshal.ReadInt32(l, 8), height = Marshal.ReadInt32(l, 12);
            string face = Marshal.PtrToStringUni(l + 26);
            int start = box.SelectionStart, length = box.SelectionLength;
            if (scope == 0) return true;
            if ((scope & 4) != 0) box.Select(0, BoxState.Of(box).Length);
            MonoText.Recalc(box, true);
            try
            {
            foreach (Run run in SelectionRuns(box, true))
            {
                FontStyle style = run.Font.Style;
                int[] bits = { CFM_BOLD, CFM_ITALIC, CFM_UNDERLINE, CFM_STRIKEOUT };
                foreach (int bit in bits)
                    if ((mask & bit) != 0) style = (effects & bit) != 0 ? style | (FontStyle)bit : style & ~(FontStyle)bit;
                Font font = MakeFont((mask & CFM_FACE) != 0 && face.Length > 0 ? face : run.Font.Name,
                    (mask & CFM_SIZE) != 0 && height > 0 ? height / 20f : run.Font.SizeInPoints, style);
                if (run.End > run.Start) box.Select(run.Start, run.End - run.Start);
                box.SelectionFont = font;
                if ((mask & CFM_COLOR) != 0)
                    box.SelectionColor = (effects & CFE_AUTOCOLOR) != 0 ? box.ForeColor : ColorTranslator.FromWin32(Marshal.ReadInt32(l, 20));
            }
            }
            finally { MonoText.Recalc(box, false); }
            box.Select(start, length);
            return true;
        }

        static void GetParaFormat(RichTextBox box, BoxState state, IntPtr l)
        {
            Para para = state.Paragraph(box.SelectionStart);
            int size = Marshal.ReadInt32(l);
            Marshal.WriteInt32(l, 4, size >= 188 ? PFM_ALIGNMENT | PFM_LINESPACING | PFM_SPACEBEFORE | PFM_SPACEAFTER : PFM_ALIGNMENT);
            Marshal.WriteInt16(l, 24, para.Align);
            if (size < 188) return;
            Marshal.WriteInt32(l, 156, para.Before);
            Marshal.WriteInt32(l, 160, para.After);
            Marshal.WriteInt32(l, 164, para.Line);
            Marshal.WriteByte(l, 170, para.Rule);
        }

        /// <summary>Sets the masked PARAFORMAT2 fields on every paragraph the selection touches.</summary>
        static bool SetParaFormat(RichTextBox box, BoxState state, IntPtr l)
        {
            int size = Marshal.ReadInt32(l), mask = Marshal.ReadInt32(l, 4);
            if (size < 188) mask &= PFM_ALIGNMENT;
            short align = Marshal.ReadInt16(l, 24);
            int before = size >= 188 ? Marshal.ReadInt32(l, 156) : 0, after = size >= 188 ? Marshal.ReadInt32(l, 160) : 0;
            int line = size >= 188 ? Marshal.ReadInt32(l, 164) : 0;
            byte rule = size >= 188 ? Marshal.ReadByte(l, 170) : (byte)0;
            int start = box.SelectionStart;
            state.SetParagraphs(start, start + box.SelectionLength, para =>
            {
                if ((mask & PFM_ALIGNMENT) != 0 && align >= 1 && align <= 4) para.Align = align;
                if ((mask & PFM_SPACEBEFORE) != 0) para.Before = before;
                if ((mask & PFM_SPACEAFTER) != 0) para.After = after;
                if ((mask & PFM_LINESPACING) != 0) { para.Rule = rule; para.Line = line; }
                return para;
            });
            if ((mask & PFM_ALIGNMENT) != 0)
                box.SelectionAlignment = align == 2 ? HorizontalAlignment.Right : align == 3 ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            return true;
        }
    }
}
