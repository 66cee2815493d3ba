/*
 * Builds the writer form's Help page as one HTML string, and provides helpers for HTML-encoded
 * help sections. The main method writes the head and a fixed series of localized sections into a
 * single StringBuilder. It then passes that builder to AppendWritingHelp, closes the document, and
 * splices the AccessibilityHelp text in ahead of the closing body tag. The section helpers write a
 * definition list and must be called heading first, then entries, then the end call, so that every
 * list they open is closed. The shortcut mapper supplies the key text for an entry, or null when a
 * formatting command has none.
 */
using System;
using System.Windows.Forms;

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Every user-visible string goes through L.T with three arguments: Croatian wording, then
        /// Serbian, then English. A new sentence therefore needs all three variants, in that order.
        /// </summary>
        private string LegacyHelpHtml() {
            // The same title string fills both the document title and the visible h1. Changing it
            // here updates both.
            string title = L.T("Writepad 3.4.1 – pomoć", "Writepad 3.4.1 – pomoć", "Writepad 3.4.1 – Help");
            // One builder collects the whole page, so the order of the Append calls below is the
            // order of the page.
            System.Text.StringBuilder h = new System.Text.StringBuilder();
            // settings.language becomes the html lang attribute, which declares the page language
            // to browsers and assistive software. The CSS returned by AccessibleHelpCss goes
            // inside head, with a 64em maximum width and extra spacing between list items.
            h.Append("<!doctype html><html lang=\"").Append(settings.language).Append("\"><head><meta charset=\"utf-8\"><title>").Append(title).Append("</title>")
                .Append(AccessibleHelpCss("max-width:64em", "li{margin:.35em 0}")).Append("</head><body><h1>").Append(title).Append("</h1>");
            // The introductory paragraphs are plain paragraphs with no headings. They come
            // straight after the h1 and before the first h2.
            h.Append("<p>").Append(L.T("Writepad je jednostavna pristupačna aplikacija za pisanje.", "Writepad je jednostavna pristupačna aplikacija za pisanje.", "Writepad is a simple, accessible writing application.")).Append("</p>");
            h.Append("<p>").Append(L.T("Pišite izravno na glavnoj stranici.", "Pišite direktno na glavnoj stranici.", "Write directly on the main page.")).Append("</p>");
            h.Append("<p>").Append(L.T("Aplikacija namjerno nema puno funkcija jer je cilj da se usredotočite na pisanje. Uređivanje je teksta ionako posao drugih ljudi.", "Aplikacija namerno nema mnogo funkcija jer je cilj da se usredsredite na pisanje. Uređivanje teksta je ionako posao drugih ljudi.", "The application deliberately has few features so that you can focus on writing. Editing the text is, after all, someone else's job.")).Append("</p>");
            h.Append("<p>").Append(L.T("Svaki rukopis spremite kao Word, RTF, tekstualni ili Markdown dokument. Oblikovanje i dnevnik pisanja pamte se prema imenu datoteke.", "Svaki rukopis sačuvajte kao Word, RTF, tekstualni ili Markdown dokument. Oblikovanje i dnevnik pisanja pamte se prema imenu datoteke.", "Save each manuscript as a Word, RTF, text, or Markdown document. Formatting and the writing journal are remembered by filename.")).Append("</p>");
            // This h2 opens an unordered list. The list stays open until the last shortcut item in
            // this chain appends the closing tag, so new items must go before that one.
            h.Append("<h2>").Append(L.T("Dostupne kratice", "Dostupne prečice", "Available keyboard shortcuts")).Append("</h2><ul>");
            // The Ctrl+7 text in the last item of this list must match what PandocHelpShortcut
            // returns for the body command. Otherwise the two help sections will disagree.
            h.Append("<li><kbd>Ctrl+N</kbd> – ").Append(L.T("novi dokument", "novi dokument", "new document")).Append("</li>")
             .Append("<li><kbd>Ctrl+O</kbd> – ").Append(L.T("otvori dokument", "otvori dokument", "open document")).Append("</li>")
             .Append("<li><kbd>Ctrl+S</kbd> – ").Append(L.T("spremi dokument", "sačuvaj dokument", "save the document")).Append("</li>")
             .Append("<li><kbd>Ctrl+Shift+S</kbd> – ").Append(L.T("spremi dokument kao", "sačuvaj dokument kao", "save the document as")).Append("</li>")
             .Append("<li><kbd>Ctrl+W</kbd> – ").Append(L.T("zatvori dokument", "zatvori dokument", "close the document")).Append("</li>")
             .Append("<li><kbd>Ctrl+F</kbd> – ").Append(L.T("pronađi tekst", "pronađi tekst", "find text")).Append("</li>")
             .Append("<li><kbd>Ctrl+H</kbd> – ").Append(L.T("zamijeni tekst", "zameni tekst", "replace text")).Append("</li>")
             .Append("<li><kbd>Ctrl+F5</kbd> – ").Append(L.T("umetni trenutačni datum i vrijeme računala", "umetni trenutni datum i vreme računara", "insert the computer's current date and time")).Append("</li>")
             .Append("<li><kbd>Ctrl+Enter</kbd> – ").Append(L.T("nova stranica (prijelom stranice)", "nova stranica (prelom stranice)", "new page (page break)")).Append("</li>")
             .Append("<li><kbd>Ctrl+7</kbd> – ").Append(L.T("pretvori redak ili označene odlomke u običan tekst i ukloni naslov", "pretvori red ili izabrane pasuse u običan tekst i ukloni naslov", "convert the line or selected paragraphs to body text and remove the heading")).Append("</li></ul>");
            // This single chain writes the remaining fixed sections in reading order: default-app
            // preferences, layout, counters and goal, bookmarks, the per-filename note, and
            // language and updates. Each list follows the same pattern: a paragraph ending with an
            // opening ul tag, its items, and a last item that appends the closing ul. Keep that
            // pairing when adding or removing items.
            h.Append("<p>").Append(L.T("Postavke u izborniku Datoteka mogu dodati Writepad među uređivače tekstualnih i DOCX datoteka te otvoriti Windowsove postavke u kojima korisnik potvrđuje zadanu aplikaciju.", "Podešavanja u meniju Datoteka mogu dodati Writepad među uređivače tekstualnih i DOCX datoteka i otvoriti Windows podešavanja u kojima korisnik potvrđuje podrazumevanu aplikaciju.", "Preferences in the File menu can add Writepad among editors for text and DOCX files and open Windows Settings, where the user confirms the default app.")).Append("</p>")
             .Append("<p>").Append(L.T("Dokument ima jedan prikaz s jednakim marginama od 2,5 cm. Prijelom riječi mijenja samo područje za pisanje, ne HTML pregled.", "Dokument ima jedan prikaz sa jednakim marginama od 2,5 cm. Prelamanje reči menja samo oblast za pisanje, ne HTML pregled.", "The document has one layout with equal 2.5 cm margins. Word wrap changes only the writing area, not the HTML preview.")).Append("</p>")
             .Append("<h2>").Append(L.T("Brojači i cilj", "Brojači i cilj", "Counters and goal")).Append("</h2>")
             .Append("<p>").Append(L.T("Naredne su prečice osmišljene za korisnike s oštećenjem vida koji se koriste čitačima ekrana.", "Sledeće prečice su osmišljene za korisnike sa oštećenjem vida koji koriste čitače ekrana.", "The following shortcuts are intended for visually impaired users who use screen readers.")).Append("</p><ul>")
             .Append("<li><kbd>F2</kbd> – ").Append(L.T("otvara popis s brojem riječi, znakova i stranica", "otvara spisak s brojem reči, karaktera i stranica", "opens a list with word, character, and page counts")).Append("</li>")
             .Append("<li><kbd>F2</kbd> – ").Append(L.T("izgovara broj kartica teksta prema odabranom izračunu od 1800 ili 1500 znakova s prazninama", "izgovara broj kartica teksta prema izabranom izračunu od 1800 ili 1500 karaktera sa prazninama", "announces text page units using the selected 1800- or 1500-character calculation")).Append("</li>")
             .Append("<li><kbd>F3</kbd> – ").Append(L.T("izgovara trenutačni redak i ukupan broj redaka", "izgovara trenutni red i ukupan broj redova", "announces the current line and total line count")).Append("</li>")
             .Append("<li><kbd>F4</kbd> – ").Append(L.T("postavlja cilj pisanja, uključujući cilj u karticama, i prikazuje traku napretka", "postavlja cilj pisanja, uključujući cilj u karticama, i prikazuje traku napretka", "sets a writing goal, including a text-page-unit goal, and displays the progress bar")).Append("</li></ul>")
             .Append("<p>").Append(L.T("Kad trebate napisati priču sa zadanim brojem riječi ili znakova (s prazninama ili bez njih), uključite cilj pisanja te unesite broj riječi ili znakova. Dok pišete, traka napretka će vas obavještavati kako vam ide. Kad dođete do određenog broja, dobit ćete obavijest. Možete nastaviti pisati ili jednostavno stati.", "Kada treba da napišete priču sa zadatim brojem reči ili karaktera (sa razmacima ili bez njih), uključite cilj pisanja i unesite broj reči ili karaktera. Dok pišete, traka napretka će vas obaveštavati kako vam ide. Kada dostignete zadati broj, dobićete obaveštenje. Možete nastaviti da pišete ili jednostavno stati.", "When you need to write a story with a specified number of words or characters, including or excluding spaces, enable a writing goal and enter the required number of words or characters. As you write, the progress bar will show how you are doing. When you reach the specified number, you will receive a notification. You can continue writing or simply stop.")).Append("</p>")
             .Append("<p>").Append(L.T("Izračun kartica bira se u izborniku Brojači. Odabir se pamti prema imenu dokumenta. Stranice, riječi, znakovi, kartice i retci prikazuju se na statusnoj traci.", "Izračun kartica bira se u meniju Brojači. Izbor se pamti prema imenu dokumenta. Stranice, reči, karakteri, kartice i redovi prikazuju se na statusnoj traci.", "Choose text page unit calculation under Counts. The selection is remembered by document filename. Pages, words, characters, text units, and lines appear on the status bar.")).Append("</p>")
             .Append("<h2>").Append(L.T("Knjižne oznake", "Obeleživači", "Bookmarks")).Append("</h2>")
             .Append("<p>").Append(L.T("Korisno je staviti oznaku tamo gdje ste stali s pisanjem, na mjestu gdje ste stali sa čitanjem. Pisci se često vraćaju na jedna te ista mjesta. Zato služe knjižne oznake. A kad vam više ne trebaju, jednostavno ih izbrišite.", "Korisno je staviti obeleživač tamo gde ste stali sa pisanjem ili na mesto gde ste stali sa čitanjem. Pisci se često vraćaju na ista mesta. Tome služe obeleživači. Kada vam više ne trebaju, jednostavno ih izbrišite.", "It is useful to place a bookmark where you stopped writing or reading. Writers often return to the same places. That is what bookmarks are for. When you no longer need them, simply delete them.")).Append("</p><ul>")
             .Append("<li><kbd>F5</kbd> – ").Append(L.T("dodaje oznaku na mjestu gdje je pisanje prekinuto; nakon ponovnog otvaranja dokumenta vodi na označeno mjesto", "dodaje obeleživač na mestu gde je pisanje prekinuto; posle ponovnog otvaranja dokumenta vodi na obeleženo mesto", "adds a bookmark where writing stopped; after reopening the document, it returns to that position")).Append("</li>")
             .Append("<li><kbd>F6</kbd> – ").Append(L.T("dodaje knjižnu oznaku na položaj kursora", "dodaje obeleživač na položaj kursora", "adds a bookmark at the cursor position")).Append("</li>")
             .Append("<li><kbd>F7</kbd> – ").Append(L.T("ide na knjižnu oznaku", "ide na obeleživač", "goes to a bookmark")).Append("</li>")
             .Append("<li><kbd>F8</kbd> – ").Append(L.T("briše knjižnu oznaku", "briše obeleživač", "deletes a bookmark")).Append("</li></ul>")
             .Append("<p>").Append(L.T("Ako knjižnih oznaka ima više, pojavljuje se njihov popis. Svaka naredba daje govornu i vizualnu povratnu informaciju.", "Ako obeleživača ima više, pojavljuje se njihov spisak. Svaka naredba daje govornu i vizuelnu povratnu informaciju.", "If there are several bookmarks, a list appears. Every command provides spoken and visual feedback.")).Append("</p>")
             .Append("<h2>").Append(L.T("Napomena:", "Napomena:", "Note:")).Append("</h2><p>").Append(L.T("Program pamti cilj pisanja, oznake, dnevnik i oblikovanje posebno za svako ime dokumenta.", "Program pamti cilj pisanja, obeleživače, dnevnik i oblikovanje posebno za svako ime dokumenta.", "The program remembers writing goals, bookmarks, journal entries, and formatting separately for each document filename.")).Append("</p>")
             .Append("<h2>").Append(L.T("Jezik i ažuriranja", "Jezik i ažuriranja", "Language and updates")).Append("</h2>")
             .Append("<p>").Append(L.T("U izborniku Pomoć možete odabrati hrvatski, srpski ili engleski kao jezik cijele aplikacije. Odabir se odmah primjenjuje i pamti.", "U meniju Pomoć možete izabrati hrvatski, srpski ili engleski kao jezik cele aplikacije. Izbor se odmah primenjuje i pamti.", "In the Help menu, you can choose Croatian, Serbian, or English as the language of the entire application. The selection is applied immediately and remembered.")).Append("</p>")
             .Append("<p>").Append(L.T("Writepad pri svakom pokretanju u pozadini provjerava ima li ažuriranja, a provjeru možete pokrenuti i naredbom Provjeri ima li ažuriranja. Na stranici talmeno.example pronalazi instalacijsku datoteku writepad_setup s najvećim brojem verzije. Ako odbijete ponuđeno ažuriranje, ponovno će ga ponuditi pri sljedećem pokretanju. Kad potvrdite, datoteku preuzima sigurnom HTTPS vezom, provjerava njezin naziv, izdavača i verziju, automatski je instalira te ponovno pokreće aplikaciju. Windows će zatražiti potvrdu administratora.", "Writepad pri svakom pokretanju u pozadini proverava da li postoje ažuriranja, a proveru možete pokrenuti i komandom Proveri da li postoje ažuriranja. Na stranici talmeno.example pronalazi instalacionu datoteku writepad_setup sa najvećim brojem verzije. Ako odbijete ponuđeno ažuriranje, ponovo će ga ponuditi pri sledećem pokretanju. Kada potvrdite, datoteku preuzima bezbednom HTTPS vezom, proverava njen naziv, izdavača i verziju, automatski je instalira i ponovo pokreće aplikaciju. Windows će zatražiti potvrdu administratora.", "Writepad checks for updates in the background at every startup, and you can also run Check for updates manually. It finds the highest-version writepad_setup installer on talmeno.example. If you decline an offered update, it will be offered again at the next startup. After you confirm, Writepad downloads it over HTTPS, verifies its name, publisher, and version, installs it automatically, and restarts the application. Windows will request administrator approval.")).Append("</p>");
            // AppendWritingHelp writes into the same builder. Its output therefore lands after the
            // language and updates section and before the closing Escape note.
            AppendWritingHelp(h);
            // The Escape note and the closing body and html tags must be appended last. The
            // Replace call on the return line relies on this closing body tag being present.
            h.Append("<p><strong>").Append(L.T("Pomoć zatvorite tipkom Escape.", "Pomoć zatvorite tasterom Escape.", "Press Escape to close Help.")).Append("</strong></p></body></html>");
            // Replace inserts the accessibility text before every occurrence of the closing body
            // tag. With the page ending in "</strong></p></body></html>", the result is
            // "</strong></p>" followed by the AccessibilityHelp text and then "</body></html>".
            // That places it after the Escape note.
            return h.ToString().Replace("</body>", AccessibilityHelp() + "</body>");
        }
        /// <summary>
        /// Writes one dt/dd pair. It must be called after HelpHeading and before HelpHeadingEnd,
        /// because it does not open or close the surrounding dl itself. name must not be null,
        /// since Replace is called on it directly.
        /// </summary>
        private static void HelpEntry(System.Text.StringBuilder html, string name, string description, string shortcut = null) {
            // Every ampersand is removed before encoding, so Windows Forms mnemonic markers
            // disappear from menu text: "&Save" is shown as "Save". A doubled "&&" is removed too,
            // so "R&&D" becomes "RD". Removal comes first so that no ampersand is left to be
            // encoded as "&amp;".
            html.Append("<dt><strong>").Append(System.Net.WebUtility.HtmlEncode(name.Replace("&", ""))).Append("</strong>");
            // A null or empty shortcut leaves out the kbd element, so the entry shows only the
            // bold name. A null result from PandocHelpShortcut passed in here produces such an
            // entry.
            if (!string.IsNullOrEmpty(shortcut)) html.Append(" <kbd>").Append(System.Net.WebUtility.HtmlEncode(shortcut)).Append("</kbd>");
            // The description is HTML-encoded, so characters like "<" show as text and do not
            // become markup.
            html.Append("</dt><dd>").Append(System.Net.WebUtility.HtmlEncode(description)).Append("</dd>");
        }
        /// <summary>
        /// The heading text is encoded, and the same call opens the definition list for the entries
        /// that follow. Each call must be matched by exactly one HelpHeadingEnd.
        /// </summary>
        private static void HelpHeading(System.Text.StringBuilder html, string heading) {
            html.Append("<h2>").Append(System.Net.WebUtility.HtmlEncode(heading)).Append("</h2><dl>");
        }
        /// <summary>
        /// Closes the dl opened by HelpHeading. Skipping it would leave the list open into whatever
        /// is appended next.
        /// </summary>
        private static void HelpHeadingEnd(System.Text.StringBuilder html) { html.Append("</dl>"); }
        /// <summary>
        /// Maps a command id to the shortcut text shown in its help entry. The comparisons are
        /// ordinal and case-sensitive, so "Bold" gets no shortcut.
        /// </summary>
        private static string PandocHelpShortcut(PandocCommand command) {
            if (command.id == "bold") return "Ctrl+B";
            if (command.id == "italic") return "Ctrl+I";
            if (command.id == "underline") return "Ctrl+U";
            // body maps to Ctrl+7. This is the same key the fixed shortcut list describes for
            // converting text back to body text.
            if (command.id == "body") return "Ctrl+7";
            // The anchored pattern accepts only "heading" followed by one digit from 1 to 6.
            // "heading7" and "heading10" fall through to null. "heading" is seven characters long,
            // so Substring(7) keeps just the digit: "heading3" gives "Ctrl+3". For a null id, the
            // "?? """ makes the match fail instead of throwing, and Substring is never reached.
            if (System.Text.RegularExpressions.Regex.IsMatch(command.id ?? "", "^heading[1-6]$")) return "Ctrl+" + command.id.Substring(7);
            // Null means the command has no listed shortcut. This also covers a null id, which
            // fails every comparison above.
            return null;
        }
    }
}
