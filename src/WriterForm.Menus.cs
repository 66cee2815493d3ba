/*
 * Builds the window's whole menu bar in one pass: File, Edit, Writing, Counts, Review, Bookmarks,
 * Word and Help, with an Accessibility submenu and a Language submenu nested inside. Each label is
 * passed to L.T with its Croatian, Serbian and English wording, and each handler or key
 * combination is attached through the Item helper. Checkable items are stored in form fields, and
 * their start state comes from the shared settings object. Some branches come from separate
 * builders (transcript, voice input, writing, tracking, word). Once every item exists, the
 * finished menus go into the menu bar and the accessibility check marks are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Web;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Creates all menus and must run before anything reads darkModeItem, dyslexiaModeItem,
        /// announceNewLineItem, typewriterSoundItem, brailleSoundItem, wordWrapItem, card1800Item,
        /// card1500Item or downloadUpdateItem, because those fields are assigned here. The "&amp;"
        /// in a label marks the Alt mnemonic letter in Windows Forms, so each language's wording
        /// picks its own underlined letter.
        /// </summary>
        private void BuildMenus()
        {
            ToolStripMenuItem file = MenuItem(L.T("&Datoteka", "&Datoteka", "&File"));
            file.DropDownItems.Add(Item(L.T("&Novi dokument", "&Novi dokument", "&New document"), delegate { NewDocument(true); }, Keys.Control | Keys.N));
            file.DropDownItems.Add(Item(L.T("Novi dokument s &diktatom", "Novi dokument sa &diktatom", "New &dictation document"), delegate { ShowDictationWriting(); }, Keys.Control | Keys.Shift | Keys.D));
            // The transcript and voice input branches are built by their own methods and sit
            // between the dictation item and the writing speed item.
            file.DropDownItems.Add(BuildTranscriptMenu());
            file.DropDownItems.Add(BuildVoiceInputMenu());
            file.DropDownItems.Add(Item(L.T("&Mjerenje pisanja", "&Merenje pisanja", "Writing &speed"), delegate { ShowWritingSpeed(); }, Keys.Control | Keys.Shift | Keys.M));
            file.DropDownItems.Add(Item(L.T("&Otvori dokument...", "&Otvori dokument...", "&Open document..."), delegate { ChooseOpenFile(); }, Keys.Control | Keys.O));
            file.DropDownItems.Add(Item(L.T("&Spoji datoteke...", "&Spoji datoteke...", "&Merge files..."), delegate { MergeTextFiles(); }, Keys.Alt | Keys.Shift | Keys.S));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(Item(L.T("&Spremi dokument", "&Sačuvaj dokument", "&Save document"), delegate { SaveTextDocument(false); }, Keys.Control | Keys.S));
            file.DropDownItems.Add(Item(L.T("Spremi dokument &kao...", "Sačuvaj dokument &kao...", "Save document &as..."), delegate { SaveTextDocument(true); }, Keys.Control | Keys.Shift | Keys.S));
            file.DropDownItems.Add(Item(L.T("&Zatvori dokument", "&Zatvori dokument", "&Close document"), delegate { CloseCurrentDocument(); }, Keys.Control | Keys.W));
            file.DropDownItems.Add(Item(L.T("&Ispis", "&Štampaj", "&Print"), delegate { PrintDocument(); }, Keys.Control | Keys.P));
            file.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem accessibility = MenuItem(L.T("Pristupačnost", "Pristupačnost", "Accessibility"));
            ToolStripMenuItem helper = Item(L.T("Prozor pristupačnosti", "Prozor pristupačnosti", "Accessibility window"), delegate { ShowAccessibilityWindow(); }, Keys.None);
            // The chained assignment builds the string once from the current Text and gives it to
            // both AccessibleName and Text. The spoken name therefore includes the "Left Alt+F1"
            // hint. Keys.None is passed because that left-Alt combination is only shown as text,
            // not registered as the item's shortcut key.
            helper.Text = helper.AccessibleName = helper.Text + " - " + L.T("Lijevi Alt+F1", "Levi Alt+F1", "Left Alt+F1");
            accessibility.DropDownItems.Add(helper);
            accessibility.DropDownItems.Add(new ToolStripSeparator());
            // The argument is +1 to enlarge, -1 to shrink and 0 to reset, matching the three
            // labels. Oemplus is the "=/+" key, so reset is Ctrl+Shift+that same key.
            accessibility.DropDownItems.Add(Item(L.T("Povećaj font", "Povećaj font", "Increase font"), delegate { ChangeAccessibleFont(1); }, Keys.Control | Keys.Oemplus));
            accessibility.DropDownItems.Add(Item(L.T("Smanji font", "Smanji font", "Decrease font"), delegate { ChangeAccessibleFont(-1); }, Keys.Control | Keys.OemMinus));
            accessibility.DropDownItems.Add(Item(L.T("Vrati na zadanu veličinu", "Vrati na podrazumevanu veličinu", "Reset font size"), delegate { ChangeAccessibleFont(0); }, Keys.Control | Keys.Shift | Keys.Oemplus));
            accessibility.DropDownItems.Add(new ToolStripSeparator());
            // CheckOnClick flips Checked before the click handler runs. Unlike the items below,
            // these two get no Checked value here; their marks are left to the
            // UpdateAccessibilityMenuChecks call at the end.
            darkModeItem = Item(L.T("Tamni način", "Tamni režim", "Dark mode"), delegate { ToggleDarkMode(); });
            darkModeItem.CheckOnClick = true;
            dyslexiaModeItem = Item(L.T("Prikaz za disleksiju", "Prikaz za disleksiju", "Dyslexia-friendly display"), delegate { ToggleDyslexiaMode(); });
            dyslexiaModeItem.CheckOnClick = true;
            accessibility.DropDownItems.Add(darkModeItem);
            accessibility.DropDownItems.Add(dyslexiaModeItem);
            accessibility.DropDownItems.Add(new ToolStripSeparator());
            announceNewLineItem = Item(L.T("Najavi novi redak", "Najavi novi red", "Announce new line"));
            announceNewLineItem.CheckOnClick = true;
            // Checked is set before the CheckedChanged handler is attached, so loading the saved
            // value does not trigger a save.
            announceNewLineItem.Checked = settings.announceNewLine;
            // The setting is updated in memory first, and a failed Save is swallowed, so the
            // toggle still takes effect for this session. Focus then goes back to the writing area
            // so the user keeps typing where they were.
            announceNewLineItem.CheckedChanged += delegate { settings.announceNewLine = announceNewLineItem.Checked; try { settings.Save(); } catch { } FocusWritingArea(); };
            accessibility.DropDownItems.Add(announceNewLineItem);
            typewriterSoundItem = Item(L.T("&Uključi zvuk pisaćeg stroja", "&Uključi zvuk pisaće mašine", "Enable &typewriter sound"));
            typewriterSoundItem.CheckOnClick = true;
            typewriterSoundItem.Checked = settings.typewriterSoundEnabled;
            // The boolean tells TypingSoundSettingChanged which item changed: false for the
            // typewriter, true for the braille writer. As above, the handler is attached only
            // after the saved state is applied.
            typewriterSoundItem.CheckedChanged += delegate { TypingSoundSettingChanged(false); };
            accessibility.DropDownItems.Add(typewriterSoundItem);
            brailleSoundItem = Item(L.T("Uključi zvuk &brajičnog stroja", "Uključi zvuk &Brajeve mašine", "Enable &braille writer sound"));
            brailleSoundItem.CheckOnClick = true;
            brailleSoundItem.Checked = settings.brailleSoundEnabled;
            brailleSoundItem.CheckedChanged += delegate { TypingSoundSettingChanged(true); };
            accessibility.DropDownItems.Add(brailleSoundItem);
            AddAnnouncementItems(accessibility);
            // RefreshTrackingMenu runs every time the Accessibility submenu is about to open, so
            // its contents are refreshed just before they are shown.
            accessibility.DropDownOpening += delegate { RefreshTrackingMenu(); };
            MarkSubmenu(accessibility);
            // Accessibility is nested inside File rather than placed on the bar, between Print and
            // Preferences.
            file.DropDownItems.Add(accessibility);

            file.DropDownItems.Add(Item(L.T("&Postavke...", "&Podešavanja...", "&Preferences..."), delegate { ShowApplicationSettings(); }, Keys.Control | Keys.Shift | Keys.P));
            file.DropDownItems.Add(new ToolStripSeparator());
            // Close() goes through the form's normal closing sequence, so FormClosing handlers run
            // just as they do for the system Alt+F4.
            file.DropDownItems.Add(Item(L.T("I&zlaz", "I&zlaz", "E&xit"), delegate { Close(); }, Keys.Alt | Keys.F4));

            ToolStripMenuItem edit = MenuItem(L.T("&Uređivanje", "&Uređivanje", "&Edit"));
            edit.DropDownItems.Add(Item(L.T("&Poništi", "&Poništi", "&Undo"), delegate { UndoDocument(); }, Keys.Control | Keys.Z));
            edit.DropDownItems.Add(new ToolStripSeparator());
            // Cut goes straight to the editor control, while Copy and Paste go through the form's
            // own methods.
            edit.DropDownItems.Add(Item(L.T("I&zreži", "I&seci", "Cu&t"), delegate { editor.Cut(); }, Keys.Control | Keys.X));
            edit.DropDownItems.Add(Item(L.T("&Kopiraj", "&Kopiraj", "&Copy"), delegate { CopySelectionToClipboard(); }, Keys.Control | Keys.C));
            edit.DropDownItems.Add(Item(L.T("&Zalijepi", "&Nalepi", "&Paste"), delegate { PastePlainText(); }, Keys.Control | Keys.V));
            edit.DropDownItems.Add(Item(L.T("Označi &sve", "Označi &sve", "Select &all"), delegate { editor.SelectAll(); }, Keys.Control | Keys.A));
            edit.DropDownItems.Add(Item(L.T("&Početak / kraj označavanja", "&Početak / kraj označavanja", "&Start / end selection"), delegate { ToggleSelectionMode(); }, Keys.Control | Keys.M));
            edit.DropDownItems.Add(Item(L.T("&Datum i vrijeme", "&Datum i vreme", "&Date and time"), delegate { InsertDateAndTime(); }, Keys.Control | Keys.F5));
            edit.DropDownItems.Add(Item(L.T("Nova stranica", "Nova stranica", "New page"), delegate { InsertPageBreak(); }, Keys.Control | Keys.Enter));
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(Item(L.T("&Traži...", "&Pronađi...", "&Find..."), delegate { ShowFind(false); }, Keys.Control | Keys.F));
            edit.DropDownItems.Add(Item(L.T("Traži &sljedeće", "Pronađi &sledeće", "Find &next"), delegate { FindNext(); }, Keys.Control | Keys.Shift | Keys.F3));
            edit.DropDownItems.Add(Item(L.T("&Zamijeni tekst...", "&Zameni tekst...", "&Replace text..."), delegate { ShowFind(true); }, Keys.Control | Keys.H));
            edit.DropDownItems.Add(new ToolStripSeparator());
            // D1, D2 and D3 are the top-row digit keys, giving Ctrl+Shift+1/2/3 for bold, italic
            // and underline. With no selection, the style applies to the current line, as the
            // labels say.
            edit.DropDownItems.Add(Item(L.T("Podebljaj redak ili označeni tekst", "Podebljaj red ili označeni tekst", "Bold line or selected text"), delegate { ApplyLineOrSelectionStyle(FontStyle.Bold); }, Keys.Control | Keys.Shift | Keys.D1));
            edit.DropDownItems.Add(Item(L.T("Ukosi redak ili označeni tekst", "Iskosi red ili označeni tekst", "Italicize line or selected text"), delegate { ApplyLineOrSelectionStyle(FontStyle.Italic); }, Keys.Control | Keys.Shift | Keys.D2));
            edit.DropDownItems.Add(Item(L.T("Podcrtaj redak ili označeni tekst", "Podvuci red ili označeni tekst", "Underline line or selected text"), delegate { ApplyLineOrSelectionStyle(FontStyle.Underline); }, Keys.Control | Keys.Shift | Keys.D3));
            edit.DropDownItems.Add(Item(L.T("Uskladi font i veličinu s okolnim tekstom", "Uskladi font i veličinu sa okolnim tekstom", "Match font and size to surrounding text"), delegate { MatchSurroundingFont(); }, Keys.Control | Keys.Shift | Keys.U));
            edit.DropDownItems.Add(new ToolStripSeparator());
            RefreshCardCalculationMenu();

            ToolStripMenuItem counts = MenuItem(L.T("&Brojači", "&Brojači", "&Counts"));
            // Counts and goal use plain F2, F3 and F4 with no modifier.
            counts.DropDownItems.Add(Item(L.T("Broj riječi, znakova i stranica...", "Broj reči, karaktera i stranica...", "Word, character, and page counts..."), delegate { ShowTextCounts(); }, Keys.F2));
            counts.DropDownItems.Add(Item(L.T("Prikaz &retka", "Prikaz &reda", "&Show line"), delegate { ShowLinePosition(); }, Keys.F3));
            counts.DropDownItems.Add(new ToolStripSeparator());
            counts.DropDownItems.Add(Item(L.T("&Cilj pisanja i traka napretka...", "&Cilj pisanja i traka napretka...", "Writing &goal and progress bar..."), delegate { SetWritingGoal(); }, Keys.F4));
            ToolStripMenuItem cardCalculation = MenuItem(L.T("Izračun &kartice teksta", "Izračun &kartice teksta", "Text page unit &calculation"));
            // The number given to SetCardCalculation is the page-unit size in characters including
            // spaces, as the label states.
            card1800Item = Item(L.T("1800 znakova s prazninama", "1800 karaktera s prazninama", "1800 characters including spaces"), delegate { SetCardCalculation(1800); });
            card1500Item = Item(L.T("1500 znakova s prazninama", "1500 karaktera s prazninama", "1500 characters including spaces"), delegate { SetCardCalculation(1500); });
            cardCalculation.DropDownItems.Add(card1800Item);
            cardCalculation.DropDownItems.Add(card1500Item);
            MarkSubmenu(cardCalculation);
            counts.DropDownItems.Add(cardCalculation);
            // Called again here, once card1800Item and card1500Item have been created in this
            // pass.
            RefreshCardCalculationMenu();

            ToolStripMenuItem tracking = MenuItem(L.T("Knjižne &oznake", "&Obeleživači", "&Bookmarks"));
            // Bookmark actions take F5 to F8 in order: resume, add at cursor, go to, delete. This
            // menu is only filled here and is handed to BuildTrackingMenu below.
            tracking.DropDownItems.Add(Item(L.T("Knjižna oznaka / nastavi pisanje", "Obeleživač / nastavi pisanje", "Bookmark / resume writing"), delegate { UseBookmarkShortcut(); }, Keys.F5));
            tracking.DropDownItems.Add(Item(L.T("Dodaj knjižnu oznaku na položaj kursora", "Dodaj obeleživač na položaj kursora", "Add bookmark at cursor"), delegate { AddBookmark(false); }, Keys.F6));
            tracking.DropDownItems.Add(Item(L.T("Idi na knjižnu oznaku...", "Idi na obeleživač...", "Go to bookmark..."), delegate { GoToBookmark(); }, Keys.F7));
            tracking.DropDownItems.Add(Item(L.T("Izbriši knjižnu oznaku...", "Izbriši obeleživač...", "Delete bookmark..."), delegate { DeleteBookmark(); }, Keys.F8));
            // These three go into the Edit menu even though they are created here. They end up
            // last in Edit, after the separator added before the Counts section.
            edit.DropDownItems.Add(Item(L.T("Idi na redak...", "Idi na red...", "Go to line..."), delegate { GoToLine(); }, Keys.Control | Keys.G));
            edit.DropDownItems.Add(Item(L.T("Idi na stranicu...", "Idi na stranicu...", "Go to page..."), delegate { GoToPage(); }, Keys.Control | Keys.Shift | Keys.G));
            edit.DropDownItems.Add(Item(L.T("Vrsta i veličina slova...", "Vrsta i veličina slova...", "Font and size..."), delegate { ChooseDocumentFont(); }, Keys.Control | Keys.Shift | Keys.F));

            ToolStripMenuItem review = MenuItem(L.T("&Pregled", "&Pregled", "&Review"));
            wordWrapItem = Item(L.T("Prijelom riječi", "Prelamanje reči", "Word wrap"));
            wordWrapItem.CheckOnClick = true;
            wordWrapItem.Checked = settings.wordWrap;
            // The AccessibleDescription is read by screen readers along with the name, telling the
            // user that wrapping affects only the editor, not the HTML preview.
            wordWrapItem.AccessibleDescription = L.T("Prelama duge retke samo u području za pisanje. HTML pregled se ne mijenja.", "Prelama duge redove samo u oblasti za pisanje. HTML pregled se ne menja.", "Wraps long lines only in the writing area. The HTML preview is unchanged.");
            wordWrapItem.CheckedChanged += delegate { WordWrapSettingChanged(); };
            review.DropDownItems.Add(wordWrapItem);
            review.DropDownItems.Add(Item(L.T("HTML pregled", "HTML pregled", "HTML preview"), delegate { ShowMarkdownPreview(); }, Keys.Shift | Keys.F6));
            review.DropDownItems.Add(Item(L.T("Popis naslova", "Spisak naslova", "Heading list"), delegate { ListWritingHeadings(); }, Keys.Control | Keys.Shift | Keys.H));
            // Heading navigation uses Ctrl+F1 and Ctrl+F2. Plain F1 stays with Help.
            review.DropDownItems.Add(Item(L.T("Prethodni naslov", "Prethodni naslov", "Previous heading"), delegate { MoveHeading(false); }, Keys.Control | Keys.F1));
            review.DropDownItems.Add(Item(L.T("Sljedeći naslov", "Sledeći naslov", "Next heading"), delegate { MoveHeading(true); }, Keys.Control | Keys.F2));
            review.DropDownItems.Add(new ToolStripSeparator());
            review.DropDownItems.Add(Item(L.T("Dodaj dokument", "Dodaj dokument", "Add document"), delegate { OpenAdditionalDocument(); }, Keys.Control | Keys.Shift | Keys.I));
            // Ctrl+F6 steps through the open documents, and Ctrl+Shift+F4 closes only the current
            // additional document.
            review.DropDownItems.Add(Item(L.T("Sljedeći otvoreni dokument", "Sledeći otvoreni dokument", "Next open document"), delegate { CycleReviewDocuments(); }, Keys.Control | Keys.F6));
            review.DropDownItems.Add(Item(L.T("Zatvori trenutni dodatni dokument", "Zatvori trenutni dodatni dokument", "Close current additional document"), delegate { CloseReviewDocument(); }, Keys.Control | Keys.Shift | Keys.F4));

            ToolStripMenuItem help = MenuItem(L.T("&Pomoć", "&Pomoć", "&Help"));
            help.DropDownItems.Add(Item(L.T("Provjeri ima li &ažuriranja...", "Proveri da li postoje &ažuriranja...", "Check for &updates..."), delegate { CheckForUpdates(); }));
            downloadUpdateItem = Item(L.T("Preuzmi dostupno &ažuriranje...", "Preuzmi dostupno &ažuriranje...", "&Download available update..."), delegate { OfferUpdate(); });
            // The && short-circuits, so HasUpdate is read only when availableUpdate is not null.
            // The version text is set only when the item is shown, so a missing update never
            // reaches UpdateDownloadText.
            downloadUpdateItem.Visible = availableUpdate != null && availableUpdate.HasUpdate;
            if (downloadUpdateItem.Available) downloadUpdateItem.Text = UpdateDownloadText(availableUpdate.Version);
            help.DropDownItems.Add(downloadUpdateItem);
            help.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem languageMenu = MenuItem(L.T("&Jezik", "&Jezik", "&Language"));
            // Language names are not passed through L.T. Each stays in its own language, so a user
            // can find theirs whatever the current interface language is.
            ToolStripMenuItem languageItem = Item("&Hrvatski", delegate { ChangeLanguage("hr"); });
            ToolStripMenuItem serbianLanguageItem = Item("&Srpski", delegate { ChangeLanguage("sr"); });
            ToolStripMenuItem englishLanguageItem = Item("&English", delegate { ChangeLanguage("en"); });
            // Exactly one item is checked for "hr", "sr" or "en". Any other settings.language
            // value leaves all three unchecked.
            languageItem.Checked = settings.language == "hr";
            serbianLanguageItem.Checked = settings.language == "sr";
            englishLanguageItem.Checked = settings.language == "en";
            // After a transcription service is chosen, the transcript menu is rebuilt to reflect
            // the choice, and focus goes back to the writing area.
            languageMenu.DropDownItems.AddRange(new ToolStripItem[] { languageItem, serbianLanguageItem, englishLanguageItem, new ToolStripSeparator(), Item(L.T("Odabir &transkripcije...", "Izbor &transkripcije...", "Choose &transcription..."), delegate { ChooseTranscriptService(); RefreshTranscriptMenu(); FocusWritingArea(); }) });
            MarkSubmenu(languageMenu);
            help.DropDownItems.Add(languageMenu);
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add(Item(L.T("&Službena stranica", "&Zvanična stranica", "&Official website"), delegate { OpenOfficialWebsite(); }));
            help.DropDownItems.Add(Item(L.T("Što je &novo", "Šta je &novo", "What's &new"), delegate { ShowWhatsNew(); }));
            help.DropDownItems.Add(Item(L.T("&Tipkovni prečaci", "&Prečice na tastaturi", "&Keyboard shortcuts"), delegate { ShowKeyboardShortcuts(); }));
            help.DropDownItems.Add(Item(L.T("&Pomoć", "&Pomoć", "&Help"), delegate { ShowHelp(); }, Keys.F1));
            // BuildWritingMenu also receives the File menu, so it has access to File in addition
            // to returning the Writing menu. BuildTrackingMenu gets the bookmark items built
            // above.
            ToolStripMenuItem writing = BuildWritingMenu(file);
            ToolStripMenuItem trackingMenu = BuildTrackingMenu(tracking);
            // The order of this array sets the left-to-right order of the menu bar and the order
            // in which arrow keys move between top menus.
            menu.Items.AddRange(new ToolStripItem[] { file, edit, writing, counts, review, trackingMenu, BuildWordMenu(), help });
            // foreach casts every entry in menu.Items to ToolStripMenuItem, so any other kind of
            // ToolStripItem in the bar would throw InvalidCastException here.
            foreach (ToolStripMenuItem topItem in menu.Items) MarkTopMenu(topItem);
            // Runs last, once every checkable item has been created and added.
            UpdateAccessibilityMenuChecks();
        }
    }
}
