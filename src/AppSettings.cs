/*
 * The user's settings, kept as JSON in settings.json inside the per-user Writepad folder. Every
 * public field is saved. TestFolder moves the whole folder for built-in test runs, so Folder is
 * worked out on each read. Normalize upgrades old files: the single brailler flag of version 1.0.4
 * becomes the braille sound, and only one of the two typing sounds stays on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WriterApp
{
    internal sealed class AppSettings
    {
        public string language = "hr";
        public bool darkMode;
        public bool dyslexiaMode;
        public string defaultFont = "Arial";
        public float defaultSize = 12f;
        public bool wordWrap = true;
        public bool typewriterSoundEnabled;
        public bool brailleSoundEnabled;
        public bool useBrailleSound;
        public bool announceNewLine;
        public bool announceHeadings;
        public bool announceComments;
        public bool announceRevisions;
        public bool announceFontChanges;
        public bool announceLineSpacing;
        public bool announcePageFurniture;
        public bool formattingSignals;
        public bool formattingSounds;
        public Dictionary<string, string> headingAlignments = new Dictionary<string, string>();
        public string transcriptionLanguage;
        public string transcriptionService;
        public bool transcriptionTimestamps;
        public bool useForTextFiles;
        public bool useForDocxFiles;
        public string revisionAuthor;
        public Dictionary<string, string> cloudKeys = new Dictionary<string, string>();
        public List<string> cloudConsent = new List<string>();
        public bool recoveryPromptDismissed;
        /// <summary>The address of the update folder; null means UpdateChecker.UpdateDirectory.</summary>
        public string updateDirectory;

        internal static string TestFolder { get; set; }

        internal static string Folder
        {
            get
            {
                return TestFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Writepad");
            }
        }

        internal static string FilePath { get { return Path.Combine(Folder, "settings.json"); } }

        [ScriptIgnore]
        internal UiLanguage Language
        {
            get { return language == "en" ? UiLanguage.English : language == "sr" ? UiLanguage.Serbian : UiLanguage.Croatian; }
        }

        /// <summary>
        /// A missing file gives the defaults; a damaged one is read from its .bak copy when there
        /// is one. Each call returns a new instance.
        /// </summary>
        internal static AppSettings Load()
        {
            AppSettings settings = null;
            foreach (string path in new[] { FilePath, FilePath + ".bak" })
            {
                try
                {
                    if (File.Exists(path)) settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                if (settings != null) break;
            }
            settings = settings ?? new AppSettings();
            settings.Normalize();
            return settings;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Folder);
            string json = new JavaScriptSerializer().Serialize(this);
            AtomicFile.Write(FilePath, temp => File.WriteAllText(temp, json, Encoding.UTF8), true);
        }

        internal void Normalize()
        {
            if (useBrailleSound) { brailleSoundEnabled = true; typewriterSoundEnabled = false; useBrailleSound = false; }
            if (typewriterSoundEnabled && brailleSoundEnabled) brailleSoundEnabled = false;
            if (language != "hr" && language != "sr" && language != "en") language = "hr";
            if (string.IsNullOrWhiteSpace(defaultFont)) defaultFont = "Arial";
            defaultSize = Math.Max(WriterForm.MinimumDisplayFontSize, Math.Min(WriterForm.MaximumDisplayFontSize, defaultSize));
            if (headingAlignments == null) headingAlignments = new Dictionary<string, string>();
            if (cloudKeys == null) cloudKeys = new Dictionary<string, string>();
            if (cloudConsent == null) cloudConsent = new List<string>();
        }

        internal void SetBrailleSound(bool enabled)
        {
            brailleSoundEnabled = enabled;
            if (enabled) typewriterSoundEnabled = false;
        }

        internal void SetTypewriterSound(bool enabled)
        {
            typewriterSoundEnabled = enabled;
            if (enabled) brailleSoundEnabled = false;
        }
    }
}
