/*
 * The main writing area: a WordTextBox that speaks to screen readers and lays out its text either
 * to the window or to the line width of a printed page. Messages are spoken through UI Automation
 * notifications from the editor, and each one is counted; the delayed repeat of formatting speech
 * is also recorded in EditorSpeech. The caret reading for the NVDA add-on is published as the
 * accessible Help text, and the context at the caret (heading, table cell, comment) as the
 * accessible description. ScreenReader holds the one UI Automation call, which the other windows
 * use as well.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace WriterApp
{
    internal class AccessibleRichTextBox : WordTextBox
    {
        private const int EM_SETRECT = 0x00B3;
        private const int EM_SETTARGETDEVICE = 0x0448;
        private string contextSpoken = "", contextBraille = "";
        private Padding pageMargins;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendRect(IntPtr hWnd, int msg, IntPtr wParam, ref RECT lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendTarget(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>The name of the open document; the window copies it into AccessibleName.</summary>
        internal string DocumentAccessibleName { get; set; }
        /// <summary>
        /// The last caret reading for the NVDA add-on, tab-separated and starting with the request's
        /// sequence number, or "braille" for a spoken text with its braille line; "" when none.
        /// </summary>
        internal string CaretReading { get; set; } = "";
        /// <summary>Counts AnnounceMessage calls, repeats of the same text included.</summary>
        internal int AnnouncementSequence { get; private set; }
        /// <summary>
        /// Arms a caret reading for a unit code (1 to 4, plus 16 for tones) and returns its
        /// sequence number, or 0 when the code is refused; the window supplies it.
        /// </summary>
        internal Func<int, int> NvdaCaretKey { get; set; }
        /// <summary>The line width in twips of the page layout, 0 while lines wrap to the window.</summary>
        internal int PageLayoutWidthTwips { get; private set; }

        internal void AnnounceMessage(string message)
        {
            AnnouncementSequence++;
            try { ScreenReader.Notify(AccessibilityObject, message, false); } catch { }
        }

        /// <summary>
        /// Speaks text after whatever the screen reader is saying now, instead of interrupting it,
        /// and records it as the editor's last speech.
        /// </summary>
        internal void SpeakAfterCurrent(string text)
        {
            EditorSpeech.Sequence++;
            EditorSpeech.Last = text;
            try { ScreenReader.Notify(AccessibilityObject, text, true); } catch { }
        }

        /// <summary>
        /// Publishes the context at the caret: the spoken form joins the accessible description and
        /// the braille form is offered to the add-on while no caret reading is pending. With notify
        /// the screen reader is told that the description changed.
        /// </summary>
        internal void SetSemanticContext(string spoken, string braille, bool notify)
        {
            contextSpoken = spoken ?? "";
            contextBraille = braille ?? "";
            if (notify) NotifyDescriptionChanged();
        }

        internal void NotifyDescriptionChanged()
        {
            AccessibilityNotifyClients(AccessibleEvents.DescriptionChange, -1);
        }

        /// <summary>Sets the inner margins of the text in pixels; they stay when the control is resized.</summary>
        internal void SetPageMargins(Padding margins)
        {
            pageMargins = margins;
            ApplyMargins();
        }

        /// <summary>
        /// The width to lay the page's lines out at on screen. The control reads 0 and 1 as "no
        /// wrapping" and "wrap to the window", so a real width is never below 2 twips.
        /// </summary>
        internal int DisplayLineWidthTwips(int pageLineWidthTwips)
        {
            return Math.Max(2, pageLineWidthTwips);
        }

        /// <summary>Wraps the lines to the window again, or not at all while WordWrap is off.</summary>
        internal void UseScreenLayout()
        {
            PageLayoutWidthTwips = 0;
            ApplyLineWidth();
        }

        /// <summary>Wraps every line at lineWidthTwips on a screen device, whatever the window width.</summary>
        internal void UsePageLayout(int lineWidthTwips)
        {
            PageLayoutWidthTwips = lineWidthTwips;
            ApplyLineWidth();
        }

        /// <summary>
        /// Renders the text that starts documentTop pixels below the top of the document into area,
        /// at the editor's zoom and page line width, without moving the control. Returns false when
        /// nothing could be drawn (no page layout, no window, or the control renders nothing), and
        /// the caller then lays the page out itself.
        /// </summary>
        internal bool DrawDocumentArea(Graphics graphics, Rectangle area, int documentTop)
        {
            if (!IsHandleCreated || PageLayoutWidthTwips == 0 || TextLength == 0) return false;
            int first = GetCharIndexFromPosition(new Point(0, GetPositionFromCharIndex(0).Y + documentTop));
            float zoom = ZoomFactor, twips = 1440f / graphics.DpiY;
            var text = new Rectangle((int)(area.Left * twips / zoom), (int)(area.Top * twips / zoom),
                PageLayoutWidthTwips, (int)(area.Height * twips / zoom));
            try { return RichTextPrinter.FormatRangeTwips(this, false, graphics, text, text, first, TextLength, zoom) > first; }
            finally { RichTextPrinter.FormatRangeDone(this); }
        }

        private void ApplyLineWidth()
        {
            if (!IsHandleCreated) return;
            if (PageLayoutWidthTwips == 0) { SendTarget(Handle, EM_SETTARGETDEVICE, IntPtr.Zero, new IntPtr(WordWrap ? 0 : 1)); return; }
            using (Graphics screen = CreateGraphics())
            {
                IntPtr hdc = screen.GetHdc();
                try { SendTarget(Handle, EM_SETTARGETDEVICE, hdc, new IntPtr(PageLayoutWidthTwips)); }
                finally { screen.ReleaseHdc(hdc); }
            }
        }

        private void ApplyMargins()
        {
            if (!IsHandleCreated) return;
            var rect = new RECT
            {
                Left = pageMargins.Left, Top = pageMargins.Top,
                Right = Math.Max(pageMargins.Left + 1, ClientSize.Width - pageMargins.Right),
                Bottom = Math.Max(pageMargins.Top + 1, ClientSize.Height - pageMargins.Bottom)
            };
            SendRect(Handle, EM_SETRECT, IntPtr.Zero, ref rect);
        }

        /// <summary>A new window, or a resized one, gets the page width and margins set before.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (PageLayoutWidthTwips != 0) ApplyLineWidth();
            if (pageMargins != Padding.Empty) ApplyMargins();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (pageMargins != Padding.Empty) ApplyMargins();
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new EditorAccessibleObject(this);
        }

        /// <summary>
        /// Help carries the caret reading, or the braille form of the context while no reading is
        /// set; Description adds the spoken context to the control's own description.
        /// </summary>
        private sealed class EditorAccessibleObject : ControlAccessibleObject
        {
            private readonly AccessibleRichTextBox editor;

            internal EditorAccessibleObject(AccessibleRichTextBox editor) : base(editor) { this.editor = editor; }

            public override string Help
            {
                get
                {
                    return editor.CaretReading.Length > 0 || editor.contextBraille.Length == 0 ? editor.CaretReading
                        : "braille\t" + editor.contextSpoken + "\t" + editor.contextBraille;
                }
            }

            public override string Description
            {
                get
                {
                    string own = editor.AccessibleDescription ?? "";
                    return editor.contextSpoken.Length == 0 ? own : own.Length == 0 ? editor.contextSpoken : own + " " + editor.contextSpoken;
                }
            }
        }
    }

    internal static class ScreenReader
    {
        /// <summary>
        /// Raises a UI Automation notification with message from target; afterCurrent queues it
        /// behind the speech in progress, otherwise it replaces older pending notifications. Callers
        /// call it inside try/catch: where Windows Forms has no UI Automation (Mono), the missing
        /// types fail when this method is compiled, so the exception reaches the caller's catch at
        /// the call rather than failing the whole calling method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Notify(AccessibleObject target, string message, bool afterCurrent)
        {
            target.RaiseAutomationNotification(AutomationNotificationKind.ActionCompleted,
                afterCurrent ? AutomationNotificationProcessing.All : AutomationNotificationProcessing.MostRecent, message);
        }
    }
}
