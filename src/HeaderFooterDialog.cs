/*
 * Shows a modal dialog that edits either the header or the footer of HeaderFooterSettings, chosen
 * by the header flag, with a left, centre and right text box for all pages, the first page and
 * even pages. The make lambda builds each row of boxes and hooks Enter so the last focused box is
 * remembered as the target for field insertion, while add hands out tab indexes in creation order.
 * Nothing is written back unless the user presses OK; then each box is read through
 * PageFurniture.Canonical, the chosen side's distance is stored and the two shared page flags are
 * set.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp {
 internal static class HeaderFooterDialog {
  public static bool Show(IWin32Window owner,HeaderFooterSettings settings,bool header) {
   // Runs before the dialog opens, so settings is normalized even when the user cancels.
   settings.Normalize();
   string label=header?L.T("Zaglavlje","Zaglavlje","Header"):L.T("Podnožje","Podnožje","Footer");
   using(var f=DialogLayout.Form(label,720,630)) {
    TextBox last=null;
    // Each control takes the next tab index as it is added, so the order of add calls is the
    // keyboard order and adding a control earlier shifts every later stop.
    int tab=0;Action<Control> add=c=>{ c.TabIndex=tab++; f.Controls.Add(c); };
    Func<string,int,HeaderFooterText,TextBox[]> make=(title,top,text)=>{
     add(DialogLayout.Label(title,18,top,680));
     string[] cols={L.T("lijevo","levo","left"),L.T("u sredini","u sredini","centre"),L.T("desno","desno","right")};
     var boxes=new TextBox[3]; var slots=text.Slots;
     for(int i=0;i<3;i++){
      // Columns sit at 18, 250 and 482 pixels, each 220 wide, leaving 12 pixels between them; the
      // caption upper-cases the first letter, so "left" becomes "Left:".
      add(DialogLayout.Label(char.ToUpper(cols[i][0])+cols[i].Substring(1)+":",18+i*232,top+24,220));
      // A multiline TextBox breaks lines on CRLF, so bare newlines are widened here; slots[0], [1]
      // and [2] must be left, centre and right, matching the order read writes them back.
      var box=new TextBox{Left=18+i*232,Top=top+46,Width=220,Height=56,Multiline=true,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,Text=PageFurniture.Localize(slots[i]).Replace("\n","\r\n"),AccessibleName=title.TrimEnd(':')+", "+cols[i],AccessibleDescription=L.T("Enter počinje novi redak.","Enter počinje novi red.","Enter starts a new line.")};
      // Only these text boxes set last, so moving focus to the field list or the Insert button
      // keeps the target box.
      box.Enter+=(_,__)=>last=box; add(box); boxes[i]=box;
     }
     return boxes;
    };
    var all=make(header?L.T("Zaglavlje na svim stranicama:","Zaglavlje na svim stranicama:","Header on all pages:"):L.T("Podnožje na svim stranicama:","Podnožje na svim stranicama:","Footer on all pages:"),12,header?settings.header:settings.footer);
    var first=new CheckBox{Left=18,Top=124,Width=680,Text=L.T("Drukčija prva stranica","Drugačija prva stranica","Different first page"),Checked=settings.differentFirstPage};
    first.AccessibleName=first.Text; add(first);
    var firstBoxes=make(L.T("Prva stranica:","Prva stranica:","First page:"),150,header?settings.firstHeader:settings.firstFooter);
    var even=new CheckBox{Left=18,Top=262,Width=680,Text=L.T("Drukčije parne i neparne stranice","Drugačije parne i neparne stranice","Different odd and even pages"),Checked=settings.differentOddEven};
    even.AccessibleName=even.Text; add(even);
    var evenBoxes=make(L.T("Parne stranice:","Parne stranice:","Even pages:"),288,header?settings.evenHeader:settings.evenFooter);
    // Polja se umeću u zasebnom odabiru, kako tekst koji korisnik upisuje ne bi
    // mogao slučajno skrenuti u varijablu.
    string fieldLabel=L.T("Umetni polje u zadnje polje za tekst:","Umetni polje u poslednje polje za tekst:","Insert field into the last text box:");
    add(DialogLayout.Label(fieldLabel,18,404,300));
    var field=new ComboBox{Left=18,Top=428,Width=300,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=fieldLabel};
    var names=PageFurniture.FieldNames; var tokens=PageFurniture.LocalFields;
    for(int i=0;i<names.Length;i++) field.Items.Add(names[i]+" "+tokens[i]);
    // Setting index 0 needs FieldNames to be non-empty; names and tokens are parallel arrays, so
    // item i inserts tokens[i].
    field.SelectedIndex=0; add(field);
    var ins=DialogLayout.Button(L.T("Umetni polje","Umetni polje","Insert field"),330,426,DialogResult.None);
    // With no box entered yet the all-pages left box is used; SelectedText replaces any selection
    // or inserts at the caret, and focus returns so typing continues after the field.
    ins.Width=150; add(ins); ins.Click+=(_,__)=>{ var box=last??all[0]; box.SelectedText=tokens[Math.Max(0,field.SelectedIndex)]; box.Focus(); };
    string dist=header?L.T("Udaljenost zaglavlja od vrha stranice (cm):","Udaljenost zaglavlja od vrha stranice (cm):","Header distance from the top of the page (cm):"):L.T("Udaljenost podnožja od dna stranice (cm):","Udaljenost podnožja od dna stranice (cm):","Footer distance from the bottom of the page (cm):");
    add(DialogLayout.Label(dist,18,466,450));
    // The stored distance is clamped first because NumericUpDown throws on a Value outside Minimum
    // and Maximum, so a stored 3.0 shows as 2.2.
    var distBox=new NumericUpDown{Left=18,Top=490,Width=120,Minimum=0.3M,Maximum=2.2M,Increment=0.05M,DecimalPlaces=2,Value=(decimal)Math.Max(0.3f,Math.Min(2.2f,header?settings.headerDistance:settings.footerDistance)),AccessibleName=dist}; add(distBox);
    var hint=DialogLayout.Label(L.T("Enter u polju za tekst počinje novi redak. Polja se pri prikazu i ispisu zamjenjuju brojem stranice, brojem stranica, datumom, naslovom ili autorom. Prva stranica i parne stranice zajedničke su zaglavlju i podnožju, kao u Wordu.","Enter u polju za tekst počinje novi red. Polja se pri prikazu i štampi zamenjuju brojem stranice, brojem stranica, datumom, naslovom ili autorom. Prva stranica i parne stranice zajedničke su zaglavlju i podnožju, kao u Wordu.","Enter in a text box starts a new line. Fields are replaced by the page number, number of pages, date, title or author when the page is shown and printed. First page and even pages are shared by the header and footer, as in Word."),18,524,680);hint.Height=48;add(hint);
    var ok=DialogLayout.Button(L.T("Dodaj","Dodaj","Add"),470,584,DialogResult.OK); var cancel=DialogLayout.Button(L.T("Odustani","Otkaži","Cancel"),590,584,DialogResult.Cancel); add(ok);add(cancel); f.AcceptButton=ok;f.CancelButton=cancel;
    EventHandler state=(_,__)=>{ foreach(var b in firstBoxes) b.Enabled=first.Checked; foreach(var b in evenBoxes) b.Enabled=even.Checked; };
    // Called once by hand so the boxes start enabled to match the stored flags, not only after a
    // click.
    first.CheckedChanged+=state;even.CheckedChanged+=state; state(null,EventArgs.Empty);
    f.Shown+=(_,__)=>all[0].Focus();
    if(f.ShowDialog(owner)!=DialogResult.OK) return false;
    // Disabled first-page and even-page boxes are still read, so their text is kept while the
    // option is off.
    Func<TextBox[],HeaderFooterText> read=boxes=>new HeaderFooterText{left=PageFurniture.Canonical(boxes[0].Text),center=PageFurniture.Canonical(boxes[1].Text),right=PageFurniture.Canonical(boxes[2].Text)};
    if(header){settings.header=read(all);settings.firstHeader=read(firstBoxes);settings.evenHeader=read(evenBoxes);settings.headerDistance=(float)distBox.Value;}
    else{settings.footer=read(all);settings.firstFooter=read(firstBoxes);settings.evenFooter=read(evenBoxes);settings.footerDistance=(float)distBox.Value;}
    // These flags are shared by header and footer, so saving the footer dialog also changes them
    // for the header.
    settings.differentFirstPage=first.Checked;settings.differentOddEven=even.Checked;
    return true;
   }
  }
 }
}
