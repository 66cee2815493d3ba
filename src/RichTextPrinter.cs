/*
 * Drives a rich edit control's EM_FORMATRANGE message to measure or render a character range of a
 * RichTextBox onto a GDI device context. FormatRange converts print-event margin and page bounds
 * to twips and forwards them to FormatRangeTwips. FormatRangeTwips marshals a FORMATRANGE block to
 * unmanaged memory, sends it and returns the first character index that did not fit.
 * FormatRangeDone must follow the last page to release the control's cached layout.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class RichTextPrinter
    {
        private const int EM_FORMATRANGE = 0x0439;

        [StructLayout(LayoutKind.Sequential)]
        private struct CHARRANGE
        {
            public int cpMin;
            public int cpMax;
        }

        /// <summary>
        /// Sequential layout mirrors the native structure the message reads, so field order must
        /// not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FORMATRANGE
        {
            public IntPtr hdc;
            public IntPtr hdcTarget;
            public RECT rc;
            public RECT rcPage;
            public CHARRANGE chrg;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XFORM
        {
            public float eM11, eM12, eM21, eM22, eDx, eDy;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam,
            IntPtr lParam);

        [DllImport("gdi32.dll")]
        private static extern int SetGraphicsMode(IntPtr hdc, int mode);

        [DllImport("gdi32.dll")]
        private static extern bool SetWorldTransform(IntPtr hdc, ref XFORM transform);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        public static int FormatRange(RichTextBox box, bool measure, PrintPageEventArgs e,
            int from, int to)
        {
            return FormatRange(box, measure, e, from, to, 1f);
        }

        public static int FormatRange(RichTextBox box, bool measure, PrintPageEventArgs e,
            int from, int to, float scale)
        {
            // Hundredths of an inch to twips.
            const float twipsPerUnit = 14.4f;
            // 1440 twips per inch divided by 100 gives 14.4, so a margin of 98 maps to 1411 twips.
            Rectangle text = Rectangle.FromLTRB((int)(e.MarginBounds.Left * twipsPerUnit),
                (int)(e.MarginBounds.Top * twipsPerUnit), (int)(e.MarginBounds.Right * twipsPerUnit), (int)(e.MarginBounds.Bottom * twipsPerUnit));
            Rectangle page = Rectangle.FromLTRB((int)(e.PageBounds.Left * twipsPerUnit),
                (int)(e.PageBounds.Top * twipsPerUnit), (int)(e.PageBounds.Right * twipsPerUnit), (int)(e.PageBounds.Bottom * twipsPerUnit));
            return FormatRangeTwips(box, measure, e.Graphics, text, page, from, to, scale);
        }
        public static int FormatRangeTwips(RichTextBox box, bool measure, Graphics graphics,
            Rectangle text, Rectangle page, int from, int to, float scale)
        {
            // The HDC stays locked until ReleaseHdc, so the Graphics must not be drawn on in
            // between. The same DC serves as both render and measuring target.
            IntPtr hdc = graphics.GetHdc();
            FORMATRANGE range = new FORMATRANGE();
            range.hdc = range.hdcTarget = hdc;
            // Scaling only applies when rendering. The transform factor is scale * 96 divided by
            // the device value at index 88, clamped to at least 1; scale 0.5 with a value of 96
            // gives 0.5.
            if (!measure && Math.Abs(scale - 1f) > 0.001f)
            {
                float transformScale = scale * 96f / Math.Max(1, GetDeviceCaps(hdc, 88));
                XFORM transform = new XFORM { eM11 = transformScale, eM22 = transformScale };
                SetGraphicsMode(hdc, 2); // GM_ADVANCED, required by SetWorldTransform.
                SetWorldTransform(hdc, ref transform);
            }
            range.rc = new RECT
            {
                Left = text.Left,
                Top = text.Top,
                Right = text.Right,
                Bottom = text.Bottom
            };
            range.rcPage = new RECT
            {
                Left = page.Left,
                Top = page.Top,
                Right = page.Right,
                Bottom = page.Bottom
            };
            range.chrg = new CHARRANGE { cpMin = from, cpMax = to };
            // The structure is copied into COM task memory because SendMessage takes its address
            // as lParam. It is freed right after the synchronous call.
            IntPtr memory = Marshal.AllocCoTaskMem(Marshal.SizeOf(range));
            Marshal.StructureToPtr(range, memory, false);
            // A wParam of 0 only measures and 1 renders. The returned index past the fitted text
            // becomes the next page's start.
            int next = SendMessage(box.Handle, EM_FORMATRANGE,
                measure ? IntPtr.Zero : new IntPtr(1), memory).ToInt32();
            Marshal.FreeCoTaskMem(memory);
            graphics.ReleaseHdc(hdc);
            return next;
        }

        public static void FormatRangeDone(RichTextBox box)
        {
            // A null lParam makes the control free its cached formatting data.
            SendMessage(box.Handle, EM_FORMATRANGE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
