/*
 * Toggles bold, italic and underline either as rich-text font styles or, in Markdown mode, as
 * marker spans tracked by inlineFormatting and written into the editor text. Each toggle
 * rediscovers the spans from the current Markdown source. It then wraps new text, steps the caret
 * out of a span or re-wraps a span with its remaining styles. Every text rewrite goes through
 * ReplaceInlineSource so span offsets stay in step, and the menu check marks and spoken state are
 * refreshed afterwards. A self-test drives a blank document through text, path, comment and audio
 * changes to check when saving is requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        private static string InlineStateMessage(FontStyle style, bool enabled)
        {
            // Any style other than Bold or Italic is labelled Underline, so combined flags are
            // never named together.
            string label = style == FontStyle.Bold ? "Bold" : style == FontStyle.Italic ? "Italic" : "Underline";
            return label + (enabled ? L.T(" uključeno.", " uključeno.", " on.") :
                L.T(" isključeno.", " isključeno.", " off."));
        }

        private void ReplaceInlineSource(int start, int length, string replacement)
        {
            // Span offsets are adjusted before the text changes, while start and length still
            // describe the old source.
            inlineFormatting.Edit(start, length, replacement.Length);
            editingInlineMarkup = true;
            try
            {
                editor.Select(start, length);
                editor.SelectedText = replacement;
            }
            finally
            {
                // Reset in finally so the flag cannot stay set if the replacement throws.
                editingInlineMarkup = false;
            }
        }

        private void StartInlineSpan(FontStyle style, int start, int length)
        {
            string inner = editor.Text.Substring(start, length);
            string opening = InlineFormattingSession.Opening(style);
            string closing = InlineFormattingSession.Closing(style);
            // When the preceding character is an asterisk and no known span body starts here, an
            // empty HTML comment separates it from a new asterisk opener, so the two do not merge
            // into a longer run.
            string guard = start > 0 && editor.Text[start - 1] == '*' && opening.StartsWith("*") &&
                !inlineFormatting.Spans.Any(x => x.BodyStart == start) ? "<!-- -->" : "";
            ReplaceInlineSource(start, length, guard + opening + inner + closing);
            inlineFormatting.Spans.Add(new InlineFormatSpan {
                Start = start + guard.Length, CloseStart = start + guard.Length + opening.Length + inner.Length,
                Open = opening, Close = closing, Style = style });
            // Selects only the inner text. For example, wrapping "abc" at 4 with "**" records
            // Start 4 and CloseStart 9, and selects 6 to 9.
            editor.Select(start + guard.Length + opening.Length, inner.Length);
        }

        private void ToggleInlineStyle(FontStyle style)
        {
            if (editor.ReadOnly) return;
            // Without Markdown the font style of the selection is toggled directly.
            if (!meta.markdown) { ToggleTextStyle(style); RefreshInlineMenuState(); return; }
            MarkdownDocument document = Markdown();
            inlineFormatting.Discover(document.Source, document.CodeRanges);
            int start = editor.SelectionStart, length = editor.SelectionLength;
            var span = inlineFormatting.Find(style, start, length);
            if (span == null) StartInlineSpan(style, start, length);
            else
            {
                // The other styles of the found span that should stay active after this one is
                // turned off.
                FontStyle merged = span.Style & ~style;
                int insertionPosition = start;
                // Follows a chain of spans whose closing markers sit back to back from the caret,
                // gathering their styles and moving insertionPosition past each closer.
                foreach (var tail in inlineFormatting.Spans.Where(x => x != span && x.CloseStart >= start).OrderBy(x => x.CloseStart))
                {
                    if (tail.CloseStart == insertionPosition)
                    {
                        merged |= tail.Style;
                        insertionPosition = tail.End;
                    }
                }
                var children = inlineFormatting.Spans.Where(x => x.ContainsContent(span.Start, span.End)).ToList();
                // Caret-only case at the span's closing marker, with at least one non-whitespace
                // character in the body: the caret steps out of the span instead of unwrapping it.
                bool removeWholeSpan = length == 0 && insertionPosition == span.CloseStart && start > span.BodyStart &&
                    Enumerable.Range(span.BodyStart, span.CloseStart - span.BodyStart).Any(x =>
                        editor.Text.Substring(x, 2) != "\r\n" && !char.IsWhiteSpace(editor.Text[x]));
                if (removeWholeSpan)
                {
                    int insert = span.End;
                    if (merged == 0 && insertionPosition == start)
                    {
                        string body = editor.Text.Substring(span.BodyStart, span.CloseStart - span.BodyStart);
                        string trimmed = body.Trim();
                        // Moves edge whitespace outside the markers, so "** abc **" becomes "
                        // **abc** ".
                        if (trimmed.Length != body.Length)
                        {
                            int leading = body.Length - body.TrimStart().Length;
                            string replacement = trimmed.Length == 0 ? body :
                                body.Substring(0, leading) + span.Open + trimmed + span.Close + body.Substring(leading + trimmed.Length);
                            int replaceStart = span.Start, replaceLength = span.End - span.Start;
                            inlineFormatting.Spans.Remove(span);
                            ReplaceInlineSource(replaceStart, replaceLength, replacement);
                            insert = replaceStart + replacement.Length;
                        }
                    }
                    editor.Select(insert, 0);
                    // Opens an empty span with the remaining styles at the caret, so typing
                    // continues in them.
                    if (merged != 0) StartInlineSpan(merged, insert, 0);
                }
                else
                {
                // The else branch rewrites the whole span with its opener and closer for the
                // remaining styles. For example, "***abc***" with Italic removed becomes
                // "**abc**", with an outerShift of -1.
                FontStyle outer = span.Style & ~style;
                string bodyText = editor.Text.Substring(span.BodyStart, span.CloseStart - span.BodyStart);
                string outerOpen = InlineFormattingSession.Opening(outer), outerClose = InlineFormattingSession.Closing(outer);
                int innerStart = Math.Max(0, start - span.BodyStart), innerLength = length;
                // A selection covering the span including its markers maps to the whole body.
                if (start == span.Start && length == span.End - span.Start)
                {
                    innerStart = 0; innerLength = bodyText.Length;
                }
                int oldStart = span.Start, oldLength = span.End - span.Start, outerShift = outerOpen.Length - span.Open.Length;
                var shiftedChildren = children
                    .Select(x => x.Shifted(outerShift, outerShift)).ToList();
                inlineFormatting.Spans.Remove(span);
                ReplaceInlineSource(oldStart, oldLength, outerOpen + bodyText + outerClose);
                // Shifted child spans are kept only where their markers still match the new text.
                inlineFormatting.Spans.AddRange(shiftedChildren.Where(x => x.Matches(editor.Text)));
                if (outer != 0)
                    inlineFormatting.Spans.Add(new InlineFormatSpan {
                        Start = oldStart, CloseStart = oldStart + outerOpen.Length + bodyText.Length, Open = outerOpen,
                        Close = outerClose, Style = outer });
                // Restores the selection over the same body text, clamped to the body length.
                editor.Select(oldStart + outerOpen.Length + Math.Min(innerStart, bodyText.Length),
                    Math.Min(innerLength, Math.Max(0, bodyText.Length - innerStart)));
                }
            }
            RefreshInlineMenuState();
            FocusWritingArea();
            // A span was created only when none was found, so span == null means the style was
            // turned on.
            AnnounceFromEditor(InlineStateMessage(style, span == null));
        }

        private void RefreshInlineMenuState()
        {
            foreach (var pair in inlineStyleItems)
            {
                ToolStripMenuItem item = pair.Value;
                FontStyle style = pair.Key;
                // When SelectionFont is null, the item is left unchecked.
                item.Checked = meta.markdown ? inlineFormatting.Find(style, editor.SelectionStart, editor.SelectionLength) != null :
                    editor.SelectionFont != null && (editor.SelectionFont.Style & style) != 0;
            }
        }

        internal void TestEmptyDocumentSavePrompt()
        {
            // The steps run in this order because each check resets what it changed before the
            // next one starts.
            NewDocument(false);
            EditorTextChanged(editor, EventArgs.Empty);
            WritingTests.Require(!modified && !NeedsSavePrompt(), "Untouched blank document requests saving.");
            ChangeAccessibleFont(1);
            // A display-only font change must not mark the document as needing a save, and
            // discarding it must be confirmed.
            WritingTests.Require(!NeedsSavePrompt() && ConfirmDiscard(), "Blank document with display changes requests saving.");
            editor.Text = "Tekst";
            WritingTests.Require(NeedsSavePrompt(), "New text is not protected.");
            editor.Clear();
            WritingTests.Require(!NeedsSavePrompt(), "Empty new document requests saving after text is removed.");
            // With a file path set, an empty editor still needs a prompt, because existing content
            // would be lost.
            currentPath = "existing.txt";
            WritingTests.Require(NeedsSavePrompt(), "Deletion of existing file content is not protected.");
            currentPath = null;
            meta.comments.Add(new NoteInfo { text = "Bilješka" });
            WritingTests.Require(NeedsSavePrompt(), "Comment in an empty notebook is not protected.");
            meta.comments.Clear();
            audioPath = "recording.wav";
            WritingTests.Require(NeedsSavePrompt(), "Audio in an empty notebook is not protected.");
            audioPath = null;
            // Leaves a fresh blank document behind.
            NewDocument(false);
        }
    }
}
