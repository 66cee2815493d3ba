/*
 * Records a comment over the editor's current selection without any dialog, and writes three
 * sections of a help page as HTML into a StringBuilder that the caller supplies. The help writers
 * are static and change nothing but that builder, so the page comes out in exactly the order they
 * are called. Every visible string is one L.T result, passed through WebUtility.HtmlEncode before
 * it is appended, while the tags around it are appended as raw text. AppendTrackingHelp and
 * AppendAccessibilityHelp frame their entries with HelpHeading and HelpHeadingEnd and call one
 * more appender just before the closing call. AppendNvdaAddonHelp writes its own h2, h3, list and
 * paragraph tags instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using WeCantSpell.Hunspell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WriterApp
{
    sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Adds a comment record for the current selection to meta.comments, with the given string
        /// as the comment body. Only that metadata list changes; the editor's text, selection and
        /// formatting are left as they were, so a comment made here exists only as a record with
        /// offsets. With nothing selected, the record is still added, with length 0 at the caret
        /// position. Calling it twice on the same selection adds two records with different ids;
        /// nothing checks for an existing comment on that range.
        /// </summary>
        void InsertCommentForTest(string text) {
            // Start and length are read once, before the record is built, so the stored range is
            // the selection at the moment of the call. The record holds plain offsets, and nothing
            // here moves them if the selection or the text changes later.
            int start = editor.SelectionStart;
            int length = editor.SelectionLength;
            // The new id is one more than the largest id in the list, or 1 when the list is empty.
            // For ids 1, 4 and 2 the next id is 5, and the gap at 3 is not filled. Max scans every
            // entry, so list order does not matter. A removed top id can be handed out again:
            // after 5 is deleted from 1, 4, 5, the next id is 5 once more.
            int id = meta.comments.Count == 0 ? 1 : meta.comments.Max(n => n.id) + 1;
            // The record keeps the raw start and length together with the result of SentenceAt at
            // the start offset as anchor. It gets a new, empty reply list rather than null, so the
            // replies of a record created here can be counted or enumerated without a null check.
            meta.comments.Add(new NoteInfo {
                id = id,
                start = start,
                length = length,
                text = text,
                anchor = SentenceAt(start),
                replies = new List<string>()
            });
        }

        /// <summary>
        /// Writes the section about the screen-reader add-on in this order: an h2 title, two
        /// introductory paragraphs, a bulleted list of what the add-on changes, an h3 over a
        /// numbered list of installation steps, and a closing paragraph. It opens and closes every
        /// tag it writes, so the builder is left balanced. The section can therefore be placed
        /// before or after other help sections without extra wrapping, and it does not go through
        /// HelpHeading or HelpHeadingEnd.
        /// </summary>
        static void AppendNvdaAddonHelp(StringBuilder html) {
            // Local helper that encodes one string and wraps it in a p element. Because it
            // captures html, each call appends directly to the caller's builder in the order of
            // the calls.
            Action<string> paragraph = t => html.Append("<p>").Append(WebUtility.HtmlEncode(t)).Append("</p>");

            // The title is encoded just like body text, so an ampersand or angle bracket in any of
            // the three variants would appear as text inside the h2 rather than being read as
            // markup.
            html.Append("<h2>").Append(WebUtility.HtmlEncode(L.T("Dodatak Writepad za NVDA", "Dodatak Writepad za NVDA", "The Writepad add-on for NVDA"))).Append("</h2>");
            // The three arguments to L.T appear in the same order in every call in this file, and
            // the third is always the English wording. The English text is therefore a guide to
            // what the other two variants say.
            paragraph(L.T(
                "Dodatak Writepad za NVDA namijenjen je slijepim i slabovidnim osobama koje koriste besplatni čitač ekrana NVDA. Writepad radi i bez dodatka, ali uz dodatak čitanje oblikovanja, komentara i revizija postaje točnije i preglednije.",
                "Dodatak Writepad za NVDA namenjen je slepim i slabovidim osobama koje koriste besplatni čitač ekrana NVDA. Writepad radi i bez dodatka, ali uz dodatak čitanje oblikovanja, komentara i revizija postaje tačnije i preglednije.",
                "The Writepad add-on for NVDA is for blind and partially sighted people who use the free NVDA screen reader. Writepad works without it, but with the add-on, formatting, comments and revisions are read more precisely and clearly."));
            // This paragraph ends with a colon because the bulleted list written next completes
            // the sentence. If the list were moved or dropped, the paragraph would end on an
            // unfinished statement.
            paragraph(L.T(
                "NVDA samostalno pročita slovo, riječ ili redak prije nego što primi obavijest iz programa, pa bez dodatka oznake poput fonta, početka komentara ili umetnutog teksta stižu tek nakon teksta na koji se odnose. Dodatak to rješava:",
                "NVDA samostalno pročita slovo, reč ili red pre nego što primi obaveštenje iz programa, pa bez dodatka oznake poput fonta, početka komentara ili umetnutog teksta stižu tek posle teksta na koji se odnose. Dodatak to rešava:",
                "NVDA reads the letter, word or line itself before it receives a notification from a program, so without the add-on markers such as the font, the start of a comment or inserted text arrive after the text they belong to. The add-on solves this:"));

            // Each list item is a single L.T result, chosen before any HTML is written. Braille
            // samples such as msg b or msg arial 17 are literal text, not markup, and they reach
            // the page unchanged because encoding leaves letters, digits and spaces alone.
            string[] benefits = {
                L.T("oznake oblikovanja, fonta, komentara i revizija izgovaraju se točno prije slova, riječi, retka ili odlomka na koji se odnose, a tekst se ne čita dvaput;",
                    "oznake oblikovanja, fonta, komentara i revizija izgovaraju se tačno pre slova, reči, reda ili pasusa na koji se odnose, a tekst se ne čita dvaput;",
                    "formatting, font, comment and revision markers are spoken right before the letter, word, line or paragraph they belong to, and the text is not read twice;"),
                L.T("zvučni signali za podebljano (dubok), ukošeno (viši) i podcrtano (najviši) čuju se na pravom mjestu u retku, a ne prije cijelog retka;",
                    "zvučni signali za podebljano (dubok), iskošeno (viši) i podvučeno (najviši) čuju se na pravom mestu u redu, a ne pre celog reda;",
                    "the tones for bold (low), italic (higher) and underline (highest) are heard in their place in the line, not before the whole line;"),
                L.T("na brajičnom retku prikazuju se poruke ispred teksta na koji se odnose: msg b (podebljano), msg i (ukošeno), msg u (podcrtano), msg h1 do msg h6 (naslov 1 do 6), msg cmn (komentar), msg rev (revizija) i msg s nazivom fonta i veličinom, npr. msg arial 17. Riječ msg (poruka) pokazuje da oznaka nije dio teksta.",
                    "na Brajevom redu prikazuju se poruke ispred teksta na koji se odnose: msg b (podebljano), msg i (iskošeno), msg u (podvučeno), msg h1 do msg h6 (naslov 1 do 6), msg cmn (komentar), msg rev (revizija) i msg sa nazivom fonta i veličinom, npr. msg arial 17. Reč msg (poruka) pokazuje da oznaka nije deo teksta.",
                    "the braille display shows messages before the text they belong to: msg b (bold), msg i (italic), msg u (underline), msg h1 to msg h6 (heading 1 to 6), msg cmn (comment), msg rev (revision) and msg with the font name and size, for example msg arial 17. The word msg (message) shows that the marker is not part of the text."),
                L.T("od Writepada 3.1 pri prelasku na novu stranicu izgovaraju se zaglavlje, broj stranice i podnožje prije teksta stranice, a brajični redak prikazuje hd, left, … (zaglavlje), pg 2, left (broj stranice) i ft, … (podnožje); pri promjeni proreda msg ls 1.5, a u tablici msg tbl r2 c1. Iste poruke prikazuju se i uz najave naredbi, npr. nakon umetanja brojeva stranica.",
                    "od Writepada 3.1 pri prelasku na novu stranicu izgovaraju se zaglavlje, broj stranice i podnožje pre teksta stranice, a Brajev red prikazuje hd, left, … (zaglavlje), pg 2, left (broj stranice) i ft, … (podnožje); pri promeni proreda msg ls 1.5, a u tabeli msg tbl r2 c1. Iste poruke prikazuju se i uz najave komandi, npr. posle umetanja brojeva stranica.",
                    "since Writepad 3.1, moving to a new page speaks its header, page number and footer before its text, and the braille display shows hd, left, … (header), pg 2, left (page number) and ft, … (footer); a change of line spacing shows msg ls 1.5 and a table cell msg tbl r2 c1. The same messages are shown with command feedback, for example after inserting page numbers.")
            };
            // The ul opened here is closed after the loop. An empty array would still produce a
            // valid, empty list.
            html.Append("<ul>");
            // Each item is encoded separately, so an ampersand or angle bracket inside one entry
            // cannot break the li tags around it or affect the next item.
            foreach (string item in benefits)
                html.Append("<li>").Append(WebUtility.HtmlEncode(item)).Append("</li>");
            html.Append("</ul>");

            // The h3 and the opening ol are appended in one chain, so the installation steps that
            // follow always sit in a numbered list directly under this subheading.
            html.Append("<h3>").Append(WebUtility.HtmlEncode(L.T("Kako instalirati dodatak", "Kako instalirati dodatak", "How to install the add-on"))).Append("</h3><ol>");
            // The steps are in the order the user carries them out. The ordered list numbers them
            // in array order, so reordering the array also renumbers the steps on the page.
            string[] steps = {
                L.T("Provjerite je li NVDA pokrenut i je li računalo spojeno na internet.",
                    "Proverite da li je NVDA pokrenut i da li je računar povezan na internet.",
                    "Make sure NVDA is running and the computer is connected to the internet."),
                L.T("U izborniku Datoteka otvorite podizbornik Pristupačnost i odaberite Instaliraj dodatak za NVDA.",
                    "U meniju Datoteka otvorite podmeni Pristupačnost i izaberite Instaliraj dodatak za NVDA.",
                    "In the File menu, open Accessibility and choose Install the NVDA add-on."),
                L.T("Writepad preuzima najnoviji dodatak sa stranice addons.example, a NVDA zatim otvara prozor za instalaciju. Potvrdite instalaciju.",
                    "Writepad preuzima najnoviji dodatak sa stranice addons.example, a NVDA zatim otvara prozor za instalaciju. Potvrdite instalaciju.",
                    "Writepad downloads the newest add-on from addons.example and NVDA then opens its installation window. Confirm the installation."),
                L.T("NVDA se nakon instalacije ponovno pokreće i dodatak odmah radi u Writepadu.",
                    "NVDA se posle instalacije ponovo pokreće i dodatak odmah radi u Writepadu.",
                    "NVDA restarts after the installation and the add-on works in Writepad straight away.")
            };
            // Same encode-and-wrap loop as the benefits list, with li items placed inside the ol
            // opened above and closed just below.
            foreach (string step in steps)
                html.Append("<li>").Append(WebUtility.HtmlEncode(step)).Append("</li>");
            html.Append("</ol>");

            // The closing paragraph comes after the numbered list. It covers an unavailable
            // download, updating the add-on with the same command, and who has no need for it.
            paragraph(L.T(
                "Ako dodatak trenutno nije dostupan na stranici, Writepad će vas o tome obavijestiti; pokušajte ponovno kasnije. Kad izađe nova verzija Writepada, istom naredbom instalirajte i novu verziju dodatka. Korisnicima drugih čitača ekrana i osobama koje ne koriste čitač ekrana dodatak nije potreban.",
                "Ako dodatak trenutno nije dostupan na stranici, Writepad će vas o tome obavestiti; pokušajte ponovo kasnije. Kad izađe nova verzija Writepada, istom komandom instalirajte i novu verziju dodatka. Korisnicima drugih čitača ekrana i osobama koje ne koriste čitač ekrana dodatak nije potreban.",
                "If the add-on is not available on the website at the moment, Writepad tells you so; try again later. When a new version of Writepad comes out, install the new add-on with the same command. Users of other screen readers and people who do not use a screen reader do not need the add-on."));
        }

        /// <summary>
        /// Writes the section on revisions and comments. HelpHeading comes first, then an
        /// introductory paragraph and one HelpEntry per command, then AppendPageToolsHelp, and
        /// HelpHeadingEnd last. This order puts the page-tools output after the final comment entry
        /// and before the section is closed. The method has no branches or early returns, so every
        /// call writes the same entries in the same order.
        /// </summary>
        static void AppendTrackingHelp(StringBuilder html) {
            // HelpHeading receives the L.T result exactly as it is. This method encodes only the
            // paragraph it builds itself, not the title.
            HelpHeading(html, L.T("Izbornik Alati teksta", "Meni Alati teksta", "Text tools menu"));
            // The introductory paragraph is built inline with the same encode-then-wrap pattern
            // that AppendNvdaAddonHelp uses through its local helper.
            html.Append("<p>").Append(WebUtility.HtmlEncode(L.T(
                "Revizije bilježe umetnuti i izbrisani tekst te promjene oblikovanja, slično praćenju promjena u Microsoft Wordu. Umetnuti tekst označen je zelenom pozadinom, a izbrisani tekst ne ostaje u dokumentu, nego se pamti uz mjesto brisanja, pa ga čitač zaslona ne čita kao dio teksta. Na svakoj promjeni izgovara se vrsta promjene, tekst i autor, uz kratki zvučni signal. Promjene se pamte uz dokument.",
                "Revizije beleže umetnuti i izbrisani tekst i promene oblikovanja, slično praćenju promena u programu Microsoft Word. Umetnuti tekst je označen zelenom pozadinom, a izbrisani tekst ne ostaje u dokumentu, već se pamti uz mesto brisanja, pa ga čitač ekrana ne čita kao deo teksta. Na svakoj promeni izgovara se vrsta promene, tekst i autor, uz kratak zvučni signal. Promene se pamte uz dokument.",
                "Revisions record inserted and deleted text and formatting changes, like Track Changes in Microsoft Word. Inserted text has a green background; deleted text does not stay in the document but is kept at the place of deletion, so screen readers never read it as part of the text. On each change the kind of change, the text and the author are spoken with a short sound. Changes are remembered with the document."))).Append("</p>");
            // HelpEntry receives the command path, the description and a key string, in that
            // order. The key strings are plain literals that do not go through L.T, so the same
            // shortcut text appears in every language variant.
            HelpEntry(html,
                L.T("Revizije > Prati promjene", "Revizije > Prati promene", "Revisions > Track changes"),
                L.T("Uključuje ili isključuje bilježenje promjena za trenutni dokument.", "Uključuje ili isključuje beleženje promena za trenutni dokument.", "Turns recording of changes on or off for the current document."),
                "Ctrl+Shift+E");
            // When one entry covers two related commands, the key string gives both shortcuts
            // separated by a slash, in the same order as the two commands named in the title.
            HelpEntry(html,
                L.T("Revizije > Sljedeća / prethodna promjena", "Revizije > Sledeća / prethodna promena", "Revisions > Next / previous change"),
                L.T("Premješta kursor na sljedeću ili prethodnu promjenu i izgovara njezin redni broj, vrstu, tekst i autora.", "Pomera kursor na sledeću ili prethodnu promenu i izgovara njen redni broj, vrstu, tekst i autora.", "Moves the caret to the next or previous change and says its number, kind, text and author."),
                "F9 / Shift+F9");
            HelpEntry(html,
                L.T("Revizije > Pročitaj promjenu na kursoru", "Revizije > Pročitaj promenu na kursoru", "Revisions > Read change at cursor"),
                L.T("Izgovara cijelu promjenu na kursoru s autorom i vremenom.", "Izgovara celu promenu na kursoru sa autorom i vremenom.", "Reads the whole change at the cursor with its author and time."),
                "Ctrl+Shift+F2");
            HelpEntry(html,
                L.T("Revizije > Prihvati / odbaci promjenu", "Revizije > Prihvati / odbaci promenu", "Revisions > Accept / reject change"),
                L.T("Prihvaćanje zadržava promjenu i uklanja oznaku. Odbacivanje uklanja umetnuti tekst, vraća izbrisani tekst ili vraća prethodno oblikovanje.", "Prihvatanje zadržava promenu i uklanja oznaku. Odbacivanje uklanja umetnuti tekst, vraća izbrisani tekst ili vraća prethodno oblikovanje.", "Accepting keeps the change and removes its mark. Rejecting removes inserted text, restores deleted text or restores the previous formatting."),
                "Ctrl+F9 / Ctrl+Shift+F9");
            // Entries with no shortcut pass null as the key string, not an empty string. The
            // Summary and Author name entries below do the same.
            HelpEntry(html,
                L.T("Revizije > Prihvati sve / Odbaci sve promjene", "Revizije > Prihvati sve / Odbaci sve promene", "Revisions > Accept all / Reject all changes"),
                L.T("Nakon potvrde prihvaća ili odbacuje sve promjene u dokumentu.", "Nakon potvrde prihvata ili odbacuje sve promene u dokumentu.", "After confirmation, accepts or rejects every change in the document."),
                null);
            HelpEntry(html,
                L.T("Revizije > Popis promjena...", "Revizije > Spisak promena...", "Revisions > List of changes..."),
                L.T("Pristupačan popis svih promjena. Enter prelazi na promjenu, razmaknica je prihvaća, Delete je odbacuje.", "Pristupačan spisak svih promena. Enter prelazi na promenu, razmaknica je prihvata, Delete je odbacuje.", "An accessible list of all changes. Enter goes to the change, Space accepts it and Delete rejects it."),
                "Ctrl+Shift+R");
            HelpEntry(html,
                L.T("Revizije > Sažetak promjena", "Revizije > Sažetak promena", "Revisions > Summary of changes"),
                L.T("Izgovara i prikazuje broj umetanja, brisanja i promjena oblikovanja te autore.", "Izgovara i prikazuje broj umetanja, brisanja i promena oblikovanja i autore.", "Speaks and shows the number of insertions, deletions and formatting changes, and their authors."),
                null);
            HelpEntry(html,
                L.T("Revizije > Ime autora promjena...", "Revizije > Ime autora promena...", "Revisions > Author name for changes..."),
                L.T("Postavlja ime koje se bilježi uz nove promjene.", "Postavlja ime koje se beleži uz nove promene.", "Sets the name recorded with new changes."),
                null);
            // The entries switch from revisions to comments here without a new heading. Both
            // groups stay under the single heading opened at the start of this method.
            HelpEntry(html,
                L.T("Komentari > Novi komentar...", "Komentari > Novi komentar...", "Comments > New comment..."),
                L.T("Dodaje komentar označenom tekstu ili riječi na kursoru.", "Dodaje komentar označenom tekstu ili reči na kursoru.", "Adds a comment to the selected text or to the word at the cursor."),
                "Ctrl+Shift+K");
            HelpEntry(html,
                L.T("Komentari > Pregledaj komentar", "Komentari > Pregledaj komentar", "Comments > Review comment"),
                L.T("Prikazuje komentar, rečenicu i odgovore, s gumbima za odgovor i brisanje.", "Prikazuje komentar, rečenicu i odgovore, sa dugmadima za odgovor i brisanje.", "Shows the comment, its sentence and replies, with buttons to reply and delete."),
                "F11");
            HelpEntry(html,
                L.T("Komentari > Odgovori na komentar...", "Komentari > Odgovori na komentar...", "Comments > Reply to comment..."),
                L.T("Odmah otvara upis odgovora na komentar na kursoru.", "Odmah otvara upis odgovora na komentar na kursoru.", "Opens the reply box for the comment at the cursor."),
                "Shift+F11");
            HelpEntry(html,
                L.T("Komentari > Sljedeći / prethodni komentar", "Komentari > Sledeći / prethodni komentar", "Comments > Next / previous comment"),
                L.T("Premješta kursor na komentirani tekst i izgovara komentar i odgovore.", "Pomera kursor na komentarisani tekst i izgovara komentar i odgovore.", "Moves the caret to the commented text and speaks the comment and its replies."),
                "F12 / Ctrl+Shift+F12");
            HelpEntry(html,
                L.T("Komentari > Popis komentara...", "Komentari > Spisak komentara...", "Comments > Comment list..."),
                L.T("Pristupačan popis s komentiranim tekstom, komentarom i brojem odgovora. Enter prelazi na komentar, Delete ga briše.", "Pristupačan spisak sa komentarisanim tekstom, komentarom i brojem odgovora. Enter prelazi na komentar, Delete ga briše.", "An accessible list with the commented text, the comment and the number of replies. Enter goes to the comment and Delete deletes it."),
                "Ctrl+Shift+L");
            // This entry's title names a mouse action and a key instead of a menu path, and its
            // key string gives the keyboard way to open the same menu.
            HelpEntry(html,
                L.T("Desni klik ili aplikacijska tipka na komentaru", "Desni klik ili aplikacijski taster na komentaru", "Right-click or Applications key on a comment"),
                L.T("Na riječi s komentarom na vrhu izbornika nudi Odgovori na komentar, Pregledaj komentar i Izbriši komentar, a na promjeni Prihvati i Odbaci promjenu.", "Na reči sa komentarom na vrhu menija nudi Odgovori na komentar, Pregledaj komentar i Izbriši komentar, a na promeni Prihvati i Odbaci promenu.", "On a word with a comment, the top of the menu offers Reply to comment, Review comment and Delete comment, and on a change Accept and Reject change."),
                "Shift+F10");
            // The last entry describes the two list windows together. It passes null because it is
            // not a separate command with a key of its own.
            HelpEntry(html,
                L.T("Popis komentara i popis promjena", "Spisak komentara i spisak promena", "Comment list and list of changes"),
                L.T("Svaka stavka kaže točno na što se odnosi: komentiranu riječ ili tekst, odnosno umetnuti, izbrisani ili preoblikovani tekst, sa stranicom, retkom i rečenicom, a za izbrisani tekst i riječi između kojih je stajao.", "Svaka stavka kaže tačno na šta se odnosi: komentarisanu reč ili tekst, odnosno umetnuti, izbrisani ili preoblikovani tekst, sa stranom, redom i rečenicom, a za izbrisani tekst i reči između kojih je stajao.", "Each entry says exactly what it refers to: the commented word or text, or the inserted, deleted or reformatted text, with its page, line and sentence, and for deleted text the words it stood between."),
                null);
            // Called after the last HelpEntry and before HelpHeadingEnd, so its output is written
            // inside this section.
            AppendPageToolsHelp(html);
            // Closes the section opened at the top. Every call reaches this line because the
            // method has no early exit.
            HelpHeadingEnd(html);
        }

        /// <summary>
        /// Writes the section on spoken and braille announcements within the same frame as
        /// AppendTrackingHelp: HelpHeading, a series of HelpEntry calls,
        /// AppendPageAnnouncementHelp, and HelpHeadingEnd. Unlike that method, it writes no
        /// introductory paragraph, so the first entry follows the heading directly. Its output
        /// depends only on the L.T results, because no option state is read here.
        /// </summary>
        static void AppendAccessibilityHelp(StringBuilder html) {
            HelpHeading(html, L.T("Izbornik Datoteka > Pristupačnost: najave", "Meni Datoteka > Pristupačnost: najave", "File menu > Accessibility: announcements"));
            // Only this entry in the file passes its key string through L.T. Its shortcut names
            // the left Alt key, and that word differs between the variants.
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost > Prozor pristupačnosti", "Datoteka > Pristupačnost > Prozor pristupačnosti", "File > Accessibility > Accessibility window"),
                L.T("Sve opcije iz podizbornika Pristupačnost koje se uključuju i isključuju, u jednom popisu potvrdnih okvira. Sve su zadano isključene. Enter ili razmaknica uključuje i isključuje odabranu opciju, a prozor ostaje otvoren; Escape zatvara prozor. Otvara se samo lijevom tipkom Alt.",
                    "Sve opcije iz podmenija Pristupačnost koje se uključuju i isključuju, u jednom spisku polja za potvrdu. Sve su podrazumevano isključene. Enter ili razmaknica uključuje i isključuje izabranu opciju, a prozor ostaje otvoren; Escape zatvara prozor. Otvara se samo levim tasterom Alt.",
                    "Every on/off option of the Accessibility submenu in one list of check boxes. All are off by default. Enter or Space turns the chosen option on or off and the window stays open; Escape closes it. Only the left Alt key opens it."),
                L.T("Lijevi Alt+F1", "Levi Alt+F1", "Left Alt+F1"));
            // Each long description is one string, so it becomes a single block of text in its
            // entry. Sample phrases such as Bold on and Bold off are identical in all three
            // variants because they are the words actually spoken, as the text itself explains.
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost: najave pri kretanju", "Datoteka > Pristupačnost: najave pri kretanju", "File > Accessibility: announcements while moving"),
                L.T("Najave se izgovaraju oko teksta na koji se odnose, pa se zna što je i gdje uključeno. Pri kretanju po recima (strelice gore i dolje, Page Up, Page Down, Ctrl+Home, Ctrl+End), riječima (Ctrl+lijevo i desno) i odlomcima (Ctrl+gore i dolje) Writepad ponovno čita redak, riječ ili odlomak s oznakama: Bold on prije podebljanog teksta i Bold off na njegovu kraju (isto za italic i underline), font gdje se mijenja, početak komentara i kraj komentara s tekstom komentara, početak i kraj umetnutog teksta te mjesto izbrisanog teksta. Pri kretanju po slovima najprije izgovara oznake, a zatim slovo, na primjer Bold on. c. ili Kraj komentara. razmak. Redak, riječ ili odlomak bez oznaka ne čita se ponovno. Najava se šalje odmah nakon pritiska tipke, pa se promjena svojstava čuje prije nego što čitač zaslona pročita tekst, na primjer Bold on Marko Bold off živi sam. ili font Arial 15, Život je san. Font Arial 12, i daljnji tekst.",
                    "Najave se izgovaraju oko teksta na koji se odnose, pa se zna šta je i gde uključeno. Pri kretanju po redovima (strelice gore i dole, Page Up, Page Down, Ctrl+Home, Ctrl+End), rečima (Ctrl+levo i desno) i pasusima (Ctrl+gore i dole) Writepad ponovo čita red, reč ili pasus sa oznakama: Bold on pre podebljanog teksta i Bold off na njegovom kraju (isto za italic i underline), font gde se menja, početak komentara i kraj komentara sa tekstom komentara, početak i kraj umetnutog teksta i mesto izbrisanog teksta. Pri kretanju po slovima najpre izgovara oznake, a zatim slovo, na primer Bold on. c. ili Kraj komentara. razmak. Red, reč ili pasus bez oznaka ne čita se ponovo. Najava se šalje odmah posle pritiska tastera, pa se promena svojstava čuje pre nego što čitač ekrana pročita tekst, na primer Bold on Marko Bold off živi sam. ili font Arial 15, Život je san. Font Arial 12, i dalji tekst.",
                    "Announcements are spoken around the text they belong to, so you know what is formatted and where. Moving by lines (Up and Down arrows, Page Up, Page Down, Ctrl+Home, Ctrl+End), words (Ctrl+Left and Right) or paragraphs (Ctrl+Up and Down), Writepad reads the line, word or paragraph again with markers: Bold on before bold text and Bold off at its end (the same for italic and underline), the font where it changes, start of comment and end of comment with the comment text, start and end of inserted text, and where text was deleted. Moving by letters speaks the markers first and then the letter, for example Bold on. c. or End of comment. space. A line, word or paragraph without markers is not read again. The announcement is sent as soon as the key has been handled, so the change of properties is heard before the screen reader reads the text, for example Bold on Marko Bold off lives alone. or font Arial 15, Life is a dream. Font Arial 12, and the text that follows."),
                null);
            // The examples **bold** and _italic_ contain asterisks and underscores. These are not
            // HTML-special characters, and this code passes them to HelpEntry unchanged.
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost > Instaliraj dodatak za NVDA...", "Datoteka > Pristupačnost > Instaliraj dodatak za NVDA...", "File > Accessibility > Install the NVDA add-on..."),
                L.T("NVDA sam pročita slovo, riječ ili redak prije nego što primi najavu iz programa, pa bi oznake bez dodatka stizale nakon teksta. Dodatak Writepad za NVDA izgovara oznake na pravom mjestu, umjesto NVDA-ova običnog čitanja: Bold on Marko Bold off živi sam. Tekst se ne čita dvaput. Naredba preuzima najnoviji dodatak (datoteku .nvda-addon) sa stranice addons.example i otvara njegovu instalaciju u NVDA-u; NVDA se nakon instalacije ponovno pokreće. U Markdown načinu pisanja oblikovanje se vidi u tekstu (**podebljano**, _ukošeno_), pa se bold, italic, underline i font ne najavljuju; komentari i promjene najavljuju se i dalje.",
                    "NVDA sam pročita slovo, reč ili red pre nego što primi najavu iz programa, pa bi oznake bez dodatka stizale posle teksta. Dodatak Writepad za NVDA izgovara oznake na pravom mestu, umesto NVDA-ovog običnog čitanja: Bold on Marko Bold off živi sam. Tekst se ne čita dvaput. Komanda preuzima najnoviji dodatak (datoteku .nvda-addon) sa stranice addons.example i otvara njegovu instalaciju u NVDA-u; NVDA se posle instalacije ponovo pokreće. U Markdown režimu pisanja oblikovanje se vidi u tekstu (**podebljano**, _iskošeno_), pa se bold, italic, underline i font ne najavljuju; komentari i promene se i dalje najavljuju.",
                    "NVDA reads the letter, word or line itself before it receives an announcement from a program, so without the add-on the markers would come after the text. The Writepad add-on for NVDA speaks the markers in the right place instead of NVDA's plain reading: Bold on Marko Bold off lives alone. The text is not read twice. The command downloads the newest add-on (.nvda-addon file) from addons.example and opens its installation in NVDA; NVDA restarts after installing it. In Markdown writing the formatting is visible in the text (**bold**, _italic_), so bold, italic, underline and font are not announced; comments and changes still are."),
                null);
            // This title has no menu path, unlike the File > Accessibility entries around it. Only
            // its key string, Shift+F3, shows how the command is reached.
            HelpEntry(html,
                L.T("Pročitaj oblikovanje na kursoru", "Pročitaj oblikovanje na kursoru", "Read formatting at cursor"),
                L.T("Izgovara font, veličinu, oblikovanje, komentar i promjenu na kursoru.", "Izgovara font, veličinu, oblikovanje, komentar i promenu na kursoru.", "Speaks the font, size, formatting, comment and change at the cursor."),
                "Shift+F3");
            // This entry and the two after it each describe one on/off option and pass null
            // because they have no shortcut.
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost > Najavi komentare", "Datoteka > Pristupačnost > Najavi komentare", "File > Accessibility > Announce comments"),
                L.T("Na riječi ili tekstu s komentarom izgovara Riječ ima komentar ili Tekst ima komentar s tekstom komentara, a pri čitanju po recima i riječima početak i kraj komentara.",
                    "Na reči ili tekstu sa komentarom izgovara Reč ima komentar ili Tekst ima komentar sa tekstom komentara, a pri čitanju po redovima i rečima početak i kraj komentara.",
                    "On a word or text with a comment says Word has a comment or Text has a comment with the comment text, and when reading by lines and words, the start and end of the comment."),
                null);
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost > Najavi revizije", "Datoteka > Pristupačnost > Najavi revizije", "File > Accessibility > Announce revisions"),
                L.T("Pri kretanju po tekstu izgovara gdje počinje i završava umetnuti tekst ili promjena oblikovanja i gdje je tekst izbrisan, s autorom revizije, npr. početak umetnutog teksta, autor Ana … kraj umetnutog teksta. Kad je isključeno, revizije se ne najavljuju, ali ostaju u dokumentu i dostupne su naredbama iz podizbornika Revizije.",
                    "Pri kretanju po tekstu izgovara gde počinje i završava umetnuti tekst ili promena oblikovanja i gde je tekst izbrisan, sa autorom revizije, npr. početak umetnutog teksta, autor Ana … kraj umetnutog teksta. Kad je isključeno, revizije se ne najavljuju, ali ostaju u dokumentu i dostupne su komandama iz podmenija Revizije.",
                    "While moving through the text says where inserted text or a formatting change starts and ends and where text was deleted, with the author, for example start of inserted text, author Ana … end of inserted text. When off, revisions are not announced but stay in the document and remain available from the Revisions submenu."),
                null);
            HelpEntry(html,
                L.T("Datoteka > Pristupačnost > Najavi naslove", "Datoteka > Pristupačnost > Najavi naslove", "File > Accessibility > Announce headings"),
                L.T("Svaki put kad se kursor pomakne na naslov, izgovara Heading i razinu naslova, npr. Heading 1 ili Heading 2, prije teksta naslova, pri kretanju po slovima, riječima, recima i odlomcima. Na brajičnom retku s dodatkom za NVDA prikazuje se msg h1, msg h2 i tako dalje ispred naslova. U Markdown načinu naslov se vidi po znakovima #, pa se ne najavljuje.",
                    "Svaki put kad se kursor pomeri na naslov, izgovara Heading i nivo naslova, npr. Heading 1 ili Heading 2, pre teksta naslova, pri kretanju po slovima, rečima, redovima i pasusima. Na Brajevom redu sa dodatkom za NVDA prikazuje se msg h1, msg h2 i tako dalje ispred naslova. U Markdown režimu naslov se vidi po znakovima #, pa se ne najavljuje.",
                    "Every time the caret moves onto a heading, says Heading and its level, for example Heading 1 or Heading 2, before the heading text, while moving by letters, words, lines and paragraphs. With the NVDA add-on the braille display shows msg h1, msg h2 and so on before the heading. In Markdown the heading is visible by its # signs, so it is not announced."),
                null);
            // The tone entry explains in its text how it depends on a second option, the spoken
            // bold, italic and underline markers. As an entry it is like the others, with null for
            // the key.
            HelpEntry(html,
                L.T("Najavi oblikovanje zvučnim signalima", "Najavi oblikovanje zvučnim signalima", "Announce formatting with tones"),
                L.T("Zvučni signal čuje se uz riječi Bold on i Bold off ako je uključeno i Najavi bold, italic i underline, a samo signal ako je to isključeno: dubok za podebljano, viši za ukošeno i najviši za podcrtano; kraj oblikovanja ima isti signal, malo niži i kraći. S dodatkom za NVDA signal se čuje točno na mjestu u tekstu, a brajični redak prikazuje msg b, msg i ili msg u ispred oblikovanog slova, riječi ili teksta, msg cmn na tekstu s komentarom, msg rev na reviziji i msg s fontom i veličinom gdje se font mijenja, npr. msg arial 17. Riječ msg (poruka) pokazuje da oznaka nije dio teksta.",
                    "Zvučni signal čuje se uz reči Bold on i Bold off ako je uključeno i Najavi bold, italic i underline, a samo signal ako je to isključeno: dubok za podebljano, viši za iskošeno i najviši za podvučeno; kraj oblikovanja ima isti signal, malo niži i kraći. Sa dodatkom za NVDA signal se čuje tačno na mestu u tekstu, a Brajev red prikazuje msg b, msg i ili msg u ispred oblikovanog slova, reči ili teksta, msg cmn na tekstu sa komentarom, msg rev na reviziji i msg sa fontom i veličinom gde se font menja, npr. msg arial 17. Reč msg (poruka) pokazuje da oznaka nije deo teksta.",
                    "A tone is heard together with the words Bold on and Bold off when Announce bold, italic and underline is also on, and on its own when that is off: low for bold, higher for italic and highest for underline; the end of formatting has the same tone, a little lower and shorter. With the NVDA add-on the tone is heard exactly in its place in the text, and the braille display shows msg b, msg i or msg u before the formatted letter, word or text, msg cmn on commented text, msg rev on a revision and msg with the font and size where the font changes, for example msg arial 17. The word msg (message) shows that the marker is not part of the text."),
                null);
            // The last entry of the section. Its key string is a plain literal, the same in every
            // language variant.
            HelpEntry(html,
                L.T("Prozor oblikovanog teksta", "Prozor oblikovanog teksta", "Formatted text window"),
                L.T("Virtualni prozor u kojem je samo podebljani, ukošeni i podcrtani tekst te tekst s komentarom ili revizijom, svaki u svom retku sa stranicom i retkom. Enter prelazi na tekst u dokumentu, Escape zatvara prozor.",
                    "Virtuelni prozor u kojem je samo podebljani, iskošeni i podvučeni tekst i tekst sa komentarom ili revizijom, svaki u svom redu sa stranom i redom. Enter prelazi na tekst u dokumentu, Escape zatvara prozor.",
                    "A virtual window with only the bold, italic and underlined text and the text with a comment or revision, each on its own line with its page and line. Enter goes to the text in the document, Escape closes the window."),
                "Ctrl+Shift+W");
            // Called after the last entry and before HelpHeadingEnd, so its output falls inside
            // this section, matching how AppendTrackingHelp places AppendPageToolsHelp.
            AppendPageAnnouncementHelp(html);
            // Closes the section opened by HelpHeading at the top of this method. It is the
            // method's last call on every path.
            HelpHeadingEnd(html);
        }
    }
}
