/*
 * Reports a RichTextBox range as consecutive runs of uniform character formatting, passing each
 * run's position, length and font. Chunks are selected and checked for uniformity, and the chunk
 * size adapts as it goes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class RichTextRuns
    {
        const int EmGetCharFormat = 0x0400 + 58;
        const uint UniformMask = 0x80000000 | 0x20000000 | 0x00000001 | 0x00000002 | 0x00000004 | 0x00000008;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CharFormat
        {
            public int cbSize;
            public uint dwMask;
            public uint dwEffects;
            public int yHeight;
            public int yOffset;
            public int crTextColor;
            public byte bCharSet;
            public byte bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szFaceName;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CharFormat lParam);

        /// <summary>
        /// EM_GETCHARFORMAT is sent with wParam 1 for the current selection. The returned mask
        /// flags only the attributes that are consistent throughout it, so the selection is uniform
        /// only when every UniformMask bit is set.
        /// </summary>
        static bool SelectionIsUniform(RichTextBox box)
        {
            CharFormat format = new CharFormat { cbSize = Marshal.SizeOf(typeof(CharFormat)) };
            SendMessage(box.Handle, EmGetCharFormat, (IntPtr)1, ref format);
            return (format.dwMask & UniformMask) == UniformMask;
        }

        /// <summary>
        /// Starts with 64 characters. A mixed chunk is halved and retried at the same position, and
        /// a uniform one is visited before the size doubles, up to 4096. Single characters are
        /// never tested. The selection is left on the last chunk.
        /// </summary>
        internal static void ForEachUniformRun(RichTextBox box, int start, int length, Action<int, int, Font> visit)
        {
            int end = Math.Min(box.TextLength, start + length);
            int chunk = 64;
            for (int pos = Math.Max(0, start); pos < end;)
            {
                int count = Math.Min(chunk, end - pos);
                box.Select(pos, count);
                if (count > 1 && !SelectionIsUniform(box))
                {
                    chunk = Math.Max(1, count / 2);
                    continue;
                }
                visit(pos, count, box.SelectionFont ?? box.Font);
                pos += count;
                chunk = Math.Min(4096, count * 2);
            }
        }
    }
}
