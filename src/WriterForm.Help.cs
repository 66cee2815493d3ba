/*
 * Builds the whole built-in help page as one HTML string, taking each piece of wording from L.T,
 * which is handed Croatian, Serbian and English text in that order. One StringBuilder is passed
 * through a fixed sequence of steps: the head and the two intro paragraphs come first. Then comes
 * one section per menu, opened with HelpHeading and closed with HelpHeadingEnd, with HelpEntry
 * lines in between. The Append…Help helpers are called at set points between the sections. The
 * Pandoc command lists are generated from PandocWriting.Commands rather than written out. The
 * output of AccessibilityHelp is spliced in just before the end of the body at the very end.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Returns the finished page and keeps no state of its own. The only outside values it
        /// reads are settings.language and whatever L.T, PandocWriting.Commands and the other help
        /// helpers supply. The order of calls below is the order of sections on the page, so moving
        /// a call moves its section. Each L.T call holds all three languages side by side, so
        /// editing one wording without the other two leaves the languages out of step.
        /// </summary>
        private string HelpHtml()
        {
            // The title is computed once because it appears twice: in the head's title element and
            // again as the visible h1, and both must read the same. The version number sits inside
            // these literals and again in the Help and What's new entries near the end. A release
            // therefore needs each of those places edited by hand, in all three languages.
            string title = L.T("Writepad 3.4.1 – pomoć", "Writepad 3.4.1 – pomoć", "Writepad 3.4.1 – Help");
            // A single builder collects the entire document. Every helper below is handed h to
            // write into, so the page order equals the call order, and an out-of-order call shows
            // up as a misplaced section rather than as an error.
            StringBuilder h = new StringBuilder();
            // The lang attribute takes settings.language directly, so the page declares the chosen
            // interface language to browsers and screen readers. AccessibleHelpCss gets a 72em
            // maximum width, which caps the line length. It also gets extra rules for h2, h3, dt
            // and dd, the elements this page uses for sections, subsections and term/description
            // pairs. The charset meta declares the UTF-8 encoding of the diacritics in the
            // wording.
            h.Append("<!doctype html><html lang=\"").Append(settings.language).Append("\"><head><meta charset=\"utf-8\"><title>")
             .Append(title)
             .Append("</title>").Append(AccessibleHelpCss(
                "max-width:72em",
                "h2{margin-top:1.6em}h3{font-size:14pt;margin-top:1.3em}dt{margin-top:.8em}dd{margin:.15em 0 .65em 1.5em}"))
             .Append("</head><body><h1>").Append(title).Append("</h1>");
            // The two intro paragraphs place L.T text straight between p tags with no encoding
            // step. The h3, notes and category text further down goes through
            // WebUtility.HtmlEncode instead. Any <, > or & typed into this wording is therefore
            // read by the browser as markup rather than shown as text.
            h.Append("<p>").Append(L.T(
                "Writepad je aplikacija namijenjena za pisanje tekstova s naprednim funkcijama koje su za to potrebne. Osim pisanja običnog teksta, podržano je pisanje i u Markdown jeziku. Aplikacija može biti zamjena za ugrađeni tekstualni editor sustava Windows.",
                "Writepad je aplikacija namenjena pisanju tekstova sa naprednim funkcijama koje su za to potrebne. Osim pisanja običnog teksta, podržano je pisanje i u jeziku Markdown. Aplikacija može zameniti ugrađeni uređivač teksta sistema Windows.",
                "Writepad is an application for writing text with the advanced features needed for that work. In addition to plain text, it supports writing in Markdown. It can replace the text editor built into Windows."))
             .Append("</p>");
            // The margin size, the list of formats and the description of what is remembered per
            // file name are literal text. They are not read from the page setup or storage code,
            // so they stay as written if that behaviour changes and must be kept in step manually.
            h.Append("<p>").Append(L.T(
                "Writepad izravno otvara i sprema Word DOCX, RTF, TXT i Markdown dokumente. Oblikovanje, cilj, knjižne oznake, dnevnik i postavke dokumenta pamte se privatno prema imenu datoteke uz provjeru sadržaja. Sve četiri margine stranice iznose 2,5 cm u prikazu, ispisu i PDF izvozu.",
                "Writepad direktno otvara i čuva Word DOCX, RTF, TXT i Markdown dokumente. Oblikovanje, cilj, obeleživači, dnevnik i postavke dokumenta pamte se privatno prema imenu datoteke uz proveru sadržaja. Sve četiri margine stranice iznose 2,5 cm u prikazu, štampi i PDF izvozu.",
                "Writepad directly opens and saves Word DOCX, RTF, TXT, and Markdown documents. Formatting, goals, bookmarks, journal entries, and document settings are privately remembered by filename with a content check. All four page margins are 2.5 cm in the single document layout, printing, and PDF export."))
             .Append("</p>");

            // Every entry for a menu is written between HelpHeading and HelpHeadingEnd, and an
            // entry added after HelpHeadingEnd lands outside that menu's section. HelpEntry takes
            // the builder, the command name and its description, plus the shortcut text as an
            // optional fourth argument. Commands with no key simply omit it.
            HelpHeading(h, L.T("Izbornik Datoteka", "Meni Datoteka", "File menu"));
            HelpEntry(h, L.T("Novi dokument", "Novi dokument", "New document"),
                L.T("Stvara prazan dokument i najprije pita što učiniti s nespremljenim promjenama.",
                    "Pravi prazan dokument i najpre pita šta učiniti sa nesačuvanim promenama.",
                    "Creates a blank document and first asks what to do with unsaved changes."), "Ctrl+N");
            // This entry and the Writing speed entry send the reader to sections "below". Those
            // sections are written by AppendDictationAndSpeedHelp right after this File section
            // closes, so the cross-references depend on that call staying where it is.
            HelpEntry(h, L.T("Novi dokument s diktatom", "Novi dokument sa diktatom", "New dictation document"),
                L.T("Otvara zaseban prazan dokument za prepisivanje zvučnog zapisa, s izbornicima Datoteka i Zvuk i malim sviračem. Opis je u odjeljku Pisanje s diktatom.",
                    "Otvara poseban prazan dokument za prepisivanje zvučnog zapisa, sa menijima Datoteka i Zvuk i malim plejerom. Opis je u odeljku Pisanje sa diktatom.",
                    "Opens a separate blank document for transcribing a recording, with File and Sound menus and a small player. See Dictation writing below."), "Ctrl+Shift+D");
            // The transcript entries from here to the API key entry share one naming shape:
            // submenu name, a greater-than sign, then the command. This keeps them together as one
            // group inside the File section.
            HelpEntry(h, L.T("Transkript teksta > Otvori zvučnu datoteku...", "Transkript teksta > Otvori zvučnu datoteku...", "Text transcript > Open audio file..."),
                L.T("Traži zvučnu datoteku (MP3 ili WAV) i otvara je kao transkript: običan Writepadov dokument sa svim izbornicima. Ako je otvoreni dokument prazan, transkript nastaje u njemu, inače u novom prozoru.",
                    "Traži zvučnu datoteku (MP3 ili WAV) i otvara je kao transkript: običan Writepadov dokument sa svim menijima. Ako je otvoreni dokument prazan, transkript nastaje u njemu, inače u novom prozoru.",
                    "Asks for an audio file (MP3 or WAV) and opens it as a transcript: an ordinary Writepad document with every menu. If the open document is empty the transcript is made there, otherwise in a new window."), "Ctrl+Shift+T");
            // The two-second pause rule, the 10 percent progress step and Escape as the cancel key
            // are plain literals. Nothing here reads them from the transcription code, so changing
            // any of them there leaves this text stale until all three languages are edited.
            HelpEntry(h, L.T("Transkript teksta > Počni prijepis", "Transkript teksta > Počni prepis", "Text transcript > Start transcription"),
                L.T("Šalje snimku odabranom servisu, prepoznaje govor odabranim jezikom i umeće tekst na mjesto kursora, u odlomcima koji se lome na stankama od dvije sekunde. Izvan transkripta najprije traži zvučnu datoteku. Napredak se najavljuje svakih 10 posto, a Escape prekida prijepis.",
                    "Šalje snimak izabranom servisu, prepoznaje govor izabranim jezikom i umeće tekst na mesto kursora, u pasusima koji se lome na pauzama od dve sekunde. Van transkripta najpre traži zvučnu datoteku. Napredak se najavljuje na svakih 10 posto, a Escape prekida prepis.",
                    "Sends the recording to the chosen service, recognizes the speech in the chosen language and inserts the text at the caret, in paragraphs that break at pauses of two seconds. Outside a transcript it first asks for an audio file. Progress is announced every 10 percent and Escape cancels."), "Alt+Shift+T");
            // The language list is hard-coded wording: seven languages plus automatic detection,
            // eight choices in the same order in each variant. It has to match what the language
            // picker actually offers.
            HelpEntry(h, L.T("Transkript teksta > Jezik govora...", "Transkript teksta > Jezik govora...", "Text transcript > Spoken language..."),
                L.T("Enter otvara popis jezika: hrvatski, srpski, bosanski, slovenski, engleski, njemački, talijanski ili automatsko prepoznavanje. Strelice biraju, Enter odabire, Escape zatvara bez promjene.",
                    "Enter otvara spisak jezika: hrvatski, srpski, bosanski, slovenački, engleski, nemački, italijanski ili automatsko prepoznavanje. Strelice biraju, Enter bira, Escape zatvara bez promene.",
                    "Enter opens the list of languages: Croatian, Serbian, Bosnian, Slovenian, English, German, Italian or automatic detection. The arrows select, Enter chooses, Escape closes without a change."), "");
            // The service names, the consent step on first choice and the API key button exist
            // here only as text. The same eight services are named in every language, so adding or
            // removing a service means editing all three strings.
            HelpEntry(h, L.T("Transkript teksta > Odabir transkripcije...", "Transkript teksta > Izbor transkripcije...", "Text transcript > Choose transcription..."),
                L.T("Enter otvara popis servisa za prepoznavanje govora s vlastitim ključem API-ja: Groq, OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia i Mistral. Ispod popisa piše što servis nudi, koliko košta i je li ključ spremljen; gumb Ključ API-ja upisuje ključ. Pri prvom odabiru servisa Writepad traži pristanak za slanje snimki i ključ.",
                    "Enter otvara spisak servisa za prepoznavanje govora sa sopstvenim ključem API-ja: Groq, OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia i Mistral. Ispod spiska piše šta servis nudi, koliko košta i da li je ključ sačuvan; dugme Ključ API-ja upisuje ključ. Pri prvom izboru servisa Writepad traži pristanak za slanje snimaka i ključ.",
                    "Enter opens the list of speech recognition services with your own API key: Groq, OpenAI, Deepgram, AssemblyAI, ElevenLabs, Speechmatics, Gladia and Mistral. Below the list it says what the service offers, what it costs and whether its key is saved; the API key button enters the key. The first time you choose a service, Writepad asks your consent to send recordings and for the key."), "");
            HelpEntry(h, L.T("Transkript teksta > Vremenske oznake u prijepisu", "Transkript teksta > Vremenske oznake u prepisu", "Text transcript > Timestamps in the transcript"),
                L.T("Kad je uključeno, svaki odlomak prijepisa počinje vremenom u snimci, na primjer [01:15].",
                    "Kad je uključeno, svaki pasus prepisa počinje vremenom u snimku, na primer [01:15].",
                    "When on, every passage of the transcript starts with its time in the recording, for example [01:15]."), "");
            // Key storage is only described here. Nothing in this method reads, stores or encrypts
            // a key.
            HelpEntry(h, L.T("Transkript teksta > Ključ API-ja za servis...", "Transkript teksta > Ključ API-ja za servis...", "Text transcript > Service API key..."),
                L.T("Upisuje ili mijenja ključ API-ja odabranog servisa, s uputama kako ga dobiti. Ključ se sprema šifriran za vaš korisnički račun u sustavu Windows.",
                    "Upisuje ili menja ključ API-ja izabranog servisa, sa uputstvom kako da ga dobijete. Ključ se čuva šifrovan za vaš korisnički nalog u Windowsu.",
                    "Enters or changes the API key of the chosen service, with instructions for getting one. The key is kept encrypted for your Windows user account."), "");
            // Voice input is a toggle on one shortcut. The first press starts recording, and the
            // second stops it and sends the audio, which is why both actions are documented under
            // one name.
            HelpEntry(h, L.T("Glasovni unos > Počni / završi snimanje govora", "Glasovni unos > Počni / završi snimanje govora", "Voice input > Start / finish recording speech"),
                L.T("Prvi pritisak počinje snimati mikrofon, drugi završava snimanje. Snimka se šalje odabranom servisu za prepoznavanje govora, a prepoznati tekst umeće se na mjesto kursora. Dok servis radi, možete nastaviti pisati.",
                    "Prvi pritisak počinje da snima mikrofon, drugi završava snimanje. Snimak se šalje izabranom servisu za prepoznavanje govora, a prepoznati tekst umeće se na mesto kursora. Dok servis radi, možete da nastavite da pišete.",
                    "The first press starts recording the microphone; the second finishes. The recording is sent to the chosen speech recognition service and the recognized text is inserted at the caret. You can keep typing while the service works."), "Alt+Shift+G");
            // The wording states that one picker choice serves both transcripts and voice input,
            // matching the pointer back to the Text transcript submenu. The default service it
            // names is literal text.
            HelpEntry(h, L.T("Glasovni unos > Jezik govora... / Servis za prepoznavanje govora...", "Glasovni unos > Jezik govora... / Servis za prepoznavanje govora...", "Voice input > Spoken language... / Speech recognition service..."),
                L.T("Isti popisi kao u podizborniku Transkript teksta; izbor vrijedi i za prijepis i za glasovni unos. Zadani je Groq (Whisper large v3 turbo) s besplatnim ključem.",
                    "Isti spiskovi kao u podmeniju Transkript teksta; izbor važi i za prepis i za glasovni unos. Podrazumevani je Groq (Whisper large v3 turbo) sa besplatnim ključem.",
                    "The same lists as in the Text transcript submenu; the choice applies to both transcripts and voice input. The default is Groq (Whisper large v3 turbo) with a free key."), "");
            HelpEntry(h, L.T("Mjerenje pisanja", "Merenje pisanja", "Writing speed"),
                L.T("Otvara zaseban prazan dokument koji mjeri vrijeme i brzinu pisanja. Opis je u odjeljku Mjerenje pisanja.",
                    "Otvara poseban prazan dokument koji meri vreme i brzinu pisanja. Opis je u odeljku Merenje pisanja.",
                    "Opens a separate blank document that measures writing time and speed. See Writing speed below."), "Ctrl+Shift+M");
            HelpEntry(h, L.T("Otvori dokument...", "Otvori dokument...", "Open document..."),
                L.T("Otvara DOCX, RTF, TXT ili MD dokument. Markdown datoteka automatski uključuje Markdown način.",
                    "Otvara DOCX, RTF, TXT ili MD dokument. Markdown datoteka automatski uključuje Markdown režim.",
                    "Opens a DOCX, RTF, TXT, MD, PDF, or HTML document; Markdown files automatically select Markdown mode."), "Ctrl+O");
            HelpEntry(h, L.T("Spoji datoteke...", "Spoji datoteke...", "Merge files..."),
                L.T("Učitava više označenih TXT, MD i DOCX datoteka te njihov sadržaj redom spaja u novi dokument.",
                    "Učitava više izabranih TXT, MD i DOCX datoteka i njihov sadržaj redom spaja u novi dokument.",
                    "Loads selected TXT, MD, and DOCX files and combines their contents into a new document."), "Alt+Shift+S");
            // Save and Save as are told apart by format. Save keeps the opened file's format and
            // falls back to TXT for a new document, while Save as lets the format change.
            HelpEntry(h, L.T("Spremi dokument", "Sačuvaj dokument", "Save document"),
                L.T("Sprema otvoreni TXT, DOCX, MD ili RTF dokument u istom formatu; za novi dokument traži naziv, a zadani format je TXT.",
                    "Čuva otvoreni TXT, DOCX, MD ili RTF dokument u istom formatu; za novi dokument traži naziv, a podrazumevani format je TXT.",
                    "Saves an opened TXT, DOCX, MD, or RTF document in the same format; a new document asks for a name, with TXT as the default format."), "Ctrl+S");
            HelpEntry(h, L.T("Spremi dokument kao...", "Sačuvaj dokument kao...", "Save document as..."),
                L.T("Sprema dokument pod novim nazivom ili u drugom podržanom formatu, uključujući TXT, DOCX, PDF i HTML.",
                    "Čuva dokument pod novim nazivom ili u drugom podržanom formatu, uključujući TXT, DOCX, PDF i HTML.",
                    "Saves the document under a new name or in another supported format, including TXT, DOCX, PDF, and HTML."), "Ctrl+Shift+S");
            HelpEntry(h, L.T("Ispis", "Štampaj", "Print"),
                L.T("Otvara standardni Windowsov dijalog za odabir pisača, raspona stranica i drugih postavki ispisa.",
                    "Otvara standardni Windows dijalog za izbor štampača, opsega stranica i drugih podešavanja štampe.",
                    "Opens the standard Windows dialog for printer, page range, and print settings."), "Ctrl+P");
            // The font size commands are documented as view-only. They change letter size on
            // screen and reflow the text on a page of fixed size, while printing and the saved
            // file keep their own size. The one-point step is literal wording.
            HelpEntry(h, L.T("Povećaj font", "Povećaj font", "Increase font"),
                L.T("Povećava slova za jednu točku. Stranica zadržava veličinu, a tekst se ponovno prelama u retke i stranice, kao u Wordu. Ispis i spremljeni dokument se ne mijenjaju.",
                    "Povećava slova za jednu tačku. Stranica zadržava veličinu, a tekst se ponovo prelama u redove i stranice, kao u Wordu. Štampa i sačuvani dokument se ne menjaju.",
                    "Enlarges the letters by one point. The page keeps its size and the text reflows into lines and pages, as in Word. Printing and the saved document are unchanged."), "Ctrl++");
            HelpEntry(h, L.T("Smanji font", "Smanji font", "Decrease font"),
                L.T("Smanjuje slova za jednu točku; tekst se ponovno prelama na stranici iste veličine.",
                    "Smanjuje slova za jednu tačku; tekst se ponovo prelama na stranici iste veličine.",
                    "Reduces the letters by one point; the text reflows on a page of the same size."), "Ctrl+-");
            // Reset is described as returning the stored display size to its default, so it undoes
            // any run of Increase or Decrease presses at once rather than one step at a time.
            HelpEntry(h, L.T("Vrati na zadanu veličinu", "Vrati na podrazumevanu veličinu", "Reset font size"),
                L.T("Vraća spremljenu veličinu prikaza na zadanu vrijednost.",
                    "Vraća sačuvanu veličinu prikaza na podrazumevanu vrednost.",
                    "Returns the stored display size to its default."), "Ctrl+Shift++");
            // Dark mode and the dyslexia display are switches without a key, so their HelpEntry
            // calls pass only the name and description.
            HelpEntry(h, L.T("Tamni način", "Tamni režim", "Dark mode"),
                L.T("Uključuje ili isključuje visokokontrastni tamni prikaz u cijeloj aplikaciji.",
                    "Uključuje ili isključuje visokokontrastni tamni prikaz u celoj aplikaciji.",
                    "Turns the high-contrast dark presentation on or off throughout the application."));
            HelpEntry(h, L.T("Prikaz za disleksiju", "Prikaz za disleksiju", "Dyslexia-friendly display"),
                L.T("Uključuje čitljiv sans-serifni font, veći tekst pri pisanju, prored 1,5, lijevo poravnanje i toplu podlogu smanjenog odsjaja.",
                    "Uključuje čitljiv sans-serifni font, veći tekst pri pisanju, prored 1,5, levo poravnanje i toplu podlogu sa manje odsjaja.",
                    "Uses a legible sans-serif font, larger writing text, 1.5 line spacing, left alignment, and a warm low-glare background."));
            // The new-line cue is a sound only. The entry states that no line number is spoken or
            // shown, which separates it from the Show line command in the Counts section.
            HelpEntry(h, L.T("Pristupačnost > Najavi novi redak", "Pristupačnost > Najavi novi red", "Accessibility > Announce new line"),
                L.T("Tijekom pisanja kratkim zvoncem označava prijelaz u novi redak. Pri čitanju i kretanju ne izgovara niti prikazuje broj retka.",
                    "Tokom pisanja kratkim zvonom označava prelazak u novi red. Pri čitanju i kretanju ne izgovara niti prikazuje broj reda.",
                    "Plays a short bell when typing enters a new line; it does not speak or display line numbers while reading or navigating."));
            // The typewriter and braille writer sounds are described as mutually exclusive:
            // turning one on turns the other off. That is why each entry names the other.
            HelpEntry(h, L.T("Pristupačnost > Uključi zvuk pisaćeg stroja", "Pristupačnost > Uključi zvuk pisaće mašine", "Accessibility > Enable typewriter sound"),
                L.T("Uključuje ili isključuje zvuk mehaničkog pisaćeg stroja tijekom uređivanja. Uključivanje isključuje zvuk brajičnog stroja.",
                    "Uključuje ili isključuje zvuk mehaničke pisaće mašine tokom uređivanja. Uključivanje isključuje zvuk Brajeve mašine.",
                    "Turns mechanical typewriter sounds on or off; enabling it disables the braille writer sound."));
            HelpEntry(h, L.T("Pristupačnost > Uključi zvuk brajičnog stroja", "Pristupačnost > Uključi zvuk Brajeve mašine", "Accessibility > Enable braille writer sound"),
                L.T("Uključuje ili isključuje zvuk Perkinsova brajičnog stroja tijekom uređivanja. Uključivanje isključuje zvuk pisaćeg stroja.",
                    "Uključuje ili isključuje zvuk Perkinsove Brajeve mašine tokom uređivanja. Uključivanje isključuje zvuk pisaće mašine.",
                    "Turns Perkins braille writer sounds on or off; enabling it disables the typewriter sound."));
            // This entry only points to another section by its title. If that section's heading is
            // renamed, the three wordings here must change with it.
            HelpEntry(h, L.T("Pristupačnost > najave, prozor oblikovanog teksta i dodatak za NVDA", "Pristupačnost > najave, prozor oblikovanog teksta i dodatak za NVDA", "Accessibility > announcements, formatted text window and NVDA add-on"),
                L.T("Opisani su u odjeljku Izbornik Datoteka > Pristupačnost: najave.",
                    "Opisani su u odeljku Meni Datoteka > Pristupačnost: najave.",
                    "They are described in the section File menu > Accessibility: announcements."));
            // The recovery pair works together: one entry lists automatic copies and opens one,
            // and the other forces a copy at once. The 30-second interval is literal text, not
            // read from the autosave timer.
            HelpEntry(h, L.T("Oporavi dokument...", "Oporavi dokument...", "Recover document..."),
                L.T("Prikazuje automatski spremljene kopije prekinutog ili nespremljenog rada i otvara odabranu kopiju.",
                    "Prikazuje automatski sačuvane kopije prekinutog ili nesačuvanog rada i otvara izabranu kopiju.",
                    "Lists automatically saved copies of interrupted or unsaved work and opens the selected copy."), "Ctrl+F10");
            HelpEntry(h, L.T("Spremi kopiju za oporavak", "Sačuvaj kopiju za oporavak", "Save recovery copy"),
                L.T("Odmah sprema sigurnosnu kopiju za oporavak nespremljenih promjena. Writepad je inače automatski sprema svakih 30 sekundi.",
                    "Odmah čuva sigurnosnu kopiju za oporavak nesačuvanih promena. Writepad je inače automatski čuva svakih 30 sekundi.",
                    "Immediately saves a recovery copy of unsaved changes; Writepad also does this automatically every 30 seconds."), "Ctrl+F11");
            // The limits of ten versions and thirty days are literal. Per the wording, history is
            // keyed by file name alone, so two files with the same name share a single history.
            HelpEntry(h, L.T("Prethodne verzije dokumenta...", "Prethodne verzije dokumenta...", "Previous document versions..."),
                L.T("Prikazuje do 10 prethodnih spremljenih verzija istog naziva datoteke za čitanje i kopiranje. Verzije se čuvaju 30 dana od spremanja; istekle se brišu tijekom rada ili pri sljedećem pokretanju. Datoteke istog naziva dijele povijest.",
                    "Prikazuje do 10 prethodnih sačuvanih verzija istog naziva datoteke za čitanje i kopiranje. Verzije se čuvaju 30 dana od čuvanja; istekle se brišu tokom rada ili pri sledećem pokretanju. Datoteke istog naziva dele istoriju.",
                    "Shows up to 10 previous saved versions for reading and copying, linked to the filename. Versions expire 30 days after saving and are removed while running or on the next launch. Files with the same name share history."));
            // Export Markdown writes two files side by side: the .md source and a .pandoc.yaml
            // that holds the reader settings.
            HelpEntry(h, L.T("Izvezi Markdown...", "Izvezi Markdown...", "Export Markdown..."),
                L.T("Sprema izvorni Markdown u datoteku .md i uz nju zapisuje .pandoc.yaml s postavkama čitača.",
                    "Čuva izvorni Markdown u datoteku .md i uz nju zapisuje .pandoc.yaml sa podešavanjima čitača.",
                    "Saves Markdown source as .md and writes a companion .pandoc.yaml with reader settings."), "Ctrl+F12");
            // Preferences only offers the program for text and DOCX files. The final choice of
            // default program is confirmed by the user in Windows Settings, which the command
            // opens.
            HelpEntry(h, L.T("Postavke...", "Podešavanja...", "Preferences..."),
                L.T("Određuje hoće li Writepad biti ponuđen za tekstualne i DOCX datoteke te otvara Windowsove postavke za korisničku potvrdu zadanog programa.",
                    "Određuje da li će Writepad biti ponuđen za tekstualne i DOCX datoteke i otvara Windows podešavanja za korisničku potvrdu podrazumevanog programa.",
                    "Controls whether Writepad is offered for text and DOCX files and opens Windows Settings for user confirmation of the default app."));
            HelpEntry(h, L.T("Izlaz", "Izlaz", "Exit"),
                L.T("Zatvara Writepad. Prije zatvaranja nudi spremanje promijenjenog dokumenta.",
                    "Zatvara Writepad. Pre zatvaranja nudi čuvanje izmenjenog dokumenta.",
                    "Closes Writepad after offering to save a changed document."), "Alt+F4");
            // Closing the File section here makes the dictation and speed material that follows
            // into sections of its own rather than entries inside File.
            HelpHeadingEnd(h);

            // This call stays directly after the File section because the New dictation document
            // and Writing speed entries above send the reader to sections "below". Moving it later
            // would separate those sections from the entries that point to them.
            AppendDictationAndSpeedHelp(h);

            // The Edit section is written one entry per line, with name, description and shortcut
            // inline, in the same argument order as the File section.
            HelpHeading(h, L.T("Izbornik Uređivanje", "Meni Uređivanje", "Edit menu"));
            HelpEntry(h, L.T("Poništi", "Poništi", "Undo"), L.T("Poništava posljednju promjenu teksta ili oblikovanja.", "Poništava poslednju promenu teksta ili oblikovanja.", "Undoes the last text or formatting change."), "Ctrl+Z");
            HelpEntry(h, L.T("Izreži", "Iseci", "Cut"), L.T("Uklanja označeni tekst i stavlja ga u međuspremnik.", "Uklanja izabrani tekst i stavlja ga u privremenu memoriju.", "Removes selected text and places it on the clipboard."), "Ctrl+X");
            HelpEntry(h, L.T("Kopiraj", "Kopiraj", "Copy"), L.T("Kopira označeni tekst u međuspremnik bez uklanjanja iz dokumenta.", "Kopira izabrani tekst u privremenu memoriju bez uklanjanja iz dokumenta.", "Copies selected text to the clipboard without removing it."), "Ctrl+C");
            HelpEntry(h, L.T("Zalijepi", "Nalepi", "Paste"), L.T("Umeće tekst iz međuspremnika kao običan tekst na položaj kursora ili umjesto odabira.", "Umeće tekst iz privremene memorije kao običan tekst na položaj kursora ili umesto izbora.", "Inserts clipboard content as plain text at the caret or in place of the selection."), "Ctrl+V");
            HelpEntry(h, L.T("Označi sve", "Označi sve", "Select all"), L.T("Označava cijeli dokument.", "Označava ceo dokument.", "Selects the entire document."), "Ctrl+A");
            // Ctrl+M works in two steps. The first use marks where a keyboard selection begins,
            // and the second ends it at the current position, so the selection spans the text
            // between the two positions.
            HelpEntry(h, L.T("Početak / kraj označavanja", "Početak / kraj označavanja", "Start / end selection"), L.T("Uključuje početak označavanja tipkovnicom; ponovnim pokretanjem završava odabir na trenutačnom položaju.", "Uključuje početak označavanja tastaturom; ponovnim pokretanjem završava izbor na trenutnom položaju.", "Starts a keyboard selection and, when invoked again, ends it at the current position."), "Ctrl+M");
            HelpEntry(h, L.T("Datum i vrijeme", "Datum i vreme", "Date and time"), L.T("Umeće trenutačni datum i vrijeme računala na položaj kursora ili umjesto označenog teksta.", "Umeće trenutni datum i vreme računara na položaj kursora ili umesto izabranog teksta.", "Inserts the computer's current date and time at the caret or in place of selected text."), "Ctrl+F5");
            // The page break moves the text after the caret onto a new page of the A4 layout
            // mentioned in the short entries at the end.
            HelpEntry(h, L.T("Nova stranica", "Nova stranica", "New page"), L.T("Umeće prijelom stranice na položaj kursora, kao u Microsoft Wordu. Tekst iza kursora prelazi na novu stranicu.", "Umeće prelom stranice na položaj kursora, kao u programu Microsoft Word. Tekst iza kursora prelazi na novu stranicu.", "Inserts a page break at the caret, as in Microsoft Word. The text after the caret moves to a new page."), "Ctrl+Enter");
            HelpEntry(h, L.T("Traži...", "Pronađi...", "Find..."), L.T("Traži zadani tekst od trenutačnog položaja kroz dokument.", "Traži zadati tekst od trenutnog položaja kroz dokument.", "Finds specified text from the current position through the document."), "Ctrl+F");
            HelpEntry(h, L.T("Traži sljedeće", "Pronađi sledeće", "Find next"), L.T("Pomiče kursor na početak sljedećeg podudaranja i izgovara pronađeni tekst.", "Pomera kursor na početak sledećeg podudaranja i izgovara pronađeni tekst.", "Moves the caret to the start of the next match and announces the found text."), "Ctrl+Shift+F3");
            HelpEntry(h, L.T("Zamijeni tekst...", "Zameni tekst...", "Replace text..."), L.T("Traži tekst i omogućuje zamjenu pojedinačnog nalaza ili svih nalaza.", "Traži tekst i omogućava zamenu pojedinačnog ili svih nalaza.", "Finds text and replaces one occurrence or all occurrences."), "Ctrl+H");
            // The three formatting commands use Ctrl+Shift with 1, 2 and 3 and follow one rule.
            // Each toggles its style on the selection, or on the whole current line when nothing
            // is selected.
            HelpEntry(h, L.T("Podebljaj redak ili označeni tekst", "Podebljaj red ili označeni tekst", "Bold line or selected text"), L.T("Primjenjuje ili uklanja podebljanje na označenom tekstu, odnosno na trenutačnom retku ako nema odabira.", "Primenjuje ili uklanja podebljanje na izabranom tekstu, odnosno trenutnom redu ako nema izbora.", "Applies or removes bold on the selection, or on the current line when nothing is selected."), "Ctrl+Shift+1");
            HelpEntry(h, L.T("Ukosi redak ili označeni tekst", "Iskosi red ili označeni tekst", "Italicize line or selected text"), L.T("Primjenjuje ili uklanja ukošenje na označenom tekstu ili trenutačnom retku.", "Primenjuje ili uklanja kurziv na izabranom tekstu ili trenutnom redu.", "Applies or removes italic on the selection or current line."), "Ctrl+Shift+2");
            HelpEntry(h, L.T("Podcrtaj redak ili označeni tekst", "Podvuci red ili označeni tekst", "Underline line or selected text"), L.T("Primjenjuje ili uklanja podcrtavanje na označenom tekstu ili trenutačnom retku.", "Primenjuje ili uklanja podvlačenje na izabranom tekstu ili trenutnom redu.", "Applies or removes underline on the selection or current line."), "Ctrl+Shift+3");
            // Only font and size are copied from the neighbouring text. Bold, italic and underline
            // on the target are left as they were.
            HelpEntry(h, L.T("Uskladi font i veličinu s okolnim tekstom", "Uskladi font i veličinu sa okolnim tekstom", "Match font and size to surrounding text"), L.T("Označenom tekstu ili riječi na kursoru daje font i veličinu susjednog teksta, a zadržava podebljano, ukošeno i podcrtano.", "Označenom tekstu ili reči na kursoru daje font i veličinu susednog teksta, a zadržava podebljano, iskošeno i podvučeno.", "Gives the selected text or the word at the cursor the font and size of the neighbouring text, keeping bold, italic and underline."), "Ctrl+Shift+U");
            HelpHeadingEnd(h);

            // The accessibility section is placed between the Edit and Writing sections, so it
            // appears at that point in the page.
            AppendAccessibilityHelp(h);
            // The Writing section covers switching between plain text and Pandoc Markdown. Per the
            // wording, switching to Markdown turns existing headings and direct formatting into
            // Markdown markers.
            HelpHeading(h, L.T("Izbornik Pisanje", "Meni Pisanje", "Writing menu"));
            HelpEntry(h, L.T("Pisanje (običan tekst)", "Pisanje (običan tekst)", "Writing (plain text)"),
                L.T("Odabire izravno pisanje i oblikovanje bez tumačenja Markdown oznaka.", "Bira direktno pisanje i oblikovanje bez tumačenja Markdown oznaka.", "Selects direct writing and formatting without interpreting Markdown markers."));
            HelpEntry(h, L.T("Pisanje (Pandoc Markdown)", "Pisanje (Pandoc Markdown)", "Writing (Pandoc Markdown)"),
                L.T("Odabire Pandoc Markdown. Pri prijelazu iz običnog pisanja postojeći naslovi i izravno oblikovanje pretvaraju se u Markdown oznake.", "Bira Pandoc Markdown. Pri prelasku iz običnog pisanja postojeći naslovi i direktno oblikovanje pretvaraju se u Markdown oznake.", "Selects Pandoc Markdown; existing headings and direct formatting are converted to Markdown markers when switching from plain writing."));
            HelpEntry(h, L.T("Pravila i sve naredbe Pandoc Markdowna...", "Pravila i sve naredbe Pandoc Markdowna...", "Pandoc Markdown rules and all commands..."),
                L.T("Otvara pretraživ vodič sa svim pravilima, primjerima i naredbama za umetanje Markdown oznaka.", "Otvara pretraživ vodič sa svim pravilima, primerima i komandama za umetanje Markdown oznaka.", "Opens a searchable guide with rules, examples, and commands for inserting Markdown."), "Ctrl+Alt+M");
            // Extension choices are remembered per document, like the text page unit basis and the
            // journal described later.
            HelpEntry(h, L.T("Pandoc proširenja...", "Pandoc proširenja...", "Pandoc extensions..."),
                L.T("Uključuje i isključuje proširenja Markdown čitača te ih pamti za dokument.", "Uključuje i isključuje proširenja Markdown čitača i pamti ih za dokument.", "Enables and disables Markdown reader extensions and remembers them for the document."));
            // The syntax check only reports warnings from the bundled Pandoc and leaves the text
            // unchanged.
            HelpEntry(h, L.T("Provjeri Pandoc sintaksu...", "Proveri Pandoc sintaksu...", "Check Pandoc syntax..."),
                L.T("Pokreće ugrađeni Pandoc nad dokumentom i prikazuje sintaktička upozorenja bez promjene teksta.", "Pokreće ugrađeni Pandoc nad dokumentom i prikazuje sintaktička upozorenja bez promene teksta.", "Runs bundled Pandoc on the document and reports syntax warnings without changing the text."));
            HelpEntry(h, L.T("Izvezi putem Pandoca...", "Izvezi putem Pandoca...", "Export with Pandoc..."),
                L.T("Izvozi Markdown u HTML, EPUB, ODT, LaTeX, PPTX, RTF, obični tekst ili drugi ponuđeni format.", "Izvozi Markdown u HTML, EPUB, ODT, LaTeX, PPTX, RTF, običan tekst ili drugi ponuđeni format.", "Exports Markdown to HTML, EPUB, ODT, LaTeX, PPTX, RTF, plain text, or another offered format."));
            // The Writing section closes before the generated command lists. Each Pandoc category
            // therefore gets its own h3 and list rather than being nested in the Writing section.
            HelpHeadingEnd(h);
            // This heading and its note pass through WebUtility.HtmlEncode, which turns characters
            // such as <, > and & into entities so they show literally. The note explains that
            // commands unavailable in plain mode become usable once Writing (Pandoc Markdown) is
            // chosen.
            h.Append("<h3>").Append(WebUtility.HtmlEncode(L.T("Naredbe u podizbornicima Pandoc Markdowna", "Komande u podmenijima Pandoc Markdowna", "Commands in Pandoc Markdown submenus"))).Append("</h3><p>")
             .Append(WebUtility.HtmlEncode(L.T("Sljedeće naredbe umeću ili prilagođavaju odgovarajuće oznake. Naredbe koje nisu dostupne u običnom načinu uključuju se odabirom Pisanje (Pandoc Markdown).", "Sledeće komande umeću ili prilagođavaju odgovarajuće oznake. Komande koje nisu dostupne u običnom režimu uključuju se izborom Pisanje (Pandoc Markdown).", "These commands insert or adjust the corresponding markup. Commands unavailable in plain mode are enabled by selecting Writing (Pandoc Markdown).")))
             .Append("</p>");
            // GroupBy yields categories in the order their first command appears and keeps each
            // category's commands in their original order. For commands listed as A in category X,
            // B in Y and C in X, the page shows X with A then C, then Y with B. The category key
            // is encoded, while each name and rule goes to HelpEntry as it stands, with the
            // shortcut text from PandocHelpShortcut.
            foreach (var category in PandocWriting.Commands.GroupBy(x => x.Category))
            {
                // Every category opens its own dl after its heading, and the closing tag after the
                // inner loop ends it. Each group is therefore a complete term/description list
                // even when a category has one command.
                h.Append("<h3>").Append(WebUtility.HtmlEncode(category.Key)).Append("</h3><dl>");
                foreach (var c in category)
                    HelpEntry(h, c.Name, c.Rule, PandocHelpShortcut(c));
                h.Append("</dl>");
            }
            // The journal entry belongs to no HelpHeading section, so it is wrapped in its own dl
            // and closed right after, using the same pairing as the category loop.
            h.Append("<dl>");
            HelpEntry(h, L.T("Dnevnik pisanja...", "Dnevnik pisanja...", "Writing journal..."),
                L.T("Otvara dnevnik koji se privatno pamti prema imenu dokumenta. Escape sprema unos, Enter otvara odabrani unos, a Delete ga briše.",
                    "Otvara dnevnik koji se privatno pamti prema imenu dokumenta. Escape čuva unos, Enter otvara izabrani unos, a Delete ga briše.",
                    "Opens the journal privately remembered for the document filename. Escape saves an entry, Enter opens one, and Delete removes it."), "Shift+F12");
            h.Append("</dl>");

            // The counting basis appears in three entries: the submenu and its two choices. As the
            // entries word it, 3,600 characters with spaces make 2 units on the 1,800 basis and
            // 2.4 on the 1,500 basis. The chosen basis is remembered per document.
            HelpHeading(h, L.T("Izbornik Brojači", "Meni Brojači", "Counts menu"));
            HelpEntry(h, L.T("Broj riječi, znakova i stranica...", "Broj reči, karaktera i stranica...", "Word, character, and page counts..."),
                L.T("Prikazuje broj riječi, znakova bez praznina i s prazninama, stranica i kartica teksta.", "Prikazuje broj reči, karaktera bez razmaka i sa razmacima, stranica i kartica teksta.", "Shows word, character, page, and text-page-unit counts."), "F2");
            HelpEntry(h, L.T("Broj kartica teksta", "Broj kartica teksta", "Text page units"),
                L.T("Prikazuje broj autorskih kartica prema odabranom izračunu od 1800 ili 1500 znakova s prazninama.", "Prikazuje broj autorskih kartica prema izabranom obračunu od 1800 ili 1500 karaktera sa razmacima.", "Shows text page units using the selected 1,800- or 1,500-character calculation."), "F2");
            // Show line reports the current line together with the total. The line-count wording
            // depends on lines separated by Enter, the same definition used by Go to line at the
            // end.
            HelpEntry(h, L.T("Prikaz retka", "Prikaz reda", "Show line"),
                L.T("Prikazuje trenutačni redak i ukupan broj redaka u dokumentu.", "Prikazuje trenutni red i ukupan broj redova u dokumentu.", "Shows the current line and total number of lines."), "F3");
            // The goal can be measured in words, characters or text page units. Reaching it
            // triggers an accessible alert rather than only a change on the progress bar.
            HelpEntry(h, L.T("Cilj pisanja i traka napretka...", "Cilj pisanja i traka napretka...", "Writing goal and progress bar..."),
                L.T("Postavlja cilj u riječima, znakovima ili karticama te uključuje traku napretka. Dosegnuti cilj prikazuje pristupačnu obavijest.", "Postavlja cilj u rečima, karakterima ili karticama i uključuje traku napretka. Dostignuti cilj prikazuje pristupačno obaveštenje.", "Sets a goal in words, characters, or text page units and shows progress; reaching it displays an accessible alert."), "F4");
            HelpEntry(h, L.T("Izračun kartice teksta", "Izračun kartice teksta", "Text page unit calculation"),
                L.T("Otvara podizbornik za izbor veličine autorske kartice. Odabir se pamti za dokument.", "Otvara podmeni za izbor veličine autorske kartice. Izbor se pamti za dokument.", "Opens the submenu for choosing text page unit size; the choice is remembered for the document."));
            HelpEntry(h, L.T("1800 znakova s prazninama", "1800 karaktera s prazninama", "1800 characters including spaces"),
                L.T("Računa jednu karticu kao 1800 znakova uključujući praznine.", "Računa jednu karticu kao 1800 karaktera uključujući razmake.", "Counts one text page unit as 1,800 characters including spaces."));
            HelpEntry(h, L.T("1500 znakova s prazninama", "1500 karaktera s prazninama", "1500 characters including spaces"),
                L.T("Računa jednu karticu kao 1500 znakova uključujući praznine.", "Računa jednu karticu kao 1500 karaktera uključujući razmake.", "Counts one text page unit as 1,500 characters including spaces."));
            HelpHeadingEnd(h);

            // F5 acts by state. Its first use saves a resume position, and later uses return to
            // that position. F6 to F8 add, go to and delete named bookmarks, and deleting a
            // bookmark leaves the text untouched.
            HelpHeading(h, L.T("Alati teksta > Knjižne oznake", "Alati teksta > Obeleživači", "Text tools > Bookmarks"));
            HelpEntry(h, L.T("Knjižna oznaka / nastavi pisanje", "Obeleživač / nastavi pisanje", "Bookmark / resume writing"),
                L.T("Prvi put sprema položaj za nastavak pisanja, a poslije se vraća na spremljeni položaj.", "Prvi put čuva položaj za nastavak pisanja, a zatim se vraća na sačuvani položaj.", "First saves a resume position, then returns to the saved position on later use."), "F5");
            HelpEntry(h, L.T("Dodaj knjižnu oznaku na položaj kursora", "Dodaj obeleživač na položaj kursora", "Add bookmark at cursor"),
                L.T("Dodaje imenovanu knjižnu oznaku na trenutačni položaj kursora.", "Dodaje imenovani obeleživač na trenutni položaj kursora.", "Adds a named bookmark at the current caret position."), "F6");
            HelpEntry(h, L.T("Idi na knjižnu oznaku...", "Idi na obeleživač...", "Go to bookmark..."),
                L.T("Prikazuje spremljene oznake i premješta kursor na odabranu.", "Prikazuje sačuvane obeleživače i pomera kursor na izabrani.", "Lists saved bookmarks and moves the caret to the selected one."), "F7");
            HelpEntry(h, L.T("Izbriši knjižnu oznaku...", "Izbriši obeleživač...", "Delete bookmark..."),
                L.T("Prikazuje spremljene oznake i briše odabranu bez brisanja teksta.", "Prikazuje sačuvane obeleživače i briše izabrani bez brisanja teksta.", "Lists saved bookmarks and deletes the selected bookmark without deleting text."), "F8");
            HelpHeadingEnd(h);

            HelpHeading(h, L.T("Izbornik Pregled", "Meni Pregled", "Review menu"));
            // The Review section starts with a paragraph written straight into the builder instead
            // of an entry. It describes the context menu and notes that the selection is kept and
            // editing commands are disabled in read mode.
            h.Append("<p>").Append(L.T(
                "Desni klik u tekstu ili Shift+F10 otvara uređivanje, Oblikovanje, Umetni, komentare i fusnote, Traženje i kretanje, brojače, dnevnik i prethodne verzije. Označeni tekst ostaje označen. U načinu čitanja naredbe za izmjenu teksta nisu dostupne.",
                "Desni klik u tekstu ili Shift+F10 otvara uređivanje, Oblikovanje, Umetni, komentare i fusnote, Pretragu i kretanje, brojače, dnevnik i prethodne verzije. Označeni tekst ostaje označen. U režimu čitanja komande za izmenu teksta nisu dostupne.",
                "Right-click in the text or press Shift+F10 for editing, Formatting, Insert, comments and footnotes, Find and navigate, counts, journal, and previous versions. The selection is preserved. Text editing commands are disabled in read mode.")).Append("</p>");
            HelpEntry(h, L.T("Prijelom riječi", "Prelamanje reči", "Word wrap"), L.T("Prelama duge retke u području za pisanje. Isključivanje omogućuje pisanje bez prijeloma; HTML pregled ostaje prelomljen.", "Prelama duge redove u oblasti za pisanje. Isključivanje omogućava pisanje bez prelamanja; HTML pregled ostaje prelomljen.", "Wraps long lines in the writing area. Turning it off permits unwrapped writing; the HTML preview remains wrapped."));
            // The HTML preview is read-only. Escape or a second press of Shift+F6 returns focus to
            // writing, and its own zoom keys act on the preview.
            HelpEntry(h, L.T("HTML pregled", "HTML pregled", "HTML preview"), L.T("Otvara oblikovani dokument samo za čitanje. Escape ili isti prečac vraća fokus u pisanje; Ctrl+plus, Ctrl+minus i Ctrl+0 mijenjaju veličinu.", "Otvara oblikovani dokument samo za čitanje. Escape ili ista prečica vraća fokus na pisanje; Ctrl+plus, Ctrl+minus i Ctrl+0 menjaju veličinu.", "Opens the formatted document read-only. Escape or the same shortcut returns to writing; Ctrl+plus, Ctrl+minus, and Ctrl+0 control zoom."), "Shift+F6");
            HelpEntry(h, L.T("Popis naslova", "Spisak naslova", "Heading list"), L.T("Prikazuje sve naslove dokumenta; odabir premješta kursor na naslov.", "Prikazuje sve naslove dokumenta; izbor pomera kursor na naslov.", "Lists all document headings and moves the caret to the selected heading."), "Ctrl+Shift+H");
            HelpEntry(h, L.T("Prethodni naslov", "Prethodni naslov", "Previous heading"), L.T("Premješta kursor na prethodni naslov u dokumentu.", "Pomera kursor na prethodni naslov u dokumentu.", "Moves the caret to the previous heading."), "Ctrl+F1");
            HelpEntry(h, L.T("Sljedeći naslov", "Sledeći naslov", "Next heading"), L.T("Premješta kursor na sljedeći naslov u dokumentu.", "Pomera kursor na sledeći naslov u dokumentu.", "Moves the caret to the next heading."), "Ctrl+F2");
            HelpEntry(h, L.T("Dodaj dokument", "Dodaj dokument", "Add document"), L.T("Otvara dodatni DOCX, RTF, TXT ili MD dokument u zasebnom prozoru radi usporednog čitanja i pregleda.", "Otvara dodatni DOCX, RTF, TXT ili MD dokument u posebnom prozoru radi uporednog čitanja i pregleda.", "Opens another DOCX, RTF, TXT, or MD document in a separate window for comparison and review."), "Ctrl+Shift+I");
            HelpEntry(h, L.T("Sljedeći otvoreni dokument", "Sledeći otvoreni dokument", "Next open document"), L.T("Prebacuje se na sljedeći Writepadov dokument otvoren za pregled.", "Prebacuje se na sledeći Writepad dokument otvoren za pregled.", "Switches to the next Writepad document open for review."), "Ctrl+F6");
            HelpEntry(h, L.T("Zatvori trenutni dodatni dokument", "Zatvori trenutni dodatni dokument", "Close current additional document"), L.T("Zatvara samo trenutačni dodatni dokument i vraća se na preostali otvoreni dokument.", "Zatvara samo trenutni dodatni dokument i vraća se na preostali otvoreni dokument.", "Closes only the current additional document and returns to another open document."), "Ctrl+Shift+F4");
            HelpHeadingEnd(h);
            // After the Review section, three helpers add their own sections in this order, so the
            // page shows them between Review and the Help menu in the same sequence.
            AppendTrackingHelp(h);
            AppendWordHelp(h);
            AppendNvdaAddonHelp(h);

            HelpHeading(h, L.T("Izbornik Pomoć", "Meni Pomoć", "Help menu"));
            // The site address in these entries is literal text in every language. If it changes,
            // all three wordings of each affected entry must be edited.
            HelpEntry(h, L.T("Službena stranica", "Zvanična stranica", "Official website"), L.T("Otvara https://writer-portal.example u zadanom internetskom pregledniku.", "Otvara https://writer-portal.example u podrazumevanom internet pregledaču.", "Opens https://writer-portal.example in your default web browser."));
            HelpEntry(h, L.T("Provjeri ima li ažuriranja...", "Proveri da li postoje ažuriranja...", "Check for updates..."), L.T("Na sigurnoj stranici writer-portal.example traži instalaciju writepad_setup s najvećim brojem verzije i nudi njezino preuzimanje.", "Na sigurnoj stranici writer-portal.example traži instalaciju writepad_setup sa najvećim brojem verzije i nudi njeno preuzimanje.", "Finds the highest-version writepad_setup installer on writer-portal.example and offers to download it."));
            // This entry describes a menu item that appears only when a newer version has been
            // found. The help lists it regardless of whether an update is available.
            HelpEntry(h, L.T("Preuzmi dostupno ažuriranje...", "Preuzmi dostupno ažuriranje...", "Download available update..."), L.T("Pojavljuje se kad je dostupna novija verzija; preuzima provjerenu instalaciju, pokreće je i nakon nadogradnje ponovno otvara Writepad.", "Pojavljuje se kada je dostupna novija verzija; preuzima proverenu instalaciju, pokreće je i posle nadogradnje ponovo otvara Writepad.", "Appears when an update is available, downloads and launches the verified installer, then reopens Writepad."));
            HelpEntry(h, L.T("Jezik", "Jezik", "Language"), L.T("Otvara podizbornik za promjenu jezika cijelog korisničkog sučelja.", "Otvara podmeni za promenu jezika celog korisničkog interfejsa.", "Opens the submenu for changing the entire user-interface language."));
            HelpEntry(h, L.T("Jezik > Odabir transkripcije...", "Jezik > Izbor transkripcije...", "Language > Choose transcription..."),
                L.T("Isto kao Datoteka > Transkript teksta > Odabir transkripcije: popis servisa za prepoznavanje govora, s opisom, cijenom i ključem API-ja.", "Isto kao Datoteka > Transkript teksta > Izbor transkripcije: spisak servisa za prepoznavanje govora, sa opisom, cenom i ključem API-ja.", "The same as File > Text transcript > Choose transcription: the list of speech recognition services, with description, cost and API key."), "");
            // The three language names are single strings rather than L.T calls, so each shows in
            // its own language whatever the interface language is. A reader can find their
            // language by its own name; only the descriptions are translated.
            HelpEntry(h, "Hrvatski", L.T("Postavlja hrvatski jezik sučelja i sprema odabir.", "Postavlja hrvatski jezik interfejsa i čuva izbor.", "Sets the interface to Croatian and remembers the choice."));
            HelpEntry(h, "Srpski", L.T("Postavlja srpski jezik sučelja i sprema odabir.", "Postavlja srpski jezik interfejsa i čuva izbor.", "Sets the interface to Serbian and remembers the choice."));
            HelpEntry(h, "English", L.T("Postavlja engleski jezik sučelja i sprema odabir.", "Postavlja engleski jezik interfejsa i čuva izbor.", "Sets the interface to English and remembers the choice."));
            // The version named in What's new and Help is literal text, like the title, and has to
            // be updated along with it.
            HelpEntry(h, L.T("Što je novo", "Šta je novo", "What's new"), L.T("Otvara pregled novosti u Writepadu 3.4. Zatvara se tipkom Escape.", "Otvara pregled novosti u Writepadu 3.4. Zatvara se tasterom Escape.", "Opens an overview of what is new in Writepad 3.4. Escape closes it."));
            HelpEntry(h, L.T("Tipkovni prečaci", "Prečice na tastaturi", "Keyboard shortcuts"), L.T("Otvara automatski popis svih naredbi izbornika koje imaju tipkovni prečac.", "Otvara automatski spisak svih komandi menija koje imaju prečicu na tastaturi.", "Opens an automatically generated list of every menu command with a keyboard shortcut."));
            HelpEntry(h, L.T("Pomoć", "Pomoć", "Help"), L.T("Otvara ovu pomoć za Writepad 3.4.1 s opisom svih izbornika i naredbi.", "Otvara ovu pomoć za Writepad 3.4.1 sa opisom svih menija i komandi.", "Opens this Writepad 3.4.1 Help with descriptions of all menus and commands."), "F1");
            HelpHeadingEnd(h);

            // The notes heading and paragraph are encoded before insertion, like the Pandoc note
            // above. This paragraph also holds the Ctrl+Home and Ctrl+End tone cues, which are not
            // entries of any menu section.
            h.Append("<h2>").Append(WebUtility.HtmlEncode(L.T("Dodatne napomene", "Dodatne napomene", "Additional notes"))).Append("</h2><p>")
             .Append(WebUtility.HtmlEncode(L.T(
                "Ctrl+Home reproducira viši ton na početku dokumenta, a Ctrl+End dublji ton na kraju. Kopije za oporavak ne zamjenjuju redovito spremanje dokumenta. Program je besplatan te se može koristiti i mijenjati. Copyright Ivan Horvat, 2026.",
                "Ctrl+Home reprodukuje viši ton na početku dokumenta, a Ctrl+End dublji ton na kraju. Kopije za oporavak ne zamenjuju redovno čuvanje dokumenta. Program je besplatan i može se koristiti i menjati. Copyright Ivan Horvat, 2026.",
                "Ctrl+Home plays a higher tone at the start of the document and Ctrl+End a lower tone at the end. Working copies do not replace normal document saves. The program is free to use and modify. Copyright Ivan Horvat, 2026."))).Append("</p>");
            // These short entries follow the notes paragraph, outside any HelpHeading section.
            // They give one-line summaries of the go-to, font and A4 layout commands, each with
            // its key where one exists.
            HelpEntry(h, L.T("Idi na redak...", "Idi na red...", "Go to line..."), L.T("Odaberite redak odvojen tipkom Enter.", "Izaberite red odvojen tasterom Enter.", "Choose a line separated by Enter."), "Ctrl+G");
            HelpEntry(h, L.T("Idi na stranicu...", "Idi na stranicu...", "Go to page..."), L.T("Odaberite fizičku stranicu A4.", "Izaberite fizičku stranicu A4.", "Choose a physical A4 page."), "Ctrl+Shift+G");
            HelpEntry(h, L.T("Vrsta i veličina slova...", "Vrsta i veličina slova...", "Font and size..."), L.T("Oblikuje označeni tekst ili tekst koji ćete upisati.", "Oblikuje označeni tekst ili tekst koji ćete upisati.", "Formats selected text or the text you type next."), "Ctrl+Shift+F");
            HelpEntry(h, L.T("Povećaj font", "Povećaj font", "Increase font"), L.T("Povećava prikaz.", "Povećava prikaz.", "Increases display size."), "Ctrl++");
            HelpEntry(h, L.T("Smanji font", "Smanji font", "Decrease font"), L.T("Smanjuje prikaz.", "Smanjuje prikaz.", "Decreases display size."), "Ctrl+-");
            HelpEntry(h, L.T("Vrati na zadanu veličinu", "Vrati na podrazumevanu veličinu", "Reset font size"), L.T("Vraća prikaz na zadanu veličinu.", "Vraća prikaz na podrazumevanu veličinu.", "Restores the default display size."), "Ctrl+Shift++");
            HelpEntry(h, L.T("Prikaz stranica A4", "Prikaz stranica A4", "A4 page layout"), L.T("Prikazuje zasebne listove A4.", "Prikazuje zasebne listove A4.", "Displays separate A4 sheets."), "");
            // The Escape reminder and the closing body and html tags are written in one append.
            // The closing body tag is therefore already in place as a literal when the last line
            // splices more content in front of it.
            h.Append("<p><strong>").Append(L.T("Pomoć zatvorite tipkom Escape.", "Pomoć zatvorite tasterom Escape.", "Press Escape to close Help.")).Append("</strong></p></body></html>");
            // Replace inserts the AccessibilityHelp markup immediately before the closing body
            // tag, after the Escape reminder. Because that tag was appended together with the last
            // paragraph, splicing is how content is added after it without rebuilding the tail.
            // String.Replace acts on every occurrence of the tag in the finished string.
            return h.ToString().Replace("</body>", AccessibilityHelp() + "</body>");
        }
    }
}
