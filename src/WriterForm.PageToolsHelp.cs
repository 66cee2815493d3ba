/*
 * Writes the help text for the page number, header and footer, line spacing and table commands,
 * and for the page and paragraph announcements, into a StringBuilder that the caller supplies. It
 * does this as a fixed run of HelpEntry calls. Each call passes a menu path, a description and a
 * fourth value that is either null or a shortcut string. Every piece of text goes through L.T as
 * three wordings of the same words, the last in English. The two static methods keep no state; the
 * html builder is all they share, and the entries reach HelpEntry in the order of the calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
#pragma warning disable CS0618

namespace WriterApp
{
internal sealed partial class WriterForm : AccessibleForm
{
    /// <summary>
    /// Hands over the entries for the page and table menus one menu item at a time, in menu order.
    /// Only two entries pass a shortcut as the fourth argument; the others pass null. When a menu
    /// item is added here, all three wordings are needed in each L.T call, or that language's help
    /// will lag behind the others.
    /// </summary>
    private static void AppendPageToolsHelp(StringBuilder html) {
        // The braille samples stay the same in all three wordings ("pg 1, left"), while the speech
        // samples are translated. This matches the rule stated at the page announcement entry that
        // braille messages are in English. An edited spoken example therefore changes in three
        // places, but its braille example changes in one form only.
        HelpEntry(html, L.T("Brojevi stranica > Vrh stranice / Dno stranice > Lijevo, Sredina, Desno", "Brojevi stranica > Vrh stranice / Dno stranice > Levo, Sredina, Desno", "Page numbers > Top of page / Bottom of page > Left, Center, Right"), L.T("Numerira stranice i stavlja broj na vrh ili dno stranice, lijevo, u sredinu ili desno, kao galerija brojeva stranica u Wordu. Writepad izgovara npr. Broj stranice 1, lijevo, a brajični redak prikazuje pg 1, left. Odabrani položaj označen je u izborniku.", "Numeriše stranice i stavlja broj na vrh ili dno stranice, levo, u sredinu ili desno, kao galerija brojeva stranica u Wordu. Writepad izgovara npr. Broj stranice 1, levo, a Brajev red prikazuje pg 1, left. Izabrani položaj označen je u meniju.", "Numbers the pages and puts the number at the top or bottom of the page, left, centre or right, like Word's page number gallery. Writepad says, for example, Page number 1, left, and the braille display shows pg 1, left. The chosen position is checked in the menu."), null);
        // The format list (1, 2, 3; I, II, III; i, ii, iii; a, b, c; A, B, C) is repeated word for
        // word in each wording. If the offered formats change, the three copies have to be edited
        // together to stay alike.
        HelpEntry(html, L.T("Brojevi stranica > Oblik brojeva stranica...", "Brojevi stranica > Oblik brojeva stranica...", "Page numbers > Format page numbers..."), L.T("Oblik broja (1, 2, 3; I, II, III; i, ii, iii; a, b, c; A, B, C), prikaz (samo broj, Stranica 3 ili Stranica 3 od 10), prvi broj, stranica od koje počinje i na kojoj prestaje numeriranje te prikaz broja na prvoj stranici.", "Oblik broja (1, 2, 3; I, II, III; i, ii, iii; a, b, c; A, B, C), prikaz (samo broj, Stranica 3 ili Stranica 3 od 10), prvi broj, stranica od koje počinje i na kojoj prestaje numerisanje i prikaz broja na prvoj stranici.", "The number format (1, 2, 3; I, II, III; i, ii, iii; a, b, c; A, B, C), how it is shown (number only, Page 3 or Page 3 of 10), the first number, the pages where numbering starts and stops, and whether the first page shows its number."), null);
        HelpEntry(html, L.T("Brojevi stranica > Ukloni brojeve stranica / Pročitaj broj stranice", "Brojevi stranica > Ukloni brojeve stranica / Pročitaj broj stranice", "Page numbers > Remove page numbers / Read page number"), L.T("Uklanja numeriranje, odnosno izgovara stranicu na kojoj je kursor, njezin broj i položaj broja.", "Uklanja numerisanje, odnosno izgovara stranicu na kojoj je kursor, njen broj i položaj broja.", "Removes the numbering, or says the page the cursor is on, its number and where the number is."), null);
        // The bracketed field names are written in the words of each language, such as [stranica]
        // against [page]. If the names offered by the Insert field button change, each list needs
        // the matching change. The braille sample keeps the English tags hd and ft in every
        // wording, with only the header text itself left as typed.
        HelpEntry(html, L.T("Zaglavlje / Podnožje > Umetni ili uredi...", "Zaglavlje / Podnožje > Umetni ili uredi...", "Header / Footer > Insert or edit..."), L.T("Prozor s tekstom lijevo, u sredini i desno (kao Wordovo zaglavlje u tri stupca), posebnim tekstom za prvu stranicu i za parne stranice te udaljenošću od ruba stranice. Polja [stranica], [broj stranica], [datum], [naslov] i [autor] umeću se gumbom Umetni polje i pri prikazu, ispisu i u Wordu zamjenjuju stvarnim vrijednostima. Nakon umetanja Writepad izgovara npr. Zaglavlje, lijevo, Naslov knjige, a brajični redak prikazuje hd, left, Naslov knjige (za podnožje ft).", "Prozor sa tekstom levo, u sredini i desno (kao Wordovo zaglavlje u tri kolone), posebnim tekstom za prvu stranicu i za parne stranice i udaljenošću od ivice stranice. Polja [stranica], [broj stranica], [datum], [naslov] i [autor] umeću se dugmetom Umetni polje i pri prikazu, štampi i u Wordu zamenjuju stvarnim vrednostima. Posle umetanja Writepad izgovara npr. Zaglavlje, levo, Naslov knjige, a Brajev red prikazuje hd, left, Naslov knjige (za podnožje ft).", "A window with text on the left, in the centre and on the right (like Word's three-column header), separate text for the first page and for even pages, and the distance from the edge of the page. The fields [page], [pages], [date], [title] and [author] are added with the Insert field button and are replaced by their values on screen, in print and in Word. After inserting, Writepad says, for example, Header, left, Book title, and the braille display shows hd, left, Book title (ft for the footer)."), null);
        // This is the first of two entries with a shortcut. The fourth argument is itself an L.T
        // call, so the key names stay fixed while the labels around them are translated, giving
        // for example "Read header: Shift+F1; Read footer: Shift+F2" in English.
        HelpEntry(html, L.T("Zaglavlje / Podnožje > Ukloni / Pročitaj", "Zaglavlje / Podnožje > Ukloni / Pročitaj", "Header / Footer > Remove / Read"), L.T("Uklanja zaglavlje ili podnožje sa svih stranica, odnosno izgovara zaglavlje ili podnožje stranice na kojoj je kursor.", "Uklanja zaglavlje ili podnožje sa svih stranica, odnosno izgovara zaglavlje ili podnožje stranice na kojoj je kursor.", "Removes the header or footer from all pages, or reads the header or footer of the page the cursor is on."), L.T("Pročitaj zaglavlje: Shift+F1; Pročitaj podnožje: Shift+F2", "Pročitaj zaglavlje: Shift+F1; Pročitaj podnožje: Shift+F2", "Read header: Shift+F1; Read footer: Shift+F2"));
        // The menu path writes the range with a decimal comma in the first two wordings ("1,0 do
        // 3,0") and a decimal point in English ("1.0 to 3.0"). The spoken sample follows the same
        // rule ("Prored 1,5" against "Line spacing 1.5"), but the braille sample keeps "msg ls
        // 1.5" with a point in all three.
        HelpEntry(html, L.T("Prored > 1,0 do 3,0", "Prored > 1,0 do 3,0", "Line spacing > 1.0 to 3.0"), L.T("Postavlja prored označenih odlomaka ili odlomka na kursoru, kao u Wordu. Trenutni prored označen je u izborniku. Writepad izgovara npr. Prored 1,5, a brajični redak prikazuje msg ls 1.5.", "Postavlja prored izabranih pasusa ili pasusa na kursoru, kao u Wordu. Trenutni prored označen je u meniju. Writepad izgovara npr. Prored 1,5, a Brajev red prikazuje msg ls 1.5.", "Sets the line spacing of the selected paragraphs or the paragraph at the cursor, as in Word. The current spacing is checked in the menu. Writepad says, for example, Line spacing 1.5, and the braille display shows msg ls 1.5."), null);
        // This entry lists the spacing kinds but gives no shortcut, so it passes null like most
        // entries.
        HelpEntry(html, L.T("Prored > Mogućnosti proreda...", "Prored > Mogućnosti proreda...", "Line spacing > Line spacing options..."), L.T("Jednostruki, 1,5 redaka, dvostruki, najmanje, točno ili višestruki prored s vrijednošću te razmak prije i nakon odlomka u točkama.", "Jednostruki, 1,5 redova, dvostruki, najmanje, tačno ili višestruki prored sa vrednošću i razmak pre i posle pasusa u tačkama.", "Single, 1.5 lines, double, at least, exactly or multiple line spacing with its value, and the space before and after the paragraph in points."), null);
        // Here the first two titles differ from each other ("odlomka" against "pasusa") as well as
        // from the English one. So the three title strings cannot be assumed to be copies when one
        // of them is edited.
        HelpEntry(html, L.T("Prored > Dodaj ili ukloni razmak prije / nakon odlomka, Pročitaj prored", "Prored > Dodaj ili ukloni razmak pre / posle pasusa, Pročitaj prored", "Line spacing > Add or remove space before / after paragraph, Read line spacing"), L.T("Dodaje razmak od 12 točaka ili ga uklanja, kao u Wordu, odnosno izgovara prored i razmake odlomka na kursoru. Prored se sprema u dokument te u Word i RTF.", "Dodaje razmak od 12 tačaka ili ga uklanja, kao u Wordu, odnosno izgovara prored i razmake pasusa na kursoru. Prored se čuva u dokumentu i u Wordu i RTF-u.", "Adds 12 points of space or removes it, as in Word, or reads the line spacing and paragraph spacing at the cursor. Line spacing is saved in the document, in Word and in RTF."), null);
        // The table entries use "Tablice", "Tabele" and "Tables" as the menu name. The later table
        // entries keep the same spelling in each wording so their paths line up.
        HelpEntry(html, L.T("Tablice > Umetni tablicu...", "Tabele > Umetni tabelu...", "Tables > Insert table..."), L.T("Kao Umetni tablicu u LibreOfficeu: naziv, broj stupaca i redaka, naslovni redak i broj naslovnih redaka, ponavljanje naslovnih redaka na novim stranicama, tablica koja se ne dijeli preko stranica i obrub (sve crte, samo vanjski obrub ili bez obruba). Naziv stoji iznad tablice. Tablica je prava tablica i u Wordu, s naslovnim retkom koji se ponavlja.", "Kao Umetni tabelu u LibreOfficeu: naziv, broj kolona i redova, naslovni red i broj naslovnih redova, ponavljanje naslovnih redova na novim stranicama, tabela koja se ne deli preko stranica i okvir (sve linije, samo spoljni okvir ili bez okvira). Naziv stoji iznad tabele. Tabela je prava tabela i u Wordu, sa naslovnim redom koji se ponavlja.", "Like Insert Table in LibreOffice: name, number of columns and rows, heading and number of heading rows, repeating the heading rows on new pages, a table that is not split over pages and borders (all, outer only or none). The name stands above the table. In Word it is a real table with a repeating heading row."), null);
        HelpEntry(html, L.T("Tablice > Svojstva tablice...", "Tabele > Svojstva tabele...", "Tables > Table properties..."), L.T("Mijenja naziv, broj redaka i stupaca (sadržaj ćelija ostaje), naslovne retke i obrub tablice u kojoj je kursor.", "Menja naziv, broj redova i kolona (sadržaj ćelija ostaje), naslovne redove i okvir tabele u kojoj je kursor.", "Changes the name, the number of rows and columns (cell contents stay), the heading rows and the borders of the table the cursor is in."), null);
        // This entry covers seven menu items under one title, joined with slashes and commas.
        // Splitting it into separate entries would take one HelpEntry call, with three wordings,
        // per item.
        HelpEntry(html, L.T("Tablice > Umetni redak iznad / ispod, Umetni stupac lijevo / desno, Izbriši redak / stupac / tablicu", "Tabele > Umetni red iznad / ispod, Umetni kolonu levo / desno, Izbriši red / kolonu / tabelu", "Tables > Insert row above / below, Insert column left / right, Delete row / column / table"), L.T("Mijenja tablicu na mjestu kursora i izgovara ćeliju u kojoj je kursor nakon promjene.", "Menja tabelu na mestu kursora i izgovara ćeliju u kojoj je kursor posle promene.", "Changes the table at the cursor and reads the cell the cursor is in afterwards."), null);
        // This is the second entry with a shortcut. Its fourth argument is built by joining a
        // fixed prefix to a translated word: the English result is "Tab / Shift+Tab,
        // Ctrl+Alt+arrows". Because the first two wordings are both "strelice", those two
        // languages produce the same string.
        HelpEntry(html, L.T("Kretanje po tablici", "Kretanje po tabeli", "Moving in a table"), L.T("Tab i Shift+Tab prelaze na sljedeću i prethodnu ćeliju; Tab u posljednjoj ćeliji dodaje novi redak, kao u Wordu. Ctrl+Alt+strelice prelaze na ćeliju iznad, ispod, lijevo ili desno; na rubu se izgovara Rub tablice. Pri ulasku u ćeliju izgovara se tablica, redak, stupac, naslov stupca i sadržaj, npr. Tablica Ocjene, redak 2 od 3, stupac 1 od 2, Ime, Ana, a brajični redak prikazuje msg tbl r2 c1 Ana. Pročitaj ćeliju ponavlja tu najavu, a Popis tablica prelazi na odabranu tablicu.", "Tab i Shift+Tab prelaze na sledeću i prethodnu ćeliju; Tab u poslednjoj ćeliji dodaje novi red, kao u Wordu. Ctrl+Alt+strelice prelaze na ćeliju iznad, ispod, levo ili desno; na ivici se izgovara Ivica tabele. Pri ulasku u ćeliju izgovara se tabela, red, kolona, naslov kolone i sadržaj, npr. Tabela Ocene, red 2 od 3, kolona 1 od 2, Ime, Ana, a Brajev red prikazuje msg tbl r2 c1 Ana. Pročitaj ćeliju ponavlja tu najavu, a Spisak tabela prelazi na izabranu tabelu.", "Tab and Shift+Tab go to the next and previous cell; Tab in the last cell adds a new row, as in Word. Ctrl+Alt+arrows go to the cell above, below, left or right; at the border Edge of table is spoken. Entering a cell reads the table, row, column, column heading and contents, for example Table Marks, row 2 of 3, column 1 of 2, Name, Ana, and the braille display shows msg tbl r2 c1 Ana. Read cell repeats it, and List of tables goes to the chosen table."), "Tab / Shift+Tab, Ctrl+Alt+" + L.T("strelice", "strelice", "arrows"));
    }

    /// <summary>
    /// Hands over the two entries for the File &gt; Accessibility switches that make the caret's
    /// movement announce page and paragraph details. Both pass null as the fourth argument, so
    /// neither lists a shortcut.
    /// </summary>
    private static void AppendPageAnnouncementHelp(StringBuilder html) {
        // The examples show both forms of the spoken message: a multiple ("Line spacing 1.5") and
        // an exact value in points ("exactly 12 points"). Only the multiple gets a braille sample.
        // The last sentence tells the reader that the switch starts off.
        HelpEntry(html, L.T("Datoteka > Pristupačnost > Najavi prored", "Datoteka > Pristupačnost > Najavi prored", "File > Accessibility > Announce line spacing"), L.T("Kad je uključeno i kursor uđe u odlomak s drugim proredom, Writepad prije teksta izgovara npr. Prored 1,5 ili Prored točno 12 točaka, a brajični redak prikazuje msg ls 1.5. Isključeno je dok ga ne uključite.", "Kad je uključeno i kursor uđe u pasus sa drugim proredom, Writepad pre teksta izgovara npr. Prored 1,5 ili Prored tačno 12 tačaka, a Brajev red prikazuje msg ls 1.5. Isključeno je dok ga ne uključite.", "When on and the caret enters a paragraph with other line spacing, Writepad says, before the text, for example Line spacing 1.5 or Line spacing exactly 12 points, and the braille display shows msg ls 1.5. It is off until you turn it on."), null);
        // The text fixes the order of the spoken message for a new page: header, then page number,
        // then footer, all before the page text. When a page has none of these three, it falls
        // back to the older "Page 2 of 5" form. The braille sample joins the parts with a
        // semicolon, as in "hd, left, Book title; pg 2, left".
        HelpEntry(html, L.T("Datoteka > Pristupačnost > Najavi zaglavlje, podnožje i broj stranice", "Datoteka > Pristupačnost > Najavi zaglavlje, podnožje i broj stranice", "File > Accessibility > Announce header, footer and page number"), L.T("Kad kursor prijeđe na drugu stranicu, prije teksta izgovara zaglavlje, broj stranice i podnožje te stranice, npr. Zaglavlje, lijevo, Naslov knjige. Broj stranice 2, lijevo. Brajični redak prikazuje hd, left, Naslov knjige; pg 2, left (podnožje ft). Govor je na jeziku sučelja, a brajične poruke na engleskom. Stranica bez zaglavlja, podnožja i broja najavljuje se kao i prije: Stranica 2 od 5.", "Kad kursor pređe na drugu stranicu, pre teksta izgovara zaglavlje, broj stranice i podnožje te stranice, npr. Zaglavlje, levo, Naslov knjige. Broj stranice 2, levo. Brajev red prikazuje hd, left, Naslov knjige; pg 2, left (podnožje ft). Govor je na jeziku interfejsa, a Brajeve poruke na engleskom. Stranica bez zaglavlja, podnožja i broja najavljuje se kao i ranije: Stranica 2 od 5.", "When the caret moves to another page, says the header, page number and footer of that page before the text, for example Header, left, Book title. Page number 2, left. The braille display shows hd, left, Book title; pg 2, left (ft for the footer). Speech is in the interface language and braille messages in English. A page without header, footer and number is announced as before: Page 2 of 5."), null);
    }
}
}
