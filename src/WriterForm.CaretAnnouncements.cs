using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>Returns speech-enabled style and/or signal-tone cues for a transition.</summary>
        private string StyleMarker(FontStyle before, FontStyle after)
        {
            // Either part is empty when its setting is off, so the result is the spoken cue text,
            // the signal text, both joined, or an empty string when neither setting is on.
            string sounds = settings.formattingSounds ? StyleCues(before, after) : "";
            string signals = settings.formattingSignals ? StyleTransition(before, after) : "";
            return sounds.Length > 0 && signals.Length > 0 ? sounds + signals : sounds + signals;
        }

        /// <summary>True when marker text is only formatting/comment/revision audio cues.</summary>
        internal static bool IsCueOnly(string text)
        {
            // A null or empty string also counts as cue-only, because StripCues returns an empty
            // string for it. Text made only of spaces, dots and commas around cue blocks counts
            // too.
            return StripCues(text).Trim(' ', '.', ',').Length == 0;
        }

        /// <summary>Removes internal audio-cue markers before text is shown or sent to a screen reader.</summary>
        internal static string StripCues(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf(CueStart) < 0)
            {
                return text ?? "";
            }
            var result = new System.Text.StringBuilder();
            bool inCue = false;
            foreach (char c in text)
            {
                if (c == CueStart)
                {
                    inCue = true;
                }
                else if (c == CueEnd)
                {
                    inCue = false;
                }
                else if (!inCue)
                {
                    result.Append(c);
                }
            }
            string spaced = string.Join(" ", result.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return spaced.Replace(" .", ".").Replace(" ,", ",").Trim(' ', ',');
        }

        /// <summary>Extracts the embedded audio cues of a text as their tone frequency and length in milliseconds.</summary>
        internal static System.Collections.Generic.List<int[]> ParseCues(string text)
        {
            var result = new System.Collections.Generic.List<int[]>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            for (int start = text.IndexOf(CueStart); start >= 0; start = text.IndexOf(CueStart, start + 1))
            {
                int end = text.IndexOf(CueEnd, start);
                if (end < 0)
                {
                    break;
                }
                var parts = text.Substring(start + 1, end - start - 1).Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int frequency) &&
                    int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int milliseconds))
                {
                    result.Add(new[] { frequency, milliseconds });
                }
            }
            return result;
        }

        /// <summary>The braille code for a font name and size.</summary>
        internal static string BrailleFont(string name, float size)
        {
            // The name is trimmed and lower-cased, and the size keeps at most one decimal:
            // ("Arial", 12.5) gives "arial 12.5" and ("Arial", 12) gives "arial 12". A null name
            // gives a leading space before the size.
            return (name ?? "").Trim().ToLower(System.Globalization.CultureInfo.CurrentCulture) + " " +
                   size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Joins braille codes into a <c>msg</c> command.</summary>
        internal static string BrailleMessage(System.Collections.Generic.IEnumerable<string> codes)
        {
            // Null and empty codes are dropped first, so ["h2", "", "arial 12"] gives "msg h2
            // arial 12". A list with nothing left gives an empty string rather than a bare "msg".
            var items = System.Linq.Enumerable.Where(codes, c => !string.IsNullOrEmpty(c));
            string joined = string.Join(" ", items);
            return joined.Length > 0 ? "msg " + joined : "";
        }

        /// <summary>
        /// Remembers whether the next caret move was a character step, a word move, or a line/
        /// paragraph move. Other keys leave the default character-sized unit.
        /// </summary>
        private void NoteCaretKey(KeyEventArgs e)
        {
            // Ctrl with Left or Right is a word move, and plain Left or Right is one character.
            // SignalFormattingAtCaret reads this value once and resets it to Character, so it only
            // affects the next caret move.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
            {
                pendingCaretUnit = e.Control ? CaretUnit.Word : CaretUnit.Character;
            }
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                pendingCaretUnit = e.Control ? CaretUnit.Paragraph : CaretUnit.Line;
            }
            else if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown)
            {
                pendingCaretUnit = CaretUnit.Line;
            }
            else if (e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
            {
                // Ctrl+Home and Ctrl+End are treated as line moves; plain Home and End stay
                // character-sized.
                pendingCaretUnit = e.Control ? CaretUnit.Line : CaretUnit.Character;
            }
            else
            {
                pendingCaretUnit = CaretUnit.Character;
            }
        }

        /// <summary>
        /// Called after caret or text changes. Exactly one of three outputs is used: an nvda caret
        /// reading with tones, an nvda caret reading without them, or direct speech with a delayed
        /// repeat.
        /// </summary>
        private void SignalFormattingAtCaret()
        {
            int position = editor.SelectionStart;
            bool textChanged = textVersion != lastCueTextVersion;
            bool moved = position != lastCuePosition;
            // The request armed by PrepareNvdaCaretReading counts only within its 1500 ms window.
            // Subtracting TickCount values and testing the sign still works when the tick counter
            // wraps past int.MaxValue.
            bool nvdaPoll = nvdaCaretSequence > 0 && Environment.TickCount - nvdaCaretUntil < 0;
            int nvdaReadingSequence = nvdaPoll ? nvdaCaretSequence : 0;
            CaretUnit caretUnit = nvdaPoll ? nvdaCaretUnit : pendingCaretUnit;
            // The key unit and the request sequence are consumed before any early return, so a
            // stale Ctrl+arrow or an expired request cannot affect a later move.
            pendingCaretUnit = CaretUnit.Character;
            nvdaCaretSequence = 0;
            lastCueTextVersion = textVersion;
            // Recording the version and position here makes a repeated call with no move and no
            // edit return at the next check.
            lastCuePosition = position;
            if (loading || (!moved && !textChanged) || editor.SelectionLength > 0 ||
                (!editor.Focused && !Program.AutomatedRun))
            {
                return;
            }
            if (!StyleAnnouncements && !settings.announceFontChanges && !settings.announceComments &&
                !settings.announceRevisions && !settings.announceHeadings && !settings.announceLineSpacing &&
                pendingPageMarker == null && pendingTableMarker == null)
            {
                return;
            }
            // In Markdown, an edit clears the remembered style so the next move does not compare
            // against formatting from before the edit.
            if (textChanged && meta.markdown)
            {
                lastFormatStyle = null;
                return;
            }
            // When text changed or a typing edit is pending, the announcers below still run to
            // update the tracking fields (style, font, comment and revision ids), but they produce
            // no speech.
            bool speakState = !textChanged && !typingEditPending;
            string boundaryCues;
            string contextSpeech = CaretPreamble(position, speakState, out boundaryCues);
            // Captured before CharacterAnnouncement, which may play a comment or revision sound.
            // PlayStyleCues uses it to tell whether a cue played in between.
            int styleCueGeneration = formattingCues.Sequence;
            // CharacterAnnouncement runs even for word, line and paragraph moves so the caret ids
            // and remembered style stay current. Its flags are copied out before UnitAnnouncement
            // overwrites CaretBraille and caretHasWords.
            string styleSpeech = CharacterAnnouncement(position,
                speakState && caretUnit == CaretUnit.Character, out string styleMarkers, out string styleDetails);
            bool characterHasWords = caretHasWords;
            string styleBraille = CaretBraille;
            string unitSpeech = speakState && caretUnit != CaretUnit.Character
                ? UnitAnnouncement(caretUnit, position) : null;
            if (caretUnit != CaretUnit.Character)
            {
                // A unit read already voiced the comment and revision under the caret, so they are
                // marked as announced and the next character step does not repeat them.
                if (speakState)
                {
                    lastCommentAnnouncement = caretCommentId;
                    lastRevisionAnnouncement = caretRevisionId;
                }
            }
            bool unitHasWords = caretUnit == CaretUnit.Character ? characterHasWords : caretHasWords;
            // For unit moves without speech, UnitAnnouncement did not run, so CaretBraille still
            // holds the character report and is not used.
            string unitBraille = caretUnit == CaretUnit.Character ? styleBraille : speakState ? CaretBraille : "";
            string speech = caretUnit == CaretUnit.Character ? styleSpeech : unitSpeech;
            if (contextSpeech.Length > 0)
            {
                unitBraille = JoinSpoken(boundaryCues, unitBraille);
                // When context speech exists but the character step produced nothing, the
                // character itself is added. For example, a space gives "space." after the
                // context.
                if (caretUnit == CaretUnit.Character && string.IsNullOrEmpty(speech) && position < editor.TextLength)
                {
                    speech = SpokenCharacter(editor.Text[position]) + ".";
                }
                speech = JoinSpoken(contextSpeech, speech);
                unitHasWords = true;
            }
            if (nvdaPoll && nvdaCaretTones)
            {
                // Five tab-separated fields: the sequence, then for a character step the markers
                // and the comment details with an empty unit field, or for a unit move the
                // context, an empty details field and the unit speech, then the braille. Cue
                // blocks are kept in these fields and PlayStyleCues is not called on this path.
                editor.CaretReading = nvdaReadingSequence + "\t" +
                    (caretUnit == CaretUnit.Character
                        ? NoTabs(JoinSpoken(contextSpeech, styleMarkers)) + "\t" +
                          NoTabs(styleDetails) + "\t"
                        : NoTabs(contextSpeech) + "\t\t" +
                          NoTabs(unitSpeech)) + "\t" +
                    NoTabs(unitBraille);
                if (!string.IsNullOrEmpty(speech)) Announce(StripCues(speech));
                return;
            }
            PlayStyleCues(speech, styleCueGeneration);
            if (nvdaPoll)
            {
                // For a unit move the unit text is passed only when it has real words; for a
                // character step unitSpeech is null and StripCues turns it into an empty string.
                // This reading has four fields and no braille field.
                string postReading = caretHasWords || caretUnit == CaretUnit.Character ? StripCues(unitSpeech) : "";
                editor.CaretReading = nvdaReadingSequence + "\t" + (caretUnit == CaretUnit.Character
                    ? NoTabs(StripCues(JoinSpoken(contextSpeech, styleMarkers))) + "\t" +
                      NoTabs(styleDetails) + "\t"
                    : NoTabs(contextSpeech) + "\t\t" + NoTabs(postReading));
                if (!string.IsNullOrEmpty(speech)) Announce(StripCues(speech));
                return;
            }
            // Speech that is only cue blocks is not spoken; its sounds were already played by
            // PlayStyleCues.
            if (string.IsNullOrEmpty(speech) || !unitHasWords) return;
            speech = StripCues(speech);
            pendingFormatSpeech = speech;
            Announce(speech);
            // Fallback: speak again once queued events have run, unless newer speech replaced it.
            int speechSequence = ++formatSpeechSequence;
            if (editor.IsHandleCreated)
                editor.BeginInvoke((MethodInvoker)(() =>
                {
                    if (speechSequence == formatSpeechSequence) FlushFormatSpeech();
                }));
        }

        private static string NoTabs(string text)
        {
            // Tabs separate the fields of the caret reading.
            return string.IsNullOrEmpty(text) ? "" : text.Replace('\t', ' ');
        }

        /// <summary>Plays the style cues embedded in an announcement.</summary>
        private void PlayStyleCues(string announcement, int cueSequenceBefore)
        {
            // Playback order follows the order of the cue blocks in the announcement.
            var styleCues = ParseCues(announcement);
            if (styleCues.Count == 0)
            {
                return;
            }
            // If Sequence moved past the captured value, a cue such as the comment sound played
            // while the announcement was being built. Its LastCue is then passed along; otherwise
            // null is passed.
            formattingCues.PlayStyles(styleCues, formattingCues.Sequence != cueSequenceBefore
                ? formattingCues.LastCue : null);
        }

        private int PrepareNvdaCaretReading(int unit)
        {
            // The tones flag is removed before the unit is checked, so the remaining value must be
            // 1 to 4. Any other value returns 0 and arms no request, but nvdaCaretTones is still
            // updated.
            nvdaCaretTones = (unit & NvdaTonesFlag) != 0;
            unit &= ~NvdaTonesFlag;
            if (unit < 1 || unit > 4)
            {
                return 0;
            }
            nvdaCaretUnit = unit == 4 ? CaretUnit.Paragraph :
                unit == 3 ? CaretUnit.Line :
                unit == 2 ? CaretUnit.Word : CaretUnit.Character;
            // The counter wraps back to 1 instead of overflowing, so a valid sequence is never 0.
            // SignalFormattingAtCaret treats 0 as meaning no request.
            nvdaCaretCounter = nvdaCaretCounter == int.MaxValue ? 1 : nvdaCaretCounter + 1;
            nvdaCaretSequence = nvdaCaretCounter;
            nvdaCaretUntil = Environment.TickCount + 1500;
            // The reading is cleared so that a reading left over from an earlier request is not
            // taken as the answer to this one.
            editor.CaretReading = "";
            return nvdaCaretSequence;
        }

        private string CharacterAnnouncement(int position, bool speak, out string markers, out string details)
        {
            // All outputs are reset first, so an early null return leaves empty markers, details
            // and braille, and caretHasWords false.
            markers = details = "";
            CaretBraille = "";
            caretHasWords = false;
            // At the end of the text the character before the caret supplies the heading and
            // style. With empty text the index is -1 and no report is made.
            int cueIndex = position < editor.TextLength ? position : position - 1;
            if (cueIndex < 0) return null;
            var markerParts = new System.Collections.Generic.List<string>();
            var brailleCodes = new System.Collections.Generic.List<string>();
            var commentedText = new System.Text.StringBuilder();
            NoteInfo comment = CommentCovering(position);
            RevisionInfo revision = RevisionCovering(position);
            int commentId = comment == null ? -1 : comment.id;
            int revisionId = revision == null ? -1 : revision.id;
            // When the caret leaves a revision, the old id is used to look the revision up so its
            // end can be announced.
            RevisionInfo previousRevision = caretRevisionId >= 0 && caretRevisionId != revisionId
                ? Revisions.FirstOrDefault(r => r.id == caretRevisionId) : null;
            bool endedComment = caretCommentId >= 0 && caretCommentId != commentId;
            caretCommentId = commentId;
            caretRevisionId = revisionId;
            // Clearing the announced id when the caret is outside any comment or revision means
            // re-entering the same one announces it again.
            if (commentId < 0) lastCommentAnnouncement = -1;
            if (revisionId < 0) lastRevisionAnnouncement = -1;
            if (speak && settings.announceComments &&
                endedComment)
            {
                markerParts.Add(L.T("Kraj komentara.", "Kraj komentara.", "End of comment."));
            }
            int headingLevel = HeadingLevelAt(cueIndex);
            caretHeadingLevel = headingLevel;
            if (speak && HeadingAnnouncements && headingLevel > 0)
            {
                markerParts.Add(HeadingMarker(headingLevel) + ".");
                brailleCodes.Add("h" + headingLevel);
            }
            // Deletions get no end marker; only format and insert revisions do.
            if (speak && settings.announceRevisions &&
                previousRevision != null && previousRevision.kind != "delete")
            {
                markerParts.Add(Capitalized(RevisionEndMarker(previousRevision)) + ".");
            }
            // Markdown text and heading ranges skip style and font tracking, so headings are not
            // reported as style changes.
            if (!meta.markdown && TryReadFormatAt(cueIndex, out FontStyle style, out string fontName, out float fontSize)
                && !InHeading(cueIndex))
            {
                // Only bold, italic and underline are compared, so strikeout and other flags never
                // trigger a style announcement.
                style &= AnnouncedStyles;
                string fontDescription = !meta.markdown && !string.IsNullOrEmpty(fontName) && fontSize > 0
                    ? FontDescription(fontName, fontSize) : null;
                // With no remembered style, Regular is the baseline, so the first bold character
                // reads as "bold on".
                FontStyle previous = lastFormatStyle ?? FontStyle.Regular;
                string styleNotice = StyleMarker(previous, style);
                if (StyleAnnouncements)
                {
                    if (speak && styleNotice.Length > 0)
                    {
                        markerParts.Add(styleNotice);
                        brailleCodes.AddRange(BrailleStyleCodes(previous, style));
                    }
                }
                if (settings.announceFontChanges)
                {
                    // A font change is announced only when an earlier font is known. The first
                    // font read is just remembered.
                    if (speak && fontDescription != null && lastFontDescription != null && fontDescription != lastFontDescription)
                    {
                        markerParts.Add(Capitalized(FontMarker(fontName, fontSize)) + ".");
                        // Insert(0) puts the font code first; the comment and revision codes
                        // inserted after it end up ahead of it. A new revision inside a comment in
                        // a new font gives "msg rev cmn arial 12 h1 ...".
                        brailleCodes.Insert(0, BrailleFont(fontName, fontSize));
                    }
                }
                lastFormatStyle = style;
                if (fontDescription != null)
                {
                    lastFontDescription = fontDescription;
                }
            }
            if (speak && settings.announceComments && comment != null && commentId != lastCommentAnnouncement)
            {
                markerParts.Add(CommentKindAnnouncement(comment));
                lastCommentAnnouncement = commentId;
                formattingCues.PlayComment();
                brailleCodes.Insert(0, "cmn");
                commentedText.Append(L.T("Tekst komentara je: ", "Tekst komentara je: ", "The comment text is: ") +
                    SpokenText(comment.text) + RepliesAnnouncement(comment));
            }
            if (speak && settings.announceRevisions && revision != null && revisionId != lastRevisionAnnouncement)
            {
                markerParts.Add(Capitalized(RevisionStartMarker(revision)) + ".");
                lastRevisionAnnouncement = revisionId;
                // The revision sound plays only when no comment sound was triggered for this same
                // step.
                if (commentedText.Length == 0) formattingCues.PlayRevision();
                brailleCodes.Insert(0, L.T("rev", "rev", "rev"));
            }
            if (markerParts.Count == 0) return null;
            markers = string.Join(" ", markerParts);
            details = commentedText.ToString();
            // Markers made only of cue blocks do not count as words, so SignalFormattingAtCaret's
            // direct-speech path stays silent for them.
            caretHasWords = details.Length > 0 || markerParts.Any(b => !IsCueOnly(b));
            if (brailleCodes.Count > 0)
            {
                // The braille tail is the comment text cut to 60 characters when a comment starts
                // here; otherwise it is the character under the caret, or nothing if that
                // character is whitespace.
                string edited = brailleCodes.Contains("cmn") ? ShortSpoken(CommentedText(comment), 60)
                    : position < editor.TextLength && !char.IsWhiteSpace(editor.Text[position])
                    ? editor.Text[position].ToString() : "";
                CaretBraille = (BrailleMessage(brailleCodes) + " " + edited).Trim();
            }
            string characterEcho = position < editor.TextLength
                ? " " + SpokenCharacter(editor.Text[position]) + "." : "";
            // Order: markers, then the spoken character, then the comment text. For example: "Bold
            // on. a. The comment text is: ...".
            return (markers + characterEcho + (details.Length > 0 ? " " + details : "")).Trim();
        }

        internal static string SpokenCharacter(char c)
        {
            // A no-break space is spoken the same as an ordinary space.
            if (c == ' ' || c == '\u00A0') return L.T("razmak", "razmak", "space");
            if (c == '\n' || c == '\r') return L.T("novi redak", "novi red", "new line");
            if (c == '\t') return L.T("tabulator", "tabulator", "tab");
            if (c == '\f') return L.T("prijelom stranice", "prelom stranice", "page break");
            return c.ToString();
        }

        private static string Capitalized(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            int index = 0;
            bool embeddedCue = false;
            while (index < text.Length)
            {
                char c = text[index];
                if (c == CueStart) embeddedCue = true;
                else if (c == CueEnd) embeddedCue = false;
                else if (!embeddedCue && c != ' ') break;
                index++;
            }
            return index < text.Length
                ? text.Substring(0, index) + char.ToUpper(text[index], System.Globalization.CultureInfo.CurrentCulture) +
                  text.Substring(index + 1)
                : text;
        }

        private void UnitBounds(CaretUnit unit, int position, out int start, out int end)
        {
            string text = editor.Text;
            int length = text.Length;
            // The position is clamped into 0..length so a caret past the end still yields bounds.
            position = Math.Max(0, Math.Min(position, length));
            if (unit == CaretUnit.Line)
            {
                int line = editor.GetLineFromCharIndex(position);
                start = editor.GetFirstCharIndexFromLine(line);
                // For the last line GetFirstCharIndexFromLine returns -1, which is less than
                // start, so the line runs to the end of the text.
                end = editor.GetFirstCharIndexFromLine(line + 1);
                if (start < 0) start = position;
                if (end < start) end = length;
            }
            else if (unit == CaretUnit.Paragraph)
            {
                // Paragraphs end at a line feed.
                start = position == 0 ? 0 : text.LastIndexOf('\n', position - 1) + 1;
                // The paragraph includes its closing line feed: in "ab\ncd" a caret at 1 gives
                // start 0 and end 3.
                end = text.IndexOf('\n', position);
                end = end < 0 ? length : end + 1;
            }
            else
            {
                // A word is the run of non-whitespace around the caret. A caret between two
                // whitespace characters gives an empty range, and UnitAnnouncement then returns
                // null.
                start = end = position;
                while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
                while (end < length && !char.IsWhiteSpace(text[end])) end++;
            }
            // Every unit is capped at 1500 characters, which keeps the per-character arrays and
            // loops in UnitAnnouncement bounded.
            end = Math.Min(end, start + 1500);
        }

        internal string UnitAnnouncement(CaretUnit unit, int position)
        {
            CaretBraille = "";
            caretHasWords = false;
            UnitBounds(unit, position, out int start, out int end);
            // Returns null when the unit is empty. A unit with no formatting, comment, revision or
            // heading change also returns null further down, because hasWord stays false.
            if (end <= start) return null;
            string text = editor.Text;
            int n = end - start;
            bool wantStyle = StyleAnnouncements && !meta.markdown;
            bool wantFont = settings.announceFontChanges && !meta.markdown;
            bool wantComment = settings.announceComments;
            bool wantRevision = settings.announceRevisions;
            var styles = new FontStyle[n];
            var fonts = new string[n];
            var fontBrailleCodes = new string[n];
            string lastFont = null;
            // One bulk query reads styles, font names and sizes for the whole unit,
            // only when styles or fonts are among the requested cues.
            string[] rangeFonts;
            float[] rangeSizes;
            FontStyle[] rangeStyles;
            if (wantStyle || wantFont)
            {
                // If the bulk read fails, styles stay Regular and fonts stay null, so only
                // comments, revisions and headings are reported.
                if (RichTextFormatProbe.TryReadRange(editor, start, end, out rangeStyles, out rangeFonts,
                    out rangeSizes))
                {
                    for (int i = 0; i < n; i++)
                    {
                        styles[i] = rangeStyles[i];
                        bool hasFont = !string.IsNullOrEmpty(rangeFonts[i]) && rangeSizes[i] > 0;
                        fonts[i] = hasFont ? FontMarker(rangeFonts[i], rangeSizes[i]) : null;
                        fontBrailleCodes[i] = hasFont ? BrailleFont(rangeFonts[i], rangeSizes[i]) : null;
                    }
                }
                // The font just before the unit is the baseline for font changes.
                if (start > 0 && !InHeading(start - 1) &&
                    RichTextFormatProbe.TryRead(editor, start - 1, out FontStyle _,
                        out string prevFont, out float prevSize) && !string.IsNullOrEmpty(prevFont) && prevSize > 0)
                {
                    lastFont = FontMarker(prevFont, prevSize);
                }
                // Heading characters and unrequested cue kinds are reset here, so the loop below
                // reports no style or font change for them.
                for (int i = 0; i < n; i++)
                {
                    bool inHeading = InHeading(start + i);
                    if (inHeading || !wantStyle) styles[i] = FontStyle.Regular;
                    else styles[i] &= AnnouncedStyles;
                    if (inHeading || !wantFont) fonts[i] = null;
                }
            }
            var parts = new System.Collections.Generic.List<string>();
            var wordBuffer = new System.Text.StringBuilder();
            var brailleText = new System.Text.StringBuilder();
            bool hasWord = false, commentAnnounced = false, revisionAnnounced = false;
            bool brailleChanged = false;
            var previousStyle = FontStyle.Regular;
            string pendingFont = lastFont;
            NoteInfo activeComment = null;
            RevisionInfo activeRevision = null;
            int activeHeading = 0;
            bool announceHeadings = HeadingAnnouncements;
            // The loop runs one step past the end with a Regular style and no comment or revision,
            // so styles still on and open comments or revisions are closed before the unit ends.
            for (int rel = start; rel <= end; rel++)
            {
                bool atEnd = rel == end;
                int k = rel - start;
                FontStyle style = atEnd ? FontStyle.Regular : styles[k];
                NoteInfo comment = !wantComment || atEnd ? null : CommentCovering(rel);
                RevisionInfo revision = !wantRevision || atEnd ? null : RangeRevisionCovering(rel);
                var sentenceParts = new System.Collections.Generic.List<string>();
                var sentenceCodes = new System.Collections.Generic.List<string>();
                // Revision end before comment end before the style net difference.
                if (activeRevision != null && !ReferenceEquals(revision, activeRevision))
                    sentenceParts.Add(RevisionEndMarker(activeRevision));
                // A comment is read out when the caret leaves it: its text is cut to 200
                // characters, with a single period at the end.
                if (activeComment != null && !ReferenceEquals(comment, activeComment))
                    sentenceParts.Add(L.T("kraj komentara, komentar glasi: ",
                        "kraj komentara, komentar glasi: ",
                        "end of comment, the comment says: ") +
                        ShortSpoken(activeComment.text, 200).TrimEnd('.') + ".");
                // Each style change is split in two. previous & style keeps only the flags that
                // stay on, so this part announces what turned off, and the marker below announces
                // what turned on. Going from bold to italic gives "bold off" here and "italic on"
                // after the other markers.
                string diffNotice = StyleMarker(previousStyle, previousStyle & style).TrimEnd('.');
                if (diffNotice.Length > 0) sentenceParts.Add(diffNotice);
                // Revisions matched by RevisionCoversDocumentRange are checked at every character,
                // but at the extra end step only when the unit reaches the end of the document.
                if (wantRevision && (!atEnd || rel == text.Length))
                {
                    foreach (RevisionInfo r in Revisions.Where(r => RevisionCoversDocumentRange(rel, r)))
                    {
                        sentenceParts.Add(RevisionStartMarker(r));
                        revisionAnnounced = true;
                        if (!sentenceCodes.Contains("rev")) sentenceCodes.Add("rev");
                    }
                }
                int headingLevel = atEnd || !announceHeadings ? 0 : HeadingLevelAt(rel);
                if (headingLevel > 0 && headingLevel != activeHeading)
                {
                    sentenceParts.Add(HeadingMarker(headingLevel));
                    sentenceCodes.Add("h" + headingLevel);
                }
                activeHeading = headingLevel;
                // The first font seen is only recorded when there was no font before the unit;
                // later changes are spoken with their braille code.
                if (!atEnd && fonts[k] != null && fonts[k] != pendingFont)
                {
                    if (pendingFont != null) { sentenceParts.Add(fonts[k]); sentenceCodes.Add(fontBrailleCodes[k]); }
                    pendingFont = fonts[k];
                }
                if (comment != null && !ReferenceEquals(comment, activeComment))
                {
                    sentenceParts.Add(L.T("početak komentara", "početak komentara",
                        "start of comment"));
                    commentAnnounced = true;
                    sentenceCodes.Add("cmn");
                }
                if (revision != null && !ReferenceEquals(revision, activeRevision))
                {
                    sentenceParts.Add(RevisionStartMarker(revision));
                    revisionAnnounced = true;
                    if (!sentenceCodes.Contains("rev")) sentenceCodes.Add("rev");
                }
                string marker = StyleMarker(previousStyle & style, style).TrimEnd('.');
                if (marker.Length > 0) sentenceParts.Add(marker);
                sentenceCodes.AddRange(BrailleStyleCodes(previousStyle & style, style));
                // Plain text gathered since the last marker is sent before this marker sentence,
                // so the words and the markers keep their document order.
                if (sentenceParts.Count > 0)
                {
                    string plainBefore = ShortSpoken(wordBuffer.ToString(), 1500);
                    if (plainBefore.Length > 0) parts.Add(plainBefore);
                    var sentence = new System.Text.StringBuilder();
                    for (int partIndex = 0; partIndex < sentenceParts.Count; partIndex++)
                    {
                        // Parts are joined by ", ", except that a space is used next to a cue-only
                        // part so cues do not create empty pauses.
                        if (partIndex > 0)
                            sentence.Append(IsCueOnly(sentenceParts[partIndex]) ||
                                IsCueOnly(sentenceParts[partIndex - 1]) ? " " : ", ");
                        sentence.Append(sentenceParts[partIndex]);
                    }
                    string keyed = Capitalized(sentence.ToString());
                    string spokeLast = sentenceParts[sentenceParts.Count - 1];
                    // A comma is added unless the sentence ended with a style marker or already
                    // ends in punctuation, which separates "start of comment," from the text after
                    // it.
                    if (spokeLast != marker && spokeLast != diffNotice &&
                        ".,;:!?…".IndexOf(keyed[keyed.Length - 1]) < 0) keyed += ",";
                    wordBuffer.Clear();
                    parts.Add(keyed);
                    hasWord = true;
                    if (sentenceParts.Any(m => !IsCueOnly(m))) caretHasWords = true;
                }
                // Braille codes are placed inline right before the character they apply to, as
                // "msg ..." followed by the text, but only if some code occurred anywhere in the
                // unit.
                if (sentenceCodes.Count > 0 && !atEnd)
                {
                    if (brailleText.Length > 0) brailleText.Append(' ');
                    brailleText.Append(BrailleMessage(sentenceCodes)).Append(' ');
                    brailleChanged = true;
                }
                if (atEnd) break;
                wordBuffer.Append(text[rel]);
                brailleText.Append(text[rel]);
                previousStyle = style;
                activeComment = comment;
                activeRevision = revision;
            }
            string final = ShortSpoken(wordBuffer.ToString(), 1500);
            if (final.Length > 0) parts.Add(final);
            if (brailleChanged)
            {
                CaretBraille = ShortSpoken(brailleText.ToString(), 1500);
            }
            if (!hasWord) return null;
            // Only one sound plays per unit, and a comment sound takes priority over a revision
            // sound.
            if (commentAnnounced) formattingCues.PlayComment();
            else if (revisionAnnounced) formattingCues.PlayRevision();
            var output = new System.Text.StringBuilder();
            foreach (string part in parts)
            {
                // A part that starts with punctuation removes trailing commas and periods from
                // what came before and is attached without a space, so ", ." cannot form.
                if (output.Length > 0 && ".,;:!?…".IndexOf(part[0]) >= 0) {
                    while (output.Length > 0 && (output[output.Length - 1] == ',' || output[output.Length - 1] == '.')) output.Length--;
                } else if (output.Length > 0) {
                    output.Append(' ');
                }
                output.Append(part);
            }
            while (output[output.Length - 1] == ',') output.Length--;
            // Trailing commas are removed and a period is added unless the text ends in ".", "!",
            // "?" or "…": "Start of comment, hello," becomes "Start of comment, hello."
            return ".!?…".IndexOf(output[output.Length - 1]) < 0 ? output + "." : output.ToString();
        }

        private static string RevisionStartMarker(RevisionInfo r)
        {
            // For a deletion the removed text, cut to 120 characters, is read at the place it was
            // taken from.
            if (r.kind == "delete")
            {
                return L.T("ovdje je izbrisano: ", "ovde je izbrisano: ", "deleted here: ") +
                    ShortSpoken(r.text, 120) + RevisionBy(r);
            }
            if (r.kind == "format")
            {
                // The stored style number is read as a FontStyle, and enabled chooses between "on"
                // and "off".
                return L.T("početak promjene oblikovanja, ", "početak promene oblikovanja, ",
                    "start of formatting change, ") + StyleName((FontStyle)r.style) +
                    (r.enabled ? L.T(" uključeno", " uključeno", " on") :
                    L.T(" isključeno", " isključeno", " off")) + RevisionBy(r);
            }
            return L.T("početak umetnutog teksta", "početak umetnutog teksta",
                "start of inserted text") + RevisionBy(r);
        }

        private static string RevisionEndMarker(RevisionInfo r)
        {
            // Every kind other than format is described as the end of inserted text.
            return r.kind == "format"
                ? L.T("kraj promjene oblikovanja", "kraj promene oblikovanja", "end of formatting change")
                : L.T("kraj umetnutog teksta", "kraj umetnutog teksta", "end of inserted text");
        }

        private static string RevisionBy(RevisionInfo r)
        {
            // A blank or whitespace-only author adds nothing; otherwise ", author " and the name
            // are appended.
            return string.IsNullOrWhiteSpace(r.author)
                ? "" : L.T(", autor ", ", autor ", ", author ") + r.author;
        }

        private void CancelFormatSpeech()
        {
            // Incrementing the sequence makes a fallback repeat that is already queued see a
            // mismatch and stay silent.
            formatSpeechSequence++;
            pendingFormatSpeech = null;
        }

        private void FlushFormatSpeech()
        {
            if (pendingFormatSpeech == null || IsDisposed) return;
            string text = pendingFormatSpeech;
            // The pending text is cleared before speaking, so a second flush for the same
            // announcement does nothing.
            pendingFormatSpeech = null;
            Announce(text);
            editor.SpeakAfterCurrent(text);
        }

        /// <summary>
        /// An on-demand report of everything at the caret, whether or not it changed. Unlike
        /// CharacterAnnouncement, the full style is passed to StyleName unmasked.
        /// </summary>
        private void ReadFormattingAtCaret()
        {
            int position = editor.SelectionStart;
            var parts = new System.Text.StringBuilder();
            var brailleCodes = new System.Collections.Generic.List<string>();
            // At or past the end of the text no format is read, but heading, comment and revision
            // are still checked.
            if (position >= editor.TextLength)
            {
                parts.Append(L.T("Kraj dokumenta. ", "Kraj dokumenta. ", "End of document. "));
                brailleCodes.Add("end");
            }
            else if (TryReadFormatAt(position, out FontStyle style, out string fontName, out float fontSize))
            {
                if (!string.IsNullOrEmpty(fontName))
                {
                    parts.Append(L.T("Font: ", "Font: ", "Font: ") + FontDescription(fontName, fontSize) + ". ");
                    brailleCodes.Add(BrailleFont(fontName, fontSize));
                }
                string styleName = StyleName(style);
                // An empty style name means no style flags are set, which is spoken as "Regular
                // letter."
                parts.Append(styleName.Length == 0
                    ? L.T("Obično slovo. ", "Obično slovo. ", "Regular letter. ")
                    : char.ToUpper(styleName[0], System.Globalization.CultureInfo.CurrentCulture) + styleName.Substring(1) + ". ");
                brailleCodes.AddRange(BrailleStyleCodes(FontStyle.Regular, style));
            }
            int headingLevel = HeadingLevelAt(position);
            // HeadingLevelAt gives 0 in Markdown text, so the level is taken from the line's own
            // markup instead.
            if (headingLevel == 0 && meta.markdown)
            {
                // In Markdown the heading level comes from the line's own markup.
                headingLevel = MarkdownLineHeadingLevel(editor.Text, position);
            }
            if (headingLevel > 0)
            {
                parts.Append(L.T("Naslov. ", "Naslov. ", "Heading. "));
                brailleCodes.Add("h" + headingLevel);
            }
            NoteInfo comment = CommentOnText(position);
            if (comment != null)
            {
                parts.Append(CommentKindAnnouncement(comment) + " ");
                brailleCodes.Add("cmn");
            }
            RevisionInfo revision = RevisionAt(position);
            if (revision != null)
            {
                parts.Append(DescribeRevision(revision, false) + " ");
                brailleCodes.Add(L.T("rev", "rev", "rev"));
            }
            FocusWritingArea();
            // Braille order follows the spoken order: end or font, then styles, heading, comment
            // and revision.
            AnnounceWithBraille(parts.ToString().Trim(), BrailleMessage(brailleCodes));
        }

        private void MatchSurroundingFont()
        {
            if (editor.ReadOnly) return;
            if (meta.markdown)
            {
                FocusWritingArea();
                AnnounceFromEditor(L.T("U Markdown načinu cijeli tekst ima isti font.",
                    "U Markdown režimu ceo tekst ima isti font.",
                    "In Markdown mode the whole text uses one font."));
                return;
            }
            int start = editor.SelectionStart, length = editor.SelectionLength;
            string text = editor.Text;
            // Unlike UnitBounds, the word here is a run of letters and digits only: in "foo-bar"
            // with the caret inside "bar", only "bar" is changed.
            if (length == 0)
            {
                // No selection: use the word under the caret.
                int wordStart = Math.Min(start, text.Length);
                while (wordStart > 0 && char.IsLetterOrDigit(text[wordStart - 1])) wordStart--;
                int wordEnd = wordStart;
                while (wordEnd < text.Length && char.IsLetterOrDigit(text[wordEnd])) wordEnd++;
                start = wordStart;
                length = wordEnd - wordStart;
            }
            if (length == 0)
            {
                FocusWritingArea();
                AnnounceFromEditor(L.T("Označite tekst ili postavite kursor na riječ.",
                    "Označite tekst ili postavite kursor na reč.",
                    "Select text or place the cursor on a word."));
                return;
            }
            string name = null; float size = 0;
            // Look for a nearby non-heading character, first before the range, then after it.
            int probe = -1;
            // The search looks back up to 200 characters for visible non-heading text, and only if
            // none is found does it look up to 200 characters after the range.
            for (int p = start - 1; p >= 0 && p >= start - 200; p--)
                if (!char.IsWhiteSpace(text[p]) && !InHeading(p)) { probe = p; break; }
            if (probe < 0)
                for (int p = start + length; p < text.Length && p < start + length + 200; p++)
                    if (!char.IsWhiteSpace(text[p]) && !InHeading(p)) { probe = p; break; }
            // The user's default font is used when no nearby character is found or its format
            // cannot be read.
            if (probe < 0 || !RichTextFormatProbe.TryRead(editor, probe, out FontStyle _,
                    out name, out size) || string.IsNullOrEmpty(name))
            {
                // Fall back to the user's default font.
                name = settings.defaultFont;
                size = settings.defaultSize;
            }
            int savedStart = editor.SelectionStart, savedLength = editor.SelectionLength;
            // Each uniform run keeps its own style while taking the new font and size.
            RichTextRuns.ForEachUniformRun(editor, start, length, (runStart, runLength, font) =>
            {
                editor.Select(runStart, runLength);
                editor.SelectionFont = SafeFont(name, size, font.Style);
            });
            // Restore the original selection.
            editor.Select(savedStart, savedLength);
            modified = true;
            UpdateTitle();
            ScheduleWebRefreshFromModel();
            // Updating the remembered font means the next caret move into the changed word is not
            // announced as a font change.
            lastFontDescription = FontDescription(name, size);
            FocusWritingArea();
            AnnounceFromEditor(L.T("Font i veličina usklađeni: ", "Font i veličina usklađeni: ",
                "Font and size matched: ") + FontDescription(name, size) + ".");
        }
    }
}
