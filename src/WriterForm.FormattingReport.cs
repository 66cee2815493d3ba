/*
 * Builds a three-font sample text in the editor and posts simulated arrow-key messages to it.
 * After each key it appends the caret position, the probed formatting, the last spoken text and
 * the status and label text to a report. RemapRange separately moves a revision range through an
 * old-to-new offset map after an edit.
 */
using System;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WeCantSpell.Hunspell;

namespace WriterApp {
internal sealed partial class WriterForm : AccessibleForm {
    /// <summary>
    /// Clamps start to 0..oldLength and end to start..oldLength, so map needs oldLength+1 entries;
    /// for example start 2, length 3 and oldLength 4 give end 4. Deletions collapse to length 0,
    /// and every other kind keeps a length of at least 1.
    /// </summary>
    private static void RemapRange(RevisionInfo value,int[] map,int oldLength) {
        int start=Math.Max(0,Math.Min(value.start,oldLength)),end=Math.Max(start,Math.Min(value.start+Math.Max(0,value.length),oldLength));
        value.start=map[start];value.length=value.kind=="delete"?0:Math.Max(1,map[end]-map[start]);
    }

    internal string BuildFormattingLiveReport() {
        var pieces=new StringBuilder();
        NewDocument(false);loading=true;editor.Clear();
        editor.SelectionFont=SafeFont("Arial",MinimumDisplayFontSize,FontStyle.Regular);editor.AppendText("ab ");
        editor.SelectionFont=SafeFont("Arial",MinimumDisplayFontSize,FontStyle.Bold);editor.AppendText("cd");
        editor.SelectionFont=SafeFont("Times New Roman",16,FontStyle.Regular);editor.AppendText(" ef\ngh");
        // The snapshot is taken while loading is still set, so it matches the finished sample.
        previousText=editor.Text;previousLength=editor.TextLength;loading=false;
        Activate();FocusWritingArea();editor.Select(0,0);Application.DoEvents();
        for(int step=0;step<8;step++) {
            PostMessage(editor.Handle,WmKeyDown,(IntPtr)0x27,(IntPtr)0x014D0001);PostMessage(editor.Handle,WmKeyUp,(IntPtr)0x27,(IntPtr)unchecked((int)0xC14D0001));
            // Pumps messages for about 500 ms (25 × 20 ms) so the posted keys are handled before
            // the state is read.
            for(int wait=0;wait<25;wait++) {Application.DoEvents();Thread.Sleep(20);}
            // At the end of the text the caret index equals TextLength, so the probe reads the
            // last character instead.
            FontStyle chosenStyle;string chosenFamily;float chosenSize;bool ok=RichTextFormatProbe.TryRead(editor,Math.Min(editor.SelectionStart,editor.TextLength-1),out chosenStyle,out chosenFamily,out chosenSize);
            pieces.AppendLine("caret="+editor.SelectionStart+" probe="+ok+" "+chosenStyle+" "+chosenFamily+" "+chosenSize+" speech="+EditorSpeech.Last+" status="+status.AccessibleName+" label="+targetLabel.Text);
        }
        // 40 and 38 are the down and up arrows, and each gets its own scan code folded into
        // lParam.
        foreach(int key in new[]{40,38}) {int scan=key==40?0x50:0x48;PostMessage(editor.Handle,WmKeyDown,(IntPtr)key,(IntPtr)(unchecked((int)0x01000001)|(scan<<16)));PostMessage(editor.Handle,WmKeyUp,(IntPtr)key,(IntPtr)(unchecked((int)0xC1000001)|(scan<<16)));
            for(int wait=0;wait<25;wait++) {Application.DoEvents();Thread.Sleep(20);}
            pieces.AppendLine("key="+(key==40?"Down":"Up")+" caret="+editor.SelectionStart+" speech="+EditorSpeech.Last);}
        return pieces.ToString();
    }
}
} // namespace WriterApp
