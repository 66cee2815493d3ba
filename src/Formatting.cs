/*
 * Reads and writes character formatting in a rich-edit control through Win32 messages, and holds
 * the plain data classes for a document's settings and counts. RichEditText first selects a range
 * with EM_EXSETSEL and then reads or sets the format of that selection, so every call also moves
 * the control's selection. WordTextBox hosts the newer rich-edit class when its library loads. It
 * returns text with table marks turned into row, cell and line characters of the same length,
 * which TableRowCells, PlainText and SkipRowStart then parse. DocumentMeta gathers the settings
 * objects, and TextStats counts text taken from the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;

namespace WriterApp
{
    /// <summary>
    /// Static helpers that drive a RichTextBox by sending messages to its handle; reading Handle
    /// creates the window if it does not exist yet.
    /// </summary>
    internal static class RichEditText
    {
        private const int EM_REPLACESEL = 0x00C2;
        private const int EM_EXSETSEL = 0x0437;
        private const int EM_SETEVENTMASK = 0x0445;
        private const int EM_GETCHARFORMAT = 0x043A;
        private const int EM_SETCHARFORMAT = 0x0444;
        private const int SCF_SELECTION = 0x0001;
        private const int CFM_BOLD = 0x00000001;
        private const int CFM_ITALIC = 0x00000002;
        private const int CFM_UNDERLINE = 0x00000004;
        private const int CFM_STRIKEOUT = 0x00000008;
        private const int CFM_CHARSET = unchecked((int)0x08000000);
        private const int CFM_FACE = unchecked((int)0x20000000);
        private const int CFM_COLOR = unchecked((int)0x40000000);
        private const int CFM_SIZE = unchecked((int)0x80000000);
        private const int CFE_AUTOCOLOR = unchecked((int)0x40000000);
        /// <summary>
        /// The mask bits for size, color, face, bold, italic and underline together; when
        /// EM_GETCHARFORMAT returns all of them, those attributes are the same across the whole
        /// selection.
        /// </summary>
        private const int Uniform = CFM_SIZE | CFM_COLOR | CFM_FACE | CFM_BOLD | CFM_ITALIC | CFM_UNDERLINE;

        /// <summary>
        /// Laid out to match the native CHARFORMAT2W; cbSize must be set from Marshal.SizeOf before
        /// each send, and szFaceName holds at most 31 characters plus the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct CHARFORMAT2
        {
            public int cbSize;
            public int dwMask;
            public int dwEffects;
            public int yHeight;
            public int yOffset;
            public int crTextColor;
            public byte bCharSet;
            public byte bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szFaceName;
            public short wWeight;
            public short sSpacing;
            public int crBackColor;
            public int lcid;
            public int dwReserved;
            public short sStyle;
            public short wKerning;
            public byte bUnderlineType;
            public byte bAnimation;
            public byte bRevAuthor;
            public byte bUnderlineColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CHARRANGE
        {
            public int cpMin;
            public int cpMax;
        }

        /// <summary>
        /// Formatting as read back from the control; Red, Green and Blue come from the low, middle
        /// and high bytes of the text color, and Colored is false for automatic color or black.
        /// </summary>
        internal struct Format
        {
            public string Face;
            public float Size;
            public FontStyle Style;
            public bool Colored;
            public int Red;
            public int Green;
            public int Blue;
        }

        /// <summary>
        /// Three typed views of SendMessage, so lParam can be a struct passed by reference or a
        /// string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendFormat(IntPtr hWnd, int msg, IntPtr wParam, ref CHARFORMAT2 value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendRange(IntPtr hWnd, int msg, IntPtr wParam, ref CHARRANGE value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendText(IntPtr hWnd, int msg, IntPtr wParam, string value);

        /// <summary>
        /// Splits one table row line into cell texts. The row marks at both ends are trimmed, the
        /// single trailing tab left by the last cell's end mark is dropped, and cell breaks become
        /// newlines. For example RowStart, RowStart, "A", tab, "B", tab, RowEnd gives "A" and "B",
        /// and a null line gives one empty cell.
        /// </summary>
        internal static string[] TableRowCells(string line)
        {
            string value = (line ?? "").TrimEnd('\r');
            line = value.Trim(WordTextBox.RowStart, WordTextBox.RowEnd);
            if (line.EndsWith("\t", StringComparison.Ordinal))
                line = line.Substring(0, line.Length - 1);
            return line.Split('\t').Select(cell => cell.Replace(WordTextBox.CellBreak, '\n')).ToArray();
        }

        /// <summary>
        /// Removes row marks and turns cell breaks into newlines, so the result is shorter than the
        /// editor text and its positions no longer match editor positions; text without any
        /// RowStart is returned as is, and null gives an empty string.
        /// </summary>
        internal static string PlainText(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf(WordTextBox.RowStart) < 0)
                return text ?? "";
            return text.Replace(WordTextBox.RowStart.ToString(), "").Replace(WordTextBox.RowEnd.ToString(), "")
                .Replace(WordTextBox.CellBreak, '\n');
        }

        /// <summary>
        /// Moves position past a run of RowStart marks, stopping at end or the text's length,
        /// whichever comes first; Readable can write two of them in a row, so this is a loop rather
        /// than a single step.
        /// </summary>
        internal static int SkipRowStart(string text, int position, int end)
        {
            while (position < end && position < text.Length && text[position] == WordTextBox.RowStart)
                position++;
            return position;
        }

        internal static void Select(RichTextBox box, int start, int end)
        {
            var range = new CHARRANGE { cpMin = start, cpMax = end };
            SendRange(box.Handle, EM_EXSETSEL, IntPtr.Zero, ref range);
        }

        /// <summary>
        /// Selects the range, asks for its format and converts it. Effect bits map to FontStyle,
        /// and yHeight is in twips, so 240 gives 12 points; a zero height or empty face falls back
        /// to the control's font. The color is a COLORREF, so 0x0080FF gives Red 255, Green 128,
        /// Blue 0. Returns true only when every attribute in Uniform is the same over the range,
        /// and the selection stays moved afterwards.
        /// </summary>
        private static bool Read(RichTextBox box, int start, int end, out Format format)
        {
            Select(box, start, end);
            var value = new CHARFORMAT2
            {
                cbSize = Marshal.SizeOf(typeof(CHARFORMAT2)),
                szFaceName = ""
            };
            SendFormat(box.Handle, EM_GETCHARFORMAT, new IntPtr(SCF_SELECTION), ref value);
            var style = FontStyle.Regular;
            if ((value.dwEffects & CFM_BOLD) != 0) style |= FontStyle.Bold;
            if ((value.dwEffects & CFM_ITALIC) != 0) style |= FontStyle.Italic;
            if ((value.dwEffects & CFM_UNDERLINE) != 0) style |= FontStyle.Underline;
            int cf = (value.dwEffects & CFE_AUTOCOLOR) != 0 ? 0 : value.crTextColor & 0xffffff;
            format = new Format
            {
                Face = string.IsNullOrEmpty(value.szFaceName) ? box.Font.Name : value.szFaceName,
                Size = value.yHeight > 0 ? value.yHeight / 20F : box.Font.Size,
                Style = style,
                Colored = cf != 0,
                Red = cf & 255,
                Green = (cf >> 8) & 255,
                Blue = (cf >> 16) & 255
            };
            return (value.dwMask & Uniform) == Uniform;
        }

        /// <summary>
        /// Finds where the run of identical formatting that begins at start ends, no further than
        /// limit, and returns that run's format. If the whole range is uniform it returns limit
        /// after one read. Otherwise it reads the first character's format, probes ahead with
        /// doubling steps, then narrows down to the first position that breaks the run by binary
        /// search.
        /// </summary>
        internal static int RunEnd(RichTextBox box, int start, int limit, out Format format)
        {
            if (Read(box, start, limit, out format))
                return limit;
            Read(box, start, start + 1, out format);

            // Example with start 10, limit 100 and a change at position 15: probes at 12 and 14
            // pass and 18 fails, then middle 16 fails and 15 passes, so 15 is returned.
            int uniform = start + 1, step = 1, changed = -1;
            while (uniform < limit)
            {
                int probe = Math.Min(limit, uniform + step);
                Format ignored;
                if (Read(box, start, probe, out ignored)) { uniform = probe; step *= 2; }
                else { changed = probe; break; }
            }
            // Invariant: the range up to uniform reads as uniform and the range up to changed does
            // not; the loop stops when they are adjacent and is skipped when probing reached limit
            // with changed still -1.
            while (changed > uniform + 1)
            {
                int middle = uniform + (changed - uniform) / 2;
                Format ignored;
                if (Read(box, start, middle, out ignored)) uniform = middle;
                else changed = middle;
            }
            return uniform;
        }

        /// <summary>
        /// Inserts text at the end through a collapsed selection and returns where it starts, which
        /// is the old length; empty or null text changes nothing and returns that length too.
        /// </summary>
        internal static int Append(RichTextBox box, string text)
        {
            int position = box.TextLength;
            if (string.IsNullOrEmpty(text)) return position;
            Select(box, position, position);
            // Text containing a form feed goes through the SelectedText property, other text is
            // sent straight with EM_REPLACESEL, whose zero wParam marks the insertion as not
            // undoable.
            if (text.IndexOf('\f') >= 0)
                box.SelectedText = text;
            else
                SendText(box.Handle, EM_REPLACESEL, IntPtr.Zero, text);
            return position;
        }

        /// <summary>
        /// Sets the style of the range as a whole: bold, italic, underline and strikeout are all in
        /// the mask, so any not named in style are turned off, and strikeout always ends off
        /// because no effect bit is set for it. Face and size change only when given valid values.
        /// </summary>
        internal static void Apply(RichTextBox box, int start, int end,
            string face, float size, FontStyle style)
        {
            Select(box, start, end);
            var value = new CHARFORMAT2
            {
                cbSize = Marshal.SizeOf(typeof(CHARFORMAT2)),
                szFaceName = "",
                dwMask = CFM_BOLD | CFM_ITALIC | CFM_UNDERLINE | CFM_STRIKEOUT
            };
            if ((style & FontStyle.Bold) != 0) value.dwEffects |= CFM_BOLD;
            if ((style & FontStyle.Italic) != 0) value.dwEffects |= CFM_ITALIC;
            if ((style & FontStyle.Underline) != 0) value.dwEffects |= CFM_UNDERLINE;
            // The face buffer holds 32 characters including the terminator, so names of 32
            // characters or more are skipped and the face stays as it is.
            if (!string.IsNullOrWhiteSpace(face) && face.Length < 32)
            {
                value.dwMask |= CFM_FACE | CFM_CHARSET;
                value.szFaceName = face;
                value.bCharSet = 1;
            }
            // Size is sent in twips, 20 per point, so 11.5 points becomes 230; 1638 points gives
            // 32760, the largest accepted here.
            if (size > 0 && size <= 1638f)
            {
                value.dwMask |= CFM_SIZE;
                value.yHeight = (int)Math.Round(size * 20);
            }
            SendFormat(box.Handle, EM_SETCHARFORMAT, new IntPtr(SCF_SELECTION), ref value);
        }

        /// <summary>
        /// Changes only what is asked for: face and size when valid, styles in set turned on,
        /// styles in clear but not in set turned off, and every other style left as each character
        /// already has it. For example set Bold with clear Bold and Italic makes the range bold,
        /// removes italic and keeps underline per character.
        /// </summary>
        internal static void ApplyFace(RichTextBox box, int start, int end,
            string face, float size, FontStyle set, FontStyle clear)
        {
            Select(box, start, end);
            var value = new CHARFORMAT2
            {
                cbSize = Marshal.SizeOf(typeof(CHARFORMAT2)),
                szFaceName = ""
            };
            if (!string.IsNullOrWhiteSpace(face) && face.Length < 32)
            {
                value.dwMask |= CFM_FACE | CFM_CHARSET;
                value.szFaceName = face;
                value.bCharSet = 1;
            }
            if (size > 0 && size <= 1638f)
            {
                value.dwMask |= CFM_SIZE;
                value.yHeight = (int)Math.Round(size * 20);
            }
            if ((set & FontStyle.Bold) != 0) { value.dwMask |= CFM_BOLD; value.dwEffects |= CFM_BOLD; }
            if ((set & FontStyle.Italic) != 0) { value.dwMask |= CFM_ITALIC; value.dwEffects |= CFM_ITALIC; }
            if ((set & FontStyle.Underline) != 0) { value.dwMask |= CFM_UNDERLINE; value.dwEffects |= CFM_UNDERLINE; }
            // A style in both set and clear counts as set, so it is removed from clear here.
            FontStyle inherited = (clear & ~set);
            if ((inherited & FontStyle.Bold) != 0) value.dwMask |= CFM_BOLD;
            if ((inherited & FontStyle.Italic) != 0) value.dwMask |= CFM_ITALIC;
            if ((inherited & FontStyle.Underline) != 0) value.dwMask |= CFM_UNDERLINE;
            SendFormat(box.Handle, EM_SETCHARFORMAT, new IntPtr(SCF_SELECTION), ref value);
        }

        /// <summary>
        /// Calls Freeze on the control's document object when built and Unfreeze on Dispose, meant
        /// to wrap many format changes in a using block; if the OLE interface cannot be got or
        /// Freeze fails, document stays null and Dispose does nothing.
        /// </summary>
        internal sealed class Frozen : IDisposable
        {
            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendOle(IntPtr hWnd, int msg, IntPtr wParam, out IntPtr lParam);
            private const int EM_GETOLEINTERFACE = 0x043C;
            private object document;

            internal Frozen(RichTextBox box)
            {
                IntPtr pointer = IntPtr.Zero;
                try
                {
                    // The pointer returned carries its own reference; the runtime wrapper made
                    // from it keeps another, so the finally block releases the raw pointer on
                    // every path.
                    SendOle(box.Handle, EM_GETOLEINTERFACE, IntPtr.Zero, out pointer);
                    if (pointer == IntPtr.Zero) return;
                    document = Marshal.GetObjectForIUnknown(pointer);
                    Call("Freeze");
                }
                catch { document = null; }
                finally { if (pointer != IntPtr.Zero) Marshal.Release(pointer); }
            }

            /// <summary>
            /// Late-bound call by name through reflection, so no interface declaration for the
            /// document object is needed.
            /// </summary>
            private void Call(string name)
            {
                document.GetType().InvokeMember(name, BindingFlags.InvokeMethod,
                    null, document, null, System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Errors from Unfreeze are swallowed and document is cleared, so a second Dispose does
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                if (document == null) return;
                try { Call("Unfreeze"); } catch { }
                document = null;
            }
        }

        /// <summary>
        /// Returns a new hidden box with the same RTF content and font; the caller owns and must
        /// dispose it, and if the copy fails the box is disposed before the error is passed on.
        /// </summary>
        internal static RichTextBox DetachedCopy(RichTextBox box)
        {
            var copy = Hidden(box.Font);
            try { copy.Rtf = box.Rtf; return copy; }
            catch { copy.Dispose(); throw; }
        }

        /// <summary>
        /// Builds a hidden WordTextBox with wrapping off; reading Handle creates the window, and
        /// EM_SETEVENTMASK with a zero mask stops it from sending change notifications.
        /// </summary>
        internal static RichTextBox Hidden(Font font)
        {
            var detached = new WordTextBox { Font = font, WordWrap = false };
            SendText(detached.Handle, EM_SETEVENTMASK, IntPtr.Zero, null);
            return detached;
        }
    }

    /// <summary>
    /// Rich text box that uses the newer rich-edit window class when its library loads and then
    /// reads text in raw form, so table marks keep one character per position.
    /// </summary>
    internal class WordTextBox : RichTextBox
    {
        /// <summary>
        /// RowStart and RowEnd equal the raw table row codes that Readable looks for, and CellEnd
        /// is the raw cell end code.
        /// </summary>
        internal const char RowStart = '\uFFF9';
        internal const char RowEnd = '\uFFFB';
        internal const char CellEnd = '\u0007';
        internal const char CellBreak = '\u000B';
        private const int EM_GETTEXTEX = 0x045E;
        private const int GT_RAWTEXT = 0x0004;
        private const int CodePageUnicode = 1200;
        /// <summary>
        /// Module handle and a flag so the library load is tried once per process; after a failed
        /// load library stays zero and is not retried.
        /// </summary>
        private static IntPtr library;
        private static bool tried;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendGetText(IntPtr hWnd, int msg, ref GETTEXTEX wParam, [Out] char[] buffer);

        private static IntPtr Library
        {
            get
            {
                if (!tried) { tried = true; library = LoadLibrary("msftedit.dll"); }
                return library;
            }
        }

        internal static bool Available { get { return Library != IntPtr.Zero; } }
        /// <summary>
        /// Reads the interface identifier exported by the loaded library; when the library or the
        /// export is missing, the fixed GUID below is returned instead.
        /// </summary>
        internal static Guid TextServicesId
        {
            get
            {
                IntPtr pointer = Library == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(Library,
                    "IID_ITextServices");
                return pointer == IntPtr.Zero
                    ? new Guid("8d33f740-cf58-11ce-a89d-00aa006cadc5")
                    : (Guid)Marshal.PtrToStructure(pointer, typeof(Guid));
            }
        }
        internal bool Modern { get; private set; }

        /// <summary>
        /// Switches the window class only when the library loaded; Modern records this so the Text
        /// getter knows raw reading is possible.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams value = base.CreateParams;
                if (Available) { value.ClassName = "RICHEDIT50W"; Modern = true; }
                return value;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GETTEXTEX
        {
            public int cb;
            public int flags;
            public int codepage;
            public IntPtr defaultChar;
            public IntPtr usedDefaultChar;
        }

        /// <summary>
        /// With the newer class and an existing handle, reads text by EM_GETTEXTEX in raw form. The
        /// buffer has one extra slot for the terminator, cb is its size in bytes, and the returned
        /// count is clamped to between 0 and TextLength before conversion; otherwise the base
        /// getter is used.
        /// </summary>
        public override string Text
        {
            get
            {
                if (!Modern || !IsHandleCreated) return base.Text;
                int length = TextLength;
                if (length == 0) return "";
                char[] raw = new char[length + 1];
                var query = new GETTEXTEX { cb = raw.Length * 2, flags = GT_RAWTEXT, codepage = CodePageUnicode };
                int returned = (int)SendGetText(Handle, EM_GETTEXTEX, ref query, raw);
                return Readable(raw, Math.Max(0, Math.Min(returned, length)));
            }
            set { base.Text = value; }
        }

        /// <summary>
        /// Rewrites table marks in place without changing length, so positions in the result match
        /// editor positions. A carriage return right after a row start becomes a second RowStart,
        /// cell ends become tabs, and carriage returns become CellBreak inside a row and newlines
        /// elsewhere. For example row start, CR, "A", cell end, row end reads as RowStart,
        /// RowStart, "A", tab, RowEnd.
        /// </summary>
        private static string Readable(char[] raw, int length)
        {
            bool inRow = false;
            for (int i = 0; i < length; i++)
            {
                char character = raw[i];
                if (character == 0xFFF9) // TAB_ROW_START
                {
                    inRow = true;
                    if (i + 1 < length && raw[i + 1] == '\r')
                        raw[++i] = RowStart;
                }
                else if (character == 0xFFFB) // TAB_ROW_END
                {
                    inRow = false;
                }
                else if (character == 7) raw[i] = '\t';
                else if (character == '\r') raw[i] = inRow ? CellBreak : '\n';
            }
            return new string(raw, 0, length);
        }
    }

    /// <summary>
    /// Position, level and formatting of one heading in the editor text; line spacing and alignment
    /// default to 1.5 and left.
    /// </summary>
    internal sealed class HeadingInfo
    {
        public int start;
        public int length;
        public int level;
        public string font;
        public float size;
        public string styleId;
        public bool regular;
        public float lineSpacing = 1.5f;
        public string alignment = "left";
    }

    internal sealed class NoteInfo
    {
        public int start;             // in editor text
        public int length;            // marker length
        public string text;
        public int id;
        public string anchor;
        public List<string> replies = new List<string>();
    }

    /// <summary>
    /// Position and layout of one table; by default one header row is repeated and borders are
    /// "all".
    /// </summary>
    internal sealed class TableInfo
    {
        public int start;
        public int length;
        public int rows;
        public int columns;
        public string caption;
        public bool keepTogether;
        public int headerRows = 1;
        public bool repeatHeader = true;
        public string borders = "all";
    }

    internal sealed class ChapterInfo
    {
        public int start;
        public int length;
        public int number;          // 0 = not numbered, label is literal
        public string label;        // what is shown before the title
        public string title;
    }

    internal sealed class ActivityEntry
    {
        public string dateTime;
        public string action;       // "change": what was changed; "open"/"save": plain label
    }

    internal sealed class BookmarkInfo
    {
        public int position;        // editor character index
        public string label;
        public string createdAt;    // yyyy-MM-dd HH:mm
    }

    internal sealed class ChapterDefaults
    {
        public string kind = "chapter";        // chapter|part|section
        public string numberStyle = "digits";  // digits|rimski
        public string numberPosition = "before"; // before|after|nowhere
        public bool numberHasPeriod = false;
        public int nextNumber = 1;
        public string font;
        public float size;
        public string alignment;
    }

    internal sealed class PageNumberSettings
    {
        public bool enabled;
        public int startPage = 1;      // first physical page number shown
        public int startNumber = 1;    // number displayed on that page
        public bool stopEnabled;       // hide the page numbers after a page
        public int stopPage = 1;       // last displayed physical page
        public string vertical = "bottom";    // top|bottom
        public string horizontal = "center";  // left|center|right
        public string format = "arabic";      // arabic|rimski (lower roman)
        public string pattern = "number";     // number|pageOfTotal|labelNumber
        public bool showOnFirstPage = true;
    }

    /// <summary>
    /// Three text slots of one header or footer line; IsEmpty treats whitespace-only text as empty,
    /// and Slots gives left, center and right in that order with null as empty strings.
    /// </summary>
    internal sealed class HeaderFooterText
    {
        public string left = "";
        public string center = "";
        public string right = "";
        internal bool IsEmpty
        {
            get { return String.IsNullOrWhiteSpace(left) && String.IsNullOrWhiteSpace(center) && String.IsNullOrWhiteSpace(right); }
        }
        internal string[] Slots { get { return new[] { left ?? "", center ?? "", right ?? "" }; } }
    }

    internal sealed class HeaderFooterSettings
    {
        public HeaderFooterText header = new HeaderFooterText();
        public HeaderFooterText footer = new HeaderFooterText();
        public HeaderFooterText firstHeader = new HeaderFooterText();
        public HeaderFooterText firstFooter = new HeaderFooterText();
        public HeaderFooterText evenHeader = new HeaderFooterText();
        public HeaderFooterText evenFooter = new HeaderFooterText();
        public bool differentFirstPage;
        public bool differentOddEven;
        public float headerDistance = 1.25f;
        public float footerDistance = 1.25f;

        /// <summary>
        /// Replaces missing parts with empty ones and resets a distance to 1.25 when it is NaN or
        /// outside 0.3 to 2.2; the NaN test is needed because every comparison with NaN is false,
        /// so both 5 and NaN become 1.25.
        /// </summary>
        internal void Normalize()
        {
            if (header == null) header = new HeaderFooterText();
            if (footer == null) footer = new HeaderFooterText();
            if (firstHeader == null) firstHeader = new HeaderFooterText();
            if (firstFooter == null) firstFooter = new HeaderFooterText();
            if (evenHeader == null) evenHeader = new HeaderFooterText();
            if (evenFooter == null) evenFooter = new HeaderFooterText();
            if (Single.IsNaN(headerDistance) || headerDistance < 0.3f || headerDistance > 2.2f) headerDistance = 1.25f;
            if (Single.IsNaN(footerDistance) || footerDistance < 0.3f || footerDistance > 2.2f) footerDistance = 1.25f;
        }
        /// <summary>
        /// The first-page variant wins over odd/even, and only even pages get the even variant;
        /// page 4 with differentOddEven uses the even text, while page 1 with only differentOddEven
        /// uses the default.
        /// </summary>
        internal HeaderFooterText Variant(bool header, int physicalPage)
        {
            if (differentFirstPage && physicalPage == 1) return header ? firstHeader : firstFooter;
            if (differentOddEven && physicalPage % 2 == 0) return header ? evenHeader : evenFooter;
            return header ? this.header : footer;
        }
        /// <summary>
        /// True when any variant in use has text; first and even variants count only when their
        /// switch is on.
        /// </summary>
        internal bool Has(bool header)
        {
            if (!(header ? this.header : footer).IsEmpty) return true;
            if (differentFirstPage && !(header ? firstHeader : firstFooter).IsEmpty) return true;
            return differentOddEven && !(header ? evenHeader : evenFooter).IsEmpty;
        }
    }

    /// <summary>
    /// All settings, lists and targets kept with one document; cardCharacters defaults to 1800 and
    /// each margin to 2.5.
    /// </summary>
    internal sealed class DocumentMeta
    {
        public bool markdown;
        public string proofLanguage;
        public List<HeadingInfo> headings = new List<HeadingInfo>();
        public List<NoteInfo> comments = new List<NoteInfo>();
        public List<NoteInfo> footnotes = new List<NoteInfo>();
        public List<RevisionInfo> revisions = new List<RevisionInfo>();
        public List<TableInfo> tables = new List<TableInfo>();
        public List<ChapterInfo> chapters = new List<ChapterInfo>();
        public ChapterDefaults chapterDefaults = new ChapterDefaults();
        public PageNumberSettings pageNumbers = new PageNumberSettings();
        public HeaderFooterSettings headerFooter = new HeaderFooterSettings();
        public List<string> pandocExtensions = new List<string>();
        public List<ActivityEntry> activities = new List<ActivityEntry>();
        public List<BookmarkInfo> bookmarks = new List<BookmarkInfo>();
        public List<JournalEntry> journalEntries = new List<JournalEntry>();
        public List<WordStyleSpan> wordStyles = new List<WordStyleSpan>();
        public WordDocumentInfo word;
        public string projectTitle;
        public int wordTarget;
        public int characterTarget;
        public int characterSpaceTarget;
        public int lineTarget;
        public int cardTarget;
        public int cardCharacters = 1800;
        public bool cardWithoutSpaces;
        public bool trackChanges;
        public bool trackingEnabled;
        public float accessibilityZoom = 1f;
        public bool pageView = true;
        public string writingStarted;
        public string writingFinished;
        public float marginTop = 2.5f;
        public float marginBottom = 2.5f;
        public float marginLeft = 2.5f;
        public float marginRight = 2.5f;
        public float lineSpacing = 1.5f;
    }

    internal sealed class WordDocumentInfo
    {
        public string stylesXml;
        public string themeXml;
        public string defaultStyleId;
        public string defaultFont;
        public float defaultSize;
        public bool keepStyles = true;
        public List<WordStyleInfo> styles = new List<WordStyleInfo>();

        /// <summary>
        /// Returns the first style with that id, or null when id is null or nothing matches.
        /// </summary>
        internal WordStyleInfo Style(string id)
        {
            return id == null ? null : styles.FirstOrDefault(s => s.id == id);
        }

        /// <summary>
        /// First style whose level equals the given level, or null.
        /// </summary>
        internal WordStyleInfo HeadingStyle(int level)
        {
            return styles.FirstOrDefault(s => s.level == level);
        }

        internal WordStyleInfo DefaultStyle { get { return Style(defaultStyleId); } }
    }

    internal sealed class WordStyleInfo
    {
        public string id;
        public string name;
        public string font;
        public int level;
        public float size;
        public bool bold;
        public bool italic;
        public bool underline;
        /// <summary>
        /// Names "heading 1" to "heading 6" in any letter case give L.T's result plus the digit, a
        /// few known names map to fixed L.T results, and an empty name shows the id.
        /// </summary>
        internal string DisplayName
        {
            get
            {
                var match = Regex.Match(name ?? "", @"^heading ([1-6])$", RegexOptions.IgnoreCase);
                if (match.Success) return L.T("Naslov ", "Naslov ", "Heading ") + match.Groups[1].Value;
                switch (name)
                {
                    case "Normal": return L.T("Normalno", "Normalno", "Normal");
                    case "Title": return L.T("Naslov dokumenta", "Naslov dokumenta", "Title");
                    case "Subtitle": return L.T("Podnaslov", "Podnaslov", "Subtitle");
                    case "Quote": return L.T("Citat", "Citat", "Quote");
                    default: return String.IsNullOrEmpty(name) ? id : name;
                }
            }
        }
        /// <summary>
        /// Combines the three flags into one FontStyle; all false gives Regular.
        /// </summary>
        internal FontStyle Style
        {
            get { return (bold ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0) | (underline ? FontStyle.Underline : 0); }
        }
    }

    internal sealed class WordStyleSpan
    {
        public int start;
        public int length;
        public string styleId; // null means direct document defaults
    }

    internal sealed class JournalEntry
    {
        public string createdAt;
        public string text;
    }

    internal sealed class TextStats
    {
        public int Paragraphs;
        public int Lines;
        public int Words;
        public int Characters;
        public int CharactersWithSpaces;
        public double Cards;

        /// <summary>
        /// Walks the text once. CharactersWithSpaces counts everything but CR, LF and form feed,
        /// while Characters counts non-whitespace only. A word starts at a letter or digit outside
        /// a word, and an apostrophe, right quote or hyphen between a word and a letter or digit
        /// keeps it going, so "don't stop-gap 42" is three words.
        /// </summary>
        public static TextStats Calculate(string text, RichTextBox editor, DocumentMeta meta)
        {
            text = text ?? "";
            var stats = new TextStats();
            bool inWord = false, hasCharacters = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\r' && c != '\n' && c != '\f') stats.CharactersWithSpaces++;
                if (!Char.IsWhiteSpace(c))
                {
                    stats.Characters++;
                    hasCharacters = true;
                }
                bool wordCharacter = Char.IsLetterOrDigit(c);
                bool joiner = c == '\'' || c == '’' || c == '-';
                bool intraWordJoiner = joiner && inWord && i + 1 < text.Length && Char.IsLetterOrDigit(text[i + 1]);
                if (wordCharacter)
                {
                    if (!inWord) stats.Words++;
                    inWord = true;
                }
                else if (!intraWordJoiner)
                {
                    inWord = false;
                }
                // A paragraph is counted at a newline only if non-whitespace came since the
                // previous one, so blank lines add nothing; the last paragraph is counted after
                // the loop.
                if (c == '\n')
                {
                    if (hasCharacters) stats.Paragraphs++;
                    hasCharacters = false;
                }
            }
            if (hasCharacters) stats.Paragraphs++;
            // With an editor, lines are its display lines up to the text's end, which refers to
            // the editor's own layout; without one, lines are the parts between hard breaks, so
            // "a\nb" gives 2.
            stats.Lines = editor == null || text.Length == 0
                ? (text.Length == 0 ? 0 : Regex.Split(text, @"\r?\n").Length)
                : editor.GetLineFromCharIndex(text.Length) + 1;
            // Only 1500 is honored as a page size and any other setting counts as 1800, so 3600
            // characters give 2.0 pages at 1800 and 2.4 at 1500.
            int cardChars = meta != null && meta.cardCharacters == 1500 ? 1500 : 1800;
            stats.Cards = stats.CharactersWithSpaces / (double)cardChars;
            return stats;
        }
    }
}
