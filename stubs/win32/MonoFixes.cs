/*
 * Stand-in for the Windows rich-edit control (RICHEDIT50W in msftedit.dll) where Mono's managed
 * RichTextBox, which the program gets in its place, behaves otherwise, and for Windows's menu mode
 * where Mono's menus do: patched at run time with Harmony as soon as the bridge loads (the main
 * editor and every hidden box load it when their window is made, before any RTF passes through
 * them).
 * - RTF written: letters past Latin-1 as \uN with an ANSI fallback, not Mono's invalid \'17E;
 *   characters of code page 1252 as \'hh of that code page; a form feed as \page.
 * - RTF written gives each paragraph its alignment (\ql, \qr, \qc, \qj), and RTF read keeps \qj
 *   as justified (Mono centres it).
 * - RTF read: \page gives a form feed and \cell a tab, and the last \par of a whole document
 *   closes the final paragraph instead of adding an empty one, so a document keeps its text
 *   through Rtf and an RTF file through LoadFile; RTF inserted at the end leaves an empty last line after its final paragraph
 *   mark; RTF inserted inside a line ends the line at its first paragraph mark, so the rest of
 *   the line follows the inserted text, and the caret ends after it.
 * - A line break set, inserted or appended as "\r\n" or "\r" is kept as one "\n", so that
 *   positions count it once, as the rich-edit control does (Mono keeps "\r\n" as two).
 * - SelectionLength counts a line break inside the selection once, as SelectedText does.
 * - Text inserted or typed at the end of the text takes the format of its last character (Mono
 *   takes the one before it, so a run of one character there lost its format).
 * - Each run keeps its font and colour when the window is made (Mono then gives all the text the
 *   control's Font and ForeColor), so RTF given to a box before its window keeps its formatting.
 * - SelectionFont answers from the selection's runs also while the selection changes (Mono
 *   throws on an empty last line or loops past the selection's end), and a font set there is
 *   copied, as the control copies the format, so the caller may dispose it (Mono keeps the object).
 * - Undo of an insertion removes the inserted text and nothing more, and replacing the selection
 *   leaves the caret after the new text also where the new text made its line wrap, and does not
 *   fail where new lines shorten the caret's line.
 * - Lines wrap after a form feed, at the right edge of the formatting rectangle (EM_SETRECT) and
 *   at the line width of the target device (EM_SETTARGETDEVICE).
 * - A TextBox (the Windows edit control) numbers its lines from 0 in GetLineFromCharIndex, as the
 *   RichTextBox does (Mono's counts from 1), and keeps the height its layout gave it when its font
 *   changes.
 * - PrinterSettings.PrinterName takes the name of a printer CUPS does not have, and IsValid then
 *   says false, as on Windows (Mono throws NullReferenceException).
 * - Menus: a key that an open menu takes as input reaches its window, a menu bar given the focus
 *   answers the arrow keys, Enter and Escape, a drop-down that closes stops taking the keys, and a
 *   menu that closes with the focus gives it back to the control it came from.
 * - A box scrolled on a worker thread (a hidden box filled there) does not wait for the message
 *   loop of the UI thread, as on Windows: the X server's answer to the scroll is awaited under
 *   the Xlib lock that loop reads events under, so the loop cannot take it and drop it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;

namespace StandIn
{
    internal static class MonoFixes
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        const int MinorPage = 0x7a, MinorCell = 0x76, MinorJustify = 0x150;
        /// <summary>An alignment Mono does not know, marking lines read from \qj until Justified turns them left.</summary>
        const HorizontalAlignment Justify = (HorizontalAlignment)3;
        static readonly Type docType = typeof(TextBoxBase).Assembly.GetType("System.Windows.Forms.Document");
        static readonly Type lineType = docType.Assembly.GetType("System.Windows.Forms.Line");
        static readonly FieldInfo document = typeof(TextBoxBase).GetField("document", All);
        static readonly FieldInfo viewport = docType.GetField("viewport_width", All), wraps = docType.GetField("wrap", All),
            leftMargin = docType.GetField("left_margin", All), topMargin = docType.GetField("top_margin", All),
            rightMargin = docType.GetField("right_margin", All), lineText = lineType.GetField("text", All), lineNo = lineType.GetField("line_no", All),
            lineEnding = lineType.GetField("ending", All), lineAlign = lineType.GetField("alignment", All), alignShift = lineType.GetField("align_shift", All);
        static readonly FieldInfo selectionStart = docType.GetField("selection_start", All), selectionEnd = docType.GetField("selection_end", All),
            caretMarker = docType.GetField("caret", All), owner = docType.GetField("owner", All);
        static readonly Type markerType = selectionStart.FieldType;
        static readonly FieldInfo markerLine = markerType.GetField("line", All), markerPos = markerType.GetField("pos", All);
        static readonly MethodInfo getLine = docType.GetMethod("GetLine", All, null, new[] { typeof(int) }, null),
            combine = docType.GetMethod("Combine", All, null, new[] { typeof(int), typeof(int) }, null),
            split = docType.GetMethod("Split", All, null, new[] { lineType, typeof(int) }, null),
            positionCaret = docType.GetMethod("PositionCaret", All, null, new[] { lineType, typeof(int) }, null),
            addLine = docType.GetMethod("Add", All, null, new[] { typeof(int), typeof(string), typeof(Font), typeof(Color), lineEnding.FieldType }, null),
            toCaret = docType.GetMethod("SetSelectionToCaret", All), charIndex = docType.GetMethod("LineTagToCharIndex", All),
            updateMargins = docType.GetMethod("UpdateMargins", All), calculate = typeof(TextBoxBase).GetMethod("CalculateDocument", All),
            flushText = typeof(RichTextBox).GetMethod("FlushText", All);
        static readonly PropertyInfo lineCount = docType.GetProperty("Lines", All);
        static readonly Type tagType = docType.Assembly.GetType("System.Windows.Forms.LineTag");
        static readonly FieldInfo lineTags = lineType.GetField("tags", All), tagLine = tagType.GetField("line", All);
        static readonly PropertyInfo tagFont = tagType.GetProperty("Font", All);
        static readonly MethodInfo findTag = lineType.GetMethod("FindTag", All, null, new[] { typeof(int) }, null), nextTag = docType.GetMethod("NextTag", All);
        static readonly Type x11 = docType.Assembly.GetType("System.Windows.Forms.XplatUIX11");
        static readonly FieldInfo xlibLock = x11.GetField("XlibLock", All);
        static PropertyInfo minor;
        static readonly Encoding ansi = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        static readonly PropertyInfo keyboardCapture = typeof(Application).GetProperty("KeyboardCapture", All);
        static readonly MethodInfo sendMessage = docType.Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("SendMessage", All, null, new[] { typeof(Message).MakeByRefType() }, null),
            setActive = typeof(ToolStripManager).GetMethod("SetActiveToolStrip", All), topLevel = typeof(ToolStrip).GetMethod("GetTopLevelToolStrip", All),
            dismiss = typeof(ToolStrip).GetMethod("Dismiss", All, null, new[] { typeof(ToolStripDropDownCloseReason) }, null);
        /// <summary>The control that had the focus before a menu took it.</summary>
        static Control beforeMenu;

        /// <summary>The format rectangle and target line width a box was given; Line 0 wraps to the window.</summary>
        sealed class Wrap { public int Left, Right, Line; }
        static readonly ConditionalWeakTable<object, Wrap> wrapping = new ConditionalWeakTable<object, Wrap>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Apply()
        {
            var harmony = new Harmony("writepad.standin.richedit");
            Func<string, HarmonyMethod> own = name => new HarmonyMethod(typeof(MonoFixes).GetMethod(name, All));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "EmitRTFText"), own("WriteText"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "SpecialChar"), own("ReadSpecial"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "FlushText"), own("BreakInsideLine"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "HandleControl"), own("ReadJustify"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "InsertRTFFromStream", new[] { typeof(System.IO.Stream), typeof(int), typeof(int),
                typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }), postfix: own("Justified"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "GenerateRTF"), transpiler: own("WriteAlignment"));
            harmony.Patch(AccessTools.PropertySetter(typeof(RichTextBox), "Rtf"), postfix: own("CloseLastParagraph"));
            harmony.Patch(AccessTools.Method(typeof(RichTextBox), "LoadFile", new[] { typeof(System.IO.Stream), typeof(RichTextBoxStreamType) }), postfix: own("LoadedRtf"));
            harmony.Patch(AccessTools.PropertySetter(typeof(RichTextBox), "SelectedRtf"), own("InsertionStart"), own("EndWithEmptyLine"));
            harmony.Patch(AccessTools.Method(typeof(TextBoxBase), "OnHandleCreated"), own("KeepRuns"));
            harmony.Patch(AccessTools.PropertySetter(typeof(RichTextBox), "Text"), own("OneBreak"));
            harmony.Patch(AccessTools.PropertySetter(typeof(RichTextBox), "SelectedText"), own("OneBreak"));
            harmony.Patch(AccessTools.Method(typeof(TextBoxBase), "AppendText"), own("OneBreak"));
            harmony.Patch(AccessTools.Method(docType, "SelectionLength"), own("SelectionLength"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(RichTextBox), "SelectionFont"), own("SelectionFont"));
            harmony.Patch(AccessTools.PropertySetter(typeof(RichTextBox), "SelectionFont"), own("CopyFont"));
            harmony.Patch(findTag, transpiler: own("LastCharacter"));
            harmony.Patch(AccessTools.Method(docType, "ReplaceSelection"), own("StartBefore"), own("CaretAfter"));
            Type undo = docType.Assembly.GetType("System.Windows.Forms.UndoManager");
            harmony.Patch(AccessTools.Method(undo, "Undo"), transpiler: own("UndoInsertion"));
            harmony.Patch(AccessTools.Method(undo, "Insert", new[] { lineType, typeof(int), lineType, typeof(bool) }), transpiler: own("UndoDeletion"));
            harmony.Patch(AccessTools.Method(lineType, "RecalculateLine", new[] { typeof(Graphics), docType, typeof(bool) }), transpiler: own("WrapWidth"));
            harmony.Patch(AccessTools.Method(typeof(TextBoxBase), "GetLineFromCharIndex"), postfix: own("LineFromZero"));
            harmony.Patch(AccessTools.Method(typeof(TextBoxBase), "SetBoundsCore"), own("KeepHeight"));
            harmony.Patch(AccessTools.Method(typeof(PrinterSettings).Assembly.GetType("System.Drawing.Printing.PrintingServicesUnix"), "LoadPrinterSettings"), own("KnownPrinter"));
            harmony.Patch(AccessTools.Method(typeof(Control), "PreProcessControlMessageInternal"), postfix: own("KeyToMenu"));
            harmony.Patch(AccessTools.Method(typeof(Control), "WmSetFocus"), postfix: own("MenuTakesFocus"));
            harmony.Patch(dismiss, postfix: own("MenuDismissed"));
            harmony.Patch(AccessTools.Method(typeof(ToolStripDropDown), "Close", new[] { typeof(ToolStripDropDownCloseReason) }), postfix: own("DropDownClosed"));
            harmony.Patch(AccessTools.Method(x11, "ScrollWindow", new[] { typeof(IntPtr), typeof(Rectangle), typeof(int), typeof(int), typeof(bool) }),
                own("LockXlib"), finalizer: own("UnlockXlib"));
        }

        /// <summary>
        /// A key that the open menu takes as input reaches the menu's window, as Windows dispatches
        /// it (Mono's message loop drops it), so the menu's KeyDown handlers see it.
        /// </summary>
        static void KeyToMenu(Control __instance, ref Message msg, ref PreProcessControlState __result)
        {
            if (__result != PreProcessControlState.MessageNeeded || msg.Msg != 0x100 && msg.Msg != 0x104
                || __instance != keyboardCapture.GetValue(null, null)) return;
            sendMessage.Invoke(null, new object[] { msg });
            __result = PreProcessControlState.MessageProcessed;
        }

        /// <summary>
        /// A menu that takes the focus remembers the control it came from, and a menu bar that
        /// takes it answers the menu keys, as on Windows (Mono's only in its keyboard mode).
        /// </summary>
        static void MenuTakesFocus(Control __instance, ref Message m)
        {
            if (!(__instance is ToolStrip)) return;
            Control from = Control.FromHandle(m.WParam);
            if (from != null && !(from is ToolStrip)) beforeMenu = from;
            if (__instance is MenuStrip) setActive.Invoke(null, new object[] { __instance, true });
        }

        /// <summary>A menu that closes while it holds the focus gives it back to the control it came from, as on Windows.</summary>
        static void MenuDismissed(ToolStrip __instance)
        {
            if (__instance.Focused && beforeMenu != null && beforeMenu.CanFocus) beforeMenu.Focus();
        }

        /// <summary>
        /// A drop-down closed while it takes the keys ends the menus, unless another menu took them
        /// or it opened again meanwhile (a click on its parent item closes it, then opens it again):
        /// Windows leaves menu mode there, Mono keeps sending the keys to the hidden menu.
        /// </summary>
        static void DropDownClosed(ToolStripDropDown __instance)
        {
            Func<bool> hiddenWithKeys = () => !__instance.Visible && __instance == keyboardCapture.GetValue(null, null);
            if (!hiddenWithKeys()) return;
            __instance.BeginInvoke((Action)delegate
            {
                if (hiddenWithKeys())
                    foreach (object menu in new[] { __instance, topLevel.Invoke(__instance, null) })
                        dismiss.Invoke(menu, new object[] { ToolStripDropDownCloseReason.CloseCalled });
            });
        }

        /// <summary>
        /// ScrollWindow copies the window's pixels, then waits for the X server's GraphicsExpose or
        /// NoExpose event. Another thread's message loop reads events under this lock and drops
        /// those, so off that thread the wait could last for good; under the lock it cannot.
        /// </summary>
        static void LockXlib()
        {
            Monitor.Enter(xlibLock.GetValue(null));
        }

        /// <summary>Releases the lock LockXlib took, also when ScrollWindow throws.</summary>
        static void UnlockXlib()
        {
            Monitor.Exit(xlibLock.GetValue(null));
        }

        /// <summary>Text given to a RichTextBox keeps each line break as one "\n".</summary>
        static void OneBreak(object __instance, ref string __0)
        {
            if (__instance is RichTextBox && __0 != null) __0 = __0.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// A RichTextBox keeps each run's font and colour when its window is made, as the control
        /// does: Mono then gives all its text the control's Font and ForeColor if either changed
        /// before, as RichTextBox's constructor always does, so a copy given RTF first (to print)
        /// lost its fonts. A Font set later still reaches all the text through RichTextBox's setter.
        /// </summary>
        static void KeepRuns(TextBoxBase __instance, ref bool ___delayed_font_or_color_change)
        {
            if (__instance is RichTextBox) ___delayed_font_or_color_change = false;
        }

        /// <summary>TextBoxBase answers Line.LineNo, which starts at 1; RichTextBox overrides it with LineNo - 1.</summary>
        static void LineFromZero(ref int __result)
        {
            __result--;
        }

        /// <summary>
        /// A text box keeps the height its parent's layout gave it, as the edit control does: Mono
        /// keeps only a height set by hand, and a new font (the program restyles each window as
        /// it is shown) shrinks a docked multiline box back to one line.
        /// </summary>
        static void KeepHeight(int height, ref int ___requested_height)
        {
            ___requested_height = height;
        }

        /// <summary>
        /// Settings are read only for a printer CUPS has: Mono looks any other name up and throws on
        /// the missing entry, where Windows takes the name and answers IsValid with false.
        /// </summary>
        static bool KnownPrinter(string printer, Hashtable ___installed_printers)
        {
            // Listing the installed printers fills Mono's table of them the first time.
            return !string.IsNullOrEmpty(printer) && (___installed_printers.Count > 0 || PrinterSettings.InstalledPrinters.Count > 0)
                && ___installed_printers.ContainsKey(printer);
        }

        /// <summary>Writes a run of text into RTF as the rich-edit control does.</summary>
        static bool WriteText(StringBuilder rtf, string text)
        {
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                else if (c == '\f') rtf.Append("\\page ");
                else if (c < 0x80) rtf.Append(c);
                else
                {
                    byte[] code = null;
                    try { code = ansi.GetBytes(c.ToString()); if (ansi.GetString(code) != c.ToString()) code = null; }
                    catch (ArgumentException) { }
                    if (code != null && code.Length == 1) rtf.Append("\\'").Append(code[0].ToString("x2"));
                    else rtf.Append("\\u").Append((short)c).Append(Fallback(c));
                }
            }
            return false;
        }

        /// <summary>The plain letter a reader without Unicode shows instead: č gives c, others '?'.</summary>
        static char Fallback(char c)
        {
            char first = char.IsSurrogate(c) ? '?' : c.ToString().Normalize(NormalizationForm.FormD)[0];
            return first < 0x80 && char.IsLetter(first) ? first : '?';
        }

        /// <summary>\page becomes a form feed in the text (Mono starts a paragraph), \cell a tab (Mono drops it).</summary>
        static bool ReadSpecial(object rtf, StringBuilder ___rtf_line)
        {
            int code = Minor(rtf);
            if (code != MinorPage && code != MinorCell) return true;
            ___rtf_line.Append(code == MinorPage ? '\f' : '\t');
            return false;
        }

        /// <summary>The minor code of the RTF control word being read.</summary>
        static int Minor(object rtf)
        {
            if (minor == null) minor = rtf.GetType().GetProperty("Minor", All);
            return (int)minor.GetValue(rtf, null);
        }

        /// <summary>
        /// RTF written: the first \pard and each \par go through FirstParagraph and NextParagraph,
        /// which add the paragraph alignment (Mono writes none).
        /// </summary>
        static IEnumerable<CodeInstruction> WriteAlignment(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction c in instructions)
            {
                yield return c;
                if (c.opcode != OpCodes.Ldstr || (string)c.operand != "\\pard" && (string)c.operand != "\\par") continue;
                bool first = (string)c.operand == "\\pard";
                if (first) foreach (OpCode load in new[] { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2 }) yield return new CodeInstruction(load);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MonoFixes), first ? "FirstParagraph" : "NextParagraph"));
            }
        }

        /// <summary>While RTF is written: the box's paragraph table, the paragraph reached and the alignment written last.</summary>
        static BoxState written;
        static int writtenParagraph;
        static short writtenAlign;

        /// <summary>RTF written from line and pos starts with the alignment of the paragraph there, unless left.</summary>
        static string FirstParagraph(string pard, RichTextBox box, object line, int pos)
        {
            written = BoxState.Of(box);
            writtenParagraph = written.ParagraphAt((int)charIndex.Invoke(document.GetValue(box), new[] { line, pos })) - 1;
            writtenAlign = 1;
            return NextParagraph(pard);
        }

        /// <summary>A paragraph mark is followed by \ql, \qr, \qc or \qj where the next paragraph's alignment differs, as the control writes it.</summary>
        static string NextParagraph(string par)
        {
            if (++writtenParagraph >= written.Starts.Count) return par;
            short align = written.Paragraph(written.Starts[writtenParagraph]).Align;
            if (align == writtenAlign) return par;
            writtenAlign = align;
            return par + "\\q" + "lrcj"[align - 1];
        }

        /// <summary>\qj read: Mono has no justified lines and centres them; the paragraph is marked Justify instead.</summary>
        static bool ReadJustify(RichTextBox __instance, object rtf, object ___rtf_style)
        {
            if (Minor(rtf) != MinorJustify) return true;
            flushText.Invoke(__instance, new[] { rtf, false });
            justifyRead = true;
            ___rtf_style.GetType().GetField("rtf_rtfalign", All).SetValue(___rtf_style, Justify);
            return false;
        }

        /// <summary>Whether RTF read since the last Justified held \qj.</summary>
        [ThreadStatic] static bool justifyRead;

        /// <summary>Lines read as justified show left aligned, and their paragraphs are justified in the paragraph table.</summary>
        static void Justified(RichTextBox __instance)
        {
            if (!justifyRead) return;
            justifyRead = false;
            object doc = document.GetValue(__instance);
            int lines = (int)lineCount.GetValue(doc, null);
            for (int n = 1, at = 0; n <= lines; n++)
            {
                object line = getLine.Invoke(doc, new object[] { n });
                if ((HorizontalAlignment)lineAlign.GetValue(line) == Justify)
                {
                    lineAlign.SetValue(line, HorizontalAlignment.Left);
                    alignShift.SetValue(line, 0);
                    BoxState.Of(__instance).SetParagraphs(at, at, para => { para.Align = 4; return para; });
                }
                at += Text(line).Length;
            }
        }

        /// <summary>
        /// A paragraph mark of RTF inserted inside a line ends the line there, so the rest of the
        /// line follows the inserted paragraphs (Mono leaves it at the end of the first one).
        /// </summary>
        static void BreakInsideLine(RichTextBox __instance, bool newline, int ___rtf_cursor_x, int ___rtf_cursor_y, bool ___reuse_line)
        {
            if (!newline || ___rtf_cursor_x == 0 && !___reuse_line) return;
            object doc = document.GetValue(__instance), line = getLine.Invoke(doc, new object[] { ___rtf_cursor_y });
            if (Text(line).Length > ___rtf_cursor_x) split.Invoke(doc, new[] { line, ___rtf_cursor_x });
        }

        /// <summary>
        /// A whole document read from RTF: Mono turns its last \par into an empty line of its own,
        /// where the control merges it into the document's final paragraph mark.
        /// </summary>
        static void CloseLastParagraph(RichTextBox __instance)
        {
            object doc = document.GetValue(__instance);
            int lines = (int)lineCount.GetValue(doc, null);
            if (lines < 2 || Text(getLine.Invoke(doc, new object[] { lines })).Length > 0) return;
            combine.Invoke(doc, new object[] { lines - 1, lines });
            positionCaret.Invoke(doc, new[] { getLine.Invoke(doc, new object[] { 1 }), 0 });
            toCaret.Invoke(doc, new object[] { true });
            if (__instance.IsHandleCreated) calculate.Invoke(__instance, null);
        }

        /// <summary>An RTF file loaded whole is read as a whole document set through Rtf.</summary>
        static void LoadedRtf(RichTextBox __instance, RichTextBoxStreamType fileType)
        {
            if (fileType == RichTextBoxStreamType.RichText) CloseLastParagraph(__instance);
        }

        /// <summary>
        /// RTF inserted at the end whose last paragraph ends in a line break: Mono keeps the break
        /// in the last line, where the control has an empty line after it for the caret. Wherever RTF
        /// replaces the selection, the caret ends after the inserted text.
        /// </summary>
        static void EndWithEmptyLine(RichTextBox __instance, int[] __state)
        {
            object doc = document.GetValue(__instance);
            int lines = (int)lineCount.GetValue(doc, null);
            StringBuilder last = Text(getLine.Invoke(doc, new object[] { lines }));
            if (last.Length > 0 && (last[last.Length - 1] == '\n' || last[last.Length - 1] == '\r'))
            {
                addLine.Invoke(doc, new object[] { lines + 1, "", __instance.Font, __instance.ForeColor, Enum.ToObject(lineEnding.FieldType, 1) });
                if (__instance.IsHandleCreated) calculate.Invoke(__instance, null);
            }
            __instance.Select(__state[0] + __instance.TextLength - __state[1], 0);
        }

        /// <summary>The selection's start and the length of the text outside it, before RTF replaces it.</summary>
        static void InsertionStart(RichTextBox __instance, out int[] __state)
        {
            __state = new[] { __instance.SelectionStart, __instance.TextLength - __instance.SelectionLength };
        }

        /// <summary>Mono adds every line end inside the selection twice; each line's text already holds its end.</summary>
        static bool SelectionLength(object __instance, ref int __result)
        {
            object start = selectionStart.GetValue(__instance), end = selectionEnd.GetValue(__instance);
            object first = markerLine.GetValue(start), last = markerLine.GetValue(end);
            int length = (int)markerPos.GetValue(end) - (int)markerPos.GetValue(start);
            for (int n = (int)lineNo.GetValue(first); n < (int)lineNo.GetValue(last); n++) length += Text(getLine.Invoke(__instance, new object[] { n })).Length;
            __result = length;
            return false;
        }

        /// <summary>A font set for the selection is copied, so disposing the caller's font leaves the text's.</summary>
        static void CopyFont(ref Font __0)
        {
            if (__0 != null) __0 = (Font)__0.Clone();
        }

        /// <summary>
        /// The font of the selection when all its runs share one (else null), or at a caret the
        /// font of the run before it; read from the document's selection markers only.
        /// </summary>
        static bool SelectionFont(RichTextBox __instance, ref Font __result)
        {
            object doc = document.GetValue(__instance);
            object start = selectionStart.GetValue(doc), end = selectionEnd.GetValue(doc);
            object first = markerLine.GetValue(start), last = markerLine.GetValue(end);
            int from = (int)markerPos.GetValue(start), to = (int)markerPos.GetValue(end), lastNo = (int)lineNo.GetValue(last);
            bool caret = lastNo < (int)lineNo.GetValue(first) || first == last && to <= from;
            object tag = TagAt(first, caret ? from : from + 1), stop = caret ? tag : TagAt(last, to);
            __result = tag == null ? __instance.Font : (Font)tagFont.GetValue(tag, null);
            for (; !caret && tag != null && tag != stop && __result != null; tag = nextTag.Invoke(doc, new[] { tag }))
                if ((int)lineNo.GetValue(tagLine.GetValue(tag)) > lastNo) break;
                else if (!__result.Equals(tagFont.GetValue(tag, null))) __result = null;
            if (stop != null && __result != null && !__result.Equals(tagFont.GetValue(stop, null))) __result = null;
            return false;
        }

        /// <summary>The run holding the character before pos on a line (its first run at 0 or past its end).</summary>
        static object TagAt(object line, int pos)
        {
            return findTag.Invoke(line, new object[] { pos }) ?? lineTags.GetValue(line);
        }

        /// <summary>
        /// Where the selection starts before it is replaced. The caret moves there first: Mono leaves
        /// it past the deleted text, and placing it on the shortened line then fails.
        /// </summary>
        static void StartBefore(object __instance, out int __state)
        {
            object start = selectionStart.GetValue(__instance);
            caretMarker.SetValue(__instance, start);
            __state = (int)charIndex.Invoke(__instance, new[] { markerLine.GetValue(start), markerPos.GetValue(start) });
        }

        /// <summary>
        /// Replacing the selection leaves the caret after the new text (or the new text selected),
        /// also when the new text made its line wrap: Mono places it before the wrap and leaves it
        /// a character short.
        /// </summary>
        static void CaretAfter(object __instance, string s, bool select_new, int __state)
        {
            var box = (TextBoxBase)owner.GetValue(__instance);
            int start = __state + (select_new ? 0 : s.Length), length = select_new ? s.Length : 0;
            if (box.SelectionStart != start || box.SelectionLength != length) box.Select(start, length);
        }

        static StringBuilder Text(object line) { return (StringBuilder)lineText.GetValue(line); }

        /// <summary>
        /// At the end of a line the run found is the one holding its last character: Mono looks
        /// one character further back, so text appended after a run of one character took the
        /// format of the run before it and moved that run's end over the character.
        /// </summary>
        static IEnumerable<CodeInstruction> LastCharacter(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i + 2 < code.Count; i++)
                if (code[i].Calls(AccessTools.PropertyGetter(typeof(StringBuilder), "Length")) && code[i + 1].opcode == OpCodes.Ldc_I4_1
                    && code[i + 2].opcode == OpCodes.Sub)
                {
                    code[i + 1].opcode = OpCodes.Nop;
                    code[i + 2].opcode = OpCodes.Nop;
                    break;
                }
            return code;
        }

        /// <summary>Undoing an inserted string deletes its length, not one character more.</summary>
        static IEnumerable<CodeInstruction> UndoInsertion(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i + 3 < code.Count; i++)
                if (code[i].Calls(AccessTools.PropertyGetter(typeof(string), "Length")) && code[i + 1].opcode == OpCodes.Ldc_I4_1
                    && code[i + 2].opcode == OpCodes.Add && code[i + 3].operand is MethodInfo && ((MethodInfo)code[i + 3].operand).Name == "DeleteMultiline")
                {
                    code[i + 1].opcode = OpCodes.Nop;
                    code[i + 2].opcode = OpCodes.Nop;
                }
            return code;
        }

        /// <summary>Undoing a deletion within one line joins the line it split, as Rejoin does.</summary>
        static IEnumerable<CodeInstruction> UndoDeletion(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int join = code.FindIndex(c => c.Calls(combine));
            if (join >= 0) code[join] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MonoFixes), "Rejoin")).MoveLabelsFrom(code[join]);
            return code;
        }

        /// <summary>
        /// Joins a line split for an undone deletion: the first half kept its line-end kind but
        /// not the line-end character, which Mono's Combine would cut off as a letter.
        /// </summary>
        static void Rejoin(object doc, int first, int second)
        {
            lineEnding.SetValue(getLine.Invoke(doc, new object[] { first }), Enum.ToObject(lineEnding.FieldType, 1));
            combine.Invoke(doc, new object[] { first, second });
        }

        /// <summary>Line wrapping asks WrapAt for the width it compares each line against.</summary>
        static IEnumerable<CodeInstruction> WrapWidth(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int measure = code.FindIndex(c => c.operand is MethodInfo && ((MethodInfo)c.operand).Name == "SizeOfPosition");
            if (measure < 1) return code;
            CodeInstruction position = code[measure - 1];
            var result = new List<CodeInstruction>();
            foreach (CodeInstruction c in code)
            {
                result.Add(c);
                if (!c.LoadsField(viewport)) continue;
                // The window width is on the stack; the document's wrap flag and the line follow.
                result.Add(new CodeInstruction(OpCodes.Ldarg_2));
                result.Add(new CodeInstruction(OpCodes.Ldfld, wraps));
                result.Add(new CodeInstruction(OpCodes.Ldarg_2));
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Ldfld, lineText));
                result.Add(new CodeInstruction(position.opcode, position.operand));
                result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MonoFixes), "WrapAt")));
            }
            return result;
        }

        /// <summary>
        /// The width a line of a document may reach before it wraps at pos: none right after a
        /// form feed that does not end the paragraph, else the target line width after the left
        /// margin, the formatting rectangle's right edge, or the window's width.
        /// </summary>
        static int WrapAt(int window, bool wrapped, object doc, StringBuilder text, int pos)
        {
            // Checked at the character after the form feed: the line is then split before it.
            if (wrapped && pos > 0 && text[pos - 1] == '\f' && text[pos] != '\n' && text[pos] != '\r') return int.MinValue / 2;
            Wrap wrap;
            if (!wrapping.TryGetValue(doc, out wrap)) return window;
            return wrap.Line > 0 ? wrap.Left + wrap.Line : window - wrap.Right;
        }

        /// <summary>EM_SETRECT: the text keeps rect's left, top and right edges from the client area; no rect restores the default.</summary>
        internal static void SetRect(RichTextBox box, IntPtr rect)
        {
            object doc = document.GetValue(box);
            Wrap wrap = wrapping.GetOrCreateValue(doc);
            if (rect == IntPtr.Zero) updateMargins.Invoke(doc, null);
            else
            {
                leftMargin.SetValue(doc, Marshal.ReadInt32(rect));
                topMargin.SetValue(doc, Marshal.ReadInt32(rect, 4));
                rightMargin.SetValue(doc, Math.Max(0, box.ClientSize.Width - Marshal.ReadInt32(rect, 8)));
            }
            wrap.Left = (int)leftMargin.GetValue(doc);
            wrap.Right = rect == IntPtr.Zero ? 0 : (int)rightMargin.GetValue(doc);
            if (box.IsHandleCreated) calculate.Invoke(box, null);
        }

        /// <summary>
        /// EM_SETTARGETDEVICE: a line width in twips wraps every line there, measured on the
        /// device; 0 wraps to the window and 1 not at all.
        /// </summary>
        internal static void SetLineWidth(RichTextBox box, IntPtr hdc, int twips)
        {
            object doc = document.GetValue(box);
            Wrap wrap = wrapping.GetOrCreateValue(doc);
            float perInch = hdc == IntPtr.Zero ? 96 : Layout.DeviceCaps(hdc, 88);
            wrap.Left = (int)leftMargin.GetValue(doc);
            wrap.Line = twips > 1 ? Math.Max(1, (int)Math.Round(twips * perInch / 1440)) : 0;
            wraps.SetValue(doc, twips != 1 || hdc != IntPtr.Zero);
            if (box.IsHandleCreated) calculate.Invoke(box, null);
        }
    }
}
