/*
 * Proofreading: the dialog in both modes on the Croatian sample sentence, then each rule of
 * Proofreading.Scan and the Hunspell dictionaries of every proofreading language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class SpellingTests
    {
        /// <summary>
        /// Sample holds a double space, a repeated "je je", a space before a comma and the
        /// misspelling "knjiggaa", plus a backtick span and an address that also carry unknown
        /// text; the dialog tests expect the backtick span and the address to be left alone.
        /// </summary>
        const string Sample = "Knjiga  je je dobra , ali knjiggaa. `xyzqzz` https://example.invalid/xyzqzz";

        static List<ProofIssue> Scan(string text, bool markdown = false, LocalSpelling spelling = null)
        {
            // Scans the whole text with a token that is never cancelled; as the tests below show,
            // a scan without a LocalSpelling reports only typography issues.
            return Proofreading.Scan(text, 0, text.Length, markdown, spelling, CancellationToken.None);
        }

        /// <summary>Opens the dialog on the sample and waits until its scan has listed the issues.</summary>
        static ProofreadingForm Open(bool spelling, Action<int, int, string> replace)
        {
            // The dialog's range is the whole sample, and every accepted change comes back through
            // replace, which the test uses to rebuild its own copy of the text.
            var form = new ProofreadingForm(Sample, 0, Sample.Length, true, spelling, "hr", replace, language => { });
            form.Show();
            // The scan runs while the form is shown, so this waits until apply is enabled and, in
            // spelling mode, until suggestions are listed.
            Assert.True(Ui.Until(() => Ui.Field<Button>(form, "apply").Enabled && (!spelling || Ui.Field<ListBox>(form, "suggestions").Items.Count > 0)), "The scan did not finish.");
            return form;
        }

        static bool Complete(ProofreadingForm form)
        {
            // Compares against L.T of the three wordings, so the check holds whichever interface
            // language L picks.
            return Ui.Field<Label>(form, "statusText").Text == L.T("Pregled je dovršen. Nema preostalih prijedloga.", "Pregled je završen. Nema preostalih predloga.", "Review complete. No remaining suggestions.");
        }

        [Fact]
        public void DialogCorrectsTypographyAndSpellingAndAddsToDictionary()
        {
            Ui.Run(folder =>
            {
                string host = Sample;
                // Applies each change to the copy by offset; the double space at 6 with count 2
                // and value " " turns "Knjiga  je" into "Knjiga je".
                Action<int, int, string> replace = (at, count, value) => host = host.Remove(at, count).Insert(at, value);
                using (var form = Open(false, replace))
                {
                    Assert.Equal(new[] { "  ", "je je", " ," }, Ui.Field<List<ProofIssue>>(form, "issues").Select(x => x.Word));
                    Assert.StartsWith("3", Ui.Field<Label>(form, "statusText").Text);
                    var apply = Ui.Field<Button>(form, "apply");
                    // Apply is awaited before each click because the dialog moves to the next
                    // issue between clicks; three clicks settle the three typography issues.
                    for (int i = 0; i < 3; i++) { Assert.True(Ui.Until(() => apply.Enabled)); apply.PerformClick(); }
                    Assert.True(Ui.Until(() => Complete(form)));
                }
                Assert.Equal("Knjiga je dobra, ali knjiggaa. `xyzqzz` https://example.invalid/xyzqzz", host);
                host = Sample;
                using (var form = Open(true, replace))
                {
                    // In spelling mode only the unknown word is listed, and the replacement box is
                    // already filled with "knjiga".
                    Assert.Equal("knjiggaa", Ui.Field<List<ProofIssue>>(form, "issues").Single().Word);
                    Assert.Equal("knjiga", Ui.Field<TextBox>(form, "replacement").Text);
                    Ui.Field<Button>(form, "apply").PerformClick();
                    Assert.True(Complete(form));
                }
                Assert.Equal(Sample.Replace("knjiggaa", "knjiga"), host);
                using (var form = Open(true, (at, count, value) => { }))
                {
                    // Add needs no replacement; it puts the word into the Croatian dictionary,
                    // which the hr checker then accepts while the en checker does not.
                    Ui.Field<Button>(form, "add").PerformClick();
                    Assert.True(Complete(form));
                }
                Assert.True(new LocalSpelling("hr").Check("knjiggaa"));
                Assert.False(new LocalSpelling("en").Check("knjiggaa"));
            });
        }

        [Fact]
        public void DoubleSpaceOnlyBetweenVisibleCharacters()
        {
            // Leading indentation and trailing spaces before the newline are not reported; only
            // the three spaces between "Dva" and "razmaka" are, each run replaced by one space.
            var found = Scan("  Uvlaka ostaje.  \nDva   razmaka.", true);
            Assert.Equal(new[] { "   " }, found.Select(x => x.Word));
            Assert.Equal(" ", found[0].Replacement);
        }

        [Fact]
        public void RepeatedWordIgnoresCaseButNotLongerWords()
        {
            // "Je je" matches although case differs, and the replacement keeps the first word's
            // case; "ne nebo" is no repeat because "nebo" is a longer word.
            var found = Scan("Je je dobro, ali ne nebo.");
            Assert.Equal(new[] { "Je je" }, found.Select(x => x.Word));
            Assert.Equal("Je", found[0].Replacement);
        }

        [Fact]
        public void SpaceBeforePunctuationThatEndsAWord()
        {
            // " .5", " ..." and " ![" are not reported, while " ;" and the final " !" are, each
            // replaced by the mark alone.
            var found = Scan("Dobro ; i .5 i ... i ![slika](a.png) kraj !");
            Assert.Equal(new[] { " ;", " !" }, found.Select(x => x.Word));
            Assert.Equal(new[] { ";", "!" }, found.Select(x => x.Replacement));
        }

        [Fact]
        public void SpellingReportsOnlyUnknownWordsWithoutReplacement()
        {
            Ui.Run(folder =>
            {
                // With a dictionary, the double space, "je je" and " ," are not reported, and
                // neither is the inflected "Knjigama"; the single issue is the unknown word, with
                // a null replacement.
                var issue = Scan("Knjigama  je je dobra , knjiggaa.", spelling: new LocalSpelling("hr")).Single();
                Assert.True(issue.Spelling && issue.Word == "knjiggaa" && issue.Replacement == null);
            });
        }

        [Fact]
        public void EveryLanguageHasItsDictionary()
        {
            Ui.Run(folder =>
            {
                // Each language is paired with a word its dictionary knows, and a string of
                // nonsense letters must fail for each.
                foreach (var pair in new[] { Tuple.Create("hr", "knjiga"), Tuple.Create("sr-Latn", "knjiga"), Tuple.Create("sr", "књига"), Tuple.Create("en", "writing") })
                {
                    var checker = new LocalSpelling(pair.Item1);
                    Assert.True(checker.Check(pair.Item2) && !checker.Check("qqqzzzxxyyy"), pair.Item1);
                }
                // The sr dictionary holds the Cyrillic spelling, so the Latin "knjiga" fails
                // there.
                Assert.False(new LocalSpelling("sr").Check("knjiga"));
            });
        }

        [Fact]
        public void OnlyIssuesInsideTheRangeAtTextOffsets()
        {
            // The third argument is a length, and an issue counts only if it lies wholly in the
            // range: the double space sits at offsets 6 and 7, so ranges 0..6 and 0..7 both miss
            // it.
            Assert.Empty(Proofreading.Scan(Sample, 0, 6, false, null, CancellationToken.None));
            Assert.Empty(Proofreading.Scan(Sample, 0, 7, false, null, CancellationToken.None));
            // Range 7 with length 15 covers offsets 7 to 21; "je je" at 8 and " ," at 19 fall
            // inside and are reported at offsets into the whole text, not into the range.
            var found = Proofreading.Scan(Sample, 7, 15, false, null, CancellationToken.None);
            Assert.Equal(new[] { 8, 19 }, found.Select(x => x.Start));
        }

        [Fact]
        public void MarkdownCodeAndAddressesAreSkipped()
        {
            // In markdown mode the inline code, the address and the fenced block are all skipped;
            // without markdown the code span's double space and the fenced " ," are reported,
            // while the address's "je je" is still skipped.
            string text = "Tekst `xyzqzz  b` i https://example.invalid/je je\n```\nxyzqzz , kod\n```\n";
            Assert.Empty(Scan(text, true));
            Ui.Run(folder => Assert.Empty(Scan(text, true, new LocalSpelling("hr"))));
            Assert.Equal(new[] { "  ", " ," }, Scan(text).Select(x => x.Word));
        }

        [Fact]
        public void CancelledScanStops()
        {
            // A token cancelled before the call makes Scan throw OperationCanceledException and
            // return no list.
            Assert.Throws<OperationCanceledException>(() => Proofreading.Scan(Sample, 0, Sample.Length, false, null, new CancellationToken(true)));
        }
    }
}
