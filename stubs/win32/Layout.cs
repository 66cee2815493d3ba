/*
 * Stand-in for the rich-edit control's EM_FORMATRANGE (page measuring and drawing) and for the gdi32
 * calls around it (GetDeviceCaps, SetGraphicsMode, SetWorldTransform) under Mono. The range is
 * broken into lines by word, with each run's own font, and stacked with the paragraph's spacing
 * until the rectangle is full; the first character that did not fit is returned, so pages break
 * where the text does. Layout is measured on a fixed 96-DPI surface, so measuring and drawing agree
 * on every device. Under Mono an HDC from Graphics.GetHdc is libgdiplus's own graphics object,
 * locked while the HDC is out: drawing unlocks it, draws, and locks it again for ReleaseHdc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StandIn
{
    internal static class Layout
    {
        sealed class Piece { public int Start, End; public Font Font; public Color Color; public float X, Width; }
        sealed class Line { public int Start; public float X, Y, Width, Height, Ascent; public List<Piece> Pieces = new List<Piece>(); }

        [DllImport("gdiplus.dll")] static extern int GdipGetDC(IntPtr graphics, out IntPtr hdc);
        [DllImport("gdiplus.dll")] static extern int GdipReleaseDC(IntPtr graphics, IntPtr hdc);
        [DllImport("gdiplus.dll")] static extern int GdipGetDpiX(IntPtr graphics, out float dpi);
        [DllImport("libcairo.so.2")] static extern IntPtr cairo_get_target(IntPtr cairo);
        [DllImport("libcairo.so.2")] static extern int cairo_surface_get_type(IntPtr surface);

        static readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
        static readonly StringFormat format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
        static readonly Dictionary<Font, Dictionary<string, float>> widths = new Dictionary<Font, Dictionary<string, float>>();
        static readonly Dictionary<IntPtr, float> transforms = new Dictionary<IntPtr, float>();
        static readonly ConstructorInfo wrap = typeof(Graphics).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(IntPtr) }, null);

        static Layout()
        {
            measure.PageUnit = GraphicsUnit.Pixel;
            measure.TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        /// <summary>GetDeviceCaps: LOGPIXELSX and LOGPIXELSY (88, 90) give the device's units per inch.</summary>
        internal static int DeviceCaps(IntPtr hdc, int index)
        {
            return index == 88 || index == 90 ? (int)Math.Round(UnitsPerInch(hdc)) : 0;
        }

        /// <summary>
        /// Device units per inch of a libgdiplus graphics: its resolution, except on a printer's
        /// PostScript or PDF surface, which libgdiplus addresses in points whatever it reports.
        /// The graphics object starts with its back end and then its cairo context.
        /// </summary>
        static float UnitsPerInch(IntPtr hdc)
        {
            float dpi;
            int surface = cairo_surface_get_type(cairo_get_target(Marshal.ReadIntPtr(hdc, IntPtr.Size)));
            return surface == 1 || surface == 2 ? 72 : GdipGetDpiX(hdc, out dpi) == 0 ? dpi : 96;
        }

        /// <summary>SetWorldTransform: the scale is kept for the next drawing on that HDC.</summary>
        internal static void Transform(IntPtr hdc, IntPtr xform)
        {
            lock (transforms) transforms[hdc] = BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(xform)), 0);
        }

        /// <summary>Width in twips of text set in font.</summary>
        static float Width(Font font, string text)
        {
            Dictionary<string, float> known;
            if (!widths.TryGetValue(font, out known)) widths[font] = known = new Dictionary<string, float>();
            float width;
            if (!known.TryGetValue(text, out width))
                known[text] = width = measure.MeasureString(text, font, PointF.Empty, format).Width * 1440f / measure.DpiX;
            return width;
        }

        static float Twips(Font font, float designUnits)
        {
            return designUnits / font.FontFamily.GetEmHeight(font.Style) * font.SizeInPoints * 20f;
        }

        /// <summary>
        /// EM_FORMATRANGE: lays out FORMATRANGE.chrg inside FORMATRANGE.rc (twips), draws it on hdc
        /// when render is set, and returns the first character that did not fit.
        /// </summary>
        internal static int FormatRange(RichTextBox box, BoxState state, bool render, IntPtr l)
        {
            if (l == IntPtr.Zero) { widths.Clear(); return 0; }
            int p = IntPtr.Size;
            IntPtr hdc = Marshal.ReadIntPtr(l);
            int left = Marshal.ReadInt32(l, 2 * p), top = Marshal.ReadInt32(l, 2 * p + 4);
            int right = Marshal.ReadInt32(l, 2 * p + 8), bottom = Marshal.ReadInt32(l, 2 * p + 12);
            int min = Marshal.ReadInt32(l, 2 * p + 32), max = Marshal.ReadInt32(l, 2 * p + 36);
            state.Sync();
            string text = state.Text;
            int end = max < 0 || max > text.Length ? text.Length : max, pos = Math.Max(0, min), stop = end;
            float y = top, width = right - left;
            var lines = new List<Line>();
            while (pos < end && stop == end)
            {
                int index = state.ParagraphAt(pos);
                Para para = state.Paragraph(pos);
                int paragraphEnd = Math.Min(end, state.Starts[index] + state.Texts[index].Length);
                int feed = text.IndexOf('\f', pos, paragraphEnd - pos);
                if (pos == state.Starts[index] && lines.Count > 0) y += para.Before;
                foreach (Line line in Break(box, text, pos, feed >= 0 ? feed : paragraphEnd, width))
                {
                    float height = para.Rule == 1 ? line.Height * 1.5f : para.Rule == 2 ? line.Height * 2 : para.Rule == 3 ? Math.Max(line.Height, para.Line)
                        : para.Rule == 4 ? para.Line : para.Rule == 5 && para.Line > 0 ? line.Height * para.Line / 20f : line.Height;
                    if (lines.Count > 0 && y + height > bottom) { stop = line.Start; break; }
                    line.X = left + (para.Align == 2 ? width - line.Width : para.Align == 3 ? (width - line.Width) / 2 : 0);
                    line.Y = y + Math.Max(0, height - line.Height);
                    y += height;
                    lines.Add(line);
                }
                if (stop != end) break;
                if (feed >= 0) stop = feed + 1;
                y += para.After;
                pos = paragraphEnd + 1;
            }
            if (render) Draw(box, text, hdc, lines);
            return stop;
        }

        /// <summary>Breaks [start, end) of one paragraph into lines no wider than width, word by word.</summary>
        static List<Line> Break(RichTextBox box, string text, int start, int end, float width)
        {
            var lines = new List<Line> { new Line { Start = start } };
            List<Run> runs = MonoText.Runs(box, start, end);
            if (runs.Count == 0)
            {
                List<Run> mark = MonoText.Runs(box, start, start + 1);
                Font font = mark.Count > 0 ? mark[0].Font : box.Font;
                Fit(lines[0], font);
                return lines;
            }
            int run = 0;
            for (int word = start; word < end;)
            {
                int next = word;
                while (next < end && text[next] != ' ' && text[next] != '\t') next++;
                int ink = next;
                while (next < end && (text[next] == ' ' || text[next] == '\t')) next++;
                float inkWidth;
                int first = run;
                List<Piece> pieces = Pieces(text, runs, ref run, word, next, ink, out inkWidth);
                // A word wider than a whole line is set letter by letter.
                if (inkWidth > width && ink - word > 1)
                {
                    run = first;
                    pieces = Pieces(text, runs, ref run, word, next = ink = word + 1, ink, out inkWidth);
                }
                Line line = lines[lines.Count - 1];
                if (line.Pieces.Count > 0 && line.Width + inkWidth > width)
                    lines.Add(line = new Line { Start = word });
                foreach (Piece piece in pieces)
                {
                    piece.X = line.Width;
                    line.Pieces.Add(piece);
                    Fit(line, piece.Font);
                    line.Width += piece.Width;
                }
                word = next;
            }
            return lines;
        }

        /// <summary>Cuts [from, to) at run boundaries and measures each piece; inkWidth leaves out trailing spaces (from ink).</summary>
        static List<Piece> Pieces(string text, List<Run> runs, ref int run, int from, int to, int ink, out float inkWidth)
        {
            var pieces = new List<Piece>();
            float total = 0;
            inkWidth = 0;
            for (int at = from; at < to;)
            {
                while (runs[run].End <= at) run++;
                int stop = Math.Min(to, runs[run].End);
                var piece = new Piece { Start = at, End = stop, Font = runs[run].Font, Color = runs[run].Color };
                piece.Width = Width(piece.Font, text.Substring(at, stop - at));
                if (at < ink) inkWidth = total + (stop <= ink ? piece.Width : Width(piece.Font, text.Substring(at, ink - at)));
                total += piece.Width;
                pieces.Add(piece);
                at = stop;
            }
            return pieces;
        }

        /// <summary>Grows a line's height and ascent to hold font.</summary>
        static void Fit(Line line, Font font)
        {
            line.Height = Math.Max(line.Height, Twips(font, font.FontFamily.GetLineSpacing(font.Style)));
            line.Ascent = Math.Max(line.Ascent, Twips(font, font.FontFamily.GetCellAscent(font.Style)));
        }

        static void Draw(RichTextBox box, string text, IntPtr hdc, List<Line> lines)
        {
            float scale;
            lock (transforms) { if (!transforms.TryGetValue(hdc, out scale)) scale = 1; transforms.Remove(hdc); }
            if (GdipReleaseDC(hdc, hdc) != 0) return;
            try
            {
                var graphics = (Graphics)wrap.Invoke(new object[] { hdc });
                // The wrapper shares the caller's native graphics, which only the caller may delete.
                GC.SuppressFinalize(graphics);
                GraphicsState saved = graphics.Save();
                // Drawn in device units with no transform and fonts sized in device units, the one
                // way libgdiplus places and sizes text alike on every surface; scaled as
                // SetWorldTransform asked.
                graphics.PageUnit = GraphicsUnit.Pixel;
                graphics.PageScale = 1;
                graphics.ResetTransform();
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                float perInch = UnitsPerInch(hdc), unit = perInch / 1440f * scale;
                foreach (Line line in lines)
                    foreach (Piece piece in line.Pieces)
                    {
                        Font font = Bridge.MakeFont(piece.Font.Name, piece.Font.SizeInPoints * perInch / 72 * scale, piece.Font.Style, GraphicsUnit.Pixel);
                        using (var brush = new SolidBrush(piece.Color.IsSystemColor || piece.Color.IsEmpty ? box.ForeColor : piece.Color))
                            graphics.DrawString(text.Substring(piece.Start, piece.End - piece.Start), font, brush, (line.X + piece.X) * unit,
                                (line.Y + line.Ascent - Twips(piece.Font, piece.Font.FontFamily.GetCellAscent(piece.Font.Style))) * unit, format);
                    }
                graphics.Restore(saved);
            }
            finally
            {
                IntPtr again;
                GdipGetDC(hdc, out again);
            }
        }
    }
}
