/*
 * Tables live in the editor as RTF, and each one is tracked by a TableInfo record in meta.tables
 * that holds its start, length, size, caption, header rows and border style. Cell contents are
 * read back from the plain text: newlines separate rows and tabs separate cells, and a caret
 * position maps to a row and column by counting those separators from the table start. Every
 * structural edit follows the same path. It reads the whole grid with TableCells, changes that
 * list of lists, then calls RebuildTable, which replaces the table's span with new RTF, updates
 * the record and moves to a cell and announces it. Paragraph spacing commands first pass through
 * CanChangeParagraphs, which stops read-only and Markdown documents, then apply formatting, mark
 * the document modified and report the result in speech and braille.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Always returns exactly table.rows lists of exactly table.columns strings. Lines past the
        /// row count are ignored, short rows are padded with blanks, extra cells are dropped and
        /// missing rows are filled with blank cells. For example, a 2-row, 3-column table whose
        /// span holds only one line with cells a and b yields [[a, b, ""], ["", "", ""]].
        /// </summary>
        internal System.Collections.Generic.List<System.Collections.Generic.List<string>> TableCells(TableInfo table)
		{
			string text = editor.Text;
			// Both ends are clamped to the current text, and the end is never before the start, so
			// Substring cannot throw when the stored start or length no longer fit the text.
			int num = Math.Max(0, Math.Min(table.start, text.Length));
			int num2 = Math.Max(num, Math.Min(table.start + table.length, text.Length));
			var rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
			foreach (string line in text.Substring(num, num2 - num).Split('\n'))
			{
				if (rows.Count >= table.rows)
					break;
				// Non-breaking spaces are removed, so a cell that holds only them counts as empty
				// and TableCellDescription reports it as blank.
				var cells = RichEditText.TableRowCells(line).Select(c => c.Replace("\u00A0", "")).ToList();
				while (cells.Count < table.columns)
					cells.Add("");
				rows.Add(cells.Take(table.columns).ToList());
			}
			while (rows.Count < table.rows)
				rows.Add(Enumerable.Repeat("", table.columns).ToList());
			return rows;
		}
		/// <summary>
		/// Counts newlines from the table start up to the position to get the row, then tabs from
		/// the start of that line to get the column. For example, with "a\tb\nc\td" at the table
		/// start and the caret on d (offset 6), there is one newline, so row 1, and one tab after
		/// offset 4, so column 1. The end of the span counts as inside. Results are clamped into
		/// the grid, so extra separators never give an index out of range.
		/// </summary>
		bool TableCellAt(TableInfo table, int position, out int row, out int column)
		{
			row = column = 0;
			string text = editor.Text;
			if (table == null || position < table.start || position > Math.Min(text.Length, table.start + table.length))
				return false;
			int lineStart = table.start;
			for (int i = table.start; i < position && i < text.Length; i++)
				if (text[i] == '\n') { row++; lineStart = i + 1; }
			for (int i = lineStart; i < position && i < text.Length; i++)
				if (text[i] == '\t') column++;
			row = Math.Max(0, Math.Min(table.rows - 1, row));
			column = Math.Max(0, Math.Min(table.columns - 1, column));
			return true;
		}
		/// <summary>
		/// Does the reverse of TableCellAt: it steps past row newlines and then column tabs,
		/// stopping at the end of the span, then lets RichEditText.SkipRowStart adjust the
		/// position. The result never exceeds the text length.
		/// </summary>
		int TableCellStart(TableInfo table, int row, int column)
		{
			string text = editor.Text;
			int position = table.start, limit = Math.Min(text.Length, table.start + table.length);
			for (int r = 0; r < row && position < limit; position++) if (text[position] == '\n') r++;
			for (int c = 0; c < column && position < limit; position++) if (text[position] == '\t') c++;
			return Math.Min(RichEditText.SkipRowStart(text, position, limit), text.Length);
		}
		/// <summary>
		/// Rebuilds the whole grid on every call, so its cost grows with the table size.
		/// </summary>
		string TableCellText(TableInfo table, int row, int column)
		{
			var cells = TableCells(table);
			return row < cells.Count && column < cells[row].Count ? cells[row][column].Trim() : "";
		}
		/// <summary>
		/// Header text always comes from row 0, even when there are several header rows. It is
		/// added only for rows below the header rows and only when row 0 has text for that column.
		/// Row and column are spoken 1-based, so row index 1 is read as row 2 of table.rows. With
		/// withText false the description ends with a period and leaves out the cell content.
		/// </summary>
		string TableCellDescription(TableInfo table, int row, int column, bool withText = true)
		{
			var cells = TableCells(table);
			string cell = row < cells.Count ? cells[row][column].Trim() : "";
			string header = table.headerRows > 0 && row >= table.headerRows && cells.Count > 0 ? cells[0][column].Trim() : "";
			return L.T("Tablica", "Tabela", "Table") + (string.IsNullOrWhiteSpace(table.caption) ? "" : " " + table.caption.Trim())
				+ ", " + L.T("redak ", "red ", "row ") + (row + 1) + L.T(" od ", " od ", " of ") + table.rows
				+ L.T(", stupac ", ", kolona ", ", column ") + (column + 1) + L.T(" od ", " od ", " of ") + table.columns
				+ (row < table.headerRows ? L.T(", naslovni redak", ", naslovni red", ", heading row") : "")
				+ (header.Length > 0 ? ", " + header : "")
				+ (!withText ? "." : cell.Length == 0 ? L.T(", prazna ćelija", ", prazna ćelija", ", blank cell") : ", " + cell);
		}
		/// <summary>
		/// Used as the guard for every table command. When it fails, the writing area gets focus,
		/// the user hears that the caret is not in a table, and row and column are left at zero.
		/// </summary>
		bool InTable(out TableInfo table, out int row, out int column)
		{
			table = TableAt(editor.SelectionStart); row = column = 0;
			if (table != null && TableCellAt(table, editor.SelectionStart, out row, out column))
				return true;
			FocusWritingArea(); AnnounceFromEditor(L.T("Kursor nije u tablici.", "Kursor nije u tabeli.", "The cursor is not in a table.")); return false;
		}
		/// <summary>
		/// Generated table text always uses Arial at MinimumDisplayFontSize; the header row count
		/// and border style come from the record.
		/// </summary>
		string TableRtf(TableInfo table, IList<IList<string>> cells)
		{
			return DocumentFeatureTools.TableRtf(table.rows, table.columns, cells, "Arial", MinimumDisplayFontSize, table.headerRows, table.borders);
		}
		/// <summary>
		/// Table size is taken from the edited grid, with at least one row and one column, and
		/// ragged rows are padded to the widest row. The header row count is capped so that
		/// deleting rows cannot leave it larger than the table.
		/// </summary>
		void RebuildTable(TableInfo table, System.Collections.Generic.List<System.Collections.Generic.List<string>> cells, int row, int column)
		{
			table.rows = Math.Max(1, cells.Count); table.columns = Math.Max(1, cells.Max(r => r.Count));
			table.headerRows = Math.Min(table.headerRows, table.rows);
			foreach (var r in cells) while (r.Count < table.columns) r.Add("");
			int start = table.start;
			// applyingRevision stays set only while the span is replaced, and the finally block
			// clears it even if the RTF assignment throws.
			applyingRevision = true;
			// The old span, clamped to the text, is selected and replaced. The new length is read
			// from where the caret sits after the replacement, and it is kept at least 1 so
			// TableAt still finds the table.
			try { editor.Select(start, Math.Max(0, Math.Min(editor.TextLength, table.start + table.length) - start)); editor.SelectedRtf = TableRtf(table, cells.Cast<IList<string>>().ToList()); table.start = start; table.length = Math.Max(1, editor.SelectionStart - start); }
			finally { applyingRevision = false; }
			// Lets the same method serve both existing records and records not yet in the list.
			if (!meta.tables.Contains(table)) meta.tables.Add(table);
			// The requested cell is clamped into the new size, so a caller may pass a row or
			// column that no longer exists.
			modified = true; UpdateTitle(); RefreshPageMap(); SelectTableCell(table, Math.Max(0, Math.Min(table.rows - 1, row)), Math.Max(0, Math.Min(table.columns - 1, column)), true);
		}
		/// <summary>
		/// The key is built from the table start, row and column, for example "120:1:0". It is
		/// stored together with the announce flag before the caret moves. The braille line is
		/// 1-based, for example "msg tbl r2 c1 Ana".
		/// </summary>
		void SelectTableCell(TableInfo table, int row, int column, bool announce)
		{
			int position = TableCellStart(table, row, column);
			tableMoveAnnounced = announce;
			lastTableCellKey = $"{table.start}:{row}:{column}";
			editor.Select(position, 0); editor.ScrollToCaret(); FocusWritingArea();
			if (announce) AnnounceWithBraille(TableCellDescription(table, row, column), $"msg tbl r{row + 1} c{column + 1} {TableCellText(table, row, column)}");
		}
		/// <summary>
		/// Refuses to insert a table in read-only documents, in Markdown mode and when the caret is
		/// already inside a table. The dialog starts at 2 by 2 with one repeating header row and
		/// all borders, named after the next table number: with two tables already present the name
		/// ends in 3.
		/// </summary>
		void InsertTable()
		{
			if (editor.ReadOnly) { FocusWritingArea(); return; }
			if (meta.markdown) { FocusWritingArea(); AnnounceFromEditor(L.T("U Markdown načinu tablicu umetnite naredbom Pandoc Markdowna za tablice.", "U Markdown režimu tabelu umetnite komandom Pandoc Markdowna za tabele.", "In Markdown mode insert a table with the Pandoc Markdown table command.")); return; }
			if (TableAt(editor.SelectionStart) != null) { FocusWritingArea(); AnnounceFromEditor(L.T("Kursor je u tablici. Postavite ga ispod tablice ili odaberite Svojstva tablice.", "Kursor je u tabeli. Postavite ga ispod tabele ili izaberite Svojstva tabele.", "The cursor is in a table. Move it below the table or choose Table properties.")); return; }
			var options = TableOptionsDialog.Show(this, new TableOptions { Name = L.T("Tablica ", "Tabela ", "Table ") + (meta.tables.Count + 1), Columns = 2, Rows = 2, HeaderRows = 1, RepeatHeader = true, Borders = "all" }, false);
			if (options == null) { FocusWritingArea(); return; }
			InsertTable(options);
		}
		internal void InsertTable(TableOptions options)
		{
			int start = editor.SelectionStart;
			// A table must start at the beginning of a line. If the character before the caret is
			// not \n, \r or \f, a line break is inserted first. At the very start of the text
			// nothing is inserted.
			if (start > 0 && editor.Text[start - 1] != '\n' && editor.Text[start - 1] != '\r' && editor.Text[start - 1] != '\f')
			{
				editor.Select(start, 0); editor.SelectedText = Environment.NewLine; start = editor.SelectionStart;
			}
			if (!string.IsNullOrWhiteSpace(options.Name))
			{
				// The caption goes into its own bold paragraph just above the table. The table
				// record starts after that paragraph, so the caption is not part of the table
				// span.
				editor.Select(start, 0); editor.SelectedText = options.Name + Environment.NewLine;
				int end = editor.SelectionStart;
				editor.Select(start, options.Name.Length);
				editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Bold);
				start = end;
			}
			var table = new TableInfo { start = start, length = 1, rows = options.Rows, columns = options.Columns, caption = options.Name, headerRows = options.HeaderRows, repeatHeader = options.RepeatHeader, keepTogether = options.KeepTogether, borders = options.Borders ?? "all" };
			editor.Select(start, 0);
			// An empty cell list gives a table of empty cells at the requested size. The span
			// length is then measured from the caret, the same way RebuildTable does it.
			editor.SelectedRtf = TableRtf(table, new List<IList<string>>());
			table.length = Math.Max(1, editor.SelectionStart - start);
			// The caret moves to the first cell without announcing it, so the message below is the
			// only one and contains both the table size and the cell description.
			meta.tables.Add(table); modified = true; UpdateTitle(); RefreshPageMap(); SelectTableCell(table, 0, 0, false);
			AnnounceWithBraille(L.T("Tablica je umetnuta. Redaka: ", "Tabela je umetnuta. Redova: ", "Table inserted. Rows: ") + table.rows + L.T(", stupaca: ", ", kolona: ", ", columns: ") + table.columns + ". " + TableCellDescription(table, 0, 0), "msg tbl r1 c1");
		}
		void TableProperties()
		{
			// InTable runs first, so a read-only document still reports a caret outside a table. A
			// read-only document with the caret inside a table returns silently.
			if (!InTable(out TableInfo table, out int row, out int column)) return; if (editor.ReadOnly) return;
			var options = TableOptionsDialog.Show(this, new TableOptions { Name = table.caption, Columns = table.columns, Rows = table.rows, HeaderRows = table.headerRows, RepeatHeader = table.repeatHeader, KeepTogether = table.keepTogether, Borders = table.borders }, true);
			if (options == null) { FocusWritingArea(); return; }
			// The grid is cut or padded to the size chosen in the dialog. Cells outside the new
			// size are lost, and new cells start blank.
			var cells = TableCells(table);
			while (cells.Count > options.Rows) cells.RemoveAt(cells.Count - 1);
			while (cells.Count < options.Rows) cells.Add(new System.Collections.Generic.List<string>());
			foreach (var r in cells) { while (r.Count > options.Columns) r.RemoveAt(r.Count - 1); while (r.Count < options.Columns) r.Add(""); }
			string oldCaption = (table.caption ?? "").Trim(), newCaption = options.Name ?? "", text = editor.Text;
			// The caption paragraph is the one ending at the character just before the table
			// start. When the table starts before offset 2 there is no room for one and paragraph
			// stays -1.
			int paragraph = table.start >= 2 ? ParagraphStart(text, table.start - 1) : -1;
			// The caption text in the document changes only when that paragraph exactly matches
			// the old caption (with a trailing \r ignored), the new caption is not empty and the
			// caption actually changed. Otherwise only the record's caption is updated.
			if (oldCaption.Length > 0 && paragraph >= 0 && text.Substring(paragraph, table.start - 1 - paragraph).TrimEnd('\r') == oldCaption && newCaption.Length > 0 && newCaption != oldCaption)
			{
				applyingRevision = true;
				try { editor.Select(paragraph, oldCaption.Length); editor.SelectedText = newCaption; }
				finally { applyingRevision = false; }
				// After the replacement the new caption is set bold again, matching how
				// InsertTable formats it.
				editor.Select(paragraph, newCaption.Length);
				editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Bold);
			}
			table.caption = newCaption; table.headerRows = options.HeaderRows; table.repeatHeader = options.RepeatHeader; table.keepTogether = options.KeepTogether; table.borders = options.Borders;
			RebuildTable(table, cells, row, column);
		}
		void InsertTableRow(bool below)
		{
			if (!InTable(out TableInfo table, out int row, out int column) || editor.ReadOnly) return;
			// The new row goes at the caret row, or one below it. Inserting above a header row
			// grows the header: with one header row and the caret in row 0, the new row becomes
			// row 0 and headerRows becomes 2.
			var cells = TableCells(table); int at = below ? row + 1 : row;
			cells.Insert(at, Enumerable.Repeat("", table.columns).ToList());
			if (!below && row < table.headerRows) table.headerRows++;
			RebuildTable(table, cells, at, column);
		}
		void InsertTableColumn(bool right)
		{
			if (!InTable(out TableInfo table, out int row, out int column) || editor.ReadOnly) return;
			// The limit of 63 columns is checked before any change, so a table at the limit is
			// left exactly as it was.
			if (table.columns >= 63) { AnnounceFromEditor(L.T("Tablica ne može imati više od 63 stupca.", "Tabela ne može imati više od 63 kolone.", "A table cannot have more than 63 columns.")); return; }
			var cells = TableCells(table); int at = right ? column + 1 : column;
			// A blank cell is inserted in every row at the same index, and the caret stays in the
			// same row but moves to the new column.
			foreach (var r in cells) r.Insert(at, ""); RebuildTable(table, cells, row, at);
		}
		void DeleteTableRow()
		{
			if (!InTable(out TableInfo table, out int row, out int column) || editor.ReadOnly) return;
			// Deleting the only row means deleting the whole table, which first asks the user to
			// confirm.
			if (table.rows == 1) { DeleteTable(); return; }
			// Removing a header row lowers the header count. The caret stays on the same row
			// index, or on the new last row when the last row was deleted.
			var cells = TableCells(table); cells.RemoveAt(row); if (row < table.headerRows) table.headerRows--; RebuildTable(table, cells, Math.Min(row, cells.Count - 1), column);
		}
		void DeleteTableColumn()
		{
			if (!InTable(out TableInfo table, out int row, out int column) || editor.ReadOnly) return;
			if (table.columns == 1) { DeleteTable(); return; }
			// table.columns still holds the old count here, so columns - 2 is the new last index.
			// For example, deleting column 2 of 3 puts the caret in column 1.
			var cells = TableCells(table); foreach (var r in cells) r.RemoveAt(column); RebuildTable(table, cells, row, Math.Min(column, table.columns - 2));
		}
		void DeleteTable()
		{
			if (!InTable(out TableInfo table, out _, out _) || editor.ReadOnly) return;
			// Nothing changes unless the user answers Yes. Any other answer just returns focus to
			// the writing area.
			if (AccessibleDialog.Ask(this, L.T("Izbriši tablicu", "Izbriši tabelu", "Delete table"), L.T("Želite li izbrisati cijelu tablicu?", "Želite li da izbrišete celu tabelu?", "Do you want to delete the whole table?"), MessageBoxButtons.YesNo) != DialogResult.Yes) { FocusWritingArea(); return; }
			int start = table.start, end = Math.Min(editor.TextLength, table.start + table.length);
			// The record is removed and the span, clamped to the text, is deleted. A caption
			// paragraph inserted above the table lies before the span and stays in the document.
			meta.tables.Remove(table); editor.Select(start, end - start); editor.SelectedText = ""; modified = true; UpdateTitle(); RefreshPageMap(); FocusWritingArea(); AnnounceFromEditor(L.T("Tablica je izbrisana.", "Tabela je izbrisana.", "The table was deleted."));
		}
		void ReadTableCell()
		{
			// Gives the same speech and braille as moving into the cell, but without moving the
			// caret.
			if (!InTable(out TableInfo table, out int row, out int column)) return; FocusWritingArea(); AnnounceWithBraille(TableCellDescription(table, row, column), $"msg tbl r{row + 1} c{column + 1} {TableCellText(table, row, column)}");
		}
		void ListTables()
		{
			// Only records that start inside the current text are listed. They are ordered by
			// position and numbered from 1, with the caption or a generic name, the size and the
			// page from pageMap.
			var entries = meta.tables.Where(t => t.start < editor.TextLength).OrderBy(t => t.start).Select((t, i) => new NavigationEntry { Position = t.start, Text = $"{i + 1}. {(string.IsNullOrWhiteSpace(t.caption) ? L.T("Tablica", "Tabela", "Table") : t.caption.Trim())}{L.T(", redaka: ", ", redova: ", ", rows: ")}{t.rows}{L.T(", stupaca: ", ", kolona: ", ", columns: ")}{t.columns}{L.T(", stranica ", ", stranica ", ", page ")}{pageMap.PageAt(t.start)}" }).ToList();
			// The dialog returns a text position, or a negative value when nothing is chosen. The
			// position is matched back to a record by its start, and the caret lands in the first
			// cell with an announcement.
			int position = NavigationDialog.Show(this, L.T("Popis tablica", "Spisak tabela", "List of tables"), entries); FocusWritingArea(); TableInfo table = position >= 0 ? meta.tables.FirstOrDefault(t => t.start == position) : null; if (table != null) SelectTableCell(table, 0, 0, true);
		}
		/// <summary>
		/// Returns false only when the caret is not in a table cell; every other outcome returns
		/// true. Moving past the last column wraps to the first column of the next row, and moving
		/// before the first column wraps to the last column of the previous row.
		/// </summary>
		bool MoveTableCellByTab(bool backwards)
		{
			TableInfo table = TableAt(editor.SelectionStart);
			if (table == null || !TableCellAt(table, editor.SelectionStart, out int row, out int column)) return false;
			column += backwards ? -1 : 1;
			if (column >= table.columns) { column = 0; row++; } else if (column < 0) { column = table.columns - 1; row--; }
			// Going back from the first cell puts the caret at the table start and announces it
			// instead of leaving the table.
			if (row < 0) { editor.Select(table.start, 0); AnnounceFromEditor(L.T("Početak tablice.", "Početak tabele.", "Start of table.")); return true; }
			if (row >= table.rows)
			{
				if (editor.ReadOnly) { AnnounceFromEditor(L.T("Kraj tablice.", "Kraj tabele.", "End of table.")); return true; }
				// Tab from the last cell appends a blank row and moves to its first cell. For
				// example, in a 2 by 2 table, Tab from row 1, column 1 gives column 2, which wraps
				// to row 2; that row does not exist yet, so the table grows to 3 rows. In a
				// read-only document the end is only announced.
				var cells = TableCells(table); cells.Add(Enumerable.Repeat("", table.columns).ToList()); RebuildTable(table, cells, row, 0); return true;
			}
			SelectTableCell(table, row, column, true); return true;
		}

        void RefreshLineSpacingMenu()
        {
            // lineSpacingItems and LineSpacingChoices are matched by index. An item is checked
            // only when the paragraph could be read, its rule is 5 and its value is within 0.01 of
            // that choice, so no item is checked for other rules or failed reads.
            bool ok = ParagraphProbe.TryRead(editor, editor.SelectionStart, out LineSpacingInfo info);
            for (int i = 0; i < lineSpacingItems.Length; i++)
                lineSpacingItems[i].Checked = ok && info.Rule == 5 && Math.Abs(info.Value - LineSpacingChoices[i]) < 0.01f;
            spaceBeforeItem.Text = ok && info.Before > 0 ? L.T("Ukloni razmak &prije odlomka", "Ukloni razmak &pre pasusa", "Remove space &before paragraph") : L.T("Dodaj razmak &prije odlomka", "Dodaj razmak &pre pasusa", "Add space &before paragraph");
            spaceAfterItem.Text = ok && info.After > 0 ? L.T("Ukloni razmak &nakon odlomka", "Ukloni razmak &posle pasusa", "Remove space &after paragraph") : L.T("Dodaj razmak &nakon odlomka", "Dodaj razmak &posle pasusa", "Add space &after paragraph");
            // Accessible names drop the & mnemonic markers from the text.
            spaceBeforeItem.AccessibleName = spaceBeforeItem.Text.Replace("&", "");
            spaceAfterItem.AccessibleName = spaceAfterItem.Text.Replace("&", "");
        }

        /// <summary>
        /// Shared guard for all paragraph spacing commands. It stays silent in read-only documents
        /// and explains the refusal in Markdown mode.
        /// </summary>
        bool CanChangeParagraphs()
        {
            if (editor.ReadOnly) { FocusWritingArea(); return false; }
            if (meta.markdown)
            {
                FocusWritingArea();
                AnnounceFromEditor(L.T("U Markdown načinu prored se ne mijenja; Pandoc ga određuje pri izvozu.", "U Markdown režimu prored se ne menja; Pandoc ga određuje pri izvozu.", "Line spacing does not change in Markdown mode; Pandoc sets it on export."));
                return false;
            }
            return true;
        }

        void SetLineSpacing(LineSpacingInfo info)
        {
            if (!CanChangeParagraphs()) return;
            RichTextFormatting.SetLineSpacingRule(editor, info.Rule, info.Value);
            // Paragraph spacing is applied only when at least one side is zero or more.
            // ToggleParagraphSpace passes -1 for the side it does not change.
            if (info.Before >= 0 || info.After >= 0) RichTextFormatting.SetParagraphSpacing(editor, info.Before, info.After);
            if (info.Rule == 5)
            {
                string text = editor.Text;
                // For rule 5, every heading that overlaps the paragraphs from the selection start
                // to the selection end stores the new value. Both ends of the overlap count as
                // inclusive.
                int first = ParagraphStart(text, editor.SelectionStart), last = ParagraphEnd(text, editor.SelectionStart + editor.SelectionLength);
                foreach (HeadingInfo heading in meta.headings.Where(h => h.start <= last && h.start + h.length >= first))
                    heading.lineSpacing = info.Value;
            }
            lastLineSpacingKey = info.Key;
            modified = true;
            UpdateTitle();
            RefreshPageMap();
            FocusWritingArea();
            AnnounceWithBraille(info.Spoken + ".", "msg " + info.Braille);
        }

        void LineSpacingOptions()
        {
            if (!CanChangeParagraphs()) return;
            // Whether the read succeeds is ignored here, so the dialog starts from whatever
            // TryRead returned even if reading failed.
            ParagraphProbe.TryRead(editor, editor.SelectionStart, out LineSpacingInfo current);
            if (!LineSpacingDialog.Show(this, current, out LineSpacingInfo chosen)) { FocusWritingArea(); return; }
            SetLineSpacing(chosen);
        }

        void ToggleParagraphSpace(bool before)
        {
            if (!CanChangeParagraphs()) return;
            ParagraphProbe.TryRead(editor, editor.SelectionStart, out LineSpacingInfo current);
            // Each call flips one side: spacing above zero is removed, and zero becomes 12 points.
            // The other side gets -1.
            bool remove = (before ? current.Before : current.After) > 0;
            RichTextFormatting.SetParagraphSpacing(editor, before ? (remove ? 0 : 12) : -1, before ? -1 : (remove ? 0 : 12));
            modified = true;
            UpdateTitle();
            RefreshPageMap();
            FocusWritingArea();
            AnnounceFromEditor(remove ? before ? L.T("Uklonjen je razmak prije odlomka.", "Uklonjen je razmak pre pasusa.", "Space before the paragraph removed.") : L.T("Uklonjen je razmak nakon odlomka.", "Uklonjen je razmak posle pasusa.", "Space after the paragraph removed.")
                : before ? L.T("Dodan je razmak od 12 točaka prije odlomka.", "Dodat je razmak od 12 tačaka pre pasusa.", "Added 12 points of space before the paragraph.") : L.T("Dodan je razmak od 12 točaka nakon odlomka.", "Dodat je razmak od 12 tačaka posle pasusa.", "Added 12 points of space after the paragraph."));
        }

        void ReadLineSpacing()
        {
            FocusWritingArea();
            if (!ParagraphProbe.TryRead(editor, editor.SelectionStart, out LineSpacingInfo info))
            {
                AnnounceFromEditor(L.T("Prored nije moguće pročitati.", "Prored nije moguće pročitati.", "The line spacing cannot be read."));
                return;
            }
            // Spacing values are spoken with at most one decimal place, so 6 is read as 6 and 4.5
            // as 4.5.
            AnnounceWithBraille(info.Spoken + ". " + L.T("Razmak prije odlomka ", "Razmak pre pasusa ", "Space before the paragraph ") + info.Before.ToString("0.#", L.Culture) + L.T(" točaka, nakon odlomka ", " tačaka, posle pasusa ", " points, after it ") + info.After.ToString("0.#", L.Culture) + L.T(" točaka.", " tačaka.", " points."), "msg " + info.Braille);
        }

        ToolStripMenuItem BuildTableMenu()
        {
            var tables = MenuItem(L.T("&Tablice", "&Tabele", "T&ables"));
            // The helper creates an item that runs the given action when clicked and appends it to
            // the Tables menu, so the menu order follows the order of the calls below.
            Func<string, Action, ToolStripMenuItem> add = delegate(string label, Action action)
            {
                var item = Item(label, (s, e) => action());
                tables.DropDownItems.Add(item);
                return item;
            };
            add(L.T("&Umetni tablicu...", "&Umetni tabelu...", "&Insert table..."), InsertTable);
            add(L.T("&Svojstva tablice...", "&Svojstva tabele...", "Table &properties..."), TableProperties);
            tables.DropDownItems.Add(new ToolStripSeparator());
            add(L.T("Umetni redak &iznad", "Umetni red &iznad", "Insert row &above"), delegate { InsertTableRow(false); });
            add(L.T("Umetni redak is&pod", "Umetni red is&pod", "Insert row &below"), delegate { InsertTableRow(true); });
            add(L.T("Umetni stupac &lijevo", "Umetni kolonu &levo", "Insert column &left"), delegate { InsertTableColumn(false); });
            add(L.T("Umetni stupac &desno", "Umetni kolonu &desno", "Insert column &right"), delegate { InsertTableColumn(true); });
            tables.DropDownItems.Add(new ToolStripSeparator());
            add(L.T("Izbriši &redak", "Izbriši &red", "Delete r&ow"), DeleteTableRow);
            add(L.T("Izbriši stu&pac", "Izbriši k&olonu", "Delete &column"), DeleteTableColumn);
            add(L.T("Izbriši &tablicu", "Izbriši &tabelu", "Delete &table"), DeleteTable);
            tables.DropDownItems.Add(new ToolStripSeparator());
            add(L.T("Pro&čitaj ćeliju", "Pro&čitaj ćeliju", "R&ead cell"), ReadTableCell);
            add(L.T("Popis ta&blica...", "Spisak ta&bela...", "&List of tables..."), ListTables);
            MarkSubmenu(tables);
            return tables;
        }
        /// <summary>
        /// Finds the table whose span contains the position. The start is included and the end is
        /// not, so the caret right after the last character is outside the table, even though
        /// TableCellAt would accept it. Records starting past the end of the text are skipped, and
        /// if several tables contain the position the shortest one wins.
        /// </summary>
        TableInfo TableAt(int position) => meta.tables.Where(
            t => t.start <= position && position < t.start + Math.Max(1, t.length) && t.start < editor.TextLength)
            .OrderBy(t => t.length).FirstOrDefault();
    }
}
