/*
 * Runs a bundled Pandoc converter on Markdown and, for Word output, rewrites the produced styles.
 * Extension choices are stored on DocumentMeta only as signed overrides of the Defaults string:
 * Extensions merges them, SetExtension edits them, and InputFormat turns the differences into the
 * --from argument. Convert checks the format, gets the executable from EnsureExecutable, streams
 * the source through Pandoc's standard input and output, and then calls ApplyWritepadDocxDefaults
 * for docx files. EnsureExecutable shares one cached path under a lock, so extraction runs once
 * per process unless the file disappears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace WriterApp {
internal static class PandocEngine {
    internal const string Version = "3.11";
    internal const string ArchiveHash = "2ab72baf2399450e148ddf7a2a8689806c42e1bba71862b57e220fd9b8456d3d";
    /// <summary>
    /// Each space-separated token is a sign followed by a name, and the sign is that extension's
    /// default state; only names listed here can ever be overridden.
    /// </summary>
    internal const string Defaults = "-abbreviations -alerts +all_symbols_escapable -angle_brackets_escapable -ascii_identifiers +auto_identifiers -autolink_bare_uris +backtick_code_blocks +blank_before_blockquote +blank_before_header +bracketed_spans +citations +definition_lists -east_asian_line_breaks -emoji +escaped_line_breaks +example_lists +fancy_lists +fenced_code_attributes +fenced_code_blocks +fenced_divs +footnotes -four_space_rule -gfm_auto_identifiers +grid_tables -gutenberg -hard_line_breaks +header_attributes +table_attributes -ignore_line_breaks +implicit_figures +implicit_header_references +inline_code_attributes +inline_notes +intraword_underscores +latex_macros +line_blocks +link_attributes -lists_without_preceding_blankline -literate_haskell -mark -markdown_attribute +markdown_in_html_blocks -mmd_header_identifiers -mmd_link_attributes -mmd_title_block +multiline_tables +native_divs +native_spans -old_dashes +pandoc_title_block +pipe_tables +raw_attribute +raw_html +raw_tex -rebase_relative_paths -short_subsuperscripts +shortcut_reference_links +simple_tables +smart +space_in_atx_header -spaced_reference_links +startnum +strikeout +subscript +superscript +task_lists +table_captions +tex_math_dollars -tex_math_double_backslash -tex_math_single_backslash -wikilinks_title_after_pipe -wikilinks_title_before_pipe +yaml_metadata_block";
    /// <summary>
    /// Serializes EnsureExecutable so that concurrent conversions never extract into the same
    /// folder at once.
    /// </summary>
    static readonly object gate = new object();
    /// <summary>
    /// Null until an extraction finishes; it is set only after all four files are in place.
    /// </summary>
    static string executable;

    /// <summary>
    /// Builds the full name-to-state map: it starts from Defaults and applies the overrides in list
    /// order, so a later entry for the same name wins. Null lists, empty or one-character entries,
    /// unsigned entries and unknown names are ignored, so "+mark" sets mark to true while "mark" or
    /// "+nosuch" changes nothing.
    /// </summary>
    internal static Dictionary<string, bool> Extensions(DocumentMeta meta) {
        string[] defaults = Defaults.Split(' ');
        // Substring(1) drops the sign, and ToDictionary would throw if a name appeared twice in
        // Defaults.
        var result = defaults.ToDictionary(x => x.Substring(1), x => x[0] == '+');
        foreach (string x in meta.pandocExtensions ?? new List<string>())
            if (!string.IsNullOrEmpty(x) && x.Length > 1 && (x[0] == '+' || x[0] == '-') && result.ContainsKey(x.Substring(1)))
                result[x.Substring(1)] = x[0] == '+';
        return result;
    }

    /// <summary>
    /// Records one override and keeps at most one entry per name by removing both signed forms
    /// first. Enabling one member of an exclusive pair disables the other through a recursive call;
    /// the recursion stops because a disabling call never recurses again.
    /// </summary>
    internal static void SetExtension(DocumentMeta meta, string name, bool enabled) {
        Dictionary<string, bool> all = Extensions(meta);
        // Validates against the merged map so that an unknown name never enters the stored list.
        if (!all.ContainsKey(name)) throw new ArgumentException("Unknown Markdown extension: " + name);
        if (meta.pandocExtensions == null) meta.pandocExtensions = new List<string>();
        meta.pandocExtensions.RemoveAll(x => x == "+" + name || x == "-" + name);
        meta.pandocExtensions.Add((enabled ? "+" : "-") + name);
        if (enabled && name.StartsWith("wikilinks_title_", StringComparison.Ordinal))
            SetExtension(meta, name == "wikilinks_title_before_pipe" ? "wikilinks_title_after_pipe" : "wikilinks_title_before_pipe", false);
        if (enabled && (name == "hard_line_breaks" || name == "ignore_line_breaks"))
            SetExtension(meta, name == "hard_line_breaks" ? "ignore_line_breaks" : "hard_line_breaks", false);
    }

    /// <summary>
    /// Emits only the extensions whose state differs from a fresh DocumentMeta, sorted by name so
    /// the same settings always give the same string. For example, the overrides "+mark" and
    /// "-smart" produce "markdown+mark-smart".
    /// </summary>
    internal static string InputFormat(DocumentMeta meta) {
        var defaults = Extensions(new DocumentMeta());
        return "markdown" + string.Concat(Extensions(meta).Where(x => x.Value != defaults[x.Key]).OrderBy(x => x.Key).Select(x => (x.Value ? "+" : "-") + x.Key));
    }

    /// <summary>
    /// Returns the cached path while the file still exists; otherwise it hashes the whole embedded
    /// archive before trusting any entry, then extracts the four files into a folder named for
    /// Version.
    /// </summary>
    static string EnsureExecutable() {
        lock (gate) {
            if (executable != null && File.Exists(executable)) return executable;
            string folder = Path.Combine(AppSettings.Folder, "Tools", "pandoc-" + Version);
            Directory.CreateDirectory(folder);
            Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Writer.Pandoc.zip");
            using (raw) {
                // Without the bundled archive, the pandoc installed on this machine is used: the
                // one the PANDOC environment variable names, otherwise the one found on PATH.
                if (raw == null) return Environment.GetEnvironmentVariable("PANDOC") ?? "pandoc";
                // The hash is formatted as dash-separated uppercase hex, so the dashes are
                // stripped and the text lowercased to match the format of ArchiveHash.
                using (SHA256 checksum = SHA256.Create())
                    if (BitConverter.ToString(checksum.ComputeHash(raw)).Replace("-", "").ToLowerInvariant() != ArchiveHash)
                        throw new InvalidDataException("The bundled Pandoc checksum does not match.");
                // Hashing read the stream to its end, so it is rewound before the archive reads
                // it.
                raw.Position = 0;
                using (ZipArchive archive = new ZipArchive(raw, ZipArchiveMode.Read))
                    foreach (string name in new[] { "pandoc.exe", "COPYING.rtf", "COPYRIGHT.txt", "MANUAL.html" }) {
                        ZipArchiveEntry entry = archive.GetEntry("pandoc-" + Version + "/" + name);
                        if (entry == null) throw new InvalidDataException("Missing Pandoc file: " + name);
                        string destination = Path.Combine(folder, name);
                        bool current = false;
                        // The cheap length check comes first; both streams are hashed only when
                        // the lengths match, and any difference forces a rewrite.
                        if (File.Exists(destination) && new FileInfo(destination).Length == entry.Length)
                            using (SHA256 checksum = SHA256.Create())
                            using (Stream existing = File.OpenRead(destination), packed = entry.Open())
                                current = checksum.ComputeHash(existing).SequenceEqual(checksum.ComputeHash(packed));
                        // AtomicFile.Write receives a callback that copies the entry into the
                        // temporary path it is given.
                        if (!current)
                            AtomicFile.Write(destination, temp => { using (Stream input = entry.Open())
                                using (Stream output = File.Create(temp)) input.CopyTo(output); }, false);
                    }
            }
            executable = Path.Combine(folder, "pandoc.exe");
            return executable;
        }
    }

    /// <summary>
    /// Quotes one argument for the Windows command-line parser: backslashes before a quote are
    /// doubled plus one more that escapes the quote, trailing backslashes are doubled before the
    /// closing quote, and other backslashes stay literal. So C:\out\ becomes "C:\out\\" and a"b
    /// becomes "a\"b".
    /// </summary>
    static string Quote(string value) {
        var result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') slashes++;
            else {
                if (c == '"') result.Append('\\', slashes * 2 + 1).Append(c);
                else result.Append('\\', slashes).Append(c);
                slashes = 0;
            }
        }
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Formats outside the fixed list are rejected before any process starts.
    /// </summary>
    internal static PandocResult Convert(string source, string format, DocumentMeta meta, string baseDirectory, string outputPath = null) {
        if (!new[] { "rtf", "docx", "html5", "epub3", "odt", "latex", "pptx", "plain", "json" }.Contains(format)) throw new ArgumentException("Unsupported Pandoc output format.");
        // Pandoc runs in the document's folder when that folder exists, otherwise in the user's
        // documents folder.
        string workingDirectory = Directory.Exists(baseDirectory) ? baseDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        string arguments = "--from=" + InputFormat(meta) + " --to=" + format + " --standalone --wrap=none";
        // Citations are processed for every format except json.
        if (format != "json") arguments += " --citeproc";
        if (format == "html5") arguments += " --mathml";
        // With an output path, Pandoc writes the file itself; without one, the converted text
        // comes back on standard output.
        if (outputPath != null) arguments += " --output=" + Quote(Path.GetFullPath(outputPath));
        var start = new ProcessStartInfo(EnsureExecutable(), arguments) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        using (var process = new Process { StartInfo = start }) {
            process.Start();
            // Both output streams are drained asynchronously and the input is written on its own
            // task before waiting, so a full pipe buffer cannot block the process and this method
            // against each other.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            // Disposing the writer closes standard input, which signals the end of the document; a
            // null source is sent as empty text.
            Task input = Task.Run(() => { using (var writer = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) writer.Write(source ?? ""); });
            // After 45000 ms the process is killed and awaited; InvalidOperationException covers a
            // process that exited between the wait and the kill.
            if (!process.WaitForExit(45000)) {
                try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
                throw new TimeoutException(L.T(
                    "Pandoc nije završio obradu u 45 sekundi.",
                    "Pandoc nije završio obradu za 45 sekundi.",
                    "Pandoc did not finish within 45 seconds."));
            }
            // Result blocks until each stream reaches its end, which follows the process exit.
            string messages = error.Result, text = output.Result;
            // A nonzero exit code throws with Pandoc's error text; on success the same text is
            // returned as Warnings.
            if (process.ExitCode != 0) throw new InvalidDataException("Pandoc: " + messages);
            // The input task's exception is observed only after a successful exit, so a failed
            // write surfaces here.
            input.GetAwaiter().GetResult();
            // Styles are adjusted only when a docx file was written to disk.
            if (outputPath != null && format == "docx") ApplyWritepadDocxDefaults(outputPath);
            return new PandocResult { Text = text, Warnings = messages };
        }
    }

    /// <summary>
    /// Sets Arial at 12 pt with 1.5 line spacing in the document defaults and in the body
    /// and heading styles of the existing styles.xml.
    /// </summary>
    static void ApplyWritepadDocxDefaults(string path) {
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) {
            var stylesEntry = zip.GetEntry("word/styles.xml");
            // A package without a styles part is left unchanged.
            if (stylesEntry == null) return;
            var document = new XmlDocument { PreserveWhitespace = true };
            using (var stream = stylesEntry.Open()) document.Load(stream);
            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            var styles = document.DocumentElement;
            var defaults = document.SelectSingleNode("/w:styles/w:docDefaults", namespaces) as XmlElement;
            // A missing docDefaults is created as the first child of the root, ahead of any style
            // elements.
            if (defaults == null) { defaults = document.CreateElement("w", "docDefaults", namespaces.LookupNamespace("w")); styles.PrependChild(defaults); }
            var runDefault = Ensure(document, defaults, "rPrDefault", namespaces.LookupNamespace("w"));
            var run = Ensure(document, runDefault, "rPr", namespaces.LookupNamespace("w"));
            // Sizes are in half-points, so 24 means 12 pt.
            SetFont(document, run, "Arial", 24, namespaces.LookupNamespace("w"));
            var paragraphDefault = Ensure(document, defaults, "pPrDefault", namespaces.LookupNamespace("w"));
            var paragraph = Ensure(document, paragraphDefault, "pPr", namespaces.LookupNamespace("w"));
            SetSpacing(document, paragraph, namespaces.LookupNamespace("w"));
            SetStyle(document, namespaces, "Normal", 24, false); SetStyle(document, namespaces, "BodyText", 24, false);
            // Heading 1-6 at 18/16/14/13/12/11 pt (36/32/28/26/24/22 half-points).
            SetStyle(document, namespaces, "Heading1", 36, true); SetStyle(document, namespaces, "Heading2", 32, true); SetStyle(document, namespaces, "Heading3", 28, true);
            SetStyle(document, namespaces, "Heading4", 26, true); SetStyle(document, namespaces, "Heading5", 24, true); SetStyle(document, namespaces, "Heading6", 22, true);
            // Save changes by replacing the entry instead of writing into the existing one.
            stylesEntry.Delete();
            var replacement = zip.CreateEntry("word/styles.xml", CompressionLevel.Optimal);
            using (var output = replacement.Open()) document.Save(output);
        }
    }

    /// <summary>
    /// Matches children by local name only and returns the first match; when none exists, a new
    /// w-prefixed element is appended as the last child.
    /// </summary>
    static XmlElement Ensure(XmlDocument document, XmlElement parent, string localName, string ns) {
        foreach (XmlNode child in parent.ChildNodes) if (child.LocalName == localName) return (XmlElement)child;
        var element = document.CreateElement("w", localName, ns); parent.AppendChild(element); return element;
    }

    static void SetStyle(XmlDocument document, XmlNamespaceManager namespaces, string id, int halfPoints, bool heading) {
        // A style id missing from the document is skipped, so packages without, say, Heading6
        // still succeed.
        var style = document.SelectSingleNode("/w:styles/w:style[@w:styleId='" + id + "']", namespaces) as XmlElement;
        if (style == null) return;
        string ns = namespaces.LookupNamespace("w");
        var run = Ensure(document, style, "rPr", ns);
        SetFont(document, run, "Arial", halfPoints, ns);
        var paragraph = Ensure(document, style, "pPr", ns);
        // Paragraph properties must precede run properties inside a style.
        style.InsertBefore(paragraph, run);
        SetSpacing(document, paragraph, ns);
        // Clearing the attributes leaves keepNext without a val, which turns the property on and
        // keeps a heading with the following paragraph.
        if (heading) { var keepNext = Ensure(document, paragraph, "keepNext", ns); keepNext.RemoveAllAttributes(); }
    }

    static void SetFont(XmlDocument document, XmlElement rPr, string name, int halfPoints, string ns) {
        var fonts = Ensure(document, rPr, "rFonts", ns);
        // Setting all four slots applies the font to ASCII, high-ANSI, East Asian and
        // complex-script text alike.
        foreach (string slot in new[] { "ascii", "hAnsi", "eastAsia", "cs" }) fonts.SetAttribute(slot, ns, name);
        var size = Ensure(document, rPr, "sz", ns); var complex = Ensure(document, rPr, "szCs", ns);
        // sz and szCs both receive the size, so complex-script runs match the others.
        size.SetAttribute("val", ns, halfPoints.ToString()); complex.SetAttribute("val", ns, halfPoints.ToString());
    }

    static void SetSpacing(XmlDocument document, XmlElement pPr, string ns) {
        var spacing = Ensure(document, pPr, "spacing", ns);
        // With lineRule auto, line counts in 240ths of a line, so 360 / 240 = 1.5 spacing.
        spacing.SetAttribute("line", ns, "360"); spacing.SetAttribute("lineRule", ns, "auto");
    }
}
/// <summary>
/// Describes one insertable Markdown construct; Name, Category and Rule pass the localized field
/// variants to L.T, which uses categoryEn and ruleEn only in the third position.
/// </summary>
internal sealed class PandocCommand {
    public string id, category, categoryEn, label, labelSr, labelEn, template, rule, ruleEn, kind, extension;
    public string Name { get { return L.T(label, labelSr, labelEn); } }
    public string Category { get { return L.T(category, category, categoryEn); } }
    public string Rule { get { return L.T(rule, rule, ruleEn); } }
    public string Example { get {
        // Table commands build their sample through PandocWriting.Insert with empty text, trimming
        // leading and trailing newlines; all others fill the template's placeholders with sample
        // text and a note id.
        if (id.EndsWith("-table", StringComparison.Ordinal)) return PandocWriting.Insert(this,"",0,0).Text.Trim('\n');
        return template.Replace("{{text}}",L.T("tekst","tekst","text")).Replace("{{id}}","biljeska1");
    } }
    public override string ToString() { return Category + " — " + Name; }
}

internal sealed class PandocEdit {
    public string Text, Message;
    public int SelectionStart, SelectionLength;
}
}
