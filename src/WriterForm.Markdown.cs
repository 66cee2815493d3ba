/*
 * Gathers the writing toolbar actions of the main form. These actions turn direct rich-text
 * formatting into Markdown markers, apply and navigate headings, show an HTML preview, export
 * Markdown and formatted documents, open the writing journal and manage recovery copies. Most
 * actions branch on meta.markdown: Markdown documents go through Pandoc or the parsed Markdown,
 * and plain documents go through the editor's RTF and the heading ranges stored in meta. The
 * loading flag is raised around programmatic edits and restored afterwards, and modified marks
 * unsaved work for saving and recovery.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm
    {
        /// <summary>
        /// Builds the Markdown text in one pass and records, for every old character index, where
        /// it now sits. All stored ranges (bookmarks, comments, footnotes, tables, chapters,
        /// revisions) and the selection are then moved through that map, so they keep pointing at
        /// the same words after markers are inserted.
        /// </summary>
        private void ConvertPlainFormattingToMarkdown()
        {
            string source = editor.Text;
            if (source.Length == 0) return;
            int originalStart = editor.SelectionStart;
            int originalLength = editor.SelectionLength;
            var styles = new FontStyle[source.Length];
            var heading = new bool[source.Length];
            foreach (var item in meta.headings.Where(h => h != null))
                for (int p = Math.Max(0,item.start); p < Math.Min(source.Length,item.start+item.length); p++) heading[p]=true;
            // The previous loading value is kept and restored in finally, even when the run
            // callback throws.
            bool oldLoading=loading; loading=true;
            // Each visit gives a run's start and length. Italic takes precedence, so a bold-italic
            // run is recorded as Italic only; Underline is recorded beside either. Font sizes are
            // not looked at: headings are taken from meta.headings below.
            try { RichTextRuns.ForEachUniformRun(editor,0,source.Length,(a,z,f)=>{ for(int p=a;p<a+z;p++) styles[p]=(f.Italic?FontStyle.Italic:(f.Bold?FontStyle.Bold:FontStyle.Regular))|(f.Underline?FontStyle.Underline:FontStyle.Regular); }); }
            finally { loading=oldLoading; }
            // Only headings with a non-negative start are used, and when several share a start
            // offset the first one's level wins.
            var levels=meta.headings.Where(h=>h.start>=0).GroupBy(h=>h.start).ToDictionary(g=>g.Key,g=>g.First().level);
            // The capacity adds 7 characters per heading, the length of the longest prefix "######
            // ". oldOffsets has one extra slot so the end of the document maps too.
            var text=new System.Text.StringBuilder(source.Length+levels.Count*7); var active=FontStyle.Regular; var oldOffsets=new int[source.Length+1];
            // The loop runs one step past the last character so that an open marker is closed at
            // the end. Line breaks, form feeds and heading text count as Regular, so markers close
            // before each break and reopen on the next line, and a heading's own bold gets none.
            for(int i=0;i<=source.Length;i++){
                var style=i<source.Length && !heading[i] && source[i]!='\r' && source[i]!='\n' && source[i]!='\f' ? styles[i] : FontStyle.Regular;
                // A prefix is added only where a stored heading starts at the beginning of a line;
                // level 2 gives "## ". It is written before any opening marker, so the marker
                // follows the hashes.
                if(i<source.Length && (i==0 || source[i-1]=='\n' || source[i-1]=='\r' || source[i-1]=='\f') && levels.TryGetValue(i,out int level)) text.Append(new string('#',level)).Append(' ');
                if(style!=active){ if(active!=FontStyle.Regular)text.Append(InlineFormattingSession.Closing(active)); if(style!=FontStyle.Regular) text.Append(InlineFormattingSession.Opening(style)); active=style;}
                // The recorded offset comes after the prefix and any markers. For example, a
                // bookmark at the start of a level-2 heading moves 3 characters further along. At
                // i == source.Length it records the final length, after the last closing marker.
                oldOffsets[i]=text.Length; if(i==source.Length)break; text.Append(source[i]);
            }
            loading=true;
            try{
                // The whole text is reset to plain 12-point Arial with 1.5 line spacing, because
                // the markers now carry the formatting.
                editor.Text=text.ToString(); editor.SelectAll(); editor.SelectionFont=SafeFont("Arial",12f,FontStyle.Regular);
                RichTextFormatting.SetParagraph(editor,1.5f,"left");
                // Bookmarks are clamped into 0..old length before being looked up in the map.
                foreach(var b in meta.bookmarks) b.position=oldOffsets[Math.Max(0,Math.Min(b.position,source.Length))];
                foreach(var item in meta.comments.Concat(meta.footnotes)) RemapRange(item,oldOffsets,source.Length);
                foreach(var t in meta.tables) RemapRange(t,oldOffsets,source.Length);
                foreach(var c in meta.chapters) RemapRange(c,oldOffsets,source.Length);
                if(meta.revisions!=null) foreach(var r in meta.revisions) RemapRange(r,oldOffsets,source.Length);
                // Stored headings are dropped because the "#" prefixes now express them. The old
                // selection ends are clamped and mapped the same way as the stored ranges.
                meta.headings.Clear(); int s=oldOffsets[Math.Max(0,Math.Min(originalStart,source.Length))], e=oldOffsets[Math.Max(0,Math.Min(originalStart+originalLength,source.Length))];
                editor.Select(Math.Min(s,editor.TextLength),Math.Max(0,Math.Min(editor.TextLength,e)-Math.Min(s,editor.TextLength)));
            } finally{loading=false;} previousText=editor.Text; previousLength=editor.TextLength;
        }
        /// <summary>
        /// The start is clamped into 0..oldLength and the length is treated as at least 1, so the
        /// end never falls before the start. For example, start 10 and length 5 with map[10]=12 and
        /// map[15]=19 become start 12 and length 7. The new length is never below 1.
        /// </summary>
        private static void RemapRange(NoteInfo value, int[] map, int oldLength)
        {
            int start=Math.Max(0,Math.Min(value.start,oldLength)), end=Math.Max(start,Math.Min(value.start+Math.Max(1,value.length),oldLength));
            value.start=map[start]; value.length=Math.Max(1,map[end]-map[start]);
        }
        /// <summary>
        /// Applies the same clamping and mapping as the note overload, for a table range.
        /// </summary>
        private static void RemapRange(TableInfo value, int[] map, int oldLength)
        {
            int start=Math.Max(0,Math.Min(value.start,oldLength)), end=Math.Max(start,Math.Min(value.start+Math.Max(1,value.length),oldLength));
            value.start=map[start]; value.length=Math.Max(1,map[end]-map[start]);
        }
        /// <summary>
        /// Applies the same clamping and mapping as the note overload, for a chapter range.
        /// </summary>
        private static void RemapRange(ChapterInfo value, int[] map, int oldLength)
        {
            int start=Math.Max(0,Math.Min(value.start,oldLength)), end=Math.Max(start,Math.Min(value.start+Math.Max(1,value.length),oldLength));
            value.start=map[start]; value.length=Math.Max(1,map[end]-map[start]);
        }

        /// <summary>
        /// Level 0 means body paragraph and levels 1–6 are headings. Read-only editors are left
        /// alone, and Word documents go through the Word style path instead.
        /// </summary>
        private void SetWritingStyle(int level)
        {
            if (editor.ReadOnly)
                return;
            if (IsWordDocument)
            {
                ApplyWordStyle(WordStyleForLevel(level));
                return;
            }
            string text = editor.Text;
            int selectionStart = editor.SelectionStart;
            int selectionLength = editor.SelectionLength;
            if (meta.markdown)
            {
                // Pandoc returns the whole new text, but only the part that differs is replaced:
                // the shared prefix and suffix are measured, and the suffix is limited so it
                // cannot overlap the prefix. For example, "abc\nxyz" to "abc\n## xyz" gives prefix
                // 4 and suffix 3, so "## " is inserted at 4.
                PandocEdit e=PandocWriting.Heading(text,selectionStart,selectionLength,level); int prefix=0; while(prefix<text.Length && prefix<e.Text.Length && text[prefix]==e.Text[prefix]) prefix++; int suffix=0; while(suffix<text.Length-prefix && suffix<e.Text.Length-prefix && text[text.Length-suffix-1]==e.Text[e.Text.Length-suffix-1]) suffix++; editor.Select(prefix,text.Length-prefix-suffix); editor.SelectedText=e.Text.Substring(prefix,e.Text.Length-prefix-suffix); editor.Select(e.SelectionStart,0);
            }
            else
            {
                // The range grows to whole paragraphs. The end is taken from the last selected
                // character rather than the one after it.
                int start=ParagraphStart(text,selectionStart), end=ParagraphEnd(text,selectionStart+Math.Max(0,selectionLength-1));
                editor.Select(start,Math.Max(0,end-start));
                // Clearing, or a level applied to an empty paragraph, removes every stored heading
                // that overlaps or touches the range and resets the font, then restores the user's
                // selection.
                if(level>0 && end>start) AddHeading(level); else { meta.headings.RemoveAll(h=>h.start<=end && h.start+h.length>=start); editor.SelectionFont=SafeFont("Arial",12f,FontStyle.Regular); RichTextFormatting.SetHeadingLevel(editor,0); }
                editor.Select(selectionStart,selectionLength);
            }
            // Clearing parsedMarkdown drops the cached parse so later readers re-parse the changed
            // text.
            modified=true; parsedMarkdown=null; UpdateTitle(); UpdateStatus();
            FocusWritingArea();
            AnnounceFromEditor(level==0?L.T("Običan odlomak.","Običan pasus.","Body paragraph."):L.T("Naslov ","Naslov ","Heading ")+level+".");
        }

        private void ToggleInlineStyle(bool bold)
        {
            ToggleInlineStyle(bold ? FontStyle.Bold : FontStyle.Italic);
        }

        /// <summary>
        /// With no selection, the caret's paragraph is selected first, and that paragraph stays
        /// selected after the toggle.
        /// </summary>
        private void ApplyLineOrSelectionStyle(FontStyle style)
        {
            if (editor.ReadOnly)
                return;
            if (editor.SelectionLength == 0)
            {
                string text = editor.Text;
                int paragraphStart = ParagraphStart(text, editor.SelectionStart);
                int paragraphEnd = ParagraphEnd(text, editor.SelectionStart);
                editor.Select(paragraphStart, Math.Max(0, paragraphEnd - paragraphStart));
            }
            ToggleInlineStyle(style);
        }

        /// <summary>
        /// Headings for navigation come from the Markdown parse in Markdown mode. In plain mode
        /// they come from meta, keeping only starts inside the text, sorted by position, with the
        /// title clamped to the end of the text.
        /// </summary>
        private System.Collections.Generic.List<NavigationEntry> WritingHeadings()
        {
            if (meta.markdown)
            {
                return Markdown().Headings
                    .Select(h => new NavigationEntry { Position = h.Start, Text = L.T("Naslov ","Naslov ","Heading ") + h.Level + ": " + h.Title })
                    .ToList();
            }
            return meta.headings.Where(h => h.start >= 0 && h.start < editor.TextLength).OrderBy(h => h.start)
                .Select(h => new NavigationEntry
                {
                    Position = h.start,
                    Text = L.T("Naslov ","Naslov ","Heading ") + h.level + ": " + editor.Text.Substring(h.start, Math.Min(h.length, editor.TextLength - h.start))
                }).ToList();
        }

        private void MoveHeading(bool forward)
        {
            int position = editor.SelectionStart;
            var headings = WritingHeadings();
            // The comparisons are strict, so a caret sitting on a heading start moves to the next
            // or previous heading rather than staying put.
            NavigationEntry target = forward
                ? headings.FirstOrDefault(x => x.Position > position)
                : headings.LastOrDefault(x => x.Position < position);
            if (target == null)
            {
                FocusWritingArea();
                AnnounceFromEditor(forward ? L.T("Nema sljedećeg naslova.", "Nema sledećeg naslova.", "No next heading.")
                              : L.T("Nema prethodnog naslova.", "Nema prethodnog naslova.", "No previous heading."));
                return;
            }
            editor.Select(target.Position, 0);
            editor.ScrollToCaret();
            FocusWritingArea();
            AnnounceFromEditor(target.Text);
        }

        private void ListWritingHeadings()
        {
            var items = WritingHeadings();
            int selected = NavigationDialog.Show(this, L.T("Popis naslova","Spisak naslova","Heading list"), items);
            FocusWritingArea();
            // The dialog's result is used as a text offset and matched back by Position. When two
            // entries share a position, the first is announced.
            if (selected >= 0) { editor.Select(selected,0); editor.ScrollToCaret(); AnnounceFromEditor(items.First(x=>x.Position==selected).Text); }
        }

        /// <summary>
        /// Works out the heading level at the caret and passes it to the editor only when it
        /// differs from lastHeadingContext. Both ends of a heading range are inclusive, so a caret
        /// just after the heading text still counts.
        /// </summary>
        private void UpdateHeadingContext()
        {
            if (loading) return;
            string context=null;
            int caret=editor.SelectionStart;
            if(meta.markdown)
            {
                MarkdownDocument data=CurrentMarkdown();
                int level=0;
                if(data!=null)
                {
                    MarkdownHeading heading=data.Headings.FirstOrDefault(x=>caret>=x.Start && caret<=x.Start+x.Length);
                    if(heading!=null) level=heading.Level;
                }
                else level=MarkdownLineHeadingLevel(editor.Text,caret);
                if(level>0) context=L.T("Naslov ","Naslov ","Heading ")+level;
            }
            else
            {
                HeadingInfo heading=meta.headings.FirstOrDefault(x=>caret>=x.start && caret<=x.start+x.length);
                if(heading!=null) context=L.T("Naslov ","Naslov ","Heading ")+heading.level;
            }
            if(context!=lastHeadingContext)
            {
                lastHeadingContext=context;
                editor.SetSemanticContext(context??"",context??"",context!=null && !HeadingAnnouncements);
            }
        }

        /// <summary>
        /// Returns the heading level of the caret's line: the length of the regex's first group for
        /// a "#" line, 1 for a following line of only "=", 2 for only "-", and 0 otherwise. For
        /// example, "Title\n---" gives 2.
        /// </summary>
        private static int MarkdownLineHeadingLevel(string text, int position)
        {
            position=Math.Max(0,Math.Min(position,text.Length));
            // When LastIndexOf finds no line break it returns -1, so the line starts at 0.
            int lineStart=position==0?0:text.LastIndexOf('\n',position-1)+1;
            int lineEnd=text.IndexOf('\n',position); if(lineEnd<0) lineEnd=text.Length;
            System.Text.RegularExpressions.Match atx=MarkdownAtxLine.Match(text,lineStart,lineEnd-lineStart);
            if(atx.Success) return atx.Groups[1].Length;
            // The last line, or a blank line, cannot be a setext title because no underline can
            // follow it.
            if(lineEnd>=text.Length || string.IsNullOrWhiteSpace(text.Substring(lineStart,lineEnd-lineStart))) return 0;
            int underlineEnd=text.IndexOf('\n',lineEnd+1); if(underlineEnd<0) underlineEnd=text.Length;
            string underline=text.Substring(lineEnd+1,underlineEnd-lineEnd-1).Trim();
            if(underline.Length==0) return 0;
            if(underline.All(c=>c=='=')) return 1;
            return underline.All(c=>c=='-')?2:0;
        }

        private void ShowMarkdownPreview()
        {
            // The selection is saved before the modal preview and restored after it.
            int selectionStart=editor.SelectionStart, selectionLength=editor.SelectionLength;
            ShowMarkdownPreviewContents();
            editor.Select(selectionStart,selectionLength);
            FocusWritingArea();
            AnnounceFromEditor(L.T("Dokument za pisanje.","Dokument za pisanje.","Writing document."));
        }

        private void ShowMarkdownPreviewContents()
        {
            try
            {
                string html; string warnings="";
                if (meta.markdown)
                {
                    PandocResult pandoc = RunPandoc("html5", null);
                    html = pandoc.Text; warnings = pandoc.Warnings;
                }
                else
                {
                    var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue};
                    // The JSON round trip gives the HTML builder its own copy of meta, and the
                    // editor's RTF is copied into a separate box, so building the preview leaves
                    // the live document untouched.
                    DocumentMeta snapshot=serializer.Deserialize<DocumentMeta>(serializer.Serialize(meta));
                    using (RichTextBox source = new WordTextBox())
                    { source.Rtf = editor.Rtf; html = HtmlDocumentCodec.Build(source,snapshot,settings.language,meta.projectTitle); }
                }
                // Pandoc warnings are shown in the preview. Plain documents have none. Any failure
                // while building the preview is reported in an alert instead.
                using (var preview = new WritingPreviewForm(HtmlPreviewDocument.Prepare(html,PandocBaseDirectory,settings.language,true,settings.darkMode,settings.dyslexiaMode),warnings))
                    preview.ShowDialog(this);
            }
            catch (Exception ex)
            {
                AccessibleDialog.Alert(this, L.T("HTML pregled","HTML pregled","HTML preview"), ex.Message);
            }
        }

        private void ShowWritingJournal()
        {
            // The journal needs a saved document, so an unsaved one is saved first, and cancelling
            // that save ends the action.
            if (string.IsNullOrEmpty(currentPath) && !SaveTextDocument(false)) { FocusWritingArea(); return; }
            bool changed;
            using (var dialog=new WritingJournalForm(meta.journalEntries)) { dialog.ShowDialog(this); changed=dialog.Changed; }
            if(changed)
            {
                // A changed journal marks the document modified and saves it straight away.
                modified=true; UpdateTitle();
                if(SaveCurrentDocument()) Announce(L.T("Dnevnik pisanja spremljen je uz naziv dokumenta.","Dnevnik pisanja sačuvan je uz naziv dokumenta.","The writing journal was saved for this document name."));
            }
            FocusWritingArea();
        }

        private string BuildNotebookHtml()
        {
            if(!meta.markdown)
                return HtmlDocumentCodec.Build(editor,meta,settings.language,meta.projectTitle);
            // In Markdown mode the text is rendered into a temporary box, and the meta returned by
            // Render describes that rendering.
            using(RichTextBox rendered=new WordTextBox())
            {
                DocumentMeta r=Markdown().Render(rendered,meta);
                return HtmlDocumentCodec.Build(rendered,r,settings.language,meta.projectTitle);
            }
        }

        private void SaveFormattedExport(string path)
        {
            if(meta.markdown)
            {
                SavePandocExport(path);
                return;
            }
            // The stored heading formatting is applied to the editor under loading, and the
            // selection is restored in finally even if saving fails.
            int selectionStart=editor.SelectionStart, selectionLength=editor.SelectionLength;
            loading=true;
            try { ApplyStoredHeadingFormatting(); DocumentFormats.Save(editor, path, meta); }
            finally { editor.Select(selectionStart,selectionLength); loading=false; }
        }

        private static void AppendWritingHelp(System.Text.StringBuilder html)
        {
            // The rules text is HTML-encoded, and each blank line (CRLF CRLF) becomes a paragraph
            // break.
            html.Append("<h2>Writepad 3.4.1</h2><p>")
                .Append(System.Net.WebUtility.HtmlEncode(PandocWriting.Rules).Replace("\r\n\r\n","</p><p>"))
                .Append("</p><p><a href=\"https://pandoc.org/MANUAL.html#pandocs-markdown\">Pandoc User\'s Guide</a></p><ul>");
            string[] lines =
            {
                "Ctrl+1 … Ctrl+6 — " + L.T("naslovi 1–6","naslovi 1–6","headings 1–6"),
                "Ctrl+7 — " + L.T("običan odlomak; uklanja slučajno primijenjeni naslov","običan pasus; uklanja slučajno primenjeni naslov","body paragraph; removes an accidentally applied heading"),
                "Ctrl+Shift+1 / 2 / 3 — " + L.T("podebljaj / ukosi / podcrtaj redak ili odabir","podebljaj / ukosi / podvuci red ili izbor","bold / italicize / underline line or selection"),
                "Ctrl+B / Ctrl+I / Ctrl+U — " + L.T("uključi ili isključi oblikovanje tijekom pisanja","uključi ili isključi oblikovanje tokom pisanja","toggle formatting while typing"),
                "Shift+F6 — " + L.T("HTML pregled; Escape vraća fokus u pisanje","HTML pregled; Escape vraća fokus na pisanje","HTML preview; Escape returns to writing"),
                "Ctrl+F1 / Ctrl+F2 — " + L.T("prethodni / sljedeći naslov","prethodni / sledeći naslov","previous / next heading"),
                "Ctrl+Shift+H — " + L.T("popis naslova","spisak naslova","heading list"),
                "Shift+F12 — " + L.T("otvori ili zatvori dnevnik pisanja","otvori ili zatvori dnevnik pisanja","open or close the writing journal"),
                "Ctrl+Alt+M — " + L.T("pravila i naredbe Pandoc Markdowna","pravila i naredbe Pandoc Markdowna","Pandoc Markdown rules and commands"),
                "Ctrl+F10 — " + L.T("Oporavak dokumenta","Oporavak dokumenta","Recover document"),
                "Ctrl+F11 — " + L.T("Spremi kopiju za oporavak","Sačuvaj kopiju za oporavak","Save recovery copy"),
                "Ctrl+F12 — " + L.T("Izvoz u Markdown","Izvoz u Markdown","Export Markdown")
            };
            foreach(string line in lines) html.Append("<li>").Append(line).Append("</li>");
            html.Append("</ul><p>")
                .Append(L.T("Kopija za oporavak nespremljenih promjena automatski se čuva svakih 30 sekundi i može se naknadno oporaviti. Dnevnik pisanja čuva bilješke u projektu. Pri prijelazu iz običnog pisanja u Markdown naslovi i izravno oblikovanje pretvaraju se u Markdown oznake.",
                           "Kopija za oporavak nesačuvanih promena automatski se čuva svakih 30 sekundi i može se naknadno oporaviti. Dnevnik pisanja čuva beleške u projektu. Pri prelasku iz običnog pisanja u Markdown naslovi i direktno oblikovanje pretvaraju se u Markdown oznake.",
                           "Unsaved changes are copied locally every 30 seconds and can be recovered later. The writing journal stores notes in the project. When switching from plain writing to Markdown, headings and direct formatting are converted to Markdown markers."))
                .Append("</p>");
        }

        private void ExportMarkdown()
        {
            using (var dialog = new SaveFileDialog { Filter = "Markdown (*.md)|*.md", DefaultExt = "md",
                AddExtension = true, FileName = (string.IsNullOrEmpty(currentPath) ? "Dokument" : System.IO.Path.GetFileNameWithoutExtension(currentPath)) + ".md" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string text = editor.Text;
                    // In plain mode the stored headings are inserted as "#" prefixes from the
                    // highest offset down, so earlier insertions never shift later ones. For
                    // example, headings at 10 (level 2) and 0 (level 1) insert "## " at 10 first,
                    // then "# " at 0.
                    if (!meta.markdown) foreach (var h in meta.headings.Where(h => h.start >= 0 && h.start <= text.Length).OrderByDescending(h => h.start))
                        text = text.Insert(h.start, new string('#', h.level) + " ");
                    // The file is written as UTF-8 without a byte order mark.
                    AtomicFile.Write(dialog.FileName, path => System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false)), false);
                    AnnounceFromEditor(L.T("Markdown je izvezen.", "Markdown je izvezen.", "Markdown exported."));
                    PandocWriting.WriteDefaults(dialog.FileName, meta);
                }
                catch (Exception ex) { AccessibleDialog.Alert(this, L.T("Pogreška pri izvozu","Greška pri izvozu","Export error"), ex.Message); }
            }
        }

        /// <summary>
        /// Manual calls come from the user command and report every outcome. Automatic calls are
        /// silent except for the first failure.
        /// </summary>
        private void SaveRecoveryNow(bool manual)
        {
            if (loading || IsDisposed)
                return;
            if (!modified)
            {
                if (manual)
                    AnnounceWithBraille(L.T("Nema nespremljenih promjena.", "Nema nesačuvanih promena.", "No unsaved changes."), "msg no unsaved changes");
                return;
            }

            try
            {
                // The recovery session is created on first use and reused for later saves.
                if (recoverySession == null)
                    recoverySession = new RecoverySession(RecoverySession.Folder);
                recoverySession.Save(editor, meta, currentPath, audioPath, audioName);
                // A successful save re-arms the one-time failure announcement.
                recoveryErrorAnnounced = false;
                if (manual)
                    AnnounceWithBraille(L.T("Kopija za oporavak je spremljena.", "Kopija za oporavak je sačuvana.", "Recovery copy saved."), "msg recovery saved");
            }
            catch (Exception ex)
            {
                if (manual)
                    AccessibleDialog.Alert(this, L.T("Oporavak", "Oporavak", "Recovery"), ex.Message);
                else if (!recoveryErrorAnnounced)
                {
                    // Automatic failures are announced once until a save succeeds or recovery is
                    // cleared.
                    recoveryErrorAnnounced = true;
                    AnnounceFromEditor(L.T("Automatska kopija za oporavak nije spremljena. Spremite dokument tipkama Control+S.", "Automatska kopija za oporavak nije sačuvana. Sačuvajte dokument tasterima Control+S.", "Automatic recovery copy could not be saved. Save the document with Control+S."));
                }
            }
        }

        private void ClearRecovery()
        {
            // Both the working session and any session claimed by recovery are deleted and
            // disposed. IO and access errors are ignored so that clearing always finishes and the
            // fields are reset.
            foreach (RecoverySession session in new[] { recoverySession, recoveredSession })
                if (session != null)
                    using (session)
                        try { session.Delete(); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            recoverySession = recoveredSession = null;
            recoveryErrorAnnounced = false;
        }

        /// <summary>
        /// At startup, finding no copies stays silent, and a user who declines is not asked again
        /// because the dismissal is saved. The chosen copy is claimed before it is opened and
        /// released if opening fails.
        /// </summary>
        private void RecoverWorkingCopy(bool startup)
        {
            try
            {
                var available = RecoverySession.Available(RecoverySession.Folder);
                if (available.Count == 0)
                {
                    if (!startup)
                        AnnounceWithBraille(L.T("Nema kopija za oporavak.", "Nema kopija za oporavak.", "No recovery copies available to recover."), "msg no recovery");
                    return;
                }
                if (startup)
                {
                    if (settings.recoveryPromptDismissed)
                        return;
                    var ask = AccessibleDialog.Ask(
                        this,
                        L.T("Pronađena kopija za oporavak", "Pronađena kopija za oporavak", "Recovery copy found"),
                        L.T("Pronađen je tekst iz prethodno prekinutog rada. Želite li ga otvoriti?\r\nAko ne, otvorite ga naknadno naredbom Oporavi dokument.", "Pronađen je tekst iz prethodno prekinutog rada. Želite li da ga otvorite?\r\nAko ne, otvorite ga naknadno naredbom Oporavi dokument.", "Text from an interrupted session was found. Do you want to open it?\r\nIf not, open it later with Recover document."),
                        MessageBoxButtons.YesNo);
                    if (ask != DialogResult.Yes)
                    {
                        settings.recoveryPromptDismissed = true;
                        // A failure to save the settings is ignored, and the prompt is still
                        // skipped.
                        try { settings.Save(); } catch { }
                        return;
                    }
                }

                // Position holds the list index here, so the dialog's result indexes available
                // directly.
                var items = available.Select((x, i) => new NavigationEntry { Position = i, Text = x.ToString() }).ToList();
                int selected = NavigationDialog.Show(this, L.T("Oporavi dokument", "Oporavi dokument", "Recover document"), items);
                if (selected < 0 || !ConfirmDiscard())
                    return;

                RecoveryInfo info = available[selected];
                RecoverySession session = RecoverySession.Claim(info.SnapshotPath);
                if (!OpenDocument(info.SnapshotPath))
                {
                    session.Dispose();
                    return;
                }

                recoveredSession = session;
                // The recovered text has no file path, so Control+S asks where to save it, and
                // modified keeps it flagged as unsaved.
                currentPath = null;
                modified = true;
                meta.projectTitle = info.Title;
                // The stored caret is clamped to the recovered text length.
                editor.Select(Math.Min(info.Caret, editor.TextLength), 0);
                editor.ScrollToCaret();
                UpdateTitle();
                FocusWritingArea();
                AnnounceWithBraille(L.T("Kopija za oporavak je oporavljena. Control+S sprema je u odabranu datoteku.", "Kopija za oporavak je oporavljena. Control+S čuva je u izabranoj datoteci.", "Recovery copy recovered. Control+S saves it to a file of your choice."), "msg recovered");
            }
            catch (Exception ex)
            {
                AccessibleDialog.Alert(this, L.T("Oporavak", "Oporavak", "Recovery"), ex.Message);
            }
        }
    }
}
