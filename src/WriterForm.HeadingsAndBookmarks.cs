/*
 * Implements the writer form's editing commands. These insert body text, headings and a table of
 * contents, restore heading formatting from stored metadata, manage bookmarks, writing goals and
 * writing tracking, and move through pages, chapters and headings. Each command changes the
 * editor's text or selection and the shared `meta` record, then sets `modified`, rebuilds the page
 * map where positions may have moved, and updates the title and status. Headings exist twice: as
 * formatted runs in the editor and as start/length entries in `meta.headings`, which other
 * commands read back to reformat, list or jump to. Most commands end by returning focus to the
 * writing area and announcing the result, for bookmarks with a short braille string as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Shows the body-text dialog, seeded with the selected text or with initialText (empty
        /// when null), then puts the edited text in place of the selection as its own regular
        /// paragraph. When useSelection is false the length is 0, so nothing is removed. A
        /// cancelled dialog returns null and leaves the document unchanged.
        /// </summary>
        private void AddBodyText(string initialText, bool useSelection)
{
int start=editor.SelectionStart;
int length=useSelection?editor.SelectionLength:0;
string baseText=length>0?editor.SelectedText:(initialText??"");
string text=BodyTextDialog.Show(this,baseText,spacedWriting);
if(text==null){FocusWritingArea();return;}
// The saved selection is selected again after the dialog, and deleting it first makes the
// insertion replace it.
editor.Select(start,length);
if(length>0)editor.SelectedText="";
// Line breaks are normalized: "\r\n" and a lone "\r" become "\n", then every "\n" becomes
// Environment.NewLine. For example, "a\rb\r\n" becomes "a\r\nb\r\n", and trimming then gives
// "a\r\nb". One newline is appended on insert, so the text ends with exactly one paragraph break.
string normalized=text.Replace("\r\n","\n").Replace('\r','\n').Replace("\n",Environment.NewLine).TrimEnd('\r','\n');
int insertPosition=editor.SelectionStart;
// If the caret is mid-line, meaning the previous character is not CR, LF or a form feed, a newline
// goes in first so the new text starts its own paragraph.
if(insertPosition>0 && editor.Text[insertPosition-1]!= '\r' && editor.Text[insertPosition-1]!= '\n' && editor.Text[insertPosition-1]!='\u000C')
{
editor.SelectedText=Environment.NewLine;
insertPosition=editor.SelectionStart;
}
// The font is set before SelectedText is assigned so that the inserted text takes the default
// regular font instead of the surrounding run's formatting.
editor.SelectionFont=SafeFont(settings.defaultFont,settings.defaultSize,FontStyle.Regular);
editor.SelectedText=normalized+Environment.NewLine;
int insertionEnd=editor.SelectionStart;
// The whole inserted range, up to just past its trailing newline, is reselected so that spacing
// and heading level 0 apply to it. This clears any heading style taken from the neighbouring
// paragraph.
editor.Select(insertPosition,Math.Max(0,insertionEnd-insertPosition));
editor.SelectionFont=SafeFont(settings.defaultFont,settings.defaultSize,FontStyle.Regular);
RichTextFormatting.SetParagraph(editor,1.5f,"left");
RichTextFormatting.SetHeadingLevel(editor,0);
// The same defaults are applied again at the empty caret after the insertion, so further typing
// continues as body text.
editor.Select(insertionEnd,0);
editor.SelectionFont=SafeFont(settings.defaultFont,settings.defaultSize,FontStyle.Regular);
RichTextFormatting.SetParagraph(editor,1.5f,"left");
RichTextFormatting.SetHeadingLevel(editor,0);
modified=true;RefreshPageMap();
UpdateTitle();UpdateStatus();
ScheduleWebRefreshFromModel();
Announce(L.T("Tekst je dodan.","Tekst je dodat.","Text added."));
FocusWritingArea();
}
        /// <summary>
        /// Looks up the alignment configured for this level, keyed by the level number as a string
        /// and defaulting to "left", then delegates with Arial and the level's heading size.
        /// </summary>
        private HeadingInfo InsertHeadingParagraph(int level, string text)
        {
            string key=level.ToString();
string alignment=settings.headingAlignments.ContainsKey(key)?settings.headingAlignments[key]:"left";
return InsertHeadingParagraph(level,text,"Arial",WriterFormatting.HeadingSize(level),1.5f,alignment);
}
/// <summary>
/// Inserts text at the caret as a heading paragraph and appends a matching HeadingInfo to
/// meta.headings, returning it. The editor range gets bold Arial at
/// WriterFormatting.HeadingSize(level), 1.5 spacing and the given alignment. The stored entry
/// records those same values.
/// </summary>
private HeadingInfo InsertHeadingParagraph(int level, string text, string font, float size, float lineSpacing, string alignment)
        {
            int start=editor.SelectionStart;
            // As for body text, a newline is inserted first when the caret is mid-line, and start
            // moves to the new line.
            if(start>0 && "\r\n\u000C".IndexOf(editor.Text[start-1])<0)
            {editor.SelectedText=Environment.NewLine;start=editor.SelectionStart;}
            // Clamps the level to 1..6, so 0 becomes 1 and 9 becomes 6. This is the same range
            // that stored formatting and the table of contents accept.
            level=Math.Max(1,Math.Min(6,level));
editor.SelectedText=text+Environment.NewLine;
// Only the heading text is formatted, not its newline, so the stored length equals text.Length.
editor.Select(start,text.Length);
editor.SelectionFont=SafeFont("Arial",WriterFormatting.HeadingSize(level),FontStyle.Bold);
RichTextFormatting.SetParagraph(editor,1.5f,alignment);
RichTextFormatting.SetHeadingLevel(editor,level);
var h=new HeadingInfo{start=start,length=text.Length,level=level,font="Arial",size=WriterFormatting.HeadingSize(level),lineSpacing=1.5f,alignment=alignment};
// Entries are appended unsorted, and every reader orders them by start.
meta.headings.Add(h);
// The caret moves past the heading's newline and is reset to body defaults so the next paragraph
// is not a heading.
editor.Select(start+text.Length+1,0);
editor.SelectionFont=SafeFont(settings.defaultFont,settings.defaultSize,FontStyle.Regular);
RichTextFormatting.SetParagraph(editor,1.5f,"left");
RichTextFormatting.SetHeadingLevel(editor,0);
modified=true;RefreshPageMap();editor.Invalidate();editor.Update();return h;
        }
        /// <summary>
        /// Reapplies heading formatting from meta.headings, except for markdown documents. The
        /// loading flag is raised for the whole pass and restored to its earlier value in finally,
        /// even on an exception, so a call made while already loading leaves it true.
        /// </summary>
        private void ApplyStoredHeadingFormatting()
{
if(meta.markdown)return;
bool was=loading;
loading=true;
try{ApplyStoredHeadingFormattingCore();}
finally{loading=was;}
}
private void ApplyStoredHeadingFormattingCore()
{
            // The selection is saved because each heading is formatted by selecting it.
            int selectionStart=editor.SelectionStart;
            int selectionLength=editor.SelectionLength;
            // Heading levels are cleared across the whole text first, so paragraphs no longer
            // listed in meta.headings lose stale levels.
            editor.SelectAll();
            RichTextFormatting.SetHeadingLevel(editor,0);
            foreach(var h in meta.headings.OrderBy(h=>h.start))
            {
                // Entries with a level outside 1..6, a start outside the text or a non-positive
                // length are skipped. A length that runs past the end is clipped: start 95 and
                // length 10 in a 100-character text formats 5 characters.
                if(h.level<1||h.level>6)continue;
                if(h.start<0||h.start>=editor.TextLength||h.length<=0)continue;
                int len=Math.Min(h.length,editor.TextLength-h.start);
                string key=h.level.ToString();
// Alignment comes from the heading's own value first, then the per-level setting, then "left".
string alignment=!string.IsNullOrWhiteSpace(h.alignment)?h.alignment:(settings.headingAlignments.ContainsKey(key)?settings.headingAlignments[key]:"left");
                // Missing or invalid values are repaired inside the stored entry itself, so the
                // repairs persist in meta. A NaN line spacing, or one outside 0.5..6, becomes 1.5.
                if(string.IsNullOrWhiteSpace(h.font))h.font=settings.defaultFont;
                if(h.size<=0)h.size=WriterFormatting.HeadingSize(h.level);
                if(float.IsNaN(h.lineSpacing)||h.lineSpacing<.5f||h.lineSpacing>6f)h.lineSpacing=1.5f;
                editor.Select(h.start,len);
                editor.SelectionFont=SafeFont(h.font,h.size,h.regular?FontStyle.Regular:FontStyle.Bold);
                RichTextFormatting.SetParagraph(editor,h.lineSpacing,alignment);
                RichTextFormatting.SetHeadingLevel(editor,h.level);
            }
            // The saved selection is restored, clamped to the current length. A saved start of 120
            // and length of 10 in a 100-character text gives a caret at 100 with length 0.
            editor.Select(Math.Min(selectionStart,editor.TextLength),Math.Min(selectionLength,Math.Max(0,editor.TextLength-Math.Min(selectionStart,editor.TextLength))));
        }
        /// <summary>
        /// Kind 0 means words, 1 means characters, 2 means characters with spaces, and any other
        /// value means lines. The prompt allows 0..100000000 and starts at the current value. A
        /// negative result counts as a cancel and changes nothing, while 0 is stored and clears the
        /// target. ResetReached runs after any change.
        /// </summary>
        private void SetTarget(int kind)
        {
            string[] names={L.T("Broj riječi","Broj reči","Word target"),L.T("Broj znakova","Broj karaktera","Character target"),L.T("Broj znakova s prazninama","Broj karaktera s prazninama","Characters including spaces target"),L.T("Broj redaka","Broj redova","Line target")};
            int current=kind==0?meta.wordTarget:kind==1?meta.characterTarget:kind==2?meta.characterSpaceTarget:meta.lineTarget;
            int value=Prompt.Number(this,names[kind],L.T("Upišite ciljnu vrijednost (0 uklanja cilj):","Unesite ciljnu vrednost (0 uklanja cilj):","Enter the target value (0 removes the target):"),current,0,100000000);
            if(value<0) return; if(kind==0)meta.wordTarget=value; else if(kind==1)meta.characterTarget=value; else if(kind==2)meta.characterSpaceTarget=value; else meta.lineTarget=value; modified=true; ResetReached(); UpdateStatus();
        }
        /// <summary>
        /// Returns the first kind with a positive target, checked in the fixed order words,
        /// characters, characters with spaces, card target; returns -1 when none is set.
        /// </summary>
        private int FirstActiveTarget()
        {
            if(meta.wordTarget>0)return 0;
            if(meta.characterTarget>0)return 1;
            if(meta.characterSpaceTarget>0)return 2;
            if(meta.cardTarget>0)return 3;
            return -1;
        }
        /// <summary>
        /// The dialog preselects activeTargetKind when it lies in 0..3. Otherwise it preselects the
        /// first active target, or 0 (words) when none is set. A result kind of 3 or more is stored
        /// as the card target, and the chosen kind becomes the active one.
        /// </summary>
        private void SetWritingGoal()
        {
            int initial=activeTargetKind>=0 && activeTargetKind<=3?activeTargetKind:FirstActiveTarget();
            if(initial<0)initial=0;
            WritingGoalResult result=WritingGoalDialog.Show(this,initial,meta.cardCharacters);
            if(result==null){FocusWritingArea();return;}
            if(result.Kind==0)meta.wordTarget=result.Value;
            else if(result.Kind==1)meta.characterTarget=result.Value;
            else if(result.Kind==2)meta.characterSpaceTarget=result.Value;
            else meta.cardTarget=result.Value;
            activeTargetKind=result.Kind; modified=true; ResetReached(); UpdateTitle(); UpdateStatus();
            string unit=result.Kind==0?L.T("riječi","reči","words"):result.Kind==1?L.T("znakovi bez praznina","karakteri bez praznina","characters excluding spaces"):result.Kind==2?L.T("znakovi s prazninama","karakteri s prazninama","characters including spaces"):L.T("kartice teksta","kartice teksta","text page units");
            Announce(L.T("Postavljen cilj: ","Postavljen cilj: ","Goal set: ")+result.Value+" "+unit+".");
            FocusWritingArea();
        }
        /// <summary>
        /// One shortcut does two jobs. When bookmarkNavigationPending is set and bookmarks exist,
        /// it clears the flag and opens the bookmark picker; otherwise it adds a bookmark at the
        /// caret. Adding, deleting and navigating this way all clear the flag.
        /// </summary>
        private void UseBookmarkShortcut()
{
if(bookmarkNavigationPending && meta.bookmarks.Count>0){bookmarkNavigationPending=false;GoToBookmark();}
else AddBookmark(true);
}
/// <summary>
/// The position is the caret, clamped to 0..TextLength. Each position holds at most one bookmark: a
/// duplicate only announces the existing one. After adding, the list is sorted again by position.
/// </summary>
private void AddBookmark(bool writingPosition=false)
{
if(meta.bookmarks==null)meta.bookmarks=new List<BookmarkInfo>();
int position=Math.Max(0,Math.Min(editor.SelectionStart,editor.TextLength));
var existing=meta.bookmarks.FirstOrDefault(b=>b.position==position);
if(existing!=null)
{
FocusWritingArea();
AnnounceWithBraille(L.T("Na ovom mjestu već postoji knjižna oznaka: ","Na ovom mestu već postoji obeleživač: ","A bookmark already exists here: ")+existing.label,"msg bm exists, "+BookmarkBraille(existing));
return;
}
var bookmark=new BookmarkInfo{position=position,createdAt=DateTime.Now.ToString("G",L.Culture),label=BookmarkLabel(position)};
meta.bookmarks.Add(bookmark);meta.bookmarks=meta.bookmarks.OrderBy(b=>b.position).ToList();
modified=true;bookmarkNavigationPending=false;UpdateTitle();
FocusWritingArea();
// writingPosition selects the shorter spoken message without the label, while the braille string
// always carries the line and excerpt.
AnnounceWithBraille(writingPosition?L.T("Oznaka dodana na položaj pisanja.","Obeleživač je dodat na položaj pisanja.","Bookmark added at the writing position."):L.T("Dodana je knjižna oznaka na položaj kursora: ","Obeleživač je dodat na položaj kursora: ","Bookmark added at the cursor position: ")+bookmark.label,"msg bm added, "+BookmarkBraille(bookmark));
}
private string BookmarkLabel(int position)
{
int line=editor.GetLineFromCharIndex(Math.Max(0,Math.Min(position,editor.TextLength)));
string excerpt=line>=0 && line<editor.Lines.Length?editor.Lines[line].Trim():"";
if(excerpt.Length>55)excerpt=excerpt.Substring(0,55)+"…";
if(excerpt.Length==0)excerpt=L.T("prazan redak","prazan red","blank line");
return DateTime.Now.ToString("g",L.Culture)+L.T(", redak ",", red ",", line ")+(line+1)+" — "+excerpt;
}
/// <summary>
/// The line number is recomputed from the current position, so it follows edits, while the one in
/// the label stays fixed at creation. The excerpt is whatever follows the last " — ", giving for
/// example "ln 5, Chapter one".
/// </summary>
private string BookmarkBraille(BookmarkInfo bookmark)
{
int line=editor.GetLineFromCharIndex(Math.Max(0,Math.Min(bookmark.position,editor.TextLength)))+1;
string label=bookmark.label??"";
int dash=label.LastIndexOf(" — ",StringComparison.Ordinal);
string excerpt=dash>=0?label.Substring(dash+3):"";
return "ln "+line+(excerpt.Length>0?", "+excerpt:"");
}
/// <summary>
/// Clamps every stored position to the current text length, changing meta, and returns a sorted
/// copy that holds the same objects. After the text shrinks, several bookmarks can share the end
/// position.
/// </summary>
private List<BookmarkInfo> ValidBookmarks()
{
if(meta.bookmarks==null)meta.bookmarks=new List<BookmarkInfo>();
foreach(var b in meta.bookmarks)b.position=Math.Max(0,Math.Min(b.position,editor.TextLength));
return meta.bookmarks.OrderBy(b=>b.position).ToList();
}
private void GoToBookmark()
{
// A single bookmark is jumped to directly, while several open a picker that returns the chosen
// position, or a negative value on cancel. The bookmark is matched by position, falling back to
// the first one.
var bookmarks=ValidBookmarks();
if(bookmarks.Count==0){FocusWritingArea();AnnounceWithBraille(L.T("Nema spremljenih knjižnih oznaka. Dodajte oznaku tipkom F5 ili F6.","Nema sačuvanih obeleživača. Dodajte obeleživač tasterom F5 ili F6.","There are no saved bookmarks. Add one with F5 or F6."),"msg bm none");return;}
int selected=bookmarks[0].position;
if(bookmarks.Count>1)
{
var entries=bookmarks.Select(b=>new NavigationEntry{Position=b.position,Text=b.label}).ToList();
selected=NavigationDialog.Show(this,L.T("Knjižne oznake","Obeleživači","Bookmarks"),entries);
if(selected<0){FocusWritingArea();AnnounceWithBraille(L.T("Odabir knjižne oznake je otkazan.","Izbor obeleživača je otkazan.","Bookmark selection was cancelled."),"msg bm cancelled");return;}
}
var bookmark=bookmarks.FirstOrDefault(b=>b.position==selected)??bookmarks[0];
editor.Select(Math.Max(0,Math.Min(selected,editor.TextLength)),0);editor.ScrollToCaret();FocusWritingArea();
AnnounceWithBraille(L.T("Knjižna oznaka: ","Obeleživač: ","Bookmark: ")+bookmark.label,"bm "+BookmarkBraille(bookmark));
}
private void DeleteBookmark()
{
// Follows the same choice as navigation. Because ValidBookmarks returns the same objects, removing
// the matched entry from meta.bookmarks finds it.
var bookmarks=ValidBookmarks();
if(bookmarks.Count==0){FocusWritingArea();AnnounceWithBraille(L.T("Nema knjižnih oznaka za brisanje.","Nema obeleživača za brisanje.","There are no bookmarks to delete."),"msg bm none");return;}
int position=bookmarks.Count==1?bookmarks[0].position:NavigationDialog.Show(this,L.T("Izbriši knjižnu oznaku","Izbriši obeleživač","Delete bookmark"),bookmarks.Select(b=>new NavigationEntry{Position=b.position,Text=b.label}).ToList());
if(position<0){FocusWritingArea();AnnounceWithBraille(L.T("Brisanje knjižne oznake je otkazano.","Brisanje obeleživača je otkazano.","Bookmark deletion was cancelled."),"msg bm cancelled");return;}
var deleted=bookmarks.FirstOrDefault(b=>b.position==position);
if(deleted!=null){meta.bookmarks.Remove(deleted);modified=true;bookmarkNavigationPending=false;UpdateTitle();FocusWritingArea();AnnounceWithBraille(L.T("Izbrisana je knjižna oznaka: ","Izbrisan je obeleživač: ","Bookmark deleted: ")+deleted.label,"msg bm deleted, "+BookmarkBraille(deleted));}
}
/// <summary>
/// Markdown documents are counted from the converted text without the editor, and other documents
/// from the editor's text together with the editor itself.
/// </summary>
private TextStats Stats()
{
return meta.markdown
? TextStats.Calculate(Markdown().Text,null,meta)
: TextStats.Calculate(editor.Text,editor,meta);
}
        /// <summary>
        /// Export writes exactly the list that was shown.
        /// </summary>
        private void ShowStatistics()
{
var items = BuildStatisticsItems();
StatisticsAction action = StatisticsDialog.Show(this, items);
if (action == StatisticsAction.Export) ExportStatistics(items);
FocusWritingArea();
}
private List<string> BuildStatisticsItems()
{
// The page map is rebuilt first so the page count is current. Counts come first, then chapters,
// pages, tracking, the optional start and finish times, and one line for each activity entry.
RefreshPageMap();
var s = Stats();
var items = new List<string> {
L.T("Odlomci: ", "Odlomci: ", "Paragraphs: ") + s.Paragraphs,
L.T("Retci: ", "Redovi: ", "Lines: ") + s.Lines,
L.T("Riječi: ", "Reči: ", "Words: ") + s.Words,
L.T("Znakovi bez praznina: ", "Karakteri bez praznina: ", "Characters excluding spaces: ") + s.Characters,
L.T("Znakovi s prazninama: ", "Karakteri s prazninama: ", "Characters including spaces: ") + s.CharactersWithSpaces,
L.T("Kartice teksta: ", "Kartice teksta: ", "Text page units: ") + s.Cards.ToString("0.00", L.Culture),
L.T("Poglavlja: ", "Poglavlja: ", "Chapters: ") + meta.chapters.Count,
L.T("Stranice: ", "Stranice: ", "Pages: ") + pageMap.Count,
L.T("Praćenje pisanja: ", "Praćenje pisanja: ", "Writing tracking: ") + (meta.trackingEnabled ? L.T("uključeno", "uključeno", "on") : L.T("isključeno", "isključeno", "off"))
};
if (!string.IsNullOrWhiteSpace(meta.writingStarted)) items.Add(L.T("Početak pisanja: ", "Početak pisanja: ", "Writing started: ") + meta.writingStarted);
if (!string.IsNullOrWhiteSpace(meta.writingFinished)) items.Add(L.T("Završetak pisanja: ", "Završetak pisanja: ", "Writing finished: ") + meta.writingFinished);
items.Add(L.T("Zapis aktivnosti:", "Zapis aktivnosti:", "Activity log:"));
if (meta.activities.Count == 0) items.Add(L.T("Nema zapisanih aktivnosti.", "Nema zapisanih aktivnosti.", "No recorded activity."));
else foreach (ActivityEntry a in meta.activities) items.Add(a.dateTime + " — " + a.action);
return items;
}
/// <summary>
/// The name comes from the current file, or a fixed new-document name when there is none. The
/// folder is the current file's folder, or the user's Documents folder. The file starts with
/// "&lt;name&gt;_statistika" followed by the items, written as UTF-8 with a byte order mark.
/// Cancelling the dialog returns silently.
/// </summary>
private void ExportStatistics(IList<string> items)
{
string bookName = string.IsNullOrEmpty(currentPath) ? L.T("Novi_dokument", "Novi_dokument", "New_document") : Path.GetFileNameWithoutExtension(currentPath);
string suggested = bookName + "_statistika.txt";
using (var dialog = new SaveFileDialog())
{
dialog.InitialDirectory = string.IsNullOrEmpty(currentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Path.GetDirectoryName(Path.GetFullPath(currentPath));
dialog.Filter = L.T("Tekstna datoteka (*.txt)|*.txt", "Tekstualna datoteka (*.txt)|*.txt", "Text file (*.txt)|*.txt");
dialog.DefaultExt = "txt"; dialog.AddExtension = true; dialog.FileName = suggested; dialog.Title = L.T("Izvoz statistike", "Izvoz statistike", "Export statistics");
if (dialog.ShowDialog(this) != DialogResult.OK) return;
var lines = new List<string> { bookName + "_statistika" };
lines.AddRange(items);
File.WriteAllLines(dialog.FileName, lines.ToArray(), new UTF8Encoding(true));
Announce(L.T("Statistika je izvezena u TXT.", "Statistika je izvezena u TXT.", "Statistics were exported to TXT."));
}
}
        /// <summary>
        /// Turning tracking on keeps the first start time, clears the finish time, logs a
        /// start-or-resume entry and sets writingSessionLogged. Turning it off stamps the finish
        /// time and logs it. NormalizeNoteData runs before the flag flips.
        /// </summary>
        private void ToggleTracking()
{
NormalizeNoteData();
meta.trackingEnabled=!meta.trackingEnabled;
string now=DateTime.Now.ToString("G",L.Culture);
if(meta.trackingEnabled)
{
if(string.IsNullOrWhiteSpace(meta.writingStarted))meta.writingStarted=now;
meta.writingFinished=null;AddActivity(L.T("Početak ili nastavak pisanja","Početak ili nastavak pisanja","Writing started or resumed"));writingSessionLogged=true;
}
else { meta.writingFinished=now;AddActivity(L.T("Završetak pisanja","Završetak pisanja","Writing finished"));}
modified=true;UpdateTitle();
Announce(meta.trackingEnabled?L.T("Praćenje pisanja uključeno","Praćenje pisanja uključeno","Writing tracking on"):L.T("Praćenje pisanja isključeno","Praćenje pisanja isključeno","Writing tracking off"));
FocusWritingArea();
}
/// <summary>
/// Creates the log list if it is null. Timestamps use the "G" format in L.Culture.
/// </summary>
private void AddActivity(string action)
{
if(meta.activities==null)meta.activities=new List<ActivityEntry>();
meta.activities.Add(new ActivityEntry{dateTime=DateTime.Now.ToString("G",L.Culture),action=action});
        }
        /// <summary>
        /// options.Levels is indexed by level minus 1. Titles are read from the current text with
        /// CR, LF and form feeds turned into spaces, and empty titles are skipped. The indent is
        /// two spaces per level below 1, so level 3 gets four spaces. A page label comes from
        /// DocumentFeatureTools.PageNumber, or the plain page number when that returns null.
        /// </summary>
        private void AddTableOfContents()
{
if(meta.headings.Count==0){AccessibleDialog.Alert(this,L.T("Dodaj sadržaj","Dodaj sadržaj","Add table of contents"),L.T("Dokument nema naslova.","Dokument nema naslova.","The document has no headings."));return;}
var options=TocDialog.Show(this);
if(options==null)return;
RefreshPageMap();
var lines=new List<string>();
foreach(var h in meta.headings.OrderBy(h=>h.start))
{
if(h.level<1||h.level>6||!options.Levels[h.level-1])continue;
if(h.start<0||h.start>=editor.TextLength)continue;
int length=Math.Min(h.length,editor.TextLength-h.start);
string title=editor.Text.Substring(h.start,length).Replace("\r"," ").Replace("\n"," ").Replace("\u000C"," ").Trim();
if(title.Length==0)continue;
string indent=new string(' ',Math.Max(0,h.level-1)*2);
if(options.IncludePageNumbers)
{
int page=pageMap.PageAt(h.start);
string number=DocumentFeatureTools.PageNumber(meta.pageNumbers,page)??page.ToString();
lines.Add(indent+title+" .... "+number);
}
else lines.Add(indent+title);
}
if(lines.Count==0){AccessibleDialog.Alert(this,L.T("Dodaj sadržaj","Dodaj sadržaj","Add table of contents"),L.T("Odabrane razine nemaju naslova.","Izabrani nivoi nemaju naslova.","The selected levels contain no headings."));return;}
// The block replaces the selection at the caret: a contents heading, then one line per entry, each
// ending in a newline. The heading is bold at the default size plus 3, but at least 16, so size 12
// gives 16 and size 14 gives 17. The caret formatting after the block is reset to body defaults.
int insertAt=editor.SelectionStart;
string heading=L.T("Sadržaj","Sadržaj","Contents");
string block=heading+Environment.NewLine+string.Join(Environment.NewLine,lines.ToArray())+Environment.NewLine;
editor.SelectedText=block;
editor.Select(insertAt,heading.Length);editor.SelectionFont=SafeFont(settings.defaultFont,Math.Max(16f,settings.defaultSize+3f),FontStyle.Bold);
editor.Select(insertAt+block.Length,0);editor.SelectionFont=SafeFont(settings.defaultFont,settings.defaultSize,FontStyle.Regular);
modified=true;RefreshPageMap();
Announce(L.T("Sadržaj je umetnut na mjesto kursora.","Sadržaj je umetnut na mesto kursora.","The table of contents was inserted at the cursor."));
}
        /// <summary>
        /// The prompt allows 1..pageMap.Count and starts at the current page. A result below 1
        /// counts as a cancel, and a negative position from PositionForPage does nothing. Before
        /// moving, the page is stored as lastAnnouncedPage, and the announcement goes to both the
        /// status bar and the editor.
        /// </summary>
        private void GoToPage()
{
RefreshPageMap();
int current=pageMap.PageAt(editor.SelectionStart);
int page=Prompt.Number(this,L.T("Idi na stranicu","Idi na stranicu","Go to page"),L.T("Upišite broj stranice od 1 do ","Unesite broj stranice od 1 do ","Enter a page number from 1 to ")+pageMap.Count+":",current,1,pageMap.Count);
if(page<1)return;
int position=pageMap.PositionForPage(page);
if(position>=0)
{
lastAnnouncedPage=page;
editor.Select(position,0);
editor.ScrollToCaret();
FocusWritingArea();
string announcement=PageStartAnnouncement(page);
pageStatus.Text=pageStatus.AccessibleName=L.T("Stranica ","Stranica ","Page ")+page+L.T(" od "," od "," of ")+pageMap.Count;
status.Announce(announcement);editor.AnnounceMessage(announcement);
}
}
        /// <summary>
        /// Chapters are listed as "label — title". Headings whose start lies outside the text are
        /// skipped, and the rest are listed as "Heading n: text" with the text clipped to the end.
        /// The picker returns a position, which is clamped to the text length; a negative result
        /// leaves the caret where it was.
        /// </summary>
        private void GoToHeading(bool chaptersOnly)
{
var entries=new List<NavigationEntry>();
if(chaptersOnly)
{
foreach(var c in meta.chapters.OrderBy(c=>c.start))entries.Add(new NavigationEntry{Position=c.start,Text=c.label+(string.IsNullOrWhiteSpace(c.title)?"":" — "+c.title)});
}
else
{
foreach(var h in meta.headings.OrderBy(h=>h.start))
if(h.start>=0 && h.start<editor.TextLength)
{
string text=editor.Text.Substring(h.start,Math.Min(h.length,editor.TextLength-h.start)).Replace("\r"," ").Replace("\n"," ").Trim();
entries.Add(new NavigationEntry{Position=h.start,Text=L.T("Naslov ","Naslov ","Heading ")+h.level+": "+text});
}
}
string title=chaptersOnly?L.T("Idi na poglavlje","Idi na poglavlje","Go to chapter"):L.T("Idi na naslov","Idi na naslov","Go to heading");
int selected=NavigationDialog.Show(this,title,entries);
if(selected>=0){editor.Select(Math.Min(selected,editor.TextLength),0);editor.ScrollToCaret();FocusWritingArea();}
}
}
}
