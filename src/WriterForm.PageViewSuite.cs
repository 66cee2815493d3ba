/*
 * Runs a hidden end-to-end self-check of the writing form and then closes it, with every check
 * going through WritingTests.Require and a diagnostic message. TestV2 first drives the live editor
 * through continuous and page views, repeated font steps, toolbar toggles, pagination and caret
 * tracking. It then uses throwaway WordTextBox instances to check page breaks, stored formatting,
 * page-range printing and bitmap rendering, and ends with the persisted default font.
 * ChooseDocumentFont applies a dialog font to the selection and to overlapping headings, and the
 * revision properties supply a colour, an author and a list that is created on first use.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WriterApp {
internal sealed partial class WriterForm : AccessibleForm {
    /// <summary>
    /// The folder must exist and be writable, because layout.txt, pages.png, memory.txt, the
    /// rendered images and v2-ok.txt are written into it. The checks run in sequence, and each one
    /// relies on the editor state left by the ones before it.
    /// </summary>
    internal void TestV2(string folder) {
        // Showing the form while it is fully transparent gives the controls real handles and
        // sizes, which GetPositionFromCharIndex and DrawToBitmap need, and DoEvents lets that
        // layout settle first.
        ShowInTaskbar=false; Opacity=0; Show(); Application.DoEvents();
        PrepareV2Demo();
        string original = editor.Text;
        const string longLine = "Duga rečenica čćžšđ";
        // One hundred copies joined by spaces make one paragraph far wider than the window,
        // followed by a short second paragraph.
        editor.Text = string.Join(" ", System.Linq.Enumerable.Repeat(longLine, 100)) + "\nKratko.";
        // wrappedText is kept so that the second wrap toggle can prove the round trip left the
        // text unchanged.
        string wrappedText = editor.Text; wordWrapItem.PerformClick(); editor.Refresh(); Application.DoEvents();
        WritingTests.Require(editor.WordWrap && editor.RightMargin == 0 && editor.Dock==DockStyle.Fill && pageEditorHost.Dock==DockStyle.Fill && editor.ScrollBars==RichTextBoxScrollBars.Vertical, "Continuous view must flow text to the window width.");
        // The index just before the first newline is the last character of the long paragraph, and
        // scrolling to it must bring it inside the client area.
        int selected = editor.Text.IndexOf('\n')-1;
        editor.Focus(); editor.Select(selected,0); editor.ScrollToCaret(); Application.DoEvents();
        Point selectedPoint = editor.GetPositionFromCharIndex(selected);
        WritingTests.Require(editor.ClientRectangle.Contains(selectedPoint),
            "End of a long unwrapped line is inaccessible: " + selectedPoint + " viewport " + editor.ClientRectangle + " selection " + editor.SelectionStart + " target " + selected + " visible " + editor.Visible + " bounds " + editor.Bounds);
        editor.Select(0,0); editor.ScrollToCaret();
        Point firstPoint = editor.GetPositionFromCharIndex(0);
        // ScreenDpi/4 is a quarter inch in pixels, and the 2-pixel slack absorbs rounding; at 96
        // dpi, for example, the first character must sit at x of at least 22.
        WritingTests.Require(editor.ClientRectangle.Contains(firstPoint) && firstPoint.X >= ScreenDpi/4-2, "Continuous view has no left margin: " + firstPoint);
        // Walks only the first display line, stopping at the first character whose Y differs, and
        // checks that none of those characters reach the quarter-inch right margin.
        for (int offset = 0; offset < 200; offset += 1) {
            Point p = editor.GetPositionFromCharIndex(offset);
            if (p.Y != firstPoint.Y) break;
            WritingTests.Require(p.X < editor.ClientSize.Width-ScreenDpi/4+2, "Continuous view text reaches the right edge.");
        }
        wordWrapItem.PerformClick(); editor.Refresh(); Application.DoEvents();
        WritingTests.Require(editor.Text==wrappedText && editor.WordWrap && editor.Dock==DockStyle.None, "Wrap toggle changed text or failed to restore pages.");
        // Returns the index of the first character on the second display line, or 0 when every
        // character shares the first line's Y; a smaller value later means fewer characters fit on
        // a line.
        Func<int> firstSecondLine = () => System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Range(1, editor.TextLength), delegate(int i) { Point q=editor.GetPositionFromCharIndex(i); return q.Y!=editor.GetPositionFromCharIndex(0).Y; });
        int oldPaperWidth = paperWidth, oldPaperHeight = paperHeight, oldPageCount = pageMap.Count, oldSecondLine = firstSecondLine();
        for (int i = 0; i < 40; i++) {
            // The rendered size is the font size times the zoom, rounded to hundredths. Each step
            // must land one point above the rounded previous size, so 15.4 must become 16; once
            // the size is at the maximum, it must stay there.
            float oldActual = (float)Math.Round(editor.Font.Size * EffectiveAccessibilityZoom(), 2);
            ChangeAccessibleFont(1);
            float newActual = (float)Math.Round(editor.Font.Size * EffectiveAccessibilityZoom(), 2);
            WritingTests.Require(oldActual>=MaximumDisplayFontSize-.02f ? Math.Abs(newActual-MaximumDisplayFontSize)<.02f : Math.Abs(newActual-Math.Round(oldActual)-1)<.02f, "Font enlargement is not one point per step: " + oldActual + " -> " + newActual);
        }
        WritingTests.Require(Math.Abs(editor.Font.Size*EffectiveAccessibilityZoom()-MaximumDisplayFontSize)<.02f,
            "Font enlargement is not limited to 34 points.");
        // The editor's layout width must come from the page line width at the current zoom, not
        // from the window width.
        WritingTests.Require(editor.PageLayoutWidthTwips == editor.DisplayLineWidthTwips(PageLayout.LineWidthTwips(meta, EffectiveAccessibilityZoom())), "Page view does not use the page line width: " + editor.PageLayoutWidthTwips);
        WritingTests.Require(Math.Abs(paperWidth-oldPaperWidth) <= 1 && Math.Abs(paperHeight-oldPaperHeight) <= 1, "Font enlargement zoomed the page: " + oldPaperWidth + "x" + oldPaperHeight + " -> " + paperWidth + "x" + paperHeight);
        int enlargedSecondLine = firstSecondLine();
        WritingTests.Require(enlargedSecondLine > 0 && enlargedSecondLine < oldSecondLine && pageMap.Count>oldPageCount, "Enlarged text did not reflow onto more lines and pages: line " + oldSecondLine + " -> " + enlargedSecondLine + ", pages " + oldPageCount + " -> " + pageMap.Count);
        // Steps back from the last character of the first line over trailing whitespace, so that
        // the sample is the rightmost visible glyph.
        int rightEdgeSample = enlargedSecondLine - 1; while (rightEdgeSample>0 && char.IsWhiteSpace(editor.Text[rightEdgeSample])) rightEdgeSample--;
        // The content width scaled by .96 and by pageScale gives the expected line width in
        // pixels, and the sampled glyph must land in its last third.
        int lineWidth = (int)Math.Round(PageLayout.Content(meta).Width * .96 * pageScale);
        Point rightPoint = editor.GetPositionFromCharIndex(rightEdgeSample);
        WritingTests.Require(rightPoint.X > lineWidth * 2 / 3 && rightPoint.X < lineWidth, "Enlarged lines do not use the page width: " + editor.GetPositionFromCharIndex(rightEdgeSample).X + " / " + lineWidth);
        if (pageMap.Count > 1) {
            // Measures the vertical distance from the document start to the start of page two and
            // compares it with the scaled content height. The page may fall up to three enlarged
            // line heights short, because a page can end before a full line fits.
            int secondPage = editor.GetPositionFromCharIndex(pageMap.PositionForPage(2)).Y - editor.GetPositionFromCharIndex(0).Y;
            int oneLine = (int)Math.Round(PageLayout.Content(meta).Height * .96 * pageScale);
            WritingTests.Require(secondPage <= oneLine + 2 && secondPage > oneLine - editor.Font.Height*editor.ZoomFactor*3,
                "Enlarged page text does not fit its sheet: " + secondPage + " / " + oneLine);
        }
        // Forty steps downward must end at the minimum and not below it.
        for (int i = 0; i < 40; i++) ChangeAccessibleFont(-1);
        WritingTests.Require(Math.Abs(editor.Font.Size*EffectiveAccessibilityZoom()-MinimumDisplayFontSize) < 0.02f, "Font reduction does not stop at 12 points: " + (editor.Font.Size * EffectiveAccessibilityZoom()));
        ChangeAccessibleFont(0);
        bool oldContrast=settings.darkMode, oldDyslexia=settings.dyslexiaMode;
        // Clicking the toolbar buttons must flip both the buttons and the matching menu items, and
        // the second pair of clicks puts the user's settings back.
        darkModeButton.PerformClick(); dyslexiaModeButton.PerformClick();
        WritingTests.Require(darkModeButton.Checked==!oldContrast && darkModeItem.Checked==!oldContrast && dyslexiaModeButton.Checked==!oldDyslexia && dyslexiaModeItem.Checked==!oldDyslexia, "Toolbar and menu accessibility settings diverged.");
        darkModeButton.PerformClick(); dyslexiaModeButton.PerformClick();
        editor.Text=original; editor.Select(0,0); RefreshPageMap();
        PageMap map=PageMap.Create(editor,meta); WritingTests.Require(map.Count>1,"Long document was not paginated.");
        // Page starts are physical positions, so changing ZoomFactor and the window width and then
        // recomputing must give identical Starts.
        editor.ZoomFactor=2; Width=750; LayoutEditor(); WritingTests.Require(map.Starts.SequenceEqual(PageMap.Create(editor,meta).Starts),"Zoom or window width changed physical pages.");
        editor.ZoomFactor=1; LayoutEditor(); editor.Select(map.Starts[1],0); UpdatePageStatus(true); Application.DoEvents();
        WritingTests.Require(pageStatus.Text.StartsWith("Stranica 2 od"),"Page status did not track caret.");
        WritingTests.Require(PageStartAnnouncement(2)=="Stranica 2 od "+pageMap.Count+". Početak stranice.","Go-to-page start announcement is incomplete.");
        // AutoScrollPosition.Y is zero or negative, so subtracting it gives the host's position on
        // the canvas, which must lie beyond one page stride.
        int hostTop=pageEditorHost.Top; WritingTests.Require(hostTop-canvas.AutoScrollPosition.Y>pageStride,"Editor did not move to the second sheet.");
        File.WriteAllText(Path.Combine(folder,"layout.txt"),"Canvas="+canvas.Bounds+"; Host="+pageEditorHost.Bounds+"; Editor="+editor.Bounds+"; Scroll="+canvas.AutoScrollPosition+"; Scale="+pageScale+"; Page="+paperWidth+","+paperHeight+"; Paper="+(canvas.PaperPage==null)+"; Dock="+pageEditorHost.Dock);
        using (Bitmap image=new Bitmap(Width,Height)) { DrawToBitmap(image,new Rectangle(0,0,Width,Height)); image.Save(Path.Combine(folder,"pages.png")); }
        using (RichTextBox check=new WordTextBox()) {
            // Form-feed characters act as page breaks; two of them, one of them trailing, must
            // produce three pages, the last of them empty.
            check.Text = "Prva stranica\u000CDruga stranica\u000C";
            DocumentMeta checkMeta = new DocumentMeta();
            WritingTests.Require(PageMap.Create(check, checkMeta).Count==3, "Explicit and trailing page breaks failed.");
            check.Select(0,5); check.SelectionFont=new Font("Consolas",20,FontStyle.Bold);
            checkMeta.accessibilityZoom=1.5f;
            // The plain text is written first and the formatting is stored afterwards, and the
            // next check requires that no .writepad.json file sits beside the text.
            string memoryPath=Path.Combine(folder,"memory.txt"); File.WriteAllText(memoryPath,check.Text); DocumentMemory.Save(memoryPath,check,checkMeta);
            WritingTests.Require(!File.Exists(memoryPath+".writepad.json"),"A sidecar was created.");
            using (RichTextBox restored=new WordTextBox()) {
                restored.Text=check.Text; DocumentMeta restoredMeta=new DocumentMeta();
                WritingTests.Require(DocumentMemory.Restore(memoryPath,restored,ref restoredMeta),"Document memory did not restore.");
                restored.Select(0,5);
                WritingTests.Require(restored.SelectionFont.Bold && restored.SelectionFont.Size==20 && restoredMeta.accessibilityZoom==1.5f,"Stored formatting changed.");
                restored.AppendText(" external edit");
                // After text is appended, Restore must return false, because stored formatting
                // only applies to the exact text it was saved with.
                WritingTests.Require(!DocumentMemory.Restore(memoryPath,restored,ref restoredMeta),"Stale formatting was applied to changed text.");
                restored.Text=check.Text;
                // A path in a different folder with the same file name and the same text must
                // still restore.
                WritingTests.Require(DocumentMemory.Restore(Path.Combine(folder,"moved","memory.txt"),restored,ref restoredMeta),"Moved filename was not recognized.");
            }
            using (PrintDocument printDocument=PdfPrinter.CreateDocument(check,checkMeta)) {
                PreviewPrintController preview=new PreviewPrintController(); printDocument.PrintController=preview;
                // PreviewPrintController renders into memory instead of a printer, and limiting
                // the range to page 2 must give exactly one sheet. Each returned image is disposed
                // after the count is checked.
                printDocument.PrinterSettings.PrintRange=PrintRange.SomePages; printDocument.PrinterSettings.FromPage=2; printDocument.PrinterSettings.ToPage=2;
                printDocument.Print(); PreviewPageInfo[] selectedPages=preview.GetPreviewPageInfo();
                WritingTests.Require(selectedPages.Length==1, "Print range did not produce exactly one sheet."); foreach (PreviewPageInfo info in selectedPages) info.Image.Dispose();
            }
        }
        using (RichTextBox remote=new WordTextBox()) {
            using (Bitmap pageOne=new Bitmap(794,1123,System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                // The editor's Rtf is copied into a separate text box so that rendering leaves the
                // live editor untouched, and the resolution is fixed at 96 so that drawing units
                // match pixels.
                remote.Rtf=editor.Rtf; pageOne.SetResolution(96,96);
                // RichTextPrinter.FormatRangeDone is called on the same box right after each
                // PageLayout.Next render.
                using (Graphics graphics=Graphics.FromImage(pageOne)) { graphics.Clear(Color.White); PageLayout.Next(remote,meta,graphics,0,false); RichTextPrinter.FormatRangeDone(remote); }
                pageOne.Save(Path.Combine(folder,"rendered-page.png"));
                // Counts the pixels darker than half brightness in the inner area; more than 100
                // of them means text was drawn.
                int dark=0; for(int y=90;y<1000;y++) for(int x=90;x<700;x++) if(pageOne.GetPixel(x,y).GetBrightness()<.5f) dark++;
                WritingTests.Require(dark>100,"Page preview has no visible text.");
                using (Bitmap zoomedPage=new Bitmap(1588,2246,System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                    zoomedPage.SetResolution(96,96); int rightmost=0,lowest=0;
                    using (Graphics graphics=Graphics.FromImage(zoomedPage)) { graphics.Clear(Color.White); PageLayout.Next(remote,meta,graphics,0,false,2); RichTextPrinter.FormatRangeDone(remote); }
                    // Samples every second pixel and records the largest x and the largest y of
                    // any dark pixel. At scale 2 the bitmap is twice as large in each direction,
                    // so text must reach past 750 and 1400.
                    for(int y=0;y<zoomedPage.Height;y+=2) for(int x=0;x<zoomedPage.Width;x+=2) if(zoomedPage.GetPixel(x,y).GetBrightness()<.5f) { rightmost=Math.Max(rightmost,x); lowest=Math.Max(lowest,y); }
                    zoomedPage.Save(Path.Combine(folder,"rendered-page-2x.png"));
                    WritingTests.Require(rightmost>750 && lowest>1400,"Enlarged pages are not rendered at full resolution: "+rightmost+","+lowest);
                }
                // Equal margins mean the left margin equals the top one, and the right and bottom
                // gaps to Paper match them.
                Rectangle area=PageLayout.Content(meta); WritingTests.Require(area.Left==area.Top && area.Left==PageLayout.Paper.Width-area.Right && area.Top==PageLayout.Paper.Height-area.Bottom,"Page margins are unequal.");
            }
        }
        // Saves and then reloads the settings to prove they persist, and NewDocument(false) must
        // then pick up the saved font.
        var oldDefaultFont=settings.defaultFont; var oldDefaultSize=settings.defaultSize;
        try {
            settings.defaultFont="Consolas"; settings.defaultSize=17; settings.Save(); AppSettings saved=AppSettings.Load();
            WritingTests.Require(saved.defaultFont=="Consolas" && saved.defaultSize==17,"Default font did not persist."); NewDocument(false);
        } finally { settings.defaultFont=oldDefaultFont; settings.defaultSize=oldDefaultSize; settings.Save(); }
        WritingTests.Require(editor.Font.Name=="Consolas" && editor.Font.Size==17,"New document ignored the default font.");
        WritingTests.Require(editor.EnableAutoDragDrop,"Text drag/drop is disabled.");
        File.WriteAllText(Path.Combine(folder,"v2-ok.txt"),"PASS: A4 pagination, stable zoom/resize, caret page status, separate sheet placement, explicit breaks, print range 2–2, formatting memory, moved files, external edits, and drag/drop enabled.");
        // modified is cleared before Close so that closing does not treat the test text as unsaved
        // work.
        modified=false; Close();
    }

    void ChooseDocumentFont() {
        // Starts from the selection font and falls back to the editor font when SelectionFont is
        // null, as it is when the selection mixes fonts. Sizes are limited to 6 through 96.
        using (FontDialog dialog=new FontDialog { Font=editor.SelectionFont ?? editor.Font, MinSize=6, MaxSize=96, ShowEffects=true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) { FocusWritingArea(); return; }
            editor.SelectionFont=dialog.Font;
            // A heading overlaps when it starts before the selection end and ends after the
            // selection start. A heading at 10 with length 5 matches a selection from 12 to 20,
            // and also a caret at 12, since 10 < 12 and 15 > 12.
            foreach (HeadingInfo heading in meta.headings.Where(delegate(HeadingInfo h) { return h.start < editor.SelectionStart + editor.SelectionLength && h.start + h.length > editor.SelectionStart; })) {
                heading.font=dialog.Font.Name; heading.size=dialog.Font.Size;
            }
            modified=true; RefreshPageMap(); UpdateTitle();
        }
        FocusWritingArea();
    }

    /// <summary>
    /// Insert highlight colour, a dark green in dark mode and a pale green otherwise.
    /// </summary>
    Color RevisionInsertColor { get { return settings.darkMode ? Color.FromArgb(24, 78, 46) : Color.FromArgb(206, 242, 210); } }
    /// <summary>
    /// Falls back to Environment.UserName when no author is set or the setting is only whitespace;
    /// otherwise the setting is trimmed.
    /// </summary>
    string RevisionAuthor { get { return string.IsNullOrWhiteSpace(settings.revisionAuthor) ? Environment.UserName : settings.revisionAuthor.Trim(); } }
    /// <summary>
    /// Creates the list on first access so callers never get null, and stores it in meta so that
    /// additions stay with the document's metadata.
    /// </summary>
    System.Collections.Generic.List<RevisionInfo> Revisions { get { if (meta.revisions == null) meta.revisions=new System.Collections.Generic.List<RevisionInfo>(); return meta.revisions; } }
}
}
