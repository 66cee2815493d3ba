/*
 * Local spelling check for the proofreading dialog, with Hunspell dictionaries read by
 * WeCantSpell.Hunspell. The dictionaries are not part of the program: they are looked for in a
 * "dictionaries" folder beside the program and then where the system's hunspell packages put them.
 * Each dictionary is parsed once and shared by every checker of that language, since a checker is
 * built on a worker thread for each scan. Words the user adds go to a personal word list per
 * language in the settings folder, so every later checker accepts them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    internal sealed class LocalSpelling
    {
        /// <summary>
        /// Proofreading language code to the base name of its .dic and .aff files; "sr" is the
        /// Cyrillic Serbian dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            { "hr", "hr_HR" }, { "sr-Latn", "sr_Latn_RS" }, { "sr", "sr_RS" }, { "en", "en_US" }
        };
        /// <summary>
        /// Parsed dictionaries by language. Also the lock for loading them and for the personal
        /// word list files.
        /// </summary>
        private static readonly Dictionary<string, WordList> Loaded = new Dictionary<string, WordList>();
        private readonly WordList words;
        private readonly string personalFile;
        private readonly HashSet<string> personal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public LocalSpelling(string language)
        {
            string name;
            if (language == null || !Files.TryGetValue(language, out name)) name = Files["hr"];
            personalFile = Path.Combine(AppSettings.Folder, "dictionary-" + name + ".txt");
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out words))
                {
                    string folder = new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dictionaries"), "/usr/share/hunspell" }
                        .FirstOrDefault(x => File.Exists(Path.Combine(x, name + ".dic")) && File.Exists(Path.Combine(x, name + ".aff")));
                    if (folder == null)
                        throw new FileNotFoundException(L.T("Rječnik nije instaliran: ", "Rečnik nije instaliran: ", "Dictionary is not installed: ") + name);
                    Loaded[name] = words = WordList.CreateFromFiles(Path.Combine(folder, name + ".dic"), Path.Combine(folder, name + ".aff"));
                }
                if (File.Exists(personalFile)) personal.UnionWith(File.ReadAllLines(personalFile, Encoding.UTF8).Where(x => x.Length > 0));
            }
        }

        internal bool Check(string word)
        {
            return personal.Contains(word) || words.Check(word);
        }

        internal List<string> Suggest(string word)
        {
            return words.Suggest(word).ToList();
        }

        /// <summary>
        /// Accepts the word from now on, in this checker and in every one created later.
        /// </summary>
        internal void Add(string word)
        {
            lock (Loaded)
            {
                if (!personal.Add(word)) return;
                Directory.CreateDirectory(AppSettings.Folder);
                File.AppendAllText(personalFile, word + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
