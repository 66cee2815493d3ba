/*
 * The line spacing rule codes of paragraphs, and the self-test of the page tools: page numbers,
 * header and footer, line spacing and tables are set through the window's own commands in a
 * Croatian window, then read back, spoken and given their braille lines.
 */
using System;
using System.Linq;
using System.Text;

namespace WriterApp
{
    /// <summary>
    /// The line spacing rules stored in LineSpacingInfo.Rule, the codes the rich edit control and
    /// Word use: at least and exactly a height in points, or a multiple of single spacing.
    /// </summary>
    internal static class LineSpacingRule
    {
        internal const int AtLeast = 3, Exact = 4, Multiple = 5;
    }

    internal sealed partial class WriterForm
    {
        /// <summary>
        /// Runs the page tools on a short document and returns the PASS report; a failed check
        /// throws through WritingTests.Require. The braille line checked is the last field of the
        /// editor's caret reading.
        /// </summary>
        internal string TestPageTools()
        {
            var report = new StringBuilder();
            editor.CreateControl();
            NewDocument(false);
            loading = true;
            editor.Text = "Prvi odlomak.\nDrugi odlomak.\n";
            previousText = editor.Text; previousLength = editor.TextLength;
            loading = false;
            editor.Select(0, 0);
            RefreshPageMap();
            Func<string> braille = () => editor.CaretReading.Split('\t').Last();
            // Page numbers: the chosen position is ticked, spoken and shown in braille; pages
            // before the start page have no number.
            SetPageNumberPosition("bottom", "center");
            WritingTests.Require(meta.pageNumbers.enabled && pageNumberPositionItems.Count(i => i.Checked) == 1
                                 && pageNumberPositionItems[4].Checked,
                "The page number position is not ticked in the menu.");
            WritingTests.Require(status.AccessibleName == "Brojevi stranica su na dnu stranice. Broj stranice 1, sredina."
                                 && braille() == "pg 1, center",
                "Page numbers were not announced: " + status.AccessibleName + " | " + braille());
            report.AppendLine("PageNumbers=" + status.AccessibleName);
            meta.pageNumbers.startPage = 2; meta.pageNumbers.format = "roman-lower";
            ReadPageNumber();
            WritingTests.Require(status.AccessibleName == "Stranica 1 od " + pageMap.Count + ". Stranica nije numerirana."
                                 && DocumentFeatureTools.PageNumber(meta.pageNumbers, 3) == "ii",
                "A page before the start page was numbered: " + status.AccessibleName);
            RemovePageNumbers();
            WritingTests.Require(!meta.pageNumbers.enabled && !pageNumberPositionItems.Any(i => i.Checked)
                                 && status.AccessibleName == "Brojevi stranica su uklonjeni.",
                "Page numbers were not removed: " + status.AccessibleName);
            // Header and footer: each is read with its slots, fields are filled in, and the page
            // entry joins them; a removed header reads as none.
            meta.headerFooter.header.left = "Naslov knjige";
            meta.headerFooter.footer.right = "{PAGE} / {PAGES}";
            string pages = pageMap.Count.ToString();
            ReadHeaderFooter(true);
            WritingTests.Require(status.AccessibleName == "Zaglavlje, lijevo, Naslov knjige." && braille() == "hd, left, Naslov knjige",
                "The header was not read: " + status.AccessibleName + " | " + braille());
            ReadHeaderFooter(false);
            WritingTests.Require(status.AccessibleName == "Podnožje, desno, 1 / " + pages + "." && braille() == "ft, right, 1 / " + pages,
                "The footer field was not filled in: " + status.AccessibleName + " | " + braille());
            bool furniture = settings.announcePageFurniture;
            settings.announcePageFurniture = true;
            string entryBraille, entry = PageEntryMarker(1, out entryBraille);
            settings.announcePageFurniture = furniture;
            WritingTests.Require(entry == "Stranica 1 od " + pages + ". Zaglavlje, lijevo, Naslov knjige. Podnožje, desno, 1 / " + pages + "."
                                 && entryBraille == "hd, left, Naslov knjige; ft, right, 1 / " + pages,
                "The page entry announcement is wrong: " + entry + " | " + entryBraille);
            report.AppendLine("PageEntry=" + entry);
            RemoveHeaderFooter(true);
            ReadHeaderFooter(true);
            WritingTests.Require(status.AccessibleName == "Ova stranica nema zaglavlja." && braille() == "hd none",
                "The removed header is still read: " + status.AccessibleName);
            // Line spacing: a multiple and an exact height are applied to the paragraph, spoken and
            // read back from it.
            editor.Select(0, 0);
            SetLineSpacing(new LineSpacingInfo { Rule = LineSpacingRule.Multiple, Value = 1.5f, Before = -1f, After = -1f });
            WritingTests.Require(status.AccessibleName == "Prored 1,5." && braille() == "msg ls 1.5",
                "Line spacing 1.5 was not announced: " + status.AccessibleName);
            string alignment;
            LineSpacingInfo spacing;
            RichTextFormatting.ReadParagraph(editor, 0, out alignment, out spacing);
            WritingTests.Require(spacing.Rule == LineSpacingRule.Multiple && Math.Abs(spacing.Value - 1.5f) < .01f,
                "Line spacing 1.5 was not applied: " + spacing.Key);
            SetLineSpacing(new LineSpacingInfo { Rule = LineSpacingRule.Exact, Value = 12f, Before = 0f, After = 6f });
            RichTextFormatting.ReadParagraph(editor, 0, out alignment, out spacing);
            WritingTests.Require(status.AccessibleName == "Prored točno 12 točaka." && spacing.Key == "4:12" && spacing.After == 6f,
                "Exact line spacing was not applied: " + status.AccessibleName + " | " + spacing.Key + " " + spacing.After);
            report.AppendLine("LineSpacing=" + status.AccessibleName);
            // Tables: Tab moves from cell to cell, and a cell is read with its row, column and
            // column heading, in speech and in braille.
            loading = true;
            int tableStart = editor.TextLength;
            editor.AppendText("Ime\tOcjena\nAna\t5\n");
            previousText = editor.Text; previousLength = editor.TextLength;
            loading = false;
            var table = new TableInfo { start = tableStart, length = editor.TextLength - tableStart, rows = 2, columns = 2, caption = "Ocjene", headerRows = 1, borders = "all" };
            meta.tables.Add(table);
            editor.Select(tableStart, 0);
            MoveTableCellByTab(false);
            WritingTests.Require(status.AccessibleName == "Tablica Ocjene, redak 1 od 2, stupac 2 od 2, naslovni redak, Ocjena",
                "Tab did not move to the next cell: " + status.AccessibleName);
            MoveTableCellByTab(false);
            ReadTableCell();
            WritingTests.Require(status.AccessibleName == "Tablica Ocjene, redak 2 od 2, stupac 1 od 2, Ime, Ana" && braille() == "msg tbl r2 c1 Ana",
                "The table cell was not read with its column heading: " + status.AccessibleName + " | " + braille());
            report.AppendLine("Table=" + status.AccessibleName);
            modified = false;
            report.AppendLine("PASS: page numbers, header and footer, line spacing and tables are set, read and announced.");
            return report.ToString();
        }
    }
}
