/*
 * Finds the newest setup executable and the newest .nvda-addon package listed in an HTML folder
 * index, and checks download addresses, the downloaded files and a one-time marker file. Address
 * is read again from AppSettings on every use. It serves as the base for building download links
 * and as the reference that candidate links must match in scheme, host, port and folder. The links
 * that ParseDirectoryIndex builds have exactly the shape TryGetTrustedUri accepts, and
 * DownloadPath and VerifyInstaller take the same version text. The remaining classes set clipboard
 * data, fixed page formatting, and rich-edit paragraph formatting through PARAFORMAT2 messages.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Update discovery works by scraping the folder's HTML listing, so no separate manifest is
    /// needed; any file link in the page whose name matches the installer pattern counts as a
    /// release.
    /// </summary>
    internal static class UpdateChecker
    {
        /// <summary>
        /// Used when settings give no updateDirectory. The trailing slash matters: file names are
        /// resolved against this as a base Uri, and a base without it would have its last path
        /// segment replaced instead of extended.
        /// </summary>
        public const string UpdateDirectory = "https://talmeno.eu/wp-content/uploads/2026/09/writepad/";

        /// <summary>The update folder in use: the settings' updateDirectory, or else UpdateDirectory.</summary>
        public static string Address { get { return AppSettings.Load().updateDirectory ?? UpdateDirectory; } }

        public static Version CurrentVersion
        {
            get
            {
                Version assemblyVersion = typeof(UpdateChecker).Assembly.GetName().Version;
                return assemblyVersion ?? new Version(1, 1, 0, 0);
            }
        }

        /// <summary>
        /// Makes one GET of the folder listing with 15-second connect and read timeouts. A 404
        /// becomes a SourceUnavailable result instead of an exception; every other WebException and
        /// any other error reaches the caller.
        /// </summary>
        public static UpdateCheckResult Check()
        {
            try
            {
                // OR-ing adds TLS 1.2 without switching off protocols that are already enabled for
                // the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address);
                request.UserAgent = "Writepad/" + CurrentVersion;
                request.Accept = "text/html";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                // The reader decodes as UTF-8 unless a byte-order mark in the response names
                // another encoding.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(
                    response.GetResponseStream(), Encoding.UTF8, true))
                    return ParseDirectoryIndex(reader.ReadToEnd(), CurrentVersion);
            }
            catch (WebException ex)
            {
                // The error response still holds a connection, so it is disposed on both paths;
                // the bare throw keeps the original stack trace.
                HttpWebResponse missing = ex.Response as HttpWebResponse;
                if (missing != null && missing.StatusCode == HttpStatusCode.NotFound)
                {
                    missing.Dispose();
                    return new UpdateCheckResult { SourceUnavailable = true };
                }
                if (missing != null) missing.Dispose();
                throw;
            }
        }

        internal static UpdateCheckResult ParseDirectoryIndex(string html, Version currentVersion)
        {
            Version latestVersion = null;
            string latestFileVersion = null;
            // Takes 1 to 4 numeric parts between the fixed prefix and .exe. The lookahead rejects
            // a match followed by a word character or dot, so writepad_setup_1.2.exe.sig is
            // skipped, while writepad_setup_1.2.exe" inside an href matches.
            MatchCollection matches = Regex.Matches(
                html ?? "",
                @"writepad_setup_([0-9]+(?:\.[0-9]+){0,3})\.exe(?![\w.])",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                string fileVersion = match.Groups[1].Value;
                Version parsed = ParseVersion(fileVersion);
                if (parsed == null) continue;
                // Comparing Version objects orders parts numerically, so 1.10 beats 1.9. A file
                // that is linked twice, once in href and once in link text, only replaces the
                // leader when strictly greater, so the first spelling is kept.
                if (latestVersion == null || parsed.CompareTo(latestVersion) > 0)
                {
                    latestVersion = parsed;
                    latestFileVersion = fileVersion;
                }
            }
            // A page with no usable installer name is reported exactly like a missing folder.
            if (latestVersion == null)
                return new UpdateCheckResult { SourceUnavailable = true };

            Uri baseUri = new Uri(Address);
            // The version text is rebuilt exactly as it appeared, so a file named with 2.0 is
            // requested as writepad_setup_2.0.exe, not 2.0.0.0.
            string assetUrl = new Uri(baseUri, "writepad_setup_" + latestFileVersion + ".exe").AbsoluteUri;
            return new UpdateCheckResult
            {
                HasUpdate = latestVersion.CompareTo(
                    currentVersion ?? new Version(1, 1, 0, 0)) > 0,
                Version = latestFileVersion,
                DownloadUrl = assetUrl,
                HasInstallerAsset = true
            };
        }
        /// <summary>
        /// Accepts 1 to 4 dot-separated digit groups and fills the missing ones with 0, so "3.2"
        /// becomes 3.2.0.0. Inputs such as "v3", "3.", "", or null give null instead of throwing.
        /// </summary>
        internal static Version ParseVersion(string value)
        {
            Match match = Regex.Match(
                value ?? "",
                @"^([0-9]+)(?:\.([0-9]+))?(?:\.([0-9]+))?(?:\.([0-9]+))?$");
            if (!match.Success) return null;
            int[] parts = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (match.Groups[i + 1].Success)
                    parts[i] = int.Parse(
                        match.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            }
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }
    }

    internal static class NvdaAddonDownload
    {
        /// <summary>
        /// Path of the update folder, such as the part after the host, which every accepted add-on
        /// path must start with.
        /// </summary>
        private static string Prefix { get { return new Uri(UpdateChecker.Address).AbsolutePath; } }
        /// <summary>
        /// Returns an absolute link to the highest-versioned add-on file named in the page, or null
        /// when none qualifies.
        /// </summary>
        internal static string FindAddon(string html)
        {
            string best = null;
            Version bestVersion = null;
            MatchCollection matches = Regex.Matches(
                html ?? "", @"([A-Za-z0-9._%-]+\.nvda-addon)(?![\w.])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            foreach (Match match in matches)
            {
                // Names are percent-decoded before the second check, so an encoded slash or space
                // decodes to a character outside the allowed set and the name is dropped.
                string name = Uri.UnescapeDataString(match.Groups[1].Value);
                if (!Regex.IsMatch(name, @"^[A-Za-z0-9._-]+\.nvda-addon$",
                        RegexOptions.IgnoreCase)) continue;
                // The version is the digit run just before the extension: reader-2.1.nvda-addon
                // gives 2.1.0.0.
                Match id = Regex.Match(name,
                    @"([0-9]+(?:\.[0-9]+){0,3})\.nvda-addon$", RegexOptions.IgnoreCase);
                Version version = id.Success ? UpdateChecker.ParseVersion(id.Groups[1].Value)
                                            : null;
                if (version == null) version = new Version(0, 0, 0, 0);
                if (best == null || version.CompareTo(bestVersion) > 0)
                {
                    best = name;
                    bestVersion = version;
                }
            }
            return best == null ? null : new Uri(new Uri(UpdateChecker.Address), best).AbsoluteUri;
        }
        /// <summary>
        /// An address passes only with the same scheme, host (any case) and port as Address, no
        /// query or fragment, and a decoded path that is the update folder followed by a single
        /// allowed file name.
        /// </summary>
        internal static bool IsTrusted(string address)
        {
            Uri uri, source = new Uri(UpdateChecker.Address);
            if (string.IsNullOrWhiteSpace(address) ||
                !Uri.TryCreate(address, UriKind.Absolute, out uri) ||
                uri.Scheme != source.Scheme) return false;
            if (!uri.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase) ||
                uri.Port != source.Port || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment)) return false;
            // The remainder pattern has no slash, so a file in a deeper subfolder is rejected.
            string file = Uri.UnescapeDataString(uri.AbsolutePath);
            return file.StartsWith(Prefix, StringComparison.Ordinal) &&
                   Regex.IsMatch(file.Substring(Prefix.Length),
                       @"^[A-Za-z0-9._-]+\.nvda-addon$", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Fetches the listing, picks the add-on, saves it under the temp folder's Writepad
        /// directory and returns the saved path. Network and file errors are not caught here.
        /// </summary>
        internal static string Download()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string html;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UpdateChecker.Address);
            request.UserAgent = "Writepad/" + UpdateChecker.CurrentVersion;
            request.Accept = "text/html";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(
                response.GetResponseStream(), Encoding.UTF8, true))
                html = reader.ReadToEnd();
            string address = FindAddon(html);
            // A missing or non-matching link gives null rather than an exception, letting callers
            // tell "nothing to download" apart from a failure.
            if (address == null || !IsTrusted(address)) return null;
            string folder = Path.Combine(Path.GetTempPath(), "Writepad");
            Directory.CreateDirectory(folder);
            // The file keeps its server name; a previous download with the same name is
            // overwritten.
            string path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(
                new Uri(address).AbsolutePath)));
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] =
                    "Writepad/" + UpdateChecker.CurrentVersion;
                client.DownloadFile(address, path);
            }
            // ZipFile.OpenRead throws InvalidDataException for a file that is not a zip archive; a
            // zip without a root manifest.ini gets the same exception type.
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                if (archive.GetEntry("manifest.ini") == null)
                    throw new InvalidDataException(L.T("Preuzeta datoteka nije dodatak za NVDA.", "Preuzeta datoteka nije dodatak za NVDA.", "The downloaded file is not an NVDA add-on."));
            }
            return path;
        }
    }

    internal static class UpdatePackage
    {
        /// <summary>
        /// Same host and folder rules as IsTrusted, but the file must be named
        /// writepad_setup_&lt;1-4 numeric parts&gt;.exe. On false, uri stays null.
        /// </summary>
        public static bool TryGetTrustedUri(string address, out Uri uri)
        {
            uri = null;
            Uri candidate, source = new Uri(UpdateChecker.Address);
            if (string.IsNullOrWhiteSpace(address) ||
                !Uri.TryCreate(address, UriKind.Absolute, out candidate) ||
                candidate.Scheme != source.Scheme) return false;
            if (!candidate.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase)
                || candidate.Port != source.Port || !string.IsNullOrEmpty(candidate.Query)
                || !string.IsNullOrEmpty(candidate.Fragment)) return false;
            string uploadPrefix = source.AbsolutePath;
            string file = Uri.UnescapeDataString(candidate.AbsolutePath);
            // Example: with folder path /a/b/, the decoded path /a/b/writepad_setup_3.1.exe
            // passes, while /a/b/x/writepad_setup_3.1.exe and /a/b/writepad_setup_3.1.exe.zip
            // fail.
            if (!file.StartsWith(uploadPrefix, StringComparison.Ordinal) ||
                !Regex.IsMatch(
                    file.Substring(uploadPrefix.Length),
                    @"^writepad_setup_[0-9]+(?:\.[0-9]+){0,3}\.exe$",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                return false;
            uri = candidate;
            return true;
        }

        public static string WhatsNewMarker
        {
            get
            {
                return Path.Combine(AppSettings.Folder, "show-whats-new.txt");
            }
        }

        /// <summary>
        /// Returns true once, when the marker names a version the running build has reached or
        /// passed.
        /// </summary>
        public static bool TakeWhatsNewMarker()
        {
            try
            {
                if (!File.Exists(WhatsNewMarker)) return false;
                Version markerVersion = UpdateChecker.ParseVersion(
                    File.ReadAllText(WhatsNewMarker).Trim());
                // The marker is deleted before the result is computed, including when its text is
                // not a version, so a second call returns false.
                File.Delete(WhatsNewMarker);
                return markerVersion != null && UpdateChecker.CurrentVersion.CompareTo(markerVersion) >= 0;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Version text is used in the file name only when it is purely digits and dots; anything
        /// else, such as "../x" or null, gives writepad_setup_update.exe. The folder is created if
        /// it is absent.
        /// </summary>
        public static string DownloadPath(string version)
        {
            string part = Regex.IsMatch(version ?? "",
                "^[0-9]+(?:\\.[0-9]+){0,3}$") ? version : "update";
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Writepad", "Updates");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "writepad_setup_" + part + ".exe");
        }

        /// <summary>
        /// Returns false rather than throwing for every failure. A file passes only if it has at
        /// least 1024 bytes, starts with MZ and carries matching version resources.
        /// </summary>
        public static bool VerifyInstaller(string path, string expectedVersion)
        {
            try
            {
                Version expected = UpdateChecker.ParseVersion(expectedVersion);
                if (expected == null || !File.Exists(path) ||
                    new FileInfo(path).Length < 1024)
                    return false;
                using (FileStream stream = File.OpenRead(path))
                {
                    // MZ is the signature at the start of every Windows executable image.
                    if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                        return false;
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                Version actual = UpdateChecker.ParseVersion(info.FileVersion);
                // Version.Equals compares all four parts, and expected has been padded to four
                // parts, so "2.0" matches a FileVersion of 2.0.0.0. The product name and company
                // name must equal fixed strings exactly, with case.
                return actual != null && actual.Equals(expected) &&
                    string.Equals(info.ProductName, "Writepad Setup", StringComparison.Ordinal) &&
                    string.Equals(info.CompanyName, "telneza", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }

    internal static class ClipboardTools
    {
        /// <summary>
        /// Empty or null text leaves the clipboard untouched. Plain text goes in both Unicode and
        /// ANSI formats, and RTF is added only when given.
        /// </summary>
        public static void SetPersistentData(string text, string rtf)
        {
            if (string.IsNullOrEmpty(text)) return;
            DataObject data = new DataObject();
            data.SetData(DataFormats.UnicodeText, true, text);
            data.SetData(DataFormats.Text, true, text);
            if (!string.IsNullOrEmpty(rtf))
                data.SetData(DataFormats.Rtf, true, rtf);
            // copy=true keeps the data after the application exits. If the clipboard is busy, the
            // call retries 5 times at 100 ms intervals before throwing.
            Clipboard.SetDataObject(data, true, 5, 100);
        }
    }

    internal static class WriterFormatting
    {
        public const string FontName = "Arial";
        public const float BodySize = 12f;
        public const float LineSpacing = 1.5f;
        // A4 polja su 2,5 cm s svake strane.
        public const float PageMarginCm = 2.5f;

        /// <summary>
        /// Levels 1 to 5 step down from 18 pt to the body size; level 6 and any out-of-range level,
        /// including 0 and negatives, get 11 pt.
        /// </summary>
        public static float HeadingSize(int level)
        {
            switch (level)
            {
                case 1: return 18f;
                case 2: return 16f;
                case 3: return 14f;
                case 4: return 13f;
                case 5: return BodySize;
                default: return 11f;
            }
        }

        /// <summary>
        /// A null meta is ignored. The margins are set in centimetres, as the field values show.
        /// </summary>
        public static void ApplyA4Margins(DocumentMeta meta)
        {
            if (meta == null) return;
            meta.marginTop = PageMarginCm;
            meta.marginBottom = PageMarginCm;
            meta.marginLeft = PageMarginCm;
            meta.marginRight = PageMarginCm;
        }
    }

    internal static class RichTextFormatting
    {
        /// <summary>
        /// Win32 rich-edit messages and PARAFORMAT2 mask bits. Only members whose bit is in dwMask
        /// are read or applied by the control.
        /// </summary>
        private const int EM_GETPARAFORMAT = 0x043D;
        private const int EM_SETPARAFORMAT = 0x0447;
        private const int PFM_ALIGNMENT = 0x00000008;
        private const int PFM_LINESPACING = 0x00000100;
        private const int PFM_OUTLINELEVEL = 0x02000000;
        private const int PFM_SPACEBEFORE = 0x00000040;
        private const int PFM_SPACEAFTER = 0x00000080;
        /// <summary>
        /// SendMessage declared with a by-ref PARAFORMAT2, so the struct is marshalled in both
        /// directions and EM_GETPARAFORMAT can fill it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendParagraphMessage(
            IntPtr hWnd, int msg, IntPtr wParam, ref PARAFORMAT2 value);

        /// <summary>
        /// Field order and sizes follow the Win32 PARAFORMAT2 layout; changing any field shifts
        /// every later member the control reads.
        /// </summary>
        private struct PARAFORMAT2
        {
            public int cbSize, dwMask;
            public short wNumbering, wReserved;
            public int dxStartIndent, dxRightIndent, dxOffset;
            public short wAlignment, cTabCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public int[] rgxTabs;
            public int dySpaceBefore, dySpaceAfter, dyLineSpacing;
            public short sStyle;
            public byte bLineSpacingRule, bOutlineLevel;
            public short wShadingWeight, wShadingStyle, wNumberingStart;
            public short wNumberingStyle, wNumberingTab, wBorderSpace;
            public short wBorderWidth, wBorders;
        }

        /// <summary>
        /// Maps to the Win32 paragraph alignment codes. Matching is case-sensitive, and unknown
        /// text falls back to left (1).
        /// </summary>
        private static short AlignmentValue(string alignment)
        {
            return alignment == "right" ? (short)2 : alignment == "center" ? (short)3 :
                   alignment == "justify" ? (short)4 : (short)1;
        }

        private static string AlignmentName(short alignment)
        {
            return alignment == 2 ? "right" : alignment == 3 ? "center" :
                   alignment == 4 ? "justify" : "left";
        }

        /// <summary>
        /// cbSize tells the control which structure version it is receiving, and the tab array must
        /// have exactly 32 entries to fit SizeConst.
        /// </summary>
        private static PARAFORMAT2 ParagraphFormat()
        {
            PARAFORMAT2 format = new PARAFORMAT2();
            format.cbSize = Marshal.SizeOf(typeof(PARAFORMAT2));
            format.rgxTabs = new int[32];
            return format;
        }

        /// <summary>
        /// Applies alignment and a multiple-of-lines spacing to the paragraphs of the current
        /// selection in one message.
        /// </summary>
        public static void SetParagraph(RichTextBox box, float lineSpacing, string alignment)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_ALIGNMENT | PFM_LINESPACING;
            paragraph.wAlignment = AlignmentValue(alignment);
            paragraph.bLineSpacingRule = 5;
            // With rule 5, dyLineSpacing is twentieths of a line: 1.5 becomes 30. Values below 0.5
            // are raised to 0.5 (10).
            paragraph.dyLineSpacing = (int)(Math.Max(0.5f, lineSpacing) * 20f);
            SendParagraphMessage(box.Handle, EM_SETPARAFORMAT,
                IntPtr.Zero, ref paragraph);
        }
        public static void SetParagraphAlignment(RichTextBox box, string alignment)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_ALIGNMENT;
            paragraph.wAlignment = AlignmentValue(alignment);
            SendParagraphMessage(box.Handle, EM_SETPARAFORMAT, IntPtr.Zero, ref paragraph);
        }
        public static void SetLineSpacing(RichTextBox box, float lineSpacing)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_LINESPACING;
            paragraph.bLineSpacingRule = 5;
            paragraph.dyLineSpacing = (int)(Math.Max(0.5f, lineSpacing) * 20f);
            SendParagraphMessage(box.Handle, EM_SETPARAFORMAT, IntPtr.Zero, ref paragraph);
        }
        /// <summary>
        /// Rules 3 and 4 take the value in points, at least 1, converted to twips (12 pt becomes
        /// 240). Any other rule is treated as a line multiple under rule 5, with 0.5 as the
        /// minimum.
        /// </summary>
        public static void SetLineSpacingRule(RichTextBox box, int rule, float value)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_LINESPACING;
            if (rule == 3 || rule == 4)
            {
                paragraph.bLineSpacingRule = (byte)rule;
                paragraph.dyLineSpacing = (int)Math.Round(
                    Math.Max(1f, value) * 20f);
            }
            else
            {
                paragraph.bLineSpacingRule = 5;
                paragraph.dyLineSpacing = (int)Math.Round(
                    Math.Max(0.5f, value) * 20f);
            }
            SendParagraphMessage(box.Handle, EM_SETPARAFORMAT, IntPtr.Zero, ref paragraph);
        }
        /// <summary>
        /// A negative value leaves that side unchanged. Points become twips: before=6 gives 120. If
        /// both are negative, no message is sent.
        /// </summary>
        public static void SetParagraphSpacing(RichTextBox box, float before, float after)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            if (before >= 0f)
            {
                paragraph.dwMask |= PFM_SPACEBEFORE;
                paragraph.dySpaceBefore = (int)Math.Round(before * 20f);
            }
            if (after >= 0f)
            {
                paragraph.dwMask |= PFM_SPACEAFTER;
                paragraph.dySpaceAfter = (int)Math.Round(after * 20f);
            }
            if (paragraph.dwMask != 0)
                SendParagraphMessage(box.Handle, EM_SETPARAFORMAT, IntPtr.Zero, ref paragraph);
        }
        /// <summary>
        /// The outline level is clamped to 0..6, so 9 becomes 6 and -1 becomes 0.
        /// </summary>
        public static void SetHeadingLevel(RichTextBox box, int level)
        {
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_OUTLINELEVEL;
            paragraph.bOutlineLevel = (byte)Math.Max(0, Math.Min(6, level));
            SendParagraphMessage(box.Handle, EM_SETPARAFORMAT, IntPtr.Zero, ref paragraph);
        }
        /// <summary>
        /// EM_GETPARAFORMAT reports on the selection, so this selects the character at position,
        /// queries it and then restores the caller's selection. At or past the end, for example
        /// position 500 in 100 characters, a zero-length selection at 100 is used.
        /// </summary>
        public static string GetParagraphAlignment(RichTextBox box, int position)
        {
            int selectionStart = box.SelectionStart;
            int selectionLength = box.SelectionLength;
            box.Select(Math.Max(0, Math.Min(position, box.TextLength)),
                box.TextLength > 0 && position < box.TextLength ? 1 : 0);
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = PFM_ALIGNMENT;
            SendParagraphMessage(box.Handle, EM_GETPARAFORMAT, IntPtr.Zero, ref paragraph);
            box.Select(selectionStart, selectionLength);
            return AlignmentName(paragraph.wAlignment);
        }
        /// <summary>
        /// Places the selection at the clamped position before querying, because EM_GETPARAFORMAT
        /// describes the selected paragraph.
        /// </summary>
        public static void ReadParagraph(RichTextBox box, int position,
            out string alignment, out LineSpacingInfo spacing)
        {
            position = Math.Max(0, Math.Min(position, box.TextLength));
            RichEditText.Select(box, position, position);
            const int paragraphMask = PFM_ALIGNMENT | PFM_LINESPACING | PFM_SPACEBEFORE | PFM_SPACEAFTER;
            PARAFORMAT2 paragraph = ParagraphFormat();
            paragraph.dwMask = paragraphMask;
            SendParagraphMessage(box.Handle, EM_GETPARAFORMAT, IntPtr.Zero, ref paragraph);
            alignment = AlignmentName(paragraph.wAlignment);
            int rule = paragraph.bLineSpacingRule;
            float value = paragraph.dyLineSpacing / 20f;
            // Rules 0, 1 and 2 (single, 1.5 and double) become rule 5 with 1, 1.5 and 2, so
            // callers see only rules 3, 4 and 5. Rules 3 and 4 keep their twips divided by 20 as
            // points: 240 becomes 12.
            if (rule == 0) { rule = 5; value = 1f; }
            else if (rule == 1) { rule = 5; value = 1.5f; }
            else if (rule == 2) { rule = 5; value = 2f; }
            else if (rule != 3 && rule != 4) rule = 5;
            // A zero or negative spacing value is reported as single spacing, so callers never
            // receive a multiple of 0.
            if (value <= 0f) { rule = 5; value = 1f; }
            spacing = new LineSpacingInfo {
                Rule = rule, Value = (float)Math.Round(value, 2),
                Before = (float)Math.Round(Math.Max(0f, paragraph.dySpaceBefore / 20f), 1),
                After = (float)Math.Round(Math.Max(0f, paragraph.dySpaceAfter / 20f), 1)
            };
        }
    }
}
