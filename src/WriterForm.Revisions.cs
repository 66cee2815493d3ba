/*
 * Keeps a list of tracked changes (insertions, deletions and formatting) against the editor text,
 * moves between them, and turns each into a spoken line and a short braille line. Navigation sorts
 * changes by start, with deletions first at the same start and then by id, and finds the one under
 * the caret with RevisionAt. Resolving a change removes it from Revisions first, then clears its
 * highlight, edits the text through ApplyRevisionText, or restores formatting under the loading
 * flag. After that it marks the document modified and schedules refreshes. Resolving all works
 * from the end of the text backward so that earlier offsets still point at the same text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WriterApp;

internal sealed partial class WriterForm
{
    /// <summary>
    /// Only insertions get a highlight. Formatting changes are not painted here, and deletions have
    /// no extent in the text.
    /// </summary>
    private void RefreshRevisionHighlights()
    {
        if (meta == null || Revisions.Count == 0) return;
        // Insertions are highlighted; deletions take no space in the text.
        foreach (RevisionInfo r in Revisions.Where(x => x.kind == "insert"))
            HighlightRange(r.start, r.length, RevisionInsertColor);
    }

    /// <summary>Bilježi promjenu oblikovanja teksta (samo dok Praćenje promjena radi).</summary>
    private void RecordFormatRevision(int start, int length, FontStyle style, bool enabled)
    {
        // meta must be non-null here, unlike in RefreshRevisionHighlights. Nothing is recorded
        // while tracking is off or when the range is empty.
        if (!meta.trackChanges || length <= 0) return;
        // An entry by the same author with the same range and style but the opposite on/off state
        // is dropped, so the new entry replaces it. For example, bold turned on at 10 with length
        // 5 and then off at the same range leaves a single "off" entry.
        Revisions.RemoveAll(r => r.kind == "format" && r.start == start && r.length == length &&
                                 r.style == (int)style && r.enabled != enabled &&
                                 r.author == RevisionAuthor);
        // Already the same pending formatting over the same text: keep the first entry.
        if (Revisions.Any(r => r.kind == "format" && r.start == start && r.length == length &&
                               r.style == (int)style)) return;
        // The time is kept to the minute, in invariant-culture text.
        Revisions.Add(new RevisionInfo { id = NextRevisionId(), kind = "format", start = start,
            length = length, style = (int)style, enabled = enabled, author = RevisionAuthor,
            createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) });
    }

    /// <summary>Revizija pokrivena mjestom (umetnuti/oblikovani tekst ili delete-oznaka).</summary>
    private RevisionInfo RevisionAt(int position) => RevisionAt(position, false);

    /// <summary>
    /// Revizija pokrivena mjestom; od više njih uzima se najkraća.
    /// <paramref name="insertsOnly"/>: samo umetanja, bez delete-oznaka i bez promjene
    /// koja završava na mjestu.
    /// </summary>
    private RevisionInfo RevisionAt(int position, bool insertsOnly)
    {
        // Precedence: a deletion marker exactly at the position wins, then the shortest range
        // containing the position, then the shortest change ending exactly at it.
        List<RevisionInfo> all = Revisions;
        if (all.Count == 0) return null;
        if (!insertsOnly)
        {
            RevisionInfo deleted = all.FirstOrDefault(r => r.kind == "delete" && r.start == position);
            if (deleted != null) return deleted;
        }
        // Math.Max(1, length) lets a zero-length entry still cover its own start. For nested
        // changes the shortest wins: an insert over 10..30 and a format over 12..15 give the
        // format at position 13.
        RevisionInfo range = all.Where(r => r.kind != "delete" &&
                (!insertsOnly || r.kind == "insert") &&
                position >= r.start && position < r.start + Math.Max(1, r.length))
            .OrderBy(r => r.length).FirstOrDefault();
        // Promjena koja završava točno na mjestu (npr. upravo upisana riječ).
        return range ?? (insertsOnly ? null :
            all.Where(r => r.kind != "delete" && position == r.start + r.length && position > 0)
               .OrderBy(r => r.length).FirstOrDefault());
    }

    /// <summary>Svaka promjena koja dira mjesto.</summary>
    private RevisionInfo RevisionCovering(int position)
    {
        // Same precedence as RevisionAt, without the fallback for a change that ends at the
        // position.
        List<RevisionInfo> all = Revisions;
        if (all.Count == 0) return null;
        return all.FirstOrDefault(r => r.kind == "delete" && r.start == position) ??
               RangeRevisionCovering(position);
    }

    private RevisionInfo RangeRevisionCovering(int position) =>
        Revisions.Where(r => r.kind != "delete" &&
            position >= r.start && position < r.start + Math.Max(1, r.length))
            .OrderBy(r => r.length).FirstOrDefault();

    /// <summary>Jedan red brajlice za promjenu (ins/del/fmt + do 40 znakova teksta).</summary>
    private string RevisionBraille(RevisionInfo r)
    {
        // The style is compared exactly, so a combined style such as bold and italic gets a plain
        // "fmt".
        string kind = r.kind == "insert" ? "ins" :
                      r.kind == "delete" ? "del" :
                      "fmt" + (r.style == (int)FontStyle.Bold ? " b" :
                               r.style == (int)FontStyle.Italic ? " i" :
                               r.style == (int)FontStyle.Underline ? " u" : "");
        // Whitespace runs are collapsed before the 40-character cut. Text that ends up empty gives
        // only the kind tag.
        string text = Regex.Replace(RevisionText(r) ?? "", @"\s+", " ").Trim();
        if (text.Length > 40) text = text.Substring(0, 40) + "…";
        return text.Length == 0 ? kind : kind + " " + text;
    }

    /// <summary>Tekst promjene zauzima poziciju tek kad je već u urednikovu tekstu.</summary>
    private string RevisionText(RevisionInfo r)
    {
        // Deleted text exists only in the entry. Other kinds read the live editor text, clamped to
        // it: start 50 with length 10 in a 55-character text reads 5 characters, and a start past
        // the end reads nothing.
        if (r.kind == "delete") return r.text ?? "";
        int start = Math.Max(0, Math.Min(r.start, editor.TextLength));
        int length = Math.Max(0, Math.Min(r.length, editor.TextLength - start));
        return editor.Text.Substring(start, length);
    }

    private static string ShortSpoken(string text, int limit)
    {
        // Only spaces, line breaks, tabs and form feeds are split on. Other whitespace characters
        // stay as they are.
        string t = string.Join(" ", (text ?? "").Split(new[] { ' ', '\r', '\n', '\t', '\f' },
            StringSplitOptions.RemoveEmptyEntries));
        // The cut happens at exactly limit characters, and trailing spaces are trimmed before the
        // ellipsis.
        return t.Length > limit ? t.Substring(0, limit).TrimEnd() + "…" : t;
    }

    /// <summary>Naziv stila.</summary>
    private static string StyleName(FontStyle style)
    {
        // Each flag is tested separately, so combined styles read as a list in the order bold,
        // underline, italic, strikethrough. No flags give an empty string.
        var parts = new List<string>();
        if ((style & FontStyle.Bold) != 0) parts.Add(L.T("podebljano", "podebljano", "bold"));
        if ((style & FontStyle.Underline) != 0) parts.Add(L.T("podcrtano", "podvučeno", "underlined"));
        if ((style & FontStyle.Italic) != 0) parts.Add(L.T("ukošeno", "iskošeno", "italic"));
        if ((style & FontStyle.Strikeout) != 0) parts.Add(L.T("precrtano", "precrtano", "strikethrough"));
        return string.Join(", ", parts);
    }

    /// <summary>Prirodan opis promjene — vrsta i tekst, autor; vrijeme samo u punom opisu.</summary>
    private string DescribeRevision(RevisionInfo r, bool full)
    {
        // The short form cuts the text at 90 characters and the full form at 400.
        string text = ShortSpoken(RevisionText(r), full ? 400 : 90);
        string action = r.kind == "delete" ? L.T("Izbrisano: ", "Izbrisano: ", "Deleted: ") :
                        r.kind == "format" ? L.T("Promjena oblikovanja, ", "Promena oblikovanja, ", "Formatting change, ") +
                                             StyleName((FontStyle)r.style) + (r.enabled ? L.T(" uključeno: ", " uključeno: ", " on: ") : L.T(" isključeno: ", " isključeno: ", " off: ")) :
                        L.T("Umetnuto: ", "Umetnuto: ", "Inserted: ");
        string author = string.IsNullOrWhiteSpace(r.author) ? "" : L.T(" Autor: ", " Autor: ", " Author: ") + r.author + ".";
        string when = full && !string.IsNullOrWhiteSpace(r.createdAt)
            ? L.T(" Vrijeme: ", " Vreme: ", " Time: ") + r.createdAt + "."
            : "";
        // The period follows the text even when the text is empty.
        return action + text + "." + author + when;
    }

    private static string Quoted(string text) => L.T("„", "„", "“") + text + L.T("“", "“", "”");

    /// <summary>
    /// Returns "." unless the text already ends in . ! ? or an ellipsis. Callers pass the unquoted
    /// text, so its last character is the one checked. Empty text also gets ".".
    /// </summary>
    private static string Stop(string quoted) =>
        quoted.Length > 0 && ".!?…".IndexOf(quoted[quoted.Length - 1]) >= 0 ? "" : ".";

    private string PlaceOf(int position)
    {
        string text = editor.Text;
        position = Math.Max(0, Math.Min(position, text.Length));
        int line = 1;
        // Lines are counted by '\n' characters before the position. These are paragraph lines, not
        // wrapped screen lines.
        for (int i = 0; i < position; i++) if (text[i] == '\n') line++;
        return L.T("stranica ", "strana ", "page ") + pageMap.PageAt(position) +
               L.T(", redak ", ", red ", ", line ") + line;
    }

    /// <summary>
    /// Walks from the position toward the line or page break. It counts the start of each word and
    /// stops when the next word would exceed the limit.
    /// </summary>
    private string WordsBeside(int position, bool before, int words)
    {
        string text = editor.Text;
        position = Math.Max(0, Math.Min(position, text.Length));
        int i = position;
        int count = 0;
        bool inWord = false;
        if (before)
        {
            for (; i > 0 && text[i - 1] != '\n' && text[i - 1] != '\f'; i--)
            {
                bool word = !char.IsWhiteSpace(text[i - 1]);
                // For example, with words = 2 and text "one two three" ending at the position, the
                // walk counts "three" and "two", then breaks on "one" with i just after it, giving
                // "two three" after trimming.
                if (word && !inWord && ++count > words) break;
                inWord = word;
            }
            return ShortSpoken(text.Substring(i, position - i), 80);
        }
        for (; i < text.Length && text[i] != '\n' && text[i] != '\f'; i++)
        {
            bool word = !char.IsWhiteSpace(text[i]);
            if (word && !inWord && ++count > words) break;
            inWord = word;
        }
        return ShortSpoken(text.Substring(position, i - position), 80);
    }

    /// <summary>Prirodan opis promjene s mjestom — šta je, gdje je i koja je riječ/rečenica okolo.</summary>
    private string DescribeRevisionPlace(RevisionInfo r, bool full)
    {
        string what = ShortSpoken(RevisionText(r), full ? 400 : 80);
        string action = r.kind == "delete" ? L.T("Izbrisano ", "Izbrisano ", "Deleted ") + Quoted(what) :
                        r.kind == "format" ? L.T("Promjena oblikovanja (", "Promena oblikovanja (", "Formatting change (") +
                                             StyleName((FontStyle)r.style) + (r.enabled ? L.T(" uključeno", " uključeno", " on") : L.T(" isključeno", " isključeno", " off")) +
                                             L.T(") na tekstu ", ") na tekstu ", ") on the text ") + Quoted(what) :
                        L.T("Umetnuto ", "Umetnuto ", "Inserted ") + Quoted(what);
        // The place is always taken from the change's start, even for long ranges.
        var sb = new StringBuilder(action + ", " + PlaceOf(r.start) + ".");
        if (r.kind == "delete")
        {
            // A deletion has no length on screen, only a caret — what was between matters.
            string before = WordsBeside(r.start, true, 4), after = WordsBeside(r.start, false, 4);
            // Picks "between", "before" or "after" depending on which side has words. With
            // neither, no context is added.
            if (before.Length > 0 && after.Length > 0)
                sb.Append(L.T(" Bilo je između ", " Bilo je između ", " It was between ") + Quoted(before) +
                          L.T(" i ", " i ", " and ") + Quoted(after) + Stop(after));
            else if (after.Length > 0)
                sb.Append(L.T(" Bilo je ispred ", " Bilo je ispred ", " It was before ") + Quoted(after) + Stop(after));
            else if (before.Length > 0)
                sb.Append(L.T(" Bilo je iza ", " Bilo je iza ", " It was after ") + Quoted(before) + Stop(before));
        }
        else
        {
            string sentence = ShortSpoken(SentenceAt(r.start), full ? 400 : 120);
            // The sentence is left out when it equals the change's own text, for example when a
            // whole sentence was inserted.
            if (sentence.Length > 0 && sentence != ShortSpoken(RevisionText(r), 400))
                sb.Append(L.T(" U rečenici ", " U rečenici ", " In the sentence ") + Quoted(sentence) + Stop(sentence));
        }
        if (!string.IsNullOrWhiteSpace(r.author)) sb.Append(L.T(" Autor: ", " Autor: ", " Author: ") + r.author + ".");
        if (full && !string.IsNullOrWhiteSpace(r.createdAt)) sb.Append(L.T(" Vrijeme: ", " Vreme: ", " Time: ") + r.createdAt + ".");
        return sb.ToString();
    }

    /// <summary>Opis mjesta komentara — na koji je tekst vezan i u kojoj je rečenici.</summary>
    private string DescribeCommentPlace(NoteInfo note, bool full)
    {
        string anchor = CommentedText(note);
        string what = ShortSpoken(anchor, full ? 400 : 60);
        bool oneWord = CommentIsOneWord(note);
        string target = (oneWord ? L.T("Komentar na riječ ", "Komentar na reč ", "Comment on the word ") : L.T("Komentar na tekst ", "Komentar na tekst ", "Comment on the text ")) + Quoted(what);
        var sb = new StringBuilder(target + ", " + PlaceOf(note.start));
        string sentence = SentenceAt(note.start);
        // When no sentence is found at the comment's start, the note's stored anchor text is used
        // instead.
        if (string.IsNullOrWhiteSpace(sentence) && !string.IsNullOrWhiteSpace(note.anchor)) sentence = note.anchor.Trim();
        sentence = ShortSpoken(sentence, full ? 400 : 100);
        // As with changes, the sentence is skipped when it repeats the commented text.
        if (sentence.Length > 0 && sentence != ShortSpoken(anchor, 400))
            sb.Append(L.T(", u rečenici ", ", u rečenici ", ", in the sentence ") + Quoted(sentence));
        return sb.ToString();
    }

    /// <summary>Promjene u tekstual­nom redoslijedu (brisanja prije umetanja na istom mjestu).</summary>
    private List<RevisionInfo> OrderedRevisions()
    {
        // For example, a deletion and an insertion both at 10 are listed with the deletion first.
        // Equal kinds at the same start keep id order.
        return Revisions.OrderBy(r => r.start).ThenBy(r => r.kind == "delete" ? 0 : 1)
            .ThenBy(r => r.id).ToList();
    }

    /// <summary>Prelazi s urednikova pokazivača na sljedeću ili prethodnu promjenu.</summary>
    private void MoveRevision(bool forward)
    {
        List<RevisionInfo> ordered = OrderedRevisions();
        int caret = editor.SelectionStart;
        // The current change is looked up before the empty check. RevisionAt returns null on an
        // empty list, so this lookup is harmless.
        RevisionInfo current = RevisionAt(caret);
        if (ordered.Count == 0)
        {
            FocusWritingArea();
            AnnounceWithBraille(L.T("Dokument nema promjena.", "Dokument nema promena.", "The document has no changes."), "msg rev none");
            return;
        }
        int currentIdx = current == null ? -1 : ordered.IndexOf(current);
        // On a change, steps by list index. Otherwise uses starts strictly after or before the
        // caret. For example, with changes at 5 and 20 and the caret at 12 on neither, forward
        // goes to 20 and back goes to 5.
        RevisionInfo next = forward
            ? (currentIdx >= 0 ? ordered.Skip(currentIdx + 1).FirstOrDefault()
                               : ordered.FirstOrDefault(r => r.start > caret))
            : (currentIdx >= 0 ? ordered.Take(currentIdx).LastOrDefault()
                               : ordered.LastOrDefault(r => r.start < caret));
        if (next == null)
        {
            FocusWritingArea();
            AnnounceWithBraille(forward ? L.T("Nema sljedeće promjene.", "Nema sledeće promene.", "No next change.") : L.T("Nema prethodne promjene.", "Nema prethodne promene.", "No previous change."),
                forward ? "msg rev no next" : "msg rev no previous");
            return;
        }
        GoToRevision(next);
    }

    /// <summary>Postavlja kursor na promjenu, obavještava je i zadržava fokus u području pisanja.</summary>
    private void GoToRevision(RevisionInfo r)
    {
        List<RevisionInfo> ordered = OrderedRevisions();
        lastRevisionAnnouncement = r.id;
        // The caret is clamped to the text length and the selection is collapsed.
        editor.Select(Math.Min(r.start, editor.TextLength), 0);
        editor.ScrollToCaret();
        FocusWritingArea();
        lastRevisionAnnouncement = r.id;
        formattingCues.PlayRevision();
        // The number is the change's 1-based place in the sorted list, out of the total count.
        string spoken = L.T("Promjena ", "Promena ", "Change ") + (ordered.IndexOf(r) + 1) +
            L.T(" od ", " od ", " of ") + ordered.Count + ". " + DescribeRevisionPlace(r, false);
        AnnounceWithBraille(spoken, "rev " + (ordered.IndexOf(r) + 1) + " of " + ordered.Count + ", " + RevisionBraille(r));
    }

    /// <summary>Čita prirodno opisanu promjenu na kursoru.</summary>
    private void ReadRevisionAtCaret()
    {
        // Uses the full description, which includes the time. The braille line adds the author
        // when there is one.
        RevisionInfo r = RevisionAt(editor.SelectionStart);
        FocusWritingArea();
        AnnounceWithBraille(r == null ? L.T("Na kursoru nema promjene.", "Na kursoru nema promene.", "There is no change at the cursor.") : DescribeRevision(r, true),
            r == null ? "msg rev none here" : "rev " + RevisionBraille(r) + (string.IsNullOrWhiteSpace(r.author) ? "" : ", " + r.author));
    }

    /// <summary>Prihvaća ili odbacuje promjenu na kursoru.</summary>
    private void AcceptRevisionAtCaret() => ResolveRevisionAtCaret(true);
    private void RejectRevisionAtCaret() => ResolveRevisionAtCaret(false);

    private void ResolveRevisionAtCaret(bool accept)
    {
        // A read-only editor does nothing, with no announcement.
        if (editor.ReadOnly) return;
        RevisionInfo r = RevisionAt(editor.SelectionStart);
        if (r == null)
        {
            FocusWritingArea();
            AnnounceWithBraille(L.T("Na kursoru nema promjene.", "Na kursoru nema promene.", "There is no change at the cursor."), "msg rev none here");
            return;
        }
        // The summary is taken before resolving, because rejecting an insertion removes the text
        // RevisionText would read.
        string summary = DescribeRevision(r, false);
        ResolveRevision(r, accept);
        FocusWritingArea();
        AnnounceWithBraille((accept ? L.T("Promjena prihvaćena. ", "Promena prihvaćena. ", "Change accepted. ") : L.T("Promjena odbačena. ", "Promena odbačena. ", "Change rejected. ")) + summary +
            RemainingRevisions(), (accept ? "msg rev accepted, " : "msg rev rejected, ") + Revisions.Count + " left");
    }

    private string RemainingRevisions()
    {
        int n = Revisions.Count;
        return " " + (n == 0 ? L.T("Nema više promjena.", "Nema više promena.", "No changes remain.")
                             : L.T("Preostalo promjena: ", "Preostalo promena: ", "Changes remaining: ") + n + ".");
    }

    /// <summary>Prihvaća ili odbacuje jednu promjenu i uklanja je s popisa.</summary>
    private void ResolveRevision(RevisionInfo r, bool accept)
    {
        // A change that is already gone is a no-op, so resolving the same entry twice does
        // nothing.
        if (!Revisions.Remove(r)) return;
        // Kursor se poslije vraća na početak promjene.
        int anchor = Math.Min(r.start, editor.TextLength);
        if (r.kind == "insert")
        {
            if (accept)
            {
                // Only the highlight goes; the inserted text stays.
                HighlightRange(r.start, r.length, editor.BackColor);
            }
            else
            {
                // Rejecting an insertion deletes its range through the non-recording replace.
                ApplyRevisionText(r.start, r.length, "");
            }
        }
        else if (r.kind == "delete")
        {
            if (!accept && !string.IsNullOrEmpty(r.text))
            {
                // Rejecting a deletion puts the stored text back at its start and clears the
                // highlight over it.
                ApplyRevisionText(r.start, 0, r.text);
                HighlightRange(r.start, r.text.Length, editor.BackColor);
            }
            // Prihvaćeno brisanje: tekst ostaje izbrisan.
        }
        else if (!accept)
        {
            // Accepting a formatting change only drops the entry. Rejecting it reverses the style
            // over the range.
            RestoreFormat(r);
        }
        editor.Select(Math.Min(anchor, editor.TextLength), 0);
        modified = true;
        UpdateTitle();
        ScheduleDocumentRefresh();
        ScheduleWebRefreshFromModel();
        // Reset after any resolution, whatever its kind.
        lastRevisionAnnouncement = -1;
    }

    /// <summary>Zamjena teksta bez bilježenja promjene (sama prihvaćanja/odbacivanja)</summary>
    private void ApplyRevisionText(int start, int length, string replacement)
    {
        // applyingRevision is true only for this edit and is reset in finally even if the edit
        // throws.
        applyingRevision = true;
        try
        {
            // Both ends are clamped: start 8 with length 10 in a 12-character text selects 4
            // characters. A start past the end gives an empty selection at the end.
            editor.Select(Math.Max(0, Math.Min(start, editor.TextLength)),
                Math.Max(0, Math.Min(length, editor.TextLength - start)));
            editor.SelectedText = replacement;
        }
        finally { applyingRevision = false; }
    }

    /// <summary>Vraća prije promjene oblikovanja njezino stanje (suprotno od onoga u njoj zapisanoga).</summary>
    private void RestoreFormat(RevisionInfo r)
    {
        var style = (FontStyle)r.style;
        // The previous loading value is restored instead of set to false, so an outer loading
        // state survives.
        bool oldLoading = loading;
        loading = true;
        try
        {
            // Each uniform run keeps its own font name and size. The recorded style bit is removed
            // if the change turned it on, and added if it turned it off.
            RichTextRuns.ForEachUniformRun(editor, r.start, r.length, (at, len, font) =>
            {
                editor.Select(at, len);
                editor.SelectionFont = SafeFont(font.Name, font.Size,
                    r.enabled ? (font.Style & ~style) : (font.Style | style));
            });
        }
        finally { loading = oldLoading; }
    }

    /// <summary>Prihvaća ili odbacuje sve promjene odjednom.</summary>
    private void ResolveAllRevisions(bool accept)
    {
        if (editor.ReadOnly) return;
        // The count is kept before resolving, because resolving empties the list.
        int n = Revisions.Count;
        if (n == 0)
        {
            FocusWritingArea();
            AnnounceWithBraille(L.T("Dokument nema promjena.", "Dokument nema promena.", "The document has no changes."), "msg rev none");
            return;
        }
        string question = accept
            ? L.T("Želite li prihvatiti sve promjene (", "Želite li da prihvatite sve promene (", "Do you want to accept all changes (") + n + ")?"
            : L.T("Želite li odbaciti sve promjene (", "Želite li da odbacite sve promene (", "Do you want to reject all changes (") + n + ")?";
        // Anything but Yes cancels, leaving all changes in place.
        if (AccessibleDialog.Ask(this, accept ? L.T("Prihvati sve promjene", "Prihvati sve promene", "Accept all changes") : L.T("Odbaci sve promjene", "Odbaci sve promene", "Reject all changes"), question,
                MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            FocusWritingArea();
            return;
        }
        ResolveAll(accept);
        FocusWritingArea();
        AnnounceFromEditor((accept ? L.T("Prihvaćeno promjena: ", "Prihvaćeno promena: ", "Changes accepted: ") : L.T("Odbačeno promjena: ", "Odbačeno promena: ", "Changes rejected: ")) + n + ".");
    }

    /// <summary>
    /// Rješava sve promjene od kraja prema početku, da ranija mjesta ostanu važeća.
    /// </summary>
    private void ResolveAll(bool accept)
    {
        // ToList snapshots the order, because ResolveRevision removes entries from Revisions while
        // the loop runs. Descending start keeps edits at later offsets from shifting earlier ones.
        foreach (RevisionInfo r in Revisions.OrderByDescending(x => x.start)
                     .ThenBy(x => x.kind == "delete" ? 0 : 1)
                     .ToList())
            ResolveRevision(r, accept);
    }

    /// <summary>
    /// Prirodan sažetak: ukupno, umetanja, brisanja i oblikovanja, tko je sve
    /// mijenjao i je li praćenje promjena uključeno.
    /// </summary>
    private string RevisionSummary()
    {
        List<RevisionInfo> revisions = Revisions;
        if (revisions.Count == 0)
            return L.T("Dokument nema promjena.", "Dokument nema promena.", "The document has no changes.");
        // Each kind is counted separately, so the three counts add up to the total only when no
        // other kind is present.
        int inserts = revisions.Count(r => r.kind == "insert");
        int deletes = revisions.Count(r => r.kind == "delete");
        int formats = revisions.Count(r => r.kind == "format");
        // Blank authors are skipped and repeats are listed once.
        string authors = string.Join(", ", revisions.Select(r => r.author)
            .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct());
        return L.T("Ukupno promjena: ", "Ukupno promena: ", "Total changes: ") + revisions.Count + ". " +
               L.T("Umetanja: ", "Umetanja: ", "Insertions: ") + inserts + ". " +
               L.T("Brisanja: ", "Brisanja: ", "Deletions: ") + deletes + ". " +
               L.T("Promjena oblikovanja: ", "Promena oblikovanja: ", "Formatting changes: ") + formats + "." +
               (authors.Length == 0 ? "" : L.T(" Autori: ", " Autori: ", " Authors: ") + authors + ".") +
               (meta.trackChanges ? L.T(" Praćenje promjena je uključeno.", " Praćenje promena je uključeno.", " Track changes is on.") : L.T(" Praćenje promjena je isključeno.", " Praćenje promena je isključeno.", " Track changes is off."));
    }

    /// <summary>Prikazuje sažetak promjena u dijalogu, a zatim ga izgovara.</summary>
    private void AnnounceRevisionSummary()
    {
        string summary = RevisionSummary();
        // The dialog is shown first, and the summary is spoken after focus returns to the writing
        // area.
        AccessibleDialog.Alert(this, L.T("Sažetak promjena", "Sažetak promena", "Summary of changes"), summary);
        FocusWritingArea();
        Announce(summary);
    }

    /// <summary>Mijenja ime pod kojim se bilježe promjene i zapamćuje ga.</summary>
    private void ChangeRevisionAuthor()
    {
        string current = RevisionAuthor;
        string answer = Prompt.Text(this, L.T("Ime autora promjena", "Ime autora promena", "Author name for changes"),
            L.T("Ime koje se bilježi uz promjene:", "Ime koje se beleži uz promene:", "Name recorded with changes:"), current,
            false);
        // A cancelled (null) or blank answer keeps the current name. The new name is stored
        // trimmed.
        if (answer != null && answer.Trim().Length > 0)
        {
            settings.revisionAuthor = answer.Trim();
            // A failed save is ignored, so the new name still applies for this session.
            try { settings.Save(); } catch { /* ignore */ }
            AnnounceFromEditor(L.T("Autor promjena: ", "Autor promena: ", "Author of changes: ") + settings.revisionAuthor + ".");
        }
        // Focus returns to the writing area whether or not the name changed.
        FocusWritingArea();
    }
}
