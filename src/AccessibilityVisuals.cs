/*
 * Supplies the colours and fonts for high-contrast, dark and dyslexia modes, and the dialog forms
 * that use them. Callers set the mode flags with Configure, then call Apply or ApplyOpenForms to
 * restyle a control tree, since the colour properties are only read at that moment. AccessibleForm
 * restyles every child as it is added. When the form is shown, it moves the bottom row of buttons
 * into a docked action panel and grows or scrolls the form to fit its content. AccessibleDialog
 * builds message boxes on that form, and GoalAlertForm swallows typing keys until OK is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
namespace WriterApp;

internal static class AccessibilityVisuals{
 static readonly Color LightBackground=Color.FromArgb(247,249,252),LightSurface=Color.White,LightText=Color.FromArgb(17,24,39),LightBorder=Color.FromArgb(45,86,120),DyslexiaBackground=Color.FromArgb(255,253,235),DyslexiaSurface=Color.FromArgb(255,254,244),DarkBackground=Color.FromArgb(18,18,18),DarkSurface=Color.FromArgb(32,32,32),DarkText=Color.White,DarkBorder=Color.FromArgb(135,206,235);
 internal static bool DarkMode{get;private set;}
 internal static bool DyslexiaMode{get;private set;}
 /// <summary>
 /// Builds a new Font on each read. Dyslexia mode uses 11pt Verdana; otherwise the message-box
 /// family is used at no less than 10pt.
 /// </summary>
 internal static Font InterfaceFont=>SafeFont(DyslexiaMode?"Verdana":SystemFonts.MessageBoxFont.Name,DyslexiaMode?11:Math.Max(10,SystemFonts.MessageBoxFont.Size));
 /// <summary>
 /// Only stores the flags. Existing controls keep their old colours until Apply or ApplyOpenForms
 /// runs.
 /// </summary>
 internal static void Configure(bool darkMode,bool dyslexiaMode){DarkMode=darkMode;DyslexiaMode=dyslexiaMode;}
 /// <summary>
 /// Precedence is Windows high contrast, then dark, then dyslexia, then light. Dyslexia mode
 /// changes only the background and surface tints, so text keeps the light-mode colour.
 /// </summary>
 internal static Color Background=>SystemInformation.HighContrast?SystemColors.Control:DarkMode?DarkBackground:DyslexiaMode?DyslexiaBackground:LightBackground;
 internal static Color Surface=>SystemInformation.HighContrast?SystemColors.Window:DarkMode?DarkSurface:DyslexiaMode?DyslexiaSurface:LightSurface;
 internal static Color TextColor=>SystemInformation.HighContrast?SystemColors.ControlText:DarkMode?DarkText:LightText;
 internal static Color WindowTextColor=>SystemInformation.HighContrast?SystemColors.WindowText:DarkMode?DarkText:LightText;
 internal static Color BorderColor=>SystemInformation.HighContrast?SystemColors.Highlight:DarkMode?DarkBorder:LightBorder;
 /// <summary>
 /// If constructing the requested font throws, it falls back to the message-box family at the same
 /// size and style.
 /// </summary>
 static Font SafeFont(string name,float size,FontStyle style=FontStyle.Regular){try{return new Font(name,size,style);}catch{return new Font(SystemFonts.MessageBoxFont.FontFamily,size,style);}}
 internal static void ApplyOpenForms(){foreach(Form f in Application.OpenForms)Apply(f);}
 /// <summary>
 /// Styles the root first and then recurses depth-first, skipping a null or disposed root.
 /// </summary>
 internal static void Apply(Control root){
  if(root==null||root.IsDisposed)return;
  ApplyOne(root);
  foreach(Control c in root.Controls)Apply(c);
 }
 static void ApplyOne(Control control){
  // These two control types keep their own fonts and colours and are left untouched.
  if(control is AccessibleRichTextBox||control is PaperCanvas)return;
  // Keeps the control's style and raises its size to a floor: in normal mode a 9pt font becomes
  // 10pt while 12pt stays 12pt. Dyslexia mode also switches the family to Verdana.
  if(!(control is WriterForm)&&!(control is PaperCanvas)){float size=DyslexiaMode?11:10;Font font=control.Font??SystemFonts.MessageBoxFont;string family=DyslexiaMode?"Verdana":font.FontFamily.Name;control.Font=SafeFont(family,Math.Max(size,font.Size),font.Style);}
  // Input controls get the Surface/WindowText pair so they stand out from the surrounding
  // Background/TextColor.
  bool editable=control is TextBoxBase||control is ListBox||control is ComboBox||control is NumericUpDown||control is DateTimePicker;
  control.BackColor=editable?Surface:Background;control.ForeColor=editable?WindowTextColor:TextColor;
  // Visual styles must be turned off or the custom back colour is ignored. A flat style with a 2px
  // border keeps the edge visible, and height is raised to at least 32.
  if(control is Button button){button.UseVisualStyleBackColor=false;button.BackColor=Surface;button.ForeColor=WindowTextColor;button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=BorderColor;button.FlatAppearance.BorderSize=2;button.Height=Math.Max(32,button.Height);}
  if(control is CheckBox check){check.UseVisualStyleBackColor=false;check.BackColor=Background;check.ForeColor=TextColor;}
  if(control is RadioButton radio){radio.UseVisualStyleBackColor=false;radio.BackColor=Background;radio.ForeColor=TextColor;}
  if(control is TabPage page){page.BackColor=Background;page.ForeColor=TextColor;}
  // Status strips get a larger 12pt font in the interface family.
  if(control is ToolStrip strip){strip.BackColor=Background;strip.ForeColor=TextColor;strip.Font=control is StatusStrip?SafeFont(InterfaceFont.FontFamily.Name,12):InterfaceFont;}
 }
}

internal class AccessibleForm:Form{
 public AccessibleForm(){Font=AccessibilityVisuals.InterfaceFont;BackColor=AccessibilityVisuals.Background;ForeColor=AccessibilityVisuals.TextColor;ControlAdded+=ChildAdded;}
 /// <summary>
 /// Subscribes to each added child as well, so controls nested later at any depth are styled too.
 /// </summary>
 void ChildAdded(object sender,ControlEventArgs e){AccessibilityVisuals.Apply(e.Control);e.Control.ControlAdded+=ChildAdded;}
 /// <summary>
 /// Styling and layout run before base.OnShown raises Shown, so Shown handlers such as focus
 /// setting see the final layout.
 /// </summary>
 protected override void OnShown(EventArgs e){AccessibilityVisuals.Apply(this);EnsureDialogSpace();base.OnShown(e);}
 internal void EnsureDialogSpace(){
  if(this is WriterForm)return;
  // The accept and cancel buttons are captured before the buttons are moved, then reassigned
  // afterwards.
  IButtonControl accept=AcceptButton,cancel=CancelButton;
  Button[] buttons=Controls.OfType<Button>().Where(b=>b.Visible&&b.Dock==DockStyle.None).ToArray();
  if(buttons.Length>0){
   // Buttons whose Top lies within one font height of the lowest button form the action row.
   int lastRow=buttons.Max(b=>b.Top),padding=12;
   // Sorting by Left descending suits the right-to-left flow. Yes at 258, No at 378 and Cancel at
   // 498 are added as Cancel, No, Yes, so they still read Yes, No, Cancel from left to right.
   Button[] row=buttons.Where(b=>Math.Abs(b.Top-lastRow)<Font.Height).OrderByDescending(b=>b.Left).ToArray();
   FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,Padding=new Padding(padding),Name="DialogActions"};
   foreach(Button button in row){Controls.Remove(button);button.AutoSize=true;button.MinimumSize=new Size(110,36);button.Margin=new Padding(5);panel.Controls.Add(button);}
   Controls.Add(panel);
   int contentBottom=Controls.Cast<Control>().Where(c=>c.Visible&&c.Dock==DockStyle.None).Select(c=>c.Bottom).DefaultIfEmpty(0).Max();
   // The form only grows. A 208px content bottom plus a 70px panel plus 18 gives 296, so a 330px
   // client height stays as it is.
   ClientSize=new Size(ClientSize.Width,Math.Max(ClientSize.Height,contentBottom+panel.PreferredSize.Height+18));
  }
  AcceptButton=accept;CancelButton=cancel;
  var content=Controls.Cast<Control>().Where(c=>c.Visible&&c.Dock==DockStyle.None).ToArray();
  if(content.Length==0)return;
  // The margin is at least 18px, or the font height when that is larger.
  int margin=Math.Max(18,Font.Height);
  int right=Math.Max(ClientSize.Width,content.Max(c=>c.Right)+margin);
  int bottom=Math.Max(ClientSize.Height,content.Max(c=>c.Bottom)+margin);
  Rectangle wa=Screen.FromControl(this).WorkingArea;
  Size chrome=Size-ClientSize;
  // The size is clamped to the screen's working area minus the window chrome and a 24px gap.
  ClientSize=new Size(Math.Min(right,wa.Width-chrome.Width-24),Math.Min(bottom,wa.Height-chrome.Height-24));
  AutoScroll=false;
  // When clamping cut off content, the loose controls move into a filling, scrollable host whose
  // scroll extent covers them all.
  if(right>ClientSize.Width||bottom>ClientSize.Height){
   Panel host=new Panel{Dock=DockStyle.Fill,AutoScroll=true,AutoScrollMinSize=new Size(content.Max(c=>c.Right)+margin,content.Max(c=>c.Bottom)+margin)};
   foreach(Control child in content){Controls.Remove(child);host.Controls.Add(child);}
   Controls.Add(host);host.BringToFront();
  }
 }
}

internal static class AccessibleDialog{
 public static DialogResult Show(IWin32Window owner,string title,string message,MessageBoxButtons buttons){
  using Form f=Create(title,message,buttons);
  return f.ShowDialog(owner);
 }
 /// <summary>
 /// Button positions depend on the count: OK alone at 498; Yes/No at 378 and 498; Yes/No/Cancel at
 /// 258, 378 and 498. The message sits in a read-only text box that screen readers can move
 /// through.
 /// </summary>
 internal static Form Create(string title,string message,MessageBoxButtons buttons){
  Form f=DialogLayout.Form(title,640,330);
  f.AccessibleName=title+". "+message;
  f.AccessibleDescription=message;
  TextBox text=new TextBox{Left=18,Top=18,Width=590,Height=190,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=message,AccessibleName=L.T("Poruka: ","Poruka: ","Message: ")+message,AccessibleDescription=message,TabIndex=0};
  f.Controls.Add(text);
  List<Button> b=new List<Button>();
  if(buttons==MessageBoxButtons.OK)b.Add(DialogLayout.Button(L.T("U redu","U redu","OK"),498,225,DialogResult.OK));
  else{
   b.Add(DialogLayout.Button(L.T("Da","Da","Yes"),buttons==MessageBoxButtons.YesNoCancel?258:378,225,DialogResult.Yes));
   b.Add(DialogLayout.Button(L.T("Ne","Ne","No"),buttons==MessageBoxButtons.YesNoCancel?378:498,225,DialogResult.No));
   if(buttons==MessageBoxButtons.YesNoCancel)b.Add(DialogLayout.Button(L.T("Odustani","Otkaži","Cancel"),498,225,DialogResult.Cancel));
  }
  foreach(Button x in b)f.Controls.Add(x);
  f.AcceptButton=b[0];
  // OK maps Escape to its only button and Yes/No/Cancel maps it to Cancel. Yes/No leaves
  // CancelButton unset.
  if(buttons==MessageBoxButtons.OK)f.CancelButton=b[0];else if(buttons==MessageBoxButtons.YesNoCancel)f.CancelButton=b[b.Count-1];
  // Focusing and selecting the message on Shown lets a screen reader read it at once.
  f.Shown+=(_,_)=>{text.Focus();text.SelectAll();};
  return f;
 }
 /// <summary>
 /// Reuses the three-button layout, renaming Yes and No to the given choices; Cancel keeps its
 /// label.
 /// </summary>
 public static DialogResult Choose(IWin32Window owner,string title,string message,string first,string second){
  using Form f=Create(title,message,MessageBoxButtons.YesNoCancel);
  foreach(Button b in f.Controls.OfType<Button>()){
   if(b.DialogResult==DialogResult.Yes)b.Text=first;
   else if(b.DialogResult==DialogResult.No)b.Text=second;
   // The accessible name was set from the old label, so it is refreshed here with & mnemonic
   // markers removed.
   b.AccessibleName=b.Text.Replace("&","");
  }
  return f.ShowDialog(owner);
 }
 public static void Alert(IWin32Window owner,string title,string message)=>Show(owner,title,message,MessageBoxButtons.OK);
 public static DialogResult Ask(IWin32Window owner,string title,string message,MessageBoxButtons buttons)=>Show(owner,title,message,buttons);
 /// <summary>Forward-progress goal notification. Every typing key stays blocked until OK is clicked or activated.</summary>
 public static void GoalAlert(IWin32Window owner,string title,string message){using var form=new GoalAlertForm(title,message);form.ShowDialog(owner);}
}

/// <summary>Modal, non-dismissible goal notification. The OK button is the only action.</summary>
internal sealed class GoalAlertForm:AccessibleForm{
 /// <summary>
 /// The closing flag ensures only one close, even if a key and a click both confirm.
 /// </summary>
 readonly TextBox messageBox;readonly Button okButton;bool closing;
 /// <summary>
 /// Counts blocked keys; BlockingAnnouncementSequence counts announcements. Both are readable from
 /// inside the assembly.
 /// </summary>
 internal int KeySignalSequence{get;private set;}
 internal int BlockingAnnouncementSequence{get;private set;}

 public GoalAlertForm(string title,string message){
  Text=title;Width=660;Height=350;StartPosition=FormStartPosition.CenterParent;
  MinimizeBox=false;MaximizeBox=false;ShowInTaskbar=true;TopMost=true;
  AutoScaleMode=AutoScaleMode.Font;Font=SystemFonts.MessageBoxFont;KeyPreview=true;
  AccessibleRole=AccessibleRole.Dialog;AccessibleName=title+". "+message;
  AccessibleDescription=message;

  // TabStop is false so focus stays on OK, while the message remains readable by clicking or by
  // screen-reader review.
  messageBox=new TextBox{Left=18,Top=18,Width=605,Height=205,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=message,AccessibleName=L.T("Važna poruka: ","Važna poruka: ","Important message: ")+message,AccessibleDescription=message,TabIndex=1,TabStop=false};
  // DialogResult.None stops a click from closing the form directly; every close goes through
  // ConfirmAndClose.
  okButton=DialogLayout.Button(L.T("U redu","U redu","OK"),513,240,DialogResult.None);
  okButton.TabIndex=0;
  okButton.AccessibleDescription=L.T("Zatvara obavijest i dopušta nastavak pisanja.","Zatvara obaveštenje i dopušta nastavak pisanja.","Closes the notification and allows writing to continue.");
  okButton.Click+=(_,_)=>ConfirmAndClose();
  Controls.AddRange(new Control[]{messageBox,okButton});
  AcceptButton=okButton;CancelButton=okButton;
 }

 /// <summary>
 /// base.OnShown runs first so the inherited styling and layout finish before OK is focused.
 /// </summary>
 protected override void OnShown(EventArgs e){
  base.OnShown(e);
  SystemSounds.Exclamation.Play();
  Activate();BringToFront();
  string announcement=L.T("Tipke za pisanje su blokirane. Za nastavak pisanja pritisnite U redu.","Tasteri za pisanje su blokirani. Za nastavak pisanja pritisnite U redu.","Writing keys are blocked. To continue writing, press OK.");
  // The blocking notice is placed in OK's name and description so it is read out when focus lands
  // there. The NameChange event then prompts a re-read.
  okButton.AccessibleName=announcement;
  okButton.AccessibleDescription=announcement;
  BlockingAnnouncementSequence++;
  okButton.Select();okButton.Focus();
  AccessibilityNotifyClients(AccessibleEvents.NameChange,-1);
 }

 protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
  // Keys are split into key code and modifiers. A plain key confirms only when it is Enter,
  // Escape, or Space with OK focused.
  Keys key=keyData&Keys.KeyCode,modifiers=keyData&Keys.Modifiers;
  if(modifiers==Keys.None){
   switch(key){
    case Keys.Enter:
    case Keys.Escape:
      ConfirmAndClose();
      return true;
    case Keys.Space when ActiveControl==okButton:
      ConfirmAndClose();
      return true;
   }
  }
  // Tab and Ctrl+F4 keep their default handling. Every other key beeps, returns focus to OK and is
  // swallowed.
  if(key==Keys.Tab||(modifiers==Keys.Control&&key==Keys.F4))return base.ProcessCmdKey(ref msg,keyData);
  PlayBlockedKeySignal();okButton.Focus();return true;
 }

 protected override bool ProcessDialogKey(Keys keyData){
  Keys key=keyData&Keys.KeyCode;
  // Handles plain Enter or Escape here as well, in case they arrive without passing through
  // ProcessCmdKey.
  if((keyData&Keys.Modifiers)==Keys.None&&(key==Keys.Enter||key==Keys.Escape)){ConfirmAndClose();return true;}
  return base.ProcessDialogKey(keyData);
 }

 void ConfirmAndClose(){if(closing||IsDisposed)return;closing=true;DialogResult=DialogResult.OK;Close();}
 /// <summary>
 /// Simulates Enter with an empty message and reports whether the form ended with an OK result.
 /// </summary>
 internal bool ActivateDefaultActionForTest(){var message=new Message();ProcessCmdKey(ref message,Keys.Enter);return DialogResult==DialogResult.OK;}
 internal bool OkHasInitialFocusForTest=>ActiveControl==okButton;
 /// <summary>
 /// Sound failures are ignored, but the counter is still incremented.
 /// </summary>
 internal void PlayBlockedKeySignal(){KeySignalSequence++;try{SystemSounds.Beep.Play();}catch{}}
}

internal static class DialogLayout{
 /// <summary>
 /// Builds a fixed-size, centred dialog on AccessibleForm, so it receives the same styling and
 /// button-row layout when shown.
 /// </summary>
 public static Form Form(string title,int width,int height){return new AccessibleForm{Text=title,ClientSize=new Size(width,height),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,AutoScaleMode=AutoScaleMode.Font,Font=AccessibilityVisuals.InterfaceFont};}
 public static Label Label(string text,int left,int top,int width){return new Label{Text=text,Left=left,Top=top,Width=width,AutoSize=false};}
 /// <summary>
 /// Buttons start at 110x30 with the label as their accessible name. EnsureDialogSpace later raises
 /// the minimum height to 36.
 /// </summary>
 public static Button Button(string text,int left,int top,DialogResult result=DialogResult.None){return new Button{Text=text,Left=left,Top=top,Width=110,Height=30,DialogResult=result,AccessibleName=text};}
}
