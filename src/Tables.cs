/*
 * Holds table properties in TableOptions and edits them in a modal dialog used both to insert a
 * table and, with editing set, to change one. The dialog copies current into clamped controls,
 * enables the heading options only while Heading is checked, and on OK returns a new TableOptions
 * built from the controls, leaving current untouched; Cancel returns null.
 */
using System;
using System.Windows.Forms;

namespace WriterApp {
 // Svojstva tablice.
 internal sealed class TableOptions {
  public string Name;
  /// <summary>
  /// A HeaderRows of 0 means the table has no heading rows.
  /// </summary>
  public int Rows,Columns,HeaderRows;
  public bool RepeatHeader,KeepTogether;
  /// <summary>
  /// One of "all", "outer" or "none", matched by position to the dialog's border list.
  /// </summary>
  public string Borders;
 }

 internal static class TableOptionsDialog {
  public static TableOptions Show(IWin32Window owner,TableOptions current,bool editing) {
   using(var f=DialogLayout.Form(editing?L.T("Svojstva tablice","Svojstva tabele","Table properties"):L.T("Umetni tablicu","Umetni tabelu","Insert table"),600,420)) {
    string nameLabel=L.T("Naziv:","Naziv:","Name:");
    var name=new TextBox{Left=18,Top=40,Width=550,Text=current.Name??"",AccessibleName=nameLabel};
    string colsLabel=L.T("Stupci:","Kolone:","Columns:");
    // Columns are clamped to 1 to 63 and rows below to 1 to 1000, since NumericUpDown throws on a
    // Value outside its range.
    var cols=new NumericUpDown{Left=18,Top=110,Width=150,Minimum=1,Maximum=63,Value=Math.Max(1,Math.Min(63,current.Columns)),AccessibleName=colsLabel};
    string rowsLabel=L.T("Retci:","Redovi:","Rows:");
    var rows=new NumericUpDown{Left=300,Top=110,Width=150,Minimum=1,Maximum=1000,Value=Math.Max(1,Math.Min(1000,current.Rows)),AccessibleName=rowsLabel};
    var heading=new CheckBox{Left=18,Top=155,Width=550,Text=L.T("Naslovni redak","Naslovni red","Heading"),Checked=current.HeaderRows>0};
    var repeat=new CheckBox{Left=40,Top=185,Width=528,Text=L.T("Ponovi naslovne retke na novim stranicama","Ponovi naslovne redove na novim stranicama","Repeat heading rows on new pages"),Checked=current.RepeatHeader};
    string hrLabel=L.T("Broj naslovnih redaka:","Broj naslovnih redova:","Heading rows:");
    // A HeaderRows of 0 shows as 1 here; the count is ignored on OK unless Heading is checked.
    var hr=new NumericUpDown{Left=300,Top=215,Width=150,Minimum=1,Maximum=10,Value=Math.Max(1,Math.Min(10,current.HeaderRows)),AccessibleName=hrLabel};
    var keep=new CheckBox{Left=18,Top=250,Width=550,Text=L.T("Ne dijeli tablicu preko stranica","Ne deli tabelu preko stranica","Don't split the table over pages"),Checked=current.KeepTogether};
    string bordersLabel=L.T("Obrub:","Okvir:","Borders:");
    var bordersValues=new[] {"all","outer","none"};
    // An unknown or null Borders value gives index -1, which Math.Max turns into 0, all borders.
    var borders=new ComboBox{Left=18,Top=305,Width=300,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=bordersLabel}; borders.Items.AddRange(new object[] {L.T("Sve crte","Sve linije","All borders"),L.T("Samo vanjski obrub","Samo spoljni okvir","Outer border only"),L.T("Bez obruba","Bez okvira","No borders")}); borders.SelectedIndex=Math.Max(0,Array.IndexOf(bordersValues,current.Borders));
    f.Controls.AddRange(new Control[] {DialogLayout.Label(nameLabel,18,15,550),name,DialogLayout.Label(colsLabel,18,85,250),cols,DialogLayout.Label(rowsLabel,300,85,250),rows,heading,repeat,DialogLayout.Label(hrLabel,40,217,250),hr,keep,DialogLayout.Label(bordersLabel,18,280,300),borders});
    foreach(var c in new[] {heading,repeat,keep}) c.AccessibleName=c.Text;
    EventHandler state=(_,__)=>repeat.Enabled=hr.Enabled=heading.Checked; heading.CheckedChanged+=state; state(null,EventArgs.Empty);
    var ok=DialogLayout.Button(editing?L.T("U redu","U redu","OK"):L.T("Umetni","Umetni","Insert"),340,360,DialogResult.OK); var cancel=DialogLayout.Button(L.T("Odustani","Otkaži","Cancel"),460,360,DialogResult.Cancel); f.Controls.AddRange(new Control[] {ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;
    // A new table starts at the column count, an existing one at its name.
    f.Shown+=(_,__)=>(editing?(Control)name:cols).Focus();
    if(f.ShowDialog(owner)!=DialogResult.OK) return null;
    // r holds the column count and c2 the row count.
    int r=(int)cols.Value,c2=(int)rows.Value;
    // Heading rows are capped at the row count, so 5 heading rows in a 2-row table become 2;
    // RepeatHeader is false without a heading even if its box stays checked.
    return new TableOptions{Name=name.Text.Trim(),Columns=r,Rows=c2,HeaderRows=heading.Checked?Math.Min(c2,(int)hr.Value):0,RepeatHeader=heading.Checked&&repeat.Checked,KeepTogether=keep.Checked,Borders=bordersValues[Math.Max(0,borders.SelectedIndex)]};
   }
  }
 }
}
