/*
 * Splits the editor's text into page start positions and paints those pages as separate sheets on
 * a scrolling canvas. PaginateFromDisplay builds the page map from the editor's own line
 * positions, breaking after form feeds and whenever a page's height is exceeded.
 * PaintDocumentPages draws each visible page from a cache of at most eight bitmaps, keyed by
 * zero-based page index, while the page map itself counts pages from 1. Clicks, the status bar and
 * go-to-line all read the same pageMap, pageStride and selection, so the page map must exist
 * before pages are painted or selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp {
    internal sealed partial class WriterForm {
        private void PaintDocumentPages(object sender,PaintEventArgs e){
            if(!settings.wordWrap||pageStride<=0||pageMap==null)return;
            var scroll=canvas.AutoScrollPosition;
            for(var page=0;page<pageMap.Count;page++){
                // Pages are stacked every pageStride pixels below a 24-pixel top margin; with a
                // stride of 1200 and no scrolling, page index 2 starts at y 2424.
                var pageRect=new Rectangle(pageLeft+scroll.X,24+page*pageStride+scroll.Y,paperWidth,paperHeight);
                if(!pageRect.IntersectsWith(e.ClipRectangle))continue;
                if(page>0){
                    // The separator sits halfway through the gap between the bottom of one page
                    // and the top of the next.
                    var separator=pageRect.Top-(pageStride-paperHeight)/2;
                    using(var separatorPen=new Pen(SystemInformation.HighContrast?SystemColors.WindowText:SystemColors.ControlDarkDark,2))e.Graphics.DrawLine(separatorPen,pageRect.Left,separator,pageRect.Right,separator);
                }
                e.Graphics.FillRectangle(SystemBrushes.ControlDark,pageRect.X+4,pageRect.Y+4,pageRect.Width,pageRect.Height);
                using(var backing=new SolidBrush(editor.BackColor))e.Graphics.FillRectangle(backing,pageRect);
                Bitmap image;
                // A cached bitmap whose size no longer matches the paper is disposed and rebuilt.
                if(pageImages.TryGetValue(page,out image)&&image.Size!=pageRect.Size){image.Dispose();pageImages.Remove(page);image=null;}
                if(image==null){
                    image=new Bitmap(pageRect.Width,pageRect.Height,System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    image.SetResolution(96,96);
                    using(var graphics=Graphics.FromImage(image)){
                        graphics.Clear(editor.BackColor);
                        var start=pageMap.PositionForPage(page+1);
                        // Text is drawn straight from the editor first; only when that fails is
                        // the page laid out from a separate WordTextBox, created once and not
                        // refreshed here.
                        if(start<editor.TextLength&&!DrawPageText(graphics,page+1)){
                        if(pageRenderer==null)pageRenderer=new WordTextBox{Font=editor.Font,BackColor=editor.BackColor,ForeColor=editor.ForeColor,Rtf=editor.Rtf};
                        try{PageLayout.Next(pageRenderer,meta,graphics,start,false,pageRect.Width/794.0f,EffectiveAccessibilityZoom());}
                        finally{RichTextPrinter.FormatRangeDone(pageRenderer);}
                    }
                    }
                    // Once eight pages are cached, the first key the dictionary enumerates is
                    // evicted and disposed before the new page is stored.
                    if(pageImages.Count>=8){
                        var first=pageImages.Keys.First();
                        pageImages[first].Dispose();
                        pageImages.Remove(first);
                    }
                    pageImages[page]=image;
                }
                // The bitmap is skipped for the page that holds the caret, so only its backing,
                // footer and border are painted there.
                if(page+1!=pageMap.PageAt(editor.SelectionStart))e.Graphics.DrawImageUnscaled(image,pageRect.Location);
                if(PageFurniture.HasAny(meta))PageFurniture.Draw(e.Graphics,pageRect,meta,page+1,pageMap.Count,editor.ForeColor);else using(var foreground=new SolidBrush(editor.ForeColor))e.Graphics.DrawString(L.T("Stranica ","Stranica ","Page ")+(page+1),SystemFonts.MessageBoxFont,foreground,pageRect.Left+18,pageRect.Bottom-25);
                e.Graphics.DrawRectangle(SystemPens.ControlDark,pageRect);
            }
        }

        private bool PaginateFromDisplay(){
            if(!settings.wordWrap||editor.PageLayoutWidthTwips==0||!editor.IsHandleCreated||editor.TextLength==0)return false;
            int height=(int)Math.Round(PageLayout.Content(meta).Height*.96*pageScale);
            if(height<=0)return false;
            var text=editor.Text;int lineCount=editor.GetLineFromCharIndex(editor.TextLength)+1;
            var firstCharacter=new int[lineCount];var top=new int[lineCount+1];
            for(int line=0;line<lineCount;line++){firstCharacter[line]=Math.Max(0,editor.GetFirstCharIndexFromLine(line));top[line]=editor.GetPositionFromCharIndex(firstCharacter[line]).Y;}
            // Adds a sentinel bottom edge for the last line by repeating the previous line's
            // height; line tops 0, 20, 40 give 60. With a single line, the font height times the
            // zoom is used instead.
            top[lineCount]=top[lineCount-1]+(lineCount>1?top[lineCount-1]-top[lineCount-2]:(int)Math.Ceiling(editor.Font.GetHeight(ScreenDpi)*editor.ZoomFactor));
            var result=new PageMap();result.Starts.Add(0);int pageTop=top[0];
            for(int line=0;line<lineCount;line++){
                if(line>0){
                    int previous=firstCharacter[line-1];
                    // Searches only the previous line for a form feed, and the page starts just
                    // after it. No page is started when the form feed ends the text or the start
                    // would not move forward.
                    int formFeed=text.IndexOf('\f',previous,Math.Max(0,firstCharacter[line]-previous));
                    if(formFeed>=0&&formFeed+1<editor.TextLength&&formFeed+1>result.Starts[result.Starts.Count-1]){
                        result.Starts.Add(formFeed+1);pageTop=editor.GetPositionFromCharIndex(formFeed+1).Y;
                    }
                }
                // A line starts a new page when its bottom passes the page height by more than one
                // pixel. With a height of 1000 and pageTop 0, a line spanning 990–1010 breaks.
                // Requiring a later start than the last page keeps an oversized line from
                // producing empty pages.
                if(top[line+1]-pageTop>height+1&&firstCharacter[line]>result.Starts[result.Starts.Count-1]){result.Starts.Add(firstCharacter[line]);pageTop=top[line];}
            }
            // A trailing form feed gives an empty final page that starts at the end of the text.
            if(text[text.Length-1]=='\f'&&result.Starts[result.Starts.Count-1]<text.Length)result.Starts.Add(text.Length);
            // Returns false when the recomputed starts equal the current ones, so an unchanged
            // layout reports no change.
            if(result.Starts.SequenceEqual(pageMap.Starts))return false;
            pageMap=result;return true;
        }

        private int PageTextHeight(int page){
            int top=editor.GetPositionFromCharIndex(pageMap.PositionForPage(page)).Y;
            // A page's text height is the vertical distance to the next page's start; the last
            // page uses the full content height.
            if(page<pageMap.Count)return Math.Max(0,editor.GetPositionFromCharIndex(pageMap.PositionForPage(page+1)).Y-top);
            return (int)Math.Round(PageLayout.Content(meta).Height*.96*pageScale);
        }

        private bool DrawPageText(Graphics graphics,int page){
            var content=PageLayout.Content(meta);
            // Subtracting the position of character 0 cancels the editor's current scroll offset.
            int documentTop=editor.GetPositionFromCharIndex(pageMap.PositionForPage(page)).Y-editor.GetPositionFromCharIndex(0).Y;
            var area=new Rectangle((int)Math.Round(content.Left*.96*pageScale),(int)Math.Round(content.Top*.96*pageScale),editor.Width,PageTextHeight(page));
            return editor.DrawDocumentArea(graphics,area,documentTop);
        }

        private void SelectDocumentPage(object sender,MouseEventArgs e){
            if(!settings.wordWrap||e.Button!=MouseButtons.Left||pageStride<=0)return;
            // Reverses the layout formula; y 2500 with a stride of 1200 gives (2500-24)/1200+1 =
            // 3, clamped to 1..Count.
            int page=Math.Max(1,Math.Min(pageMap.Count,(e.Y-canvas.AutoScrollPosition.Y-24)/pageStride+1));
            // The editor is moved onto the page before the click point is converted into its
            // coordinates for hit-testing.
            editor.Select(pageMap.PositionForPage(page),0);PositionPageEditor();
            var point=editor.PointToClient(canvas.PointToScreen(e.Location));
            int clicked=editor.GetCharIndexFromPosition(point),pageEnd=page<pageMap.Count?pageMap.PositionForPage(page+1)-1:editor.TextLength;
            // The caret is kept inside the clicked page, even when the hit test lands outside it.
            editor.Select(Math.Max(pageMap.PositionForPage(page),Math.Min(pageEnd,clicked)),0);FocusWritingArea();
        }

        private void UpdatePageStatus(bool announce){
            if(pageMap==null)return;
            if(!status.Items.Contains(pageStatus))status.Items.Insert(0,pageStatus);
            int page=pageMap.PageAt(editor.SelectionStart);
            string text=L.T("Stranica ","Stranica ","Page ")+page+L.T(" od "," od "," of ")+pageMap.Count;
            bool changed=pageStatus.Text!=text;pageStatus.Text=text;pageStatus.AccessibleName=text;
            // Speaks only when the page text actually changed and no document is loading.
            if(announce&&changed&&!loading){lastAnnouncedPage=page;status.Announce(text);editor.AnnounceMessage(text);}
        }

        private string PageStartAnnouncement(int page){
            return L.T("Stranica ","Stranica ","Page ")+page+L.T(" od "," od "," of ")+pageMap.Count+L.T(". Početak stranice.",". Početak stranice.",". Start of page.");
        }

        private void GoToLine(){
            string text=editor.Text;
            var starts=new List<int>{0};
            for(int index=0;index<text.Length;index++)if(text[index]=='\n')starts.Add(index+1);
            // The current line is the number of line starts at or before the caret; only '\n'
            // counts as a line break.
            int current=starts.Count(start=>start<=editor.SelectionStart);
            int line=Prompt.Number(this,L.T("Idi na redak","Idi na red","Go to line"),L.T("Broj retka: ","Broj reda: ","Line number: ")+"1–"+starts.Count,current,1,starts.Count);
            // A non-positive prompt result leaves the caret where it is.
            if(line>0){editor.Select(starts[line-1],0);editor.ScrollToCaret();}
            FocusWritingArea();
        }

        internal void PrepareV2Demo(){
            // Setting loading suppresses page announcements while the sample text is inserted.
            loading=true;
            editor.Text=string.Join("\n",Enumerable.Range(1,120).Select(n=>"Redak "+n+". Probni dokument za provjeru stranica i pisanja."));
            // Records the new text as the baseline and clears modified, so the sample starts
            // unchanged.
            previousText=editor.Text;previousLength=editor.TextLength;loading=false;modified=false;
            editor.Select(0,0);RefreshPageMap();UpdateStatus();
        }
    }
}
