/*
 * Shows a modal dialog that maps a LineSpacingInfo onto a six-item list (three presets, At least,
 * Exactly, Multiple), a value box and before and after spacing, and returns a new LineSpacingInfo
 * through the out parameter on OK. The change handler keeps the value box in step with the list.
 */
using System;
using System.Windows.Forms;

namespace WriterApp {
	// Mogućnosti proreda, kao u Wordu: jednostruko, 1,5, dvostruko, najmanje,
	// točno, višestruko, te razmak prije i poslije odlomka. Sve izražava jednu
	// LineSpacingInfo.
	internal static class LineSpacingDialog {
		public static bool Show(IWin32Window owner,LineSpacingInfo current,out LineSpacingInfo result) {
			// Set first so the out parameter holds the unchanged value when the dialog is
			// cancelled.
			result=current;
			using(var f=DialogLayout.Form(L.T("Mogućnosti proreda","Mogućnosti proreda","Line spacing options"),560,330)) {
				string kindLabel=L.T("Prored:","Prored:","Line spacing:");
				var kind=new ComboBox{Left=18,Top=40,Width=250,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=kindLabel};
				kind.Items.AddRange(new[] {L.T("Jednostruki","Jednostruki","Single"),"1,5 "+L.T("redaka","redova","lines"),L.T("Dvostruki","Dvostruki","Double"),L.T("Najmanje","Najmanje","At least"),L.T("Točno","Tačno","Exactly"),L.T("Višestruki","Višestruki","Multiple")});
				// At-least and exact rules map straight to 3 and 4; a multiple within 0.01 of 1,
				// 1.5 or 2 picks a preset, so 1.15 falls to Multiple (5).
				int idx=current.Rule==LineSpacingRule.AtLeast?3:current.Rule==LineSpacingRule.Exact?4:Math.Abs(current.Value-1f)<0.01f?0:Math.Abs(current.Value-1.5f)<0.01f?1:Math.Abs(current.Value-2f)<0.01f?2:5;
				kind.SelectedIndex=idx;
				string valueLabel=L.T("Vrijednost (redci ili točke):","Vrednost (redovi ili tačke):","Value (lines or points):");
				// Clamped because NumericUpDown throws on a Value outside its range.
				var value=new NumericUpDown{Left=290,Top=40,Width=150,Minimum=0.5M,Maximum=200,DecimalPlaces=2,Increment=0.5M,Value=(decimal)Math.Max(0.5f,Math.Min(200f,current.Value)),AccessibleName=valueLabel};
				string beforeLabel=L.T("Razmak prije odlomka (točke):","Razmak pre pasusa (tačke):","Space before paragraph (points):");
				string afterLabel=L.T("Razmak nakon odlomka (točke):","Razmak posle pasusa (tačke):","Space after paragraph (points):");
				var before=new NumericUpDown{Left=18,Top=125,Width=150,Minimum=0,Maximum=200,DecimalPlaces=1,Value=(decimal)Math.Min(200f,current.Before),AccessibleName=beforeLabel};
				var after=new NumericUpDown{Left=290,Top=125,Width=150,Minimum=0,Maximum=200,DecimalPlaces=1,Value=(decimal)Math.Min(200f,current.After),AccessibleName=afterLabel};
				f.Controls.AddRange(new Control[] {DialogLayout.Label(kindLabel,18,15,250),kind,DialogLayout.Label(valueLabel,290,15,250),value,DialogLayout.Label(beforeLabel,18,100,260),before,DialogLayout.Label(afterLabel,290,100,260),after});
				EventHandler change=(_,__)=>{
					int v=kind.SelectedIndex; value.Enabled=v>=3;
					// For At least and Exactly a value under 6 is taken as a line multiple and
					// replaced by 12 points; for Multiple a value over 6 is reset to 1.15, so
					// Double then Exactly shows 12.
					if(v==0) value.Value=1; else if(v==1) value.Value=1.5M; else if(v==2) value.Value=2; else if((v==3||v==4)&&value.Value<6) value.Value=12; else if(v==5&&value.Value>6) value.Value=1.15M;
				};
				// Only Enabled is set at start, without running change, so a preset does not
				// overwrite the stored value.
				kind.SelectedIndexChanged+=change; value.Enabled=idx>=3;
				Button ok=DialogLayout.Button(L.T("U redu","U redu","OK"),310,230,DialogResult.OK),cancel=DialogLayout.Button(L.T("Odustani","Otkaži","Cancel"),430,230,DialogResult.Cancel); f.Controls.AddRange(new Control[] {ok,cancel});f.AcceptButton=ok;f.CancelButton=cancel;
				f.Shown+=(_,__)=>kind.Focus();
				if(f.ShowDialog(owner)!=DialogResult.OK) return false;
				// Items 0, 1, 2 and 5 all become Multiple, using the value the presets wrote.
				var rule=kind.SelectedIndex==3?LineSpacingRule.AtLeast:(kind.SelectedIndex==4?LineSpacingRule.Exact:LineSpacingRule.Multiple);
				float spacingValue=(float)value.Value;
				// A typed multiple is capped at 6, so 10 is stored as 6.
				if(rule==LineSpacingRule.Multiple) spacingValue=Math.Min(6f,spacingValue);
				result=new LineSpacingInfo{Rule=rule,Value=spacingValue,Before=(float)before.Value,After=(float)after.Value};
				return true;
			}
		}
	}
}
