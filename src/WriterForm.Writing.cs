/*
 * Builds the HTML for the help pages and opens their modal windows, along with the modal dictation
 * and writing-speed windows. The pages are assembled by hand in a StringBuilder. Text from menus
 * and from the translation calls is passed through WebUtility.HtmlEncode, while the page
 * scaffolding is written as literal markup. The keyboard shortcut page walks this form's menu tree
 * recursively to list every shortcut, then appends a fixed list for the dictation and
 * writing-speed windows. Every Show method opens a modal dialog owned by this form and disposes it
 * when it closes. Some of them then return focus to the writing area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WeCantSpell.Hunspell;
using WebView2Environment = Microsoft.Web.WebView2.Core.CoreWebView2Environment;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Writes two help sections into the caller's builder: one for dictation writing and one
        /// for writing speed. Each section is bracketed by HelpHeading and HelpHeadingEnd, with its
        /// intro paragraph and entries in between. The caller owns the surrounding document, so
        /// this method adds no html, head or body markup.
        /// </summary>
        private static void AppendDictationAndSpeedHelp(StringBuilder html)
        {
            // Every text here is passed to L.T as three variants, matching the three-text pattern
            // used throughout this file.
            HelpHeading(html, L.T("Pisanje s diktatom", "Pisanje sa diktatom", "Dictation writing"));
            // The intro paragraph is written directly and encoded here, so characters such as "<"
            // or "&" in any variant cannot break the markup.
            html.Append("<p>").Append(WebUtility.HtmlEncode(L.T("Prozor za prepisivanje snimljenog govora. Otvorite zvučnu datoteku, slušajte i pišite. Ctrl+Tab prebacuje između teksta i svirača. Ctrl+W zatvara prozor i vraća vas u glavni prozor Writepada.", "Prozor za prepisivanje snimljenog govora. Otvorite zvučnu datoteku, slušajte i pišite. Ctrl+Tab prebacuje između teksta i plejera. Ctrl+W zatvara prozor i vraća vas u glavni prozor Writepada.", "A window for transcribing recorded speech. Open an audio file, listen and type. Ctrl+Tab switches between the text and the player. Ctrl+W closes the window and returns to the main Writepad window.")))
                .Append("</p>");
            // HelpEntry takes a menu path, a description and a shortcut. The entries follow the
            // order of the dictation window's File and Sound menus as described in the texts.
            HelpEntry(html, L.T("Datoteka > Otvori zvučnu datoteku...", "Datoteka > Otvori zvučnu datoteku...", "File > Open audio file..."), L.T("Otvara zvučnu datoteku MP3 ili WAV i prikazuje svirač ispod teksta.", "Otvara zvučnu datoteku MP3 ili WAV i prikazuje plejer ispod teksta.", "Opens an MP3 or WAV audio file and shows the player below the text."), "Ctrl+Shift+O");
            HelpEntry(html, L.T("Datoteka > Spremi datoteku", "Datoteka > Sačuvaj datoteku", "File > Save file"), L.T("Sprema napisani tekst kao tekstualnu datoteku TXT. Pri prvom spremanju traži naziv.", "Čuva napisani tekst kao tekstualnu datoteku TXT. Pri prvom čuvanju traži naziv.", "Saves the text as a TXT file, asking for a name the first time."), "Ctrl+S");
            HelpEntry(html, L.T("Datoteka > Zatvori pisanje s diktatom", "Datoteka > Zatvori pisanje sa diktatom", "File > Close dictation writing"), L.T("Zatvara prozor i vraća se u glavni prozor. Nespremljeni tekst nudi se za spremanje.", "Zatvara prozor i vraća se u glavni prozor. Nesačuvan tekst nudi se za čuvanje.", "Closes the window and returns to the main window, offering to save unsaved text."), "Ctrl+W");
            HelpEntry(html, L.T("Zvuk > Pokreni / zaustavi", "Zvuk > Pokreni / zaustavi", "Sound > Play / pause"), L.T("Pokreće ili zaustavlja reprodukciju na trenutačnom mjestu. Radi i dok pišete u tekstu i kad je fokus u sviraču; pisanje samo po sebi ne zaustavlja zapis.", "Pokreće ili zaustavlja reprodukciju na trenutnom mestu. Radi i dok pišete u tekstu i kada je fokus u plejeru; pisanje samo po sebi ne zaustavlja zapis.", "Starts or pauses playback at the current position. Works both while you type in the text and while the player has focus; typing alone does not pause the recording."), "Ctrl+Space");
            // Unlike the other entries, this shortcut is passed through L.T because it names keys
            // in words rather than as a key chord.
            HelpEntry(html, L.T("Zvuk > Natrag / naprijed 5 sekundi", "Zvuk > Nazad / napred 5 sekundi", "Sound > Back / forward 5 seconds"), L.T("Kad je fokus u sviraču, lijeva strelica vraća zapis 5 sekundi unatrag, a desna ga pomiče 5 sekundi naprijed. U tekstu strelice i dalje pomiču kursor.", "Kada je fokus u plejeru, leva strelica vraća zapis 5 sekundi unazad, a desna ga pomera 5 sekundi napred. U tekstu strelice i dalje pomeraju kursor.", "While the player has focus, Left arrow goes back 5 seconds and Right arrow forward 5 seconds. In the text, the arrows still move the caret."), L.T("Lijeva / desna strelica", "Leva / desna strelica", "Left / Right arrow"));
            HelpEntry(html, L.T("Zvuk > Vrati na početak", "Zvuk > Vrati na početak", "Sound > Return to start"), L.T("Vraća zapis na početak.", "Vraća zapis na početak.", "Returns the recording to the start."), "Ctrl+Shift+Space");
            HelpEntry(html, L.T("Zvuk > Prebaci između teksta i svirača", "Zvuk > Prebaci između teksta i plejera", "Sound > Switch between text and player"), L.T("Premješta fokus iz teksta u svirač i natrag.", "Premešta fokus iz teksta u plejer i nazad.", "Moves focus from the text to the player and back."), "Ctrl+Tab");
            // Closes the dictation section before the writing-speed section opens, so the two
            // headings are not nested.
            HelpHeadingEnd(html);
            // The second section repeats the heading, paragraph and entries pattern, with only the
            // two File menu entries.
            HelpHeading(html, L.T("Mjerenje pisanja", "Merenje pisanja", "Writing speed"));
            // The stopping rule (Enter twice in a row) and the exclusion of line breaks from the
            // character count are described in text only here. If the writing-speed window's
            // behaviour changes, all three variants need to change with it.
            html.Append("<p>").Append(WebUtility.HtmlEncode(L.T("Prazan dokument za mjerenje brzine pisanja. Vrijeme počinje teći kad upišete prvi znak, a zaustavlja se kad dvaput zaredom pritisnete Enter. Ispod napisanog teksta tada se ispisuju ukupno vrijeme, broj znakova s prazninama i prosječna brzina. Brzina se računa kao u daktilografiji, u znakovima (udarcima) u minuti, a navode se i riječi u minuti te slogovi u minuti, kojima se izražava brzina u stenografiji. Prijelomi redaka ne ubrajaju se u znakove.", "Prazan dokument za merenje brzine pisanja. Vreme počinje da teče kad upišete prvi znak, a zaustavlja se kad dvaput zaredom pritisnete Enter. Ispod napisanog teksta tada se ispisuju ukupno vreme, broj karaktera sa razmacima i prosečna brzina. Brzina se računa kao u daktilografiji, u karakterima (udarcima) u minuti, a navode se i reči u minuti i slogovi u minuti, kojima se izražava brzina u stenografiji. Prelomi redova ne ubrajaju se u karaktere.", "A blank document for measuring writing speed. Timing starts with the first character you type and stops when you press Enter twice in a row. Below the text, Writepad then writes the total time, the number of characters including spaces and the average speed. Speed is calculated as in typing exams, in characters (keystrokes) per minute, together with words per minute and syllables per minute, the unit used for stenography. Line breaks are not counted as characters.")))
                .Append("</p>");
            // Same Ctrl+S and Ctrl+W keys as in the dictation section, but with
            // measurement-specific descriptions.
            HelpEntry(html, L.T("Datoteka > Spremi datoteku", "Datoteka > Sačuvaj datoteku", "File > Save file"), L.T("Sprema tekst s rezultatom kao tekstualnu datoteku TXT.", "Čuva tekst sa rezultatom kao tekstualnu datoteku TXT.", "Saves the text with the result as a TXT file."), "Ctrl+S");
            HelpEntry(html, L.T("Datoteka > Zatvori mjerenje", "Datoteka > Zatvori merenje", "File > Close measurement"), L.T("Zatvara mjerenje i vraća se u glavni prozor.", "Zatvara merenje i vraća se u glavni prozor.", "Closes the measurement and returns to the main window."), "Ctrl+W");
            HelpHeadingEnd(html);
        }
        /// <summary>
        /// Writes a fixed shortcut list for the dictation and writing-speed windows as two h2
        /// headings, each followed by a ul. It produces only body fragments, so it must be called
        /// between the opening and closing body markup. It opens and closes its own lists, so it
        /// must not be called inside an open ul.
        /// </summary>
        private static void AppendDictationAndSpeedShortcuts(StringBuilder html)
        {
            // Opens the first list. It is closed on the same line that starts the second heading,
            // so the two append chains must stay in step.
            html.Append("<h2>").Append(WebUtility.HtmlEncode(L.T("Pisanje s diktatom", "Pisanje sa diktatom", "Dictation writing"))).Append("</h2><ul>");
            // Each row is a pair: the key text at index 0 and the description at index 1. The
            // table is fixed rather than read from a menu, so it has to be edited by hand whenever
            // the dictation window's keys change.
            string[][] rows = new[] {
                new[] { "Ctrl+Shift+O", L.T("otvori zvučnu datoteku (MP3, WAV)", "otvori zvučnu datoteku (MP3, WAV)", "open audio file (MP3, WAV)") },
                new[] { "Ctrl+S", L.T("spremi datoteku (TXT)", "sačuvaj datoteku (TXT)", "save file (TXT)") },
                new[] { "Ctrl+W", L.T("zatvori pisanje s diktatom", "zatvori pisanje sa diktatom", "close dictation writing") },
                new[] { "Ctrl+Space", L.T("pokreni / zaustavi, u tekstu i u sviraču", "pokreni / zaustavi, u tekstu i u plejeru", "play / pause, in the text and in the player") },
                new[] { L.T("Lijeva / desna strelica", "Leva / desna strelica", "Left / Right arrow"), L.T("u sviraču: natrag / naprijed 5 sekundi", "u plejeru: nazad / napred 5 sekundi", "in the player: back / forward 5 seconds") },
                new[] { "Ctrl+Shift+Space", L.T("vrati na početak", "vrati na početak", "return to start") },
                new[] { "Ctrl+Tab", L.T("prebaci između teksta i svirača", "prebaci između teksta i plejera", "switch between text and player") } };
            // Renders each row in the same kbd-plus-dash form as AppendKeyboardShortcuts, so the
            // fixed entries look like the menu-derived ones. Both cells are encoded because the
            // key cell can be localized text, as in the arrow row.
            foreach (string[] row in rows)
                html.Append("<li><kbd>").Append(WebUtility.HtmlEncode(row[0])).Append("</kbd> – ").Append(WebUtility.HtmlEncode(row[1])).Append("</li>");
            // Closes the dictation list and opens the writing-speed heading and list in one chain.
            html.Append("</ul><h2>").Append(WebUtility.HtmlEncode(L.T("Mjerenje pisanja", "Merenje pisanja", "Writing speed"))).Append("</h2><ul>");
            html.Append("<li><kbd>Ctrl+S</kbd> – ").Append(WebUtility.HtmlEncode(L.T("spremi datoteku (TXT)", "sačuvaj datoteku (TXT)", "save file (TXT)"))).Append("</li>");
            html.Append("<li><kbd>Ctrl+W</kbd> – ").Append(WebUtility.HtmlEncode(L.T("zatvori mjerenje", "zatvori merenje", "close measurement"))).Append("</li>");
            // The key text "Enter, Enter" is a literal inside the markup and is not encoded. This
            // line also closes the last open ul.
            html.Append("<li><kbd>Enter, Enter</kbd> – ").Append(WebUtility.HtmlEncode(L.T("zaustavi mjerenje i ispiši rezultat", "zaustavi merenje i ispiši rezultat", "stop timing and write the result"))).Append("</li></ul>");
        }
        /// <summary>
        /// Builds a complete HTML document listing every keyboard shortcut. It has one h2 section
        /// per top-level menu item, filled from that item's whole submenu tree, followed by the
        /// fixed dictation and writing-speed lists and a closing hint. The accessibility help is
        /// then spliced in just before the end of the body.
        /// </summary>
        private string KeyboardShortcutsHtml()
        {
            // The same title text is used for the page title and the h1. ShowKeyboardShortcuts
            // passes an identical L.T call as the window title.
            string title = L.T("Tipkovni prečaci", "Prečice na tastaturi", "Keyboard shortcuts");
            StringBuilder html = new StringBuilder();
            // settings.language is written straight into the lang attribute, so the page's
            // declared language follows the app setting. The CSS call receives a body width rule
            // and a list-item spacing rule.
            html.Append("<!doctype html><html lang=\"").Append(settings.language).Append("\"><head><meta charset=\"utf-8\"><title>")
                .Append(title).Append("</title>").Append(AccessibleHelpCss("max-width:64em", "li{margin:.35em 0}"))
                .Append("</head><body><h1>").Append(title).Append("</h1>");
            // OfType skips top-level entries that are not ToolStripMenuItem, so they get no
            // section. Sections appear in the same order as the menu bar.
            foreach (ToolStripMenuItem root in menu.Items.OfType<ToolStripMenuItem>())
            {
                // Removing "&" drops the access-key markers from the menu caption before encoding.
                // For example, "&File" becomes "File".
                html.Append("<h2>").Append(WebUtility.HtmlEncode(root.Text.Replace("&", ""))).Append("</h2><ul>");
                // Shortcuts from every nested level are appended into this single ul. Submenus are
                // flattened into their top-level heading rather than given nested lists.
                AppendKeyboardShortcuts(html, root.DropDownItems);
                html.Append("</ul>");
            }
            // Added after all menu sections, so these fixed lists always come last on the page.
            AppendDictationAndSpeedShortcuts(html);
            // Writes the closing hint and the only "</body>" in the string. The next line relies
            // on that marker to insert the accessibility help.
            html.Append("<p><strong>")
                .Append(L.T("Tipkovne prečace zatvorite tipkom Escape.", "Prečice na tastaturi zatvorite tasterom Escape.", "Press Escape to close Keyboard shortcuts.")).Append("</strong></p></body></html>");
            // Replace inserts AccessibilityHelp() before the body end tag. Menu captions are
            // HTML-encoded, so "</body>" appears once and the help is inserted once. It is not
            // added to the What's new page.
            return html.ToString().Replace("</body>", AccessibilityHelp() + "</body>");
        }
        /// <summary>
        /// Recursively appends one li for each menu item in the collection that has a shortcut. It
        /// descends into every submenu, including those of items that have no shortcut themselves.
        /// The caller must have opened the ul the items go into.
        /// </summary>
        private static void AppendKeyboardShortcuts(StringBuilder html, ToolStripItemCollection items)
        {
            // Iterates in display order, so shortcuts are listed in the same order the menus show
            // them.
            foreach (ToolStripItem item in items)
            {
                // Separators and other non-menu ToolStripItems fail this test and are skipped,
                // along with anything below them.
                if (item is ToolStripMenuItem menuItem)
                {
                    // Items without a shortcut produce no line here but still fall through to the
                    // submenu check below.
                    if (menuItem.ShortcutKeys != Keys.None)
                    {
                        // KeysConverter formats the key combination as text. For example,
                        // Keys.Control | Keys.S becomes "Ctrl+S", which is then shown in the kbd
                        // element.
                        string shortcut = new KeysConverter().ConvertToString(menuItem.ShortcutKeys);
                        // Strips access-key ampersands from the caption, as for the top-level
                        // headings.
                        string text = menuItem.Text.Replace("&", "");
                        // Some captions already end with " - " plus the shortcut. This suffix uses
                        // a plain hyphen, while the list item uses an en dash.
                        string suffix = " - " + shortcut;
                        // Ordinal matching requires the caption's suffix to match the converter's
                        // text exactly. For example, "Save - Ctrl+S" with shortcut "Ctrl+S"
                        // becomes "Save", so the key is not shown twice. A caption with different
                        // spacing or spelling is left as it is.
                        if (text.EndsWith(suffix, StringComparison.Ordinal)) text = text.Substring(0, text.Length - suffix.Length);
                        html.Append("<li><kbd>").Append(WebUtility.HtmlEncode(shortcut)).Append("</kbd> – ")
                            .Append(WebUtility.HtmlEncode(text)).Append("</li>");
                    }
                    // Recursion goes as deep as the menu nesting, and every level writes into the
                    // same list.
                    if (menuItem.DropDownItems.Count > 0)
                        AppendKeyboardShortcuts(html, menuItem.DropDownItems);
                }
            }
        }
        /// <summary>
        /// Shows the shortcut page in a modal HelpForm owned by this form, with a window title
        /// matching the page's h1.
        /// </summary>
        private void ShowKeyboardShortcuts()
        {
            // The using block disposes the dialog once ShowDialog returns. Unlike ShowWhatsNew,
            // this method does not refocus the writing area afterwards.
            using (HelpForm dialog = new HelpForm(KeyboardShortcutsHtml(), L.T("Tipkovni prečaci", "Prečice na tastaturi", "Keyboard shortcuts")))
                dialog.ShowDialog(this);
        }
        /// <summary>
        /// Opens the main help page in a modal HelpForm, using the constructor that takes only the
        /// HTML.
        /// </summary>
        private void ShowHelp()
        {
            // HelpHtml is built fresh on every call, so the page reflects the current state each
            // time it opens.
            using (HelpForm dialog = new HelpForm(HelpHtml())) dialog.ShowDialog(this);
        }
        /// <summary>
        /// Shows the What's new page modally and then moves focus back to the writing area.
        /// </summary>
        private void ShowWhatsNew()
        {
            using (HelpForm dialog = new HelpForm(WhatsNewHtml(), L.T("Što je novo", "Šta je novo", "What's new"))) dialog.ShowDialog(this);
            // Runs only after the dialog has closed, because ShowDialog blocks until then.
            FocusWritingArea();
        }
        /// <summary>
        /// Builds the full What's new HTML document. It has a title, an intro paragraph, one h2 and
        /// ul for each call to the section delegate, and a closing hint. All item text is encoded.
        /// This method is internal rather than private, so code outside this class in the assembly
        /// can request the page too.
        /// </summary>
        internal string WhatsNewHtml()
        {
            // The version numbers are part of the translated literals, in all three variants. They
            // are not derived from the assembly, so each release has to change them by hand.
            string title = L.T("Što je novo u Writepadu 3.4.1", "Šta je novo u Writepadu 3.4.1", "What's new in Writepad 3.4.1");
            StringBuilder html = new StringBuilder();
            // The head is built the same way as the keyboard shortcut page, but with extra top
            // margin for h2 headings and wider list-item spacing.
            html.Append("<!doctype html><html lang=\"").Append(settings.language).Append("\"><head><meta charset=\"utf-8\"><title>")
                .Append(title).Append("</title>").Append(AccessibleHelpCss("max-width:64em", "li{margin:.5em 0}h2{margin-top:1.4em}"))
                .Append("</head><body><h1>").Append(title).Append("</h1>");
            // This delegate captures html, so every section is written into the same document. It
            // opens and closes its own ul, so sections can be added, removed or reordered
            // independently.
            Action<string, string[]> section = delegate(string heading, string[] items)
            {
                // Both the heading and every item are encoded. Literal "<" or "&" in a translation
                // therefore shows up as text.
                html.Append("<h2>").Append(WebUtility.HtmlEncode(heading)).Append("</h2><ul>");
                foreach (string item in items) html.Append("<li>").Append(WebUtility.HtmlEncode(item)).Append("</li>");
                html.Append("</ul>");
            };
            // The intro sentence names the earlier version these changes are compared against. It
            // is a fixed literal, just like the title.
            html.Append("<p>").Append(WebUtility.HtmlEncode(L.T("Novosti u odnosu na Writepad 2.9.5.", "Novosti u odnosu na Writepad 2.9.5.", "New since Writepad 2.9.5."))).Append("</p>");
            // Each section is one call with a heading and an array of items, and each item is a
            // three-variant L.T call. Long items combine several related menu commands into one
            // bullet.
            section(L.T("Izbornik Datoteka", "Meni Datoteka", "File menu"), new[] {
                L.T("Zatvori dokument (Ctrl+W)", "Zatvori dokument (Ctrl+W)", "Close document (Ctrl+W)"),
                L.T("Datoteka > Transkript teksta: Otvori zvučnu datoteku (Ctrl+Shift+T) pretvara govor iz datoteke MP3 ili WAV u tekst u običnom dokumentu sa svim izbornicima; Počni prijepis (Alt+Shift+T); Jezik govora... i Odabir transkripcije... otvaraju popis na Enter; Vremenske oznake u prijepisu; Ključ API-ja za servis.", "Datoteka > Transkript teksta: Otvori zvučnu datoteku (Ctrl+Shift+T) pretvara govor iz datoteke MP3 ili WAV u tekst u običnom dokumentu sa svim menijima; Počni prepis (Alt+Shift+T); Jezik govora... i Izbor transkripcije... otvaraju spisak na Enter; Vremenske oznake u prepisu; Ključ API-ja za servis.", "File > Text transcript: Open audio file (Ctrl+Shift+T) turns speech in an MP3 or WAV file into text in an ordinary document with every menu; Start transcription (Alt+Shift+T); Spoken language... and Choose transcription... open a list on Enter; Timestamps in the transcript; Service API key."),
                L.T("Prepoznavanje govora u oblaku s vlastitim ključem API-ja: Groq (besplatan ključ), OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia i Mistral. Snimka se šalje putem interneta.", "Prepoznavanje govora u oblaku sa sopstvenim ključem API-ja: Groq (besplatan ključ), OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia i Mistral. Snimak se šalje preko interneta.", "Speech recognition in the cloud with your own API key: Groq (free key), OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia and Mistral. The recording is sent over the internet."),
                L.T("Spoji datoteke... sada je na Alt+Shift+S.", "Spoji datoteke... sada je na Alt+Shift+S.", "Merge files... is now Alt+Shift+S."),
                L.T("Pristupačnost > Prozor pristupačnosti (lijevi Alt+F1): sve opcije pristupačnosti na jednom mjestu. Enter uključuje i isključuje opciju, Escape zatvara prozor.", "Pristupačnost > Prozor pristupačnosti (levi Alt+F1): sve opcije pristupačnosti na jednom mestu. Enter uključuje i isključuje opciju, Escape zatvara prozor.", "Accessibility > Accessibility window (left Alt+F1): every accessibility option in one place. Enter turns an option on or off, Escape closes the window."),
                L.T("Pristupačnost > Najavi komentare", "Pristupačnost > Najavi komentare", "Accessibility > Announce comments"),
                L.T("Pristupačnost > Najavi revizije", "Pristupačnost > Najavi revizije", "Accessibility > Announce revisions"),
                L.T("Pristupačnost > Najavi bold, italic i underline", "Pristupačnost > Najavi bold, italic i underline", "Accessibility > Announce bold, italic and underline"),
                L.T("Pristupačnost > Najavi oblikovanje zvučnim signalima", "Pristupačnost > Najavi oblikovanje zvučnim signalima", "Accessibility > Announce formatting with tones"),
                L.T("Pristupačnost > Najavi promjenu fonta i veličine", "Pristupačnost > Najavi promenu fonta i veličine", "Accessibility > Announce font and size changes"),
                L.T("Pristupačnost > Najavi naslove", "Pristupačnost > Najavi naslove", "Accessibility > Announce headings"),
                L.T("Pristupačnost > Najavi prored", "Pristupačnost > Najavi prored", "Accessibility > Announce line spacing"),
                L.T("Pristupačnost > Najavi zaglavlje, podnožje i broj stranice", "Pristupačnost > Najavi zaglavlje, podnožje i broj stranice", "Accessibility > Announce header, footer and page number"),
                L.T("Pristupačnost > Pročitaj oblikovanje na kursoru (Shift+F3)", "Pristupačnost > Pročitaj oblikovanje na kursoru (Shift+F3)", "Accessibility > Read formatting at cursor (Shift+F3)"),
                L.T("Pristupačnost > Prozor oblikovanog teksta (Ctrl+Shift+W): popis podebljanog, ukošenog i podcrtanog teksta, komentara i promjena. Enter prelazi na tekst u dokumentu.", "Pristupačnost > Prozor oblikovanog teksta (Ctrl+Shift+W): spisak podebljanog, iskošenog i podvučenog teksta, komentara i promena. Enter prelazi na tekst u dokumentu.", "Accessibility > Formatted text window (Ctrl+Shift+W): a list of the bold, italic and underlined text, comments and changes. Enter goes to the text in the document."),
                L.T("Pristupačnost > Instaliraj dodatak za NVDA", "Pristupačnost > Instaliraj dodatak za NVDA", "Accessibility > Install the NVDA add-on"),
                L.T("Sve opcije pristupačnosti u novoj su instalaciji isključene.", "Sve opcije pristupačnosti u novoj instalaciji su isključene.", "Every accessibility option is off in a new installation.") });
            section(L.T("Izbornik Uređivanje", "Meni Uređivanje", "Edit menu"), new[] {
                L.T("Uskladi font i veličinu s okolnim tekstom (Ctrl+Shift+U)", "Uskladi font i veličinu sa okolnim tekstom (Ctrl+Shift+U)", "Match font and size to surrounding text (Ctrl+Shift+U)") });
            section(L.T("Izbornik Alati teksta", "Meni Alati teksta", "Text tools menu"), new[] {
                L.T("Revizije: Prati promjene (Ctrl+Shift+E), Sljedeća i Prethodna promjena (F9, Shift+F9), Pročitaj promjenu na kursoru (Ctrl+Shift+F2), Prihvati promjenu (Ctrl+F9), Odbaci promjenu (Ctrl+Shift+F9), Prihvati sve promjene, Odbaci sve promjene, Popis promjena (Ctrl+Shift+R), Sažetak promjena, Ime autora promjena", "Revizije: Prati promene (Ctrl+Shift+E), Sledeća i Prethodna promena (F9, Shift+F9), Pročitaj promenu na kursoru (Ctrl+Shift+F2), Prihvati promenu (Ctrl+F9), Odbaci promenu (Ctrl+Shift+F9), Prihvati sve promene, Odbaci sve promene, Spisak promena (Ctrl+Shift+R), Sažetak promena, Ime autora promena", "Revisions: Track changes (Ctrl+Shift+E), Next and Previous change (F9, Shift+F9), Read change at cursor (Ctrl+Shift+F2), Accept change (Ctrl+F9), Reject change (Ctrl+Shift+F9), Accept all changes, Reject all changes, List of changes (Ctrl+Shift+R), Summary of changes, Author name for changes"),
                L.T("Komentari: Novi komentar (Ctrl+Shift+K), Pregledaj komentar (F11), Odgovori na komentar (Shift+F11), Izbriši komentar, Sljedeći komentar (F12), Prethodni komentar (Ctrl+Shift+F12), Popis komentara (Ctrl+Shift+L), Izbriši sve komentare", "Komentari: Novi komentar (Ctrl+Shift+K), Pregledaj komentar (F11), Odgovori na komentar (Shift+F11), Izbriši komentar, Sledeći komentar (F12), Prethodni komentar (Ctrl+Shift+F12), Spisak komentara (Ctrl+Shift+L), Izbriši sve komentare", "Comments: New comment (Ctrl+Shift+K), Review comment (F11), Reply to comment (Shift+F11), Delete comment, Next comment (F12), Previous comment (Ctrl+Shift+F12), Comment list (Ctrl+Shift+L), Delete all comments"),
                L.T("Brojevi stranica: Vrh stranice i Dno stranice (lijevo, u sredini ili desno), Oblik brojeva stranica, Ukloni brojeve stranica, Pročitaj broj stranice", "Brojevi stranica: Vrh stranice i Dno stranice (levo, u sredini ili desno), Oblik brojeva stranica, Ukloni brojeve stranica, Pročitaj broj stranice", "Page numbers: Top of page and Bottom of page (left, centre or right), Page number format, Remove page numbers, Read page number"),
                L.T("Zaglavlje: Umetni ili uredi zaglavlje, Ukloni zaglavlje, Pročitaj zaglavlje (Shift+F1)", "Zaglavlje: Umetni ili uredi zaglavlje, Ukloni zaglavlje, Pročitaj zaglavlje (Shift+F1)", "Header: Insert or edit header, Remove header, Read header (Shift+F1)"),
                L.T("Podnožje: Umetni ili uredi podnožje, Ukloni podnožje, Pročitaj podnožje (Shift+F2)", "Podnožje: Umetni ili uredi podnožje, Ukloni podnožje, Pročitaj podnožje (Shift+F2)", "Footer: Insert or edit footer, Remove footer, Read footer (Shift+F2)"),
                L.T("Prored: 1,0, 1,15, 1,5, 2,0, 2,5 i 3,0, Mogućnosti proreda, Dodaj i Ukloni razmak prije odlomka, Dodaj i Ukloni razmak nakon odlomka, Pročitaj prored", "Prored: 1,0, 1,15, 1,5, 2,0, 2,5 i 3,0, Mogućnosti proreda, Dodaj i Ukloni razmak pre pasusa, Dodaj i Ukloni razmak posle pasusa, Pročitaj prored", "Line spacing: 1.0, 1.15, 1.5, 2.0, 2.5 and 3.0, Line spacing options, Add and Remove space before paragraph, Add and Remove space after paragraph, Read line spacing"),
                L.T("Tablice: Umetni tablicu, Svojstva tablice, Umetni redak iznad i ispod, Umetni stupac lijevo i desno, Izbriši redak, stupac ili tablicu, Pročitaj ćeliju, Popis tablica. Ctrl+Alt+strelice prelaze iz ćelije u ćeliju.", "Tabele: Umetni tabelu, Svojstva tabele, Umetni red iznad i ispod, Umetni kolonu levo i desno, Izbriši red, kolonu ili tabelu, Pročitaj ćeliju, Spisak tabela. Ctrl+Alt+strelice prelaze iz ćelije u ćeliju.", "Tables: Insert table, Table properties, Insert row above and below, Insert column left and right, Delete row, column or table, Read cell, List of tables. Ctrl+Alt+arrows move from cell to cell.") });
            // The heading text itself says this menu is available only while a Word document is
            // open. The page is static and does not check whether one is open.
            section(L.T("Izbornik Word (samo kad je otvoren Wordov dokument)", "Meni Word (samo kad je otvoren Wordov dokument)", "Word menu (only while a Word document is open)"), new[] {
                L.T("Stilovi i naslovi: Primijeni stil, Normalno (Ctrl+7), Naslov 1 – 6 (Ctrl+1 – Ctrl+6), Pročitaj stil na kursoru, Popis naslova", "Stilovi i naslovi: Primeni stil, Normalno (Ctrl+7), Naslov 1 – 6 (Ctrl+1 – Ctrl+6), Pročitaj stil na kursoru, Spisak naslova", "Styles and headings: Apply style, Normal (Ctrl+7), Heading 1 – 6 (Ctrl+1 – Ctrl+6), Read style at cursor, Heading list"),
                L.T("Font i veličina: Vrsta i veličina slova, Pročitaj oblikovanje na kursoru, Vrati font stila odlomka", "Font i veličina: Vrsta i veličina slova, Pročitaj oblikovanje na kursoru, Vrati font stila pasusa", "Font and size: Font and size, Read formatting at cursor, Reset to the paragraph style's font"),
                L.T("Podaci o Word dokumentu", "Podaci o Word dokumentu", "Word document information"),
                L.T("Zadrži Word stilove pri spremanju", "Zadrži Word stilove pri čuvanju", "Keep Word styles when saving") });
            section(L.T("Izbornik Pisanje", "Meni Pisanje", "Writing menu"), new[] {
                L.T("Dnevnik pisanja (Shift+F12)", "Dnevnik pisanja (Shift+F12)", "Writing journal (Shift+F12)") });
            section(L.T("Izbornik Pomoć", "Meni Pomoć", "Help menu"), new[] {
                L.T("Što je novo", "Šta je novo", "What's new"),
                L.T("Ažuriranje: kad je dostupna nova verzija, birate Ažuriraj ili Preuzmi. Ažuriraj instalira novu verziju i ponovno pokreće Writepad s ovim prozorom; Preuzmi samo sprema instalacijsku datoteku, zadano u mapu Preuzimanja.", "Ažuriranje: kad je dostupna nova verzija, birate Ažuriraj ili Preuzmi. Ažuriraj instalira novu verziju i ponovo pokreće Writepad sa ovim prozorom; Preuzmi samo čuva instalacionu datoteku, podrazumevano u fasciklu Preuzimanja.", "Updates: when a new version is available, choose Update or Download. Update installs the new version and starts Writepad again with this window; Download only saves the installer file, by default in Downloads."),
                L.T("Ako je Writepad otvoren tijekom ažuriranja, instalacija nudi Zatvori Writepad i ažuriraj umjesto poruke da datoteku koristi drugi proces.", "Ako je Writepad otvoren tokom ažuriranja, instalacija nudi Zatvori Writepad i ažuriraj umesto poruke da datoteku koristi drugi proces.", "If Writepad is open during an update, the installer offers Close Writepad and update instead of saying the file is used by another process."),
                L.T("Ažuriranje se nudi samo jednom i ne ponavlja se: Ažuriraj zatvara sve prozore Writepada (za svaki nespremljeni dokument pita želite li ga spremiti), a instalacija nove verzije briše sve programske datoteke stare verzije. Dokumenti i postavke ostaju.", "Ažuriranje se nudi samo jednom i ne ponavlja se: Ažuriraj zatvara sve prozore Writepada (za svaki nesačuvani dokument pita da li želite da ga sačuvate), a instalacija nove verzije briše sve programske datoteke stare verzije. Dokumenti i podešavanja ostaju.", "The update is offered only once and does not repeat: Update closes every Writepad window (asking about each unsaved document), and installing the new version removes every program file of the old version. Documents and settings stay.") });
            // This section and the next describe behaviour rather than menus, but they use the
            // same section delegate.
            section(L.T("Čitanje teksta i brajični redak", "Čitanje teksta i Brajev red", "Reading and the braille display"), new[] {
                L.T("Zvučni signal za podebljani, ukošeni i podcrtani tekst", "Zvučni signal za podebljani, iskošeni i podvučeni tekst", "A tone for bold, italic and underlined text"),
                L.T("Najava naslova prije teksta naslova", "Najava naslova pre teksta naslova", "Headings announced before the heading text"),
                L.T("Najava komentara i promjena pri kretanju po tekstu", "Najava komentara i promena pri kretanju po tekstu", "Comments and changes announced while moving through the text"),
                L.T("Najava zaglavlja, broja stranice i podnožja pri prelasku na drugu stranicu", "Najava zaglavlja, broja stranice i podnožja pri prelasku na drugu stranicu", "Header, page number and footer announced when moving to another page"),
                L.T("Najava tablice, retka i stupca pri ulasku u ćeliju", "Najava tabele, reda i kolone pri ulasku u ćeliju", "Table, row and column announced when entering a cell"),
                L.T("Kratke poruke na brajičnom retku ispred oblikovanog teksta, komentara, promjena, naslova, proreda, tablica, zaglavlja i broja stranice", "Kratke poruke na Brajevom redu ispred oblikovanog teksta, komentara, promena, naslova, proreda, tabela, zaglavlja i broja stranice", "Short messages on the braille display before formatted text, comments, changes, headings, line spacing, tables, the header and the page number"),
                L.T("Dodatak Writepad za NVDA, s kojim se najave i zvučni signali čuju točno prije teksta na koji se odnose", "Dodatak Writepad za NVDA, sa kojim se najave i zvučni signali čuju tačno pre teksta na koji se odnose", "The Writepad add-on for NVDA, with which announcements and tones are heard right before the text they belong to") });
            section(L.T("Wordovi dokumenti", "Wordovi dokumenti", "Word documents"), new[] {
                L.T("Komentari i praćene promjene spremaju se u Wordov dokument i čitaju iz njega", "Komentari i praćene promene čuvaju se u Wordov dokument i čitaju iz njega", "Comments and tracked changes are saved to Word documents and read from them"),
                L.T("Zaglavlja, podnožja, brojevi stranica, prored i tablice spremaju se u Wordov dokument i čitaju iz njega", "Zaglavlja, podnožja, brojevi stranica, prored i tabele čuvaju se u Wordov dokument i čitaju iz njega", "Headers, footers, page numbers, line spacing and tables are saved to Word documents and read from them"),
                L.T("Wordov dokument otvara se sa svojim fontovima, veličinama slova i naslovima", "Wordov dokument otvara se sa svojim fontovima, veličinama slova i naslovima", "A Word document opens with its own fonts, sizes and headings"),
                L.T("Veliki Wordovi dokumenti otvaraju se i spremaju uz prozor napretka", "Veliki Wordovi dokumenti otvaraju se i čuvaju uz prozor napretka", "Large Word documents open and save with a progress window") });
            // Writes the closing hint and ends the document. No accessibility help is spliced in
            // here, unlike KeyboardShortcutsHtml.
            html.Append("<p><strong>").Append(WebUtility.HtmlEncode(L.T("Prozor zatvorite tipkom Escape.", "Prozor zatvorite tasterom Escape.", "Press Escape to close this window."))).Append("</strong></p></body></html>");
            // Returns the finished markup. ShowWhatsNew passes it to HelpForm along with a title.
            return html.ToString();
        }
        /// <summary>
        /// Opens the dictation writing window modally, passing the shared settings object, and
        /// refocuses the writing area when it closes.
        /// </summary>
        private void ShowDictationWriting()
        {
            // The using block disposes the DictationForm after it closes. Each call creates a new
            // window, so no dictation window state carries over between openings.
            using (DictationForm dialog = new DictationForm(settings)) dialog.ShowDialog(this);
            // Called after the modal window returns, so the keyboard focus goes back to the main
            // document.
            FocusWritingArea();
        }
        /// <summary>
        /// Follows the same pattern as ShowDictationWriting, but opens the writing-speed window.
        /// </summary>
        private void ShowWritingSpeed()
        {
            // Creates a new WritingSpeedForm on each call and disposes it on close, then focus is
            // returned to the writing area.
            using (WritingSpeedForm dialog = new WritingSpeedForm(settings)) dialog.ShowDialog(this);
            FocusWritingArea();
        }
    }
}
